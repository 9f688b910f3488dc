/*
 * Parses and merges a table that maps keys to scene names, where each key may carry a '|pin'
 * suffix naming a game object. It also filters and orders scenes for lookup. Parse and ParsePins
 * read the same text: one collects the scenes for each key and the other the pin. Merge and
 * MergePins combine built-in and override tables case-insensitively. The listed oversized scenes
 * are left out by FilterViable and by KeysForScene unless asked for, and OrderCandidates puts the
 * current scene last.
 */
using System;
using System.Collections.Generic;

namespace CompanionKit.Core
{
    public static class DonorTable
    {
        /// <summary>
        /// Lines that repeat a key append to the same list. Scene names are trimmed, blanks are
        /// dropped, and case-insensitive duplicates are removed while first order is kept. A key
        /// that is empty after the pin is removed is skipped.
        /// </summary>
        public static Dictionary<string, List<string>> Parse(string text)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in SpeciesTable.Lines(text, '\n'))
            {
                string pin;
                string key;
                SplitPin(line.Key, out key, out pin);
                if (key.Length == 0)
                    continue;

                List<string> scenes;
                if (!result.TryGetValue(key, out scenes))
                    result[key] = scenes = new List<string>();

                foreach (var field in line.Fields)
                {
                    string s = field.Trim();
                    if (s.Length == 0 || scenes.Contains(s, StringComparer.OrdinalIgnoreCase))
                        continue;
                    scenes.Add(s);
                }
            }
            return result;
        }

        /// <summary>
        /// Only the first non-empty pin per key is kept; later lines with the same key do not
        /// replace it.
        /// </summary>
        public static Dictionary<string, string> ParsePins(string text)
        {
            var pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in SpeciesTable.Lines(text, '\n'))
            {
                string key, pin;
                SplitPin(line.Key, out key, out pin);
                if (key.Length == 0 || pin.Length == 0 || pins.ContainsKey(key))
                    continue;
                pins[key] = pin;
            }
            return pins;
        }

        /// <summary>
        /// Override values replace built-in ones for the same key, matched case-insensitively.
        /// </summary>
        public static Dictionary<string, string> MergePins(
            Dictionary<string, string> builtIn, Dictionary<string, string> overrides)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (builtIn != null)
                foreach (var kv in builtIn)
                    result[kv.Key] = kv.Value;
            if (overrides != null)
                foreach (var kv in overrides)
                    result[kv.Key] = kv.Value;
            return result;
        }

        /// <summary>
        /// Splits at the first '|', so ' Wolf | WolfRig ' gives key Wolf and pin WolfRig. Without a
        /// bar the pin is empty.
        /// </summary>
        private static void SplitPin(string rawKey, out string key, out string pin)
        {
            key = (rawKey ?? "").Trim();
            pin = "";
            int bar = key.IndexOf('|');
            if (bar < 0)
                return;
            pin = key.Substring(bar + 1).Trim();
            key = key.Substring(0, bar).Trim();
        }

        /// <summary>
        /// Compares both sides after stripping instance suffixes, so Wolf (Clone) matches the pin
        /// Wolf (2). Empty inputs never match.
        /// </summary>
        public static bool PinMatches(string gameObjectName, string pin)
        {
            if (string.IsNullOrEmpty(gameObjectName) || string.IsNullOrEmpty(pin))
                return false;
            return string.Equals(
                StripInstanceSuffix(gameObjectName), StripInstanceSuffix(pin),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes a trailing (Clone) and then a trailing bracketed run of digits, so 'Wolf
        /// (1)(Clone)' becomes 'Wolf'. A name ending in () or starting with '(' keeps its brackets,
        /// and at most one suffix of each kind is removed.
        /// </summary>
        public static string StripInstanceSuffix(string name)
        {
            string s = (name ?? "").Trim();
            const string clone = "(Clone)";
            if (s.EndsWith(clone, StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - clone.Length).Trim();
            if (s.EndsWith(")", StringComparison.Ordinal))
            {
                int open = s.LastIndexOf('(');
                if (open > 0)
                {
                    // At least one character must lie between the brackets, and char.IsDigit also
                    // accepts non-ASCII decimal digits.
                    bool digits = open + 1 < s.Length - 1;
                    for (int i = open + 1; i < s.Length - 1 && digits; i++)
                        if (!char.IsDigit(s[i])) digits = false;
                    if (digits)
                        s = s.Substring(0, open).Trim();
                }
            }
            return s;
        }

        /// <summary>
        /// For each key, override scenes come first, followed by built-in scenes not already
        /// present. Overrides therefore extend the built-in list and set its order rather than
        /// replace it. New lists are built, so the input lists are not changed.
        /// </summary>
        public static Dictionary<string, List<string>> Merge(
            Dictionary<string, List<string>> builtIn,
            Dictionary<string, List<string>> overrides)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (overrides != null)
                foreach (var kv in overrides)
                    result[kv.Key] = new List<string>(kv.Value);
            if (builtIn != null)
                foreach (var kv in builtIn)
                {
                    List<string> scenes;
                    if (!result.TryGetValue(kv.Key, out scenes))
                        result[kv.Key] = scenes = new List<string>();
                    foreach (var s in kv.Value)
                        if (!scenes.Contains(s, StringComparer.OrdinalIgnoreCase))
                            scenes.Add(s);
                }
            return result;
        }

        public static readonly string[] OversizedScenes = new[]
        {
            "ChersoneseNewTerrain", "Emercar", "HallowedMarshNewTerrain", "Abrassar",
            "AntiqueField", "Caldera", "CierzoNewTerrain", "Berg", "Monsoon", "Levant",
            "Harmattan", "NewSirocco", "CierzoDestroyed", "CierzoTutorial",
        };

        /// <summary>
        /// A case-insensitive linear scan of OversizedScenes. A null or empty name is not
        /// oversized.
        /// </summary>
        public static bool IsOversized(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return false;
            foreach (var o in OversizedScenes)
                if (string.Equals(o, sceneName, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public static List<string> FilterViable(IEnumerable<string> scenes, out List<string> excluded)
        {
            var eligible = new List<string>();
            excluded = new List<string>();
            foreach (var s in scenes ?? new List<string>())
            {
                if (IsOversized(s)) excluded.Add(s);
                else eligible.Add(s);
            }
            return eligible;
        }

        /// <summary>
        /// Returns only the scenes that FilterViable excludes, which are the oversized ones, in
        /// input order.
        /// </summary>
        public static List<string> ExpeditionCandidates(IEnumerable<string> scenes)
        {
            List<string> excluded;
            FilterViable(scenes, out excluded);
            return excluded;
        }

        public static List<string> KeysForScene(Dictionary<string, List<string>> table, string sceneName)
        {
            return KeysForScene(table, sceneName, false);
        }

        /// <summary>
        /// Each key is listed once, however many of its scenes match. With includeOversized false,
        /// an oversized sceneName always gives an empty list, because every matching scene is
        /// skipped.
        /// </summary>
        public static List<string> KeysForScene(
            Dictionary<string, List<string>> table, string sceneName, bool includeOversized)
        {
            var matches = new List<string>();
            if (table == null || string.IsNullOrEmpty(sceneName))
                return matches;
            foreach (var entry in table)
            {
                if (entry.Value == null) continue;
                foreach (var scene in entry.Value)
                {
                    if (!includeOversized && IsOversized(scene)) continue;
                    if (string.Equals(scene, sceneName, StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(entry.Key);
                        break;
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// Sorts scenes into three buckets and joins them: scenes in other regions, then scenes in
        /// the current region, then the current scene. Current Berg with [Berg, Emercar, Abrassar]
        /// gives [Abrassar, Emercar, Berg]. If the current scene has no region, every other scene
        /// counts as far.
        /// </summary>
        public static List<string> OrderCandidates(IEnumerable<string> scenes, string currentScene)
        {
            var far = new List<string>();
            var near = new List<string>();
            var here = new List<string>();
            string currentRegion = Regions.RegionOf(currentScene);
            foreach (var s in scenes ?? new List<string>())
            {
                if (string.Equals(s, currentScene, StringComparison.OrdinalIgnoreCase)) here.Add(s);
                else if (currentRegion != null && Regions.RegionOf(s) == currentRegion) near.Add(s);
                else far.Add(s);
            }
            far.AddRange(near);
            far.AddRange(here);
            return far;
        }

        /// <summary>
        /// A private extension that Parse and Merge use for case-insensitive membership, by linear
        /// scan.
        /// </summary>
        private static bool Contains(this List<string> list, string value, StringComparer cmp)
        {
            foreach (var s in list)
                if (cmp.Equals(s, value))
                    return true;
            return false;
        }
    }
}
