// The stand-in world is one global state: every test that touches it joins the "World" collection, which
// runs alone. WorldHarness boots the example world (example/World.cs) with the plug-in the way example/Host
// does, in a fresh temp config folder, and captures the console log.
//
// API (kept stable; the kit's tests use it too):
//   [Collection(WorldHarness.Collection)] public class MyTests { ... }
//   using var w = WorldHarness.Boot(cfg: "[Expedition]\nAutoWarmAtBoot = off\n",   // cobalt.companionkit.cfg text (null: defaults)
//                                   startScene: World.Home,                       // the save's scene
//                                   files: new() { ["bw_expeditions.txt"] = "Berg\n" }); // more config-folder files
//   w.ConfigDir, w.Plugin, w.Player            the config folder, the plug-in, the local player
//   w.Run(seconds[, delta])                     fast-forward the player loop
//   w.RunUntil(() => cond, maxSeconds)          ... until cond (returns it)
//   w.RunUntilLog("text", maxSeconds)           ... until the log holds text (returns whether it does)
//   w.Command("expedition Berg", ...)           write lines into ck_cmd.txt and run until the channel took them
//   w.Log, w.Has("text"), w.Count("text")       the captured console text since boot
//   w.Expect("text") / w.Refute("text")         assert on the log (the log tail is in the failure message)
//   Dispose()                                   console restored, folder deleted (the next Boot resets the world)
// Boot resets everything first: the engine (PlayerLoop.Reset), the game and network statics, the plug-in's
// Harmony patches, and every static field of the plug-in assembly (values back to their first-boot snapshot,
// read-only collections cleared, an open guard window closed).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using CompanionKit.Core;
using CompanionKit.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CompanionKit.Tests.Plugin
{
    [CollectionDefinition(WorldHarness.Collection, DisableParallelization = true)]
    public sealed class WorldCollection
    {
    }

    /// <summary>The example world with the plug-in loaded, fast-forwarded by the test.</summary>
    public sealed class WorldHarness : IDisposable
    {
        public const string Collection = "World";

        static List<(FieldInfo Field, object Value)> s_snapshot;

        readonly StringWriter _log = new StringWriter();
        readonly TextWriter _console;

        public string ConfigDir { get; }
        public CompanionKit.Plugin Plugin { get; private set; }
        public Character Player => CharacterManager.Instance?.GetFirstLocalCharacter();
        public string Log => _log.ToString();

        WorldHarness(string configDir)
        {
            ConfigDir = configDir;
            _console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(_log));
        }

        /// <summary>Resets the world, writes the config folder, registers the world and starts the plug-in.</summary>
        public static WorldHarness Boot(string cfg = null, string startScene = World.Home,
                                        Dictionary<string, string> files = null)
        {
            ResetWorld();
            string dir = Path.Combine(Path.GetTempPath(), "ck-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            if (cfg != null) File.WriteAllText(Path.Combine(dir, "cobalt.companionkit.cfg"), cfg);
            foreach (var f in files ?? new Dictionary<string, string>())
                File.WriteAllText(Path.Combine(dir, f.Key), f.Value);
            var w = new WorldHarness(dir);
            World.Register();
            w.Plugin = World.StartPlugin(dir, startScene);
            return w;
        }

        public void Run(float seconds, float delta = PlayerLoop.DefaultDelta) => PlayerLoop.RunSeconds(seconds, delta);

        public bool RunUntil(Func<bool> done, float maxSeconds) => PlayerLoop.RunUntil(done, maxSeconds);

        public bool RunUntilLog(string text, float maxSeconds) => RunUntil(() => Has(text), maxSeconds);

        /// <summary>Appends the lines to ck_cmd.txt and runs until the channel emptied the file.</summary>
        public void Command(params string[] lines)
        {
            string path = Path.Combine(ConfigDir, "ck_cmd.txt");
            File.AppendAllText(path, string.Join("\n", lines) + "\n");
            RunUntil(() => new FileInfo(path).Length == 0, 2f);
            Run(0.05f);
        }

        public bool Has(string text) => Log.Contains(text);

        public int Count(string text)
        {
            int n = 0;
            for (int i = Log.IndexOf(text, StringComparison.Ordinal); i >= 0; i = Log.IndexOf(text, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        public void Expect(string text) => Assert.True(Has(text), $"log lacks \"{text}\"; tail:\n{Tail()}");

        public void Refute(string text) => Assert.False(Has(text), $"log holds \"{text}\"; tail:\n{Tail()}");

        string Tail()
        {
            string log = Log;
            return log.Length > 4000 ? log.Substring(log.Length - 4000) : log;
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
        }

        /// <summary>The engine, the game's and the network's statics, the patches and the plug-in's statics.</summary>
        static void ResetWorld()
        {
            PlayerLoop.Reset();
            new Harmony(CompanionKit.Plugin.GUID).UnpatchAll(CompanionKit.Plugin.GUID);
            PhotonNetwork.networkingPeer = new NetworkingPeer();
            GlobalAudioManager.m_players.Clear();
            SoulSpot.m_soulSpots.Clear();
            Global.AudioManager = null;
            Global.CombatManager = null;
            EnvironmentConditions.Instance = null;
            AISquadManager.Instance = null;
            RenderSettings.skybox = null;

            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            if (s_snapshot == null)
            {
                s_snapshot = new List<(FieldInfo, object)>();
                foreach (Type t in typeof(CompanionKit.Plugin).Assembly.GetTypes())
                    if (!t.ContainsGenericParameters)
                        foreach (FieldInfo f in t.GetFields(all))
                            if (!f.IsLiteral) s_snapshot.Add((f, f.GetValue(null)));
            }
            foreach (var (f, value) in s_snapshot)
            {
                if (!f.IsInitOnly) f.SetValue(null, value);
                if (value is GuardWindow window && window.Owner != 0) window.End(window.Owner);
                else if (value is IEnumerable && !(value is string))
                    value.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(value, null);
            }
        }
    }
}
