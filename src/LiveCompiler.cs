/*
 * Reads an MSBuild project file, gathers its source files, conditional symbols, reference paths
 * and the unsafe flag, then compiles the sources into a DLL and portable PDB under Library/Live
 * beside the project. init must run first: load_csproj fills the lists and resolves references,
 * and only then are the parse options built from the collected symbols. load_sources parses every
 * listed file into a syntax tree keyed by full path, and compile feeds those trees and the
 * references to Roslyn. Output is emitted to memory and written to disk only when compilation
 * succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

public class LiveCompiler{
    /// <summary>
    /// Symbols from every kept DefineConstants entry, in order and with duplicates; the same list
    /// object is handed to the parse options.
    /// </summary>
    List<string> defines = new List<string>();
    List<string> cs_files = new List<string>();
    List<string> references_files_paths = new List<string>();
    /// <summary>
    /// Keyed by full path, so parsing a file again replaces its tree instead of adding a second
    /// copy; compile uses every value here, not cs_files.
    /// </summary>
    ConcurrentDictionary<string, SyntaxTree> loaded_sources = new ConcurrentDictionary<string, SyntaxTree>();

    CSharpParseOptions ParseOptions;

    /// <summary>
    /// Parallel to script_assemblies_names: index i in both arrays describes the same DLL.
    /// </summary>
    string[]     script_assemblies;
    string[]     script_assemblies_names;
    /// <summary>
    /// A deferred LINQ query, so each reference file is opened when a compilation enumerates it, on
    /// every compile call.
    /// </summary>
    IEnumerable<MetadataReference> assembly_references;
    string output_folder_path;

    string csproj_folder;
    string csproj_name;
    string assembly_name;
    bool   allow_unsafe_blocks;

    /// <summary>
    /// Clears earlier sources, symbols, file and reference lists and the unsafe flag so a repeated
    /// call starts from this project alone.
    /// </summary>
    public void init(string csproj_path){
        loaded_sources.Clear();
        defines.Clear();
        cs_files.Clear();
        references_files_paths.Clear();
        allow_unsafe_blocks = false;

        load_csproj(csproj_path);

        // Built after load_csproj because the conditional symbols come from DefineConstants;
        // building it earlier would parse every file with no symbols.
        ParseOptions = new CSharpParseOptions(
            LanguageVersion.CSharp9,
            DocumentationMode.Parse,
            SourceCodeKind.Regular,
            defines);
    }

    /// <summary>
    /// Needs init first, because both cs_files and ParseOptions come from it; a missing listed file
    /// makes File.ReadAllText throw out of this loop.
    /// </summary>
    public void load_sources(){
        foreach (var file in cs_files){
            reload_source(file);
        }
    }

    public bool compile(){
        // A timestamp to the millisecond keeps each output name distinct, e.g.
        // 2024-03-05_02-07-09.123.
        var name_suffix = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss.fff");
        return compile(name_suffix);
    }

    /// <summary>
    /// A path with no directory part yields null from GetDirectoryName, which becomes "" so later
    /// paths resolve against the current directory.
    /// </summary>
    void load_csproj(string csproj_path){
        csproj_folder = Path.GetDirectoryName(csproj_path)??"";
        csproj_name   = Path.GetFileNameWithoutExtension(csproj_path);

        output_folder_path = Path.Combine(csproj_folder, "Library", "Live");
        Directory.CreateDirectory(output_folder_path);

        // Runs before the XML is read because ProjectReference entries are resolved against these
        // names; it is outside the try, so a missing ScriptAssemblies folder makes init throw.
        cache_script_assemblies();

        // Collects command-line style options, e.g. " /define:A;B /unsafe", which are only written
        // to the debug log at the end.
        var sb = new StringBuilder();

        try{
            var doc = new XmlDocument();
            Log.Dbg("loading " + csproj_path);
            doc.Load(csproj_path);
            Log.Dbg("loaded " + csproj_path);

            // The document's top-level nodes can include the XML declaration, so the last one is
            // taken as the project root and its children are scanned; other element kinds than
            // PropertyGroup and ItemGroup fall through the switch.
            var prop_groups = doc.ChildNodes;
            Log.Dbg($"nodes.Count: {prop_groups.Count}");
            if (prop_groups.Count > 0){
                prop_groups = prop_groups[prop_groups.Count - 1]!.ChildNodes;
            }

            for (int j = 0; j != prop_groups.Count; j++){
                var group = prop_groups.Item(j);

                switch (group.Name){
                case "PropertyGroup":{
                    bool is_release = false;
                    bool is_debug   = false;

                    // A group is dropped only when its Condition mentions Release but not Debug; a
                    // group with no Condition, or one naming both, is kept.
                    for (int k_attrib = 0; k_attrib != group.Attributes.Count; k_attrib++){
                        var attrib = group.Attributes.Item(k_attrib);
                        Log.Dbg($"attribute Name: {attrib!.Name} Value: {attrib.Value} InnerText: {attrib.InnerText}");
                        // xml attributes are technically case sensitive.. 
                        if (attrib.Name == "Condition" ) {
                            if (           attrib.Value.Contains("Debug")   ) {
                                is_debug       = true;
                            }
                            if (           attrib.Value.Contains("Release") ) {
                                is_release     = true;
                            }
                        }
                    }

                    if (is_release && !is_debug){
                        Log.Dbg("skipping because release config");
                        continue;
                    }
                    Log.Dbg($"#csproj: {group.Name} ChildNodes:{group.ChildNodes.Count}");

                    string debug = null;
                    bool allow_unsafe = false;
                    for (int i_compiler_option = 0; i_compiler_option != group.ChildNodes.Count; i_compiler_option++){
                        var node = group.ChildNodes[i_compiler_option];
                        Log.Dbg("#csproj: Name: "      + node!.Name);
                        Log.Dbg("#csproj: Value: "     + node.Value);
                        Log.Dbg("#csproj: InnerText: " + node.InnerText);

                        // Exact, case-sensitive match, so a switched-off property such as
                        // AllowUnsafeBlocks set to false adds nothing.
                        if (node.InnerText == "false"){
                            continue;
                        }

                        // see: docs.microsoft.com/en-us/dotnet/csharp/language-reference/compiler-options/listed-alphabetically

                        string compile_arg = null;
                        switch (node.Name){
                        case "DebugSymbols":       continue;
                        case "AssemblyName":       continue;
                        case "AppDesignerFolder":  continue;
                        case "BaseDirectory":      continue;
                        case "Configuration":      continue;
                        case "RootNamespace":      continue;
                        case "SchemaVersion":      continue;
                        case "Platform":           continue;
                        case "ProductVersion":     continue;
                        case "ProjectGuid":        continue;
                        case "ProjectTypeGuids":   continue;
                        case "TargetFrameworkVersion": continue;
                        case "OutputPath":         continue;

                        // DebugType always overwrites, while Debug only fills an empty slot, so
                        // DebugType wins whichever order they appear in.
                        case "DebugType":
                            debug = " /debug:" + node.InnerText;
                            continue;

                        case "Debug":
                            if (debug != null){
                                continue;
                            }
                            debug = " /debug";
                            continue;

                        // Any value other than "false" turns unsafe code on for the whole
                        // compilation, not just this group.
                        case "AllowUnsafeBlocks":
                            allow_unsafe = true;
                            allow_unsafe_blocks = true;
                            continue;

                        case "LangVersion":{
                            node.InnerText = node.InnerText.Replace(".0", "");
                            // After ".0" is removed, e.g. "9.0" becomes "9" and is replaced by
                            // "7.2". A value that is not an integer, such as "latest" or "7.3",
                            // is kept as given.
                            if (int.TryParse(node.InnerText, out var lang_version) && lang_version > 8){
                                node.InnerText = "7.2";
                            }
                            // Breaking rather than continuing lets the possibly rewritten value
                            // reach the option string, e.g. " /langversion:7.2".
                            break;
                        }
                        case "FileAlignment":      compile_arg = "filealign"; break;
                        case "DefineConstants": {
                            compile_arg = "define"; 
                            // Empty entries are dropped, so a trailing ';' yields no empty symbol.
                            defines.AddRange(node.InnerText.Split(';', StringSplitOptions.RemoveEmptyEntries));
                            break;
                        }
                        case "WarningLevel":       compile_arg = "warn"; break;
                        case "OutputType":{
                            compile_arg = "target";
                            node.InnerText = node.InnerText.ToLower(); // Dll -> dll
                            // continue skips the append below, so target never reaches the option
                            // string.
                            continue;
                        }
                        }

                        // Names with no mapping are lowered, e.g. <Optimize>true</Optimize> gives
                        // " /optimize"; a value of "true" drops the colon and value, and names
                        // starting with Unity are never appended.
                        if (!node.Name.StartsWith("Unity")){
                            sb.Append(' ');
                            sb.Append('/');
                            sb.Append(compile_arg??node.Name.ToLower());

                            if (node.InnerText != "true"){
                                sb.Append(':');
                                sb.Append(node.InnerText);
                            }
                        }
                    }

                    // Appended once per kept group, after all its properties.
                    if (debug != null){
                        sb.Append(debug);
                    }
                    if (allow_unsafe){
                        sb.Append(" /unsafe");
                    }

                    break;
                }
                case "ItemGroup":{
                    for (int i = 0; i != group.ChildNodes.Count; i++){
                        var node = group.ChildNodes[i];
                        Log.Dbg("#csproj: Name: "      + node!.Name);
                        Log.Dbg("#csproj: Value: "     + node.Value);
                        Log.Dbg("#csproj: InnerText: " + node.InnerText);

                        switch (node.Name){
                        case "Compile":{
                            for (int j_node_attrib = 0; j_node_attrib != node.Attributes!.Count; j_node_attrib++){
                                var attrib = node.Attributes[j_node_attrib]!;
                                if (attrib.Name == "Include"){
                                    // Include paths are taken relative to the project folder.
                                    add_cs_file(attrib.InnerText);
                                }
                            }

                            break;
                        }
                        case "Reference":{
                            for (int j_node_childnode = 0; j_node_childnode != node.ChildNodes.Count; j_node_childnode++){
                                var child_node = node.ChildNodes[j_node_childnode]!;
                                Log.Dbg("\tName     :" + child_node.Name);
                                Log.Dbg("\tValue    :" + child_node.Value);
                                Log.Dbg("\tInnerText:" + child_node.InnerText);
                                if (child_node.Name == "HintPath"){
                                    add_reference(child_node.InnerText);
                                }
                            }

                            break;
                        }
                        case "ProjectReference":{
                            for (int j_node_childnode = 0; j_node_childnode != node.ChildNodes.Count; j_node_childnode++){
                                var child_node = node.ChildNodes[j_node_childnode]!;
                                Log.Dbg("\tName     :" + child_node.Name);
                                Log.Dbg("\tValue    :" + child_node.Value);
                                Log.Dbg("\tInnerText:" + child_node.InnerText);
                                // A project reference is matched by its Name against the DLL names
                                // in ScriptAssemblies; a name with no matching DLL adds nothing.
                                if (child_node.Name == "Name"){
                                    add_project_reference(child_node.InnerText);
                                }
                            }

                            break;
                        }
                        }
                    }

                    break;
                }
                }
            }
        }
        catch (Exception e){
            Log.Err($"{e}");
        }

        Log.Dbg($"CompilerOptions: {sb}");
        // Evaluated lazily, so changes to references_files_paths before a compile are still picked
        // up.
        assembly_references = references_files_paths.Select(path =>
            MetadataReference.CreateFromFile(path)
            );
    }

    void cache_script_assemblies(){
        // Only DLLs directly in the folder are found, not in subfolders.
        script_assemblies = Directory.GetFiles(Path.Combine(csproj_folder, "Library", "ScriptAssemblies"), "*.dll", SearchOption.TopDirectoryOnly);
        script_assemblies_names = script_assemblies
            .Select(p => Path.GetFileNameWithoutExtension(p))
            .ToArray();
    }

    void add_cs_file(string rel_path){
        Log.Dbg("add_cs_file( " + rel_path + " )");
        // Path.Combine returns rel_path unchanged if it is already rooted; the same file listed
        // twice is added twice but ends up as one tree.
        var absolute_path = Path.Combine(csproj_folder, rel_path);
        cs_files.Add(absolute_path);
    }
    void add_reference(string absolute_path){
        Log.Dbg("add_reference( " + absolute_path + " )");
        // Paths beginning with Assets or Library are rebased onto the project folder; any other
        // path is kept as written.
        if (absolute_path.StartsWith("Assets") || absolute_path.StartsWith("Library")){
            var rel_path = absolute_path;
            absolute_path = Path.Combine(csproj_folder, absolute_path);
            Log.Dbg(rel_path + " -> " + absolute_path);
        }
        references_files_paths.Add(absolute_path);
    }
    void add_project_reference(string project_name){
        Log.Dbg("add_project_reference( " + project_name + " )");

        // The first DLL whose file name matches wins.
        for (int i = 0; i != script_assemblies_names.Length; i++){
            if (project_name == script_assemblies_names[i]){
                add_reference(script_assemblies[i]);
                break;
            }
        }
    }


    /// <summary>
    /// The symbols are not passed here because they already shaped the syntax trees during parsing;
    /// e.g. Game.csproj with suffix "x" yields Library/Live/Game_x.dll and Game_x.pdb.
    /// </summary>
    public bool compile(string name_suffix){
        assembly_name = csproj_name + "_" + name_suffix;

        // CompilerOptions
        var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: allow_unsafe_blocks);
        var compilation = CSharpCompilation.Create(assembly_name, loaded_sources.Values, assembly_references, options);

        // Paths
        string assembly_path = Path.Combine(output_folder_path, assembly_name + ".dll");
        string symbol_path   = Path.Combine(output_folder_path, assembly_name + ".pdb");

        // Emit
        var     peStream = new MemoryStream();
        var     pdbStream = new MemoryStream();
        // false means a full assembly, not metadata only; symbol_path is recorded in the DLL so
        // debuggers can locate the PDB.
        var     emitOptions = new EmitOptions(false, DebugInformationFormat.PortablePdb, symbol_path);
        Log.Info("\nEmitting...\n");
        // Emitting into memory means a failed build leaves earlier files on disk untouched.
        var result = compilation.Emit(peStream, pdbStream, null, null, null, emitOptions);

        // Print result info
        Log.Info("\nCompilation result messages:\n");
        // Warnings and errors alike are printed, whether or not the build succeeded.
        foreach (var diag in result.Diagnostics){
            Log.Info($"{diag.GetMessage()} at {diag.Location}");
        }

        if (result.Success){
            // FileMode.Create overwrites an existing file of the same name.
            var fileStream = new FileStream(assembly_path, FileMode.Create, FileAccess.Write);
            // Emit leaves the stream position at the end, so it must be rewound before copying.
            peStream.Seek(0, SeekOrigin.Begin);
            peStream.CopyTo(fileStream);

            var fileStreamPdb = new FileStream(symbol_path, FileMode.Create, FileAccess.Write);
            pdbStream.Seek(0, SeekOrigin.Begin);
            pdbStream.CopyTo(fileStreamPdb);

            fileStreamPdb.Flush();
            fileStreamPdb.Close();
            fileStream.Flush();
            fileStream.Close();

            Log.Info("\nSaved pdb: " + symbol_path);
            Log.Info(  "Saved dll: " + assembly_path);
        }

        return result.Success;
    }


    void reload_source(string path){
        // Normalising to a full path lets different relative spellings of one file share a single
        // key in loaded_sources.
        var fpath = Path.GetFullPath(path);
        var source = File.ReadAllText(fpath, Encoding.UTF8);

        // The path becomes the tree's file name in diagnostics and debug info, and passing the
        // encoding lets the compiler record the source in the PDB; without it, emitting debug
        // information fails.
        var tree = CSharpSyntaxTree.ParseText(
            source, 
            ParseOptions,
            fpath,
            Encoding.UTF8
            );
        loaded_sources[fpath] = tree;
    }


}
