/*
 * Command-line entry point: takes a project path and an output name suffix, loads and compiles the
 * project, and exits 0 on success, or 1 on failure or missing arguments.
 */
using System.IO;
using System.Reflection;

public class MainClass{
    static int Main(string[] args){
        var self_name = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);

        if (args.Length < 2){
            Log.Err("Missing csproj file path argument. " +
                        "Invoke as " + self_name + " $CSPROJ_FILE_PATH $NAME_SUFFIX");
            return 1;
        }

        var live = new LiveCompiler();

        var csproj_path = args[0];
        var name_suffix = args[1];

        live.init(csproj_path);
        live.load_sources();
        return live.compile(name_suffix) ? 0 : 1;
    }
}
