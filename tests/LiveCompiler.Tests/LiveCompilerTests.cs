using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

/// <summary>
/// Each test lays out a small Unity-like project in a temp folder and compiles it, either through
/// the program's entry point or through the public LiveCompiler calls.
/// </summary>
public class LiveCompilerTests{
    static readonly string runtime_folder = Path.GetDirectoryName(typeof(object).Assembly.Location)!;

    /// <summary>
    /// Writes Game.csproj with the given sources under Assets/, and returns its path. System.Runtime
    /// is copied under Assets/Plugins and named by a relative HintPath; the program's own assembly
    /// stands in Library/ScriptAssemblies for a ProjectReference.
    /// </summary>
    static string make_project(params (string name, string text)[] sources){
        var folder = Path.Combine(Path.GetTempPath(), "live_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "Assets", "Plugins"));
        Directory.CreateDirectory(Path.Combine(folder, "Library", "ScriptAssemblies"));
        File.Copy(Path.Combine(runtime_folder, "System.Runtime.dll"), Path.Combine(folder, "Assets", "Plugins", "System.Runtime.dll"));
        File.Copy(typeof(LiveCompiler).Assembly.Location, Path.Combine(folder, "Library", "ScriptAssemblies", "LiveCompiler.dll"));

        var compile_items = "";
        foreach (var (name, text) in sources){
            File.WriteAllText(Path.Combine(folder, "Assets", name), text);
            compile_items += $"    <Compile Include=\"Assets/{name}\" />\n";
        }
        var csproj = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""4.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup>
    <DefineConstants>LIVE_ALWAYS</DefineConstants>
    <LangVersion>9.0</LangVersion>
  </PropertyGroup>
  <PropertyGroup Condition="" '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' "">
    <DebugType>full</DebugType>
    <DefineConstants>LIVE_DEBUG</DefineConstants>
    <AllowUnsafeBlocks>false</AllowUnsafeBlocks>
  </PropertyGroup>
  <PropertyGroup Condition="" '$(Configuration)|$(Platform)' == 'Release|AnyCPU' "">
    <DefineConstants>LIVE_RELEASE</DefineConstants>
  </PropertyGroup>
  <ItemGroup>
{compile_items}  </ItemGroup>
  <ItemGroup>
    <Reference Include=""System.Private.CoreLib"">
      <HintPath>{Path.Combine(runtime_folder, "System.Private.CoreLib.dll")}</HintPath>
    </Reference>
    <Reference Include=""System.Runtime"">
      <HintPath>Assets/Plugins/System.Runtime.dll</HintPath>
    </Reference>
  </ItemGroup>
  <ItemGroup>
    <ProjectReference Include=""LiveCompiler.csproj"">
      <Project>{{00000000-0000-0000-0000-000000000000}}</Project>
      <Name>LiveCompiler</Name>
    </ProjectReference>
  </ItemGroup>
</Project>
";
        var csproj_path = Path.Combine(folder, "Game.csproj");
        File.WriteAllText(csproj_path, csproj);
        return csproj_path;
    }

    /// <summary>
    /// Runs the program's entry point as the command line would, returning its exit code and what
    /// it printed to standard output and standard error.
    /// </summary>
    static (int code, string output, string error) run_main(params string[] args){
        var output = new StringWriter();
        var error  = new StringWriter();
        var old_output = Console.Out;
        var old_error  = Console.Error;
        Console.SetOut(output);
        Console.SetError(error);
        try{
            var code = (int)typeof(MainClass).Assembly.EntryPoint!.Invoke(null, new object[]{ args })!;
            return (code, output.ToString(), error.ToString());
        }
        finally{
            Console.SetOut(old_output);
            Console.SetError(old_error);
        }
    }

    static string live_folder(string csproj_path){
        return Path.Combine(Path.GetDirectoryName(csproj_path)!, "Library", "Live");
    }

    static string[] type_names(string dll){
        using var pe = new PEReader(File.OpenRead(dll));
        var metadata = pe.GetMetadataReader();
        return metadata.TypeDefinitions
            .Select(h => metadata.GetString(metadata.GetTypeDefinition(h).Name))
            .ToArray();
    }

    [Fact]
    public void command_line_compiles_a_project(){
        var csproj = make_project(
            ("Player.cs", @"
#if LIVE_ALWAYS && LIVE_DEBUG
public class Player{ public void hello(){ Log.Info(""hello""); } }
#endif
#if LIVE_RELEASE
#error the Release-only group was read
#endif
"),
            ("Enemy.cs", "namespace Game{ public class Enemy{} }"));

        var (code, output, _) = run_main(csproj, "001");

        Assert.True(code == 0, output);
        var dll = Path.Combine(live_folder(csproj), "Game_001.dll");
        Assert.True(File.Exists(Path.ChangeExtension(dll, ".pdb")));
        var names = type_names(dll);
        Assert.Contains("Player", names);
        Assert.Contains("Enemy",  names);
    }

    [Fact]
    public void command_line_reads_latest_language_and_unsafe_blocks(){
        var csproj = make_project(("Player.cs", "public unsafe class Player{ public int read(int* p){ return *p; } }"));
        File.WriteAllText(csproj, File.ReadAllText(csproj)
            .Replace("<LangVersion>9.0</LangVersion>", "<LangVersion>latest</LangVersion>")
            .Replace("<AllowUnsafeBlocks>false</AllowUnsafeBlocks>", "<AllowUnsafeBlocks>true</AllowUnsafeBlocks>"));

        var (code, output, _) = run_main(csproj, "003");

        Assert.True(code == 0, output);
        Assert.Contains("Player", type_names(Path.Combine(live_folder(csproj), "Game_003.dll")));
    }

    [Fact]
    public void library_compile_names_output_by_24_hour_timestamp(){
        var csproj = make_project(("Player.cs", "public class Player{}"), ("Enemy.cs", "public class Enemy{}"));

        var live = new LiveCompiler();
        live.init(csproj);
        live.load_sources();
        var before = DateTime.Now;
        Assert.True(live.compile());
        var after = DateTime.Now;

        var dll = Assert.Single(Directory.GetFiles(live_folder(csproj), "*.dll"));
        Assert.True(File.Exists(Path.ChangeExtension(dll, ".pdb")));
        var suffix = Path.GetFileNameWithoutExtension(dll).Substring("Game_".Length);
        var stamp = DateTime.ParseExact(suffix, "yyyy-MM-dd_HH-mm-ss.fff", CultureInfo.InvariantCulture);
        Assert.InRange(stamp, before.AddMilliseconds(-1), after);
    }

    [Fact]
    public void compile_error_fails_and_writes_nothing(){
        var csproj = make_project(("Player.cs", "public class Player{ int x = }"), ("Enemy.cs", "public class Enemy{}"));

        var (code, output, _) = run_main(csproj, "002");

        Assert.Equal(1, code);
        Assert.Contains("Invalid expression term '}'", output);
        Assert.Empty(Directory.GetFiles(live_folder(csproj)));
    }

    [Fact]
    public void missing_argument_prints_usage(){
        var (code, _, error) = run_main("Game.csproj");

        Assert.Equal(1, code);
        Assert.Contains("Missing csproj file path argument", error);
    }
}
