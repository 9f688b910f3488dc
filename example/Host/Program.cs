// The start: dotnet run --project example/Host [-- <config dir> [<start scene>]]
// Does the mod loader's and the game's part: the config folder, the world, the plug-in on a GameObject, the
// save's scene loaded, then the player loop in real time until Ctrl+C.
using System;
using BepInEx;
using UnityEngine;

namespace CompanionKit.Example
{
    /// <summary>Hosts the plug-in on the example world until stopped.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string configDir = args.Length > 0 ? args[0] : Paths.ConfigPath;
            string startScene = args.Length > 1 ? args[1] : World.Home;
            bool stop = false;
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };

            World.Register();
            World.StartPlugin(configDir, startScene);
            Console.WriteLine($"[Host] running '{startScene}'; verbs: write lines into "
                + $"{System.IO.Path.Combine(Paths.ConfigPath, "ck_cmd.txt")} (Ctrl+C stops).");
            PlayerLoop.RunRealtime(() => stop, 60);
            Console.WriteLine("[Host] stopped.");
            return 0;
        }
    }
}
