// The console host (stand-in for the host game's part): starts the module on a world and reads
// commands from standard input, one a line.
// dotnet run --project stubs/Launcher -- [world file] [module folder]
using System;
using System.IO;
using System.Linq;
using HarmonyLib;

namespace HostLauncher
{
    public static class Program
    {
        public static string RepoFolder => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

        public static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            string world = args.Length > 0 ? args[0] : Path.Combine(RepoFolder, "stubs", "worlds", "sample.xml");
            string module = args.Length > 1 ? args[1] : Path.Combine(RepoFolder, "bin", "CalradiaRoundtable");
            // The mod's settings file lives under the personal folder; the host keeps its own.
            Environment.SetEnvironmentVariable("HOME", Path.Combine(RepoFolder, "bin", "home"));
            using var host = new Host(module, Console.Out);
            Console.WriteLine("patched by the module: " + string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name)));
            host.StartCampaign(WorldFile.Load(world));
            Console.WriteLine("world " + Path.GetFileName(world) + " started; type help for commands");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                if (!host.Execute(line)) break;
            }
            return 0;
        }
    }
}
