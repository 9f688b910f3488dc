// Working replacement for ForgeKit (an outside library of the same maker), written from its callers:
// console verbs registered with their help, and a command file polled for lines to run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace ForgeKit
{
    /// <summary>Verbs with their help text and handler; a command line runs its verb with the words after it.</summary>
    public class CommandRegistry
    {
        private readonly ManualLogSource _log;
        private readonly Dictionary<string, (string Help, Action<string[]> Handler)> _verbs =
            new Dictionary<string, (string, Action<string[]>)>(StringComparer.OrdinalIgnoreCase);

        public CommandRegistry(ManualLogSource log)
        {
            _log = log;
        }

        public void Register(string verb, string help, Action<string[]> handler)
        {
            _verbs[verb] = (help, handler);
        }

        /// <summary>Runs one command line; an unknown verb is warned with the list of verbs and their help.</summary>
        public void Run(string line)
        {
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (!_verbs.TryGetValue(words[0], out var verb))
            {
                _log.LogWarning($"[COMMAND] unknown verb '{words[0]}'. Verbs:\n"
                    + string.Join("\n", _verbs.Select(v => $"  {v.Key} — {v.Value.Help}")));
                return;
            }
            try { verb.Handler(words.Skip(1).ToArray()); }
            catch (Exception e) { _log.LogError($"[COMMAND] '{line}' threw: {e}"); }
        }
    }

    /// <summary>
    /// A command file in the config folder: every <c>pollSeconds</c> of unscaled time it is read, emptied,
    /// and each non-blank line is run through the registry.
    /// </summary>
    public class CommandChannel
    {
        private readonly string _fileName;
        private readonly ManualLogSource _log;
        private readonly CommandRegistry _registry;
        private readonly float _pollSeconds;
        private readonly bool _createIfMissing;
        private readonly bool _logEachCommand;
        private float _nextPoll;

        public CommandChannel(string fileName, ManualLogSource log, CommandRegistry registry, float pollSeconds,
            bool createIfMissing, bool logEachCommand)
        {
            _fileName = fileName;
            _log = log;
            _registry = registry;
            _pollSeconds = pollSeconds;
            _createIfMissing = createIfMissing;
            _logEachCommand = logEachCommand;
        }

        public string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, _fileName);

        /// <summary>Called every frame; does nothing until the next poll is due.</summary>
        public void Tick()
        {
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + _pollSeconds;
            string path = FilePath;
            if (!File.Exists(path))
            {
                if (_createIfMissing)
                {
                    Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                    File.WriteAllText(path, "");
                }
                return;
            }
            var lines = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (lines.Count == 0) return;
            // Emptied before running, so a command that throws or reloads the scene is not run twice.
            File.WriteAllText(path, "");
            foreach (var line in lines)
            {
                if (_logEachCommand) _log.LogInfo($"[COMMAND] {_fileName}: {line.Trim()}");
                _registry.Run(line);
            }
        }
    }
}
