/*
 * Provides expedition helpers: region lookup from scene names, per-species yaw tables, config
 * migration decisions, a scene log text format, and planning of which scenes to warm.
 * ExpeditionWarm.Decide builds a deduplicated scene list from the warm mode and either the active
 * pet or the manifest. It then adds the always-warm species through DecideListed and records each
 * decision. ExpeditionLog.Append is the shared deduplicator. WarmRetryStep decides each round and
 * WarmRetryAdvance adds the elapsed time, while WarmRetryTerminates replays that loop to check
 * that it ends.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CompanionKit.Core
{
    public static class Regions
    {
        /// <summary>
        /// Returns the region of the first row, in table order, whose keyword occurs anywhere in
        /// the name, ignoring case. So CierzoNewTerrain gives Chersonese and NewSirocco gives
        /// Caldera, and a name with no keyword gives null.
        /// </summary>
        public static string RegionOf(string sceneName)
        {
            if (sceneName == null || sceneName.Length == 0)
                return null;
            for (int i = 0; i < Keywords.GetLength(0); i++)
                if (sceneName.IndexOf(Keywords[i, 0], StringComparison.OrdinalIgnoreCase) >= 0)
                    return Keywords[i, 1];
            return null;
        }

        /// <summary>
        /// Each row holds a keyword and then its region. Row order decides which region wins when a
        /// name contains several keywords.
        /// </summary>
        private static readonly string[,] Keywords = new string[,]
        {
            { "Chersonese", "Chersonese" }, { "Cierzo",    "Chersonese" },
            { "Emercar",    "Emercar" },    { "Berg",      "Emercar" },
            { "Hallowed",   "Hallowed" },   { "Monsoon",   "Hallowed" },
            { "Abrassar",   "Abrassar" },   { "Levant",    "Abrassar" },
            { "Antique",    "Antique" },    { "Harmattan", "Antique" },
            { "Caldera",    "Caldera" },    { "Sirocco",   "Caldera" },
        };
    }

    public static class SpeciesYaw
    {
        /// <summary>
        /// Keeps a pair for each line where FloatOr, given NaN as its default, returns a non-NaN
        /// value from the first field. Order and duplicate keys are kept for For to search.
        /// </summary>
        public static List<KeyValuePair<string, float>> Parse(string spec)
        {
            var result = new List<KeyValuePair<string, float>>();
            foreach (var line in SpeciesTable.Lines(spec, ','))
            {
                float yaw = SpeciesTable.FloatOr(line.Fields, 0, float.NaN, null, line.Key);
                if (float.IsNaN(yaw))
                    continue;
                result.Add(new KeyValuePair<string, float>(line.Key, yaw));
            }
            return result;
        }

        /// <summary>
        /// An exact case-insensitive key wins at once. Otherwise the longest key accepted by
        /// Species.NameMatches wins, and the earlier pair is kept on equal length. Returns NaN when
        /// nothing matches or when the input is null or empty.
        /// </summary>
        public static float For(List<KeyValuePair<string, float>> pairs, string speciesId)
        {
            if (pairs == null || string.IsNullOrEmpty(speciesId))
                return float.NaN;
            string best = null;
            float bestYaw = float.NaN;
            foreach (var kv in pairs)
            {
                if (string.IsNullOrEmpty(kv.Key))
                    continue;
                if (string.Equals(kv.Key, speciesId, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
                if (!Species.NameMatches(speciesId, kv.Key))
                    continue;
                if (best == null || kv.Key.Length > best.Length)
                {
                    best = kv.Key;
                    bestYaw = kv.Value;
                }
            }
            return bestYaw;
        }
    }

    public static class ExpeditionConfigMigration
    {
        public enum Outcome
        {
            SkipLegacyDefault,
            SkipInSync,
            SkipCkCustomized,
            Migrate,
        }

        /// <summary>
        /// Checks run in order: a legacy value still at its default is skipped first, then a legacy
        /// value already equal to the new one, then a new value that differs from its default.
        /// Legacy 5, legacyDefault 3, ck 3, ckDefault 3 gives Migrate; with ck 4 it gives
        /// SkipCkCustomized.
        /// </summary>
        public static Outcome Decide<T>(T legacy, T legacyDefault, T ck, T ckDefault)
        {
            var cmp = EqualityComparer<T>.Default;
            if (cmp.Equals(legacy, legacyDefault))
                return Outcome.SkipLegacyDefault;
            if (cmp.Equals(legacy, ck))
                return Outcome.SkipInSync;
            if (!cmp.Equals(ck, ckDefault))
                return Outcome.SkipCkCustomized;
            return Outcome.Migrate;
        }
    }

    public static class ExpeditionLog
    {
        /// <summary>
        /// Reads one scene per line and trims each line, which also removes '\r'. It skips blank
        /// and '#' lines and drops case-insensitive duplicates, so Format's header lines are
        /// skipped when the log is read back.
        /// </summary>
        public static List<string> Parse(string text)
        {
            var scenes = new List<string>();
            if (string.IsNullOrEmpty(text))
                return scenes;
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                Append(scenes, line);
            }
            return scenes;
        }

        /// <summary>
        /// Writes the two '#' header lines, then each non-empty scene followed by '\n'. Duplicates
        /// are written as given and collapse when Parse reads them.
        /// </summary>
        public static string Format(IEnumerable<string> scenes)
        {
            var sb = new StringBuilder();
            sb.Append("# Scenes whose body templates have been dumped by an expedition or in-place capture.\n");
            sb.Append("# Read at boot for [Expedition] AutoWarmAtBoot=all; safe to edit or delete.\n");
            if (scenes != null)
                foreach (var s in scenes)
                {
                    if (string.IsNullOrEmpty(s))
                        continue;
                    sb.Append(s).Append('\n');
                }
            return sb.ToString();
        }

        /// <summary>
        /// Adds the scene only if it is missing, comparing case-insensitively. Returns false for a
        /// null list, an empty scene or an existing entry, and keeps the first spelling.
        /// </summary>
        public static bool Append(List<string> scenes, string scene)
        {
            if (scenes == null || string.IsNullOrEmpty(scene))
                return false;
            foreach (var s in scenes)
                if (string.Equals(s, scene, StringComparison.OrdinalIgnoreCase))
                    return false;
            scenes.Add(scene);
            return true;
        }
    }

    public static class ExpeditionWarm
    {
        public enum Mode { Off, Needed, All }

        /// <summary>
        /// Accepts off, needed or all after trimming, in any case. Anything else, including null,
        /// returns false with mode left at Off.
        /// </summary>
        public static bool TryParseMode(string raw, out Mode mode)
        {
            mode = Mode.Off;
            string m = raw?.Trim();
            if (string.Equals(m, "off", StringComparison.OrdinalIgnoreCase)) { mode = Mode.Off; return true; }
            if (string.Equals(m, "needed", StringComparison.OrdinalIgnoreCase)) { mode = Mode.Needed; return true; }
            if (string.Equals(m, "all", StringComparison.OrdinalIgnoreCase)) { mode = Mode.All; return true; }
            return false;
        }

        /// <summary>
        /// Splits on commas and trims each part, and ExpeditionLog.Append drops empties and
        /// case-insensitive duplicates.
        /// </summary>
        public static List<string> ParseSpeciesList(string raw)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(raw)) return list;
            foreach (var part in raw.Split(','))
                ExpeditionLog.Append(list, part.Trim());
            return list;
        }

        public struct SpeciesResolve
        {
            public string Species;
            public bool HasExpeditionScenes;
            public string FirstExpeditionScene;
            public bool HasAdditiveDonor;
            public bool HasCachedTemplate;
        }

        /// <summary>
        /// A scene is needed only when the species has expedition scenes and neither an additive
        /// donor nor a cached template. An empty first scene also gives null.
        /// </summary>
        public static string NeededScene(in SpeciesResolve r)
        {
            if (!r.HasExpeditionScenes || r.HasAdditiveDonor || r.HasCachedTemplate)
                return null;
            return string.IsNullOrEmpty(r.FirstExpeditionScene) ? null : r.FirstExpeditionScene;
        }

        public enum ListOutcome { Warm, SkippedAdditive, SkippedCached, Unknown }

        public struct ListDecision
        {
            public string Species;
            public ListOutcome Outcome;
            public string Scene;
        }

        /// <summary>
        /// The additive donor is checked before the cached template, so a species with both reports
        /// SkippedAdditive. A known species with no first scene falls back to Unknown.
        /// </summary>
        public static ListDecision DecideListed(in SpeciesResolve r)
        {
            var d = new ListDecision { Species = r.Species };
            bool known = r.HasExpeditionScenes || r.HasAdditiveDonor;
            if (!known) { d.Outcome = ListOutcome.Unknown; return d; }
            if (r.HasAdditiveDonor) { d.Outcome = ListOutcome.SkippedAdditive; return d; }
            if (r.HasCachedTemplate) { d.Outcome = ListOutcome.SkippedCached; return d; }
            if (!string.IsNullOrEmpty(r.FirstExpeditionScene))
            {
                d.Outcome = ListOutcome.Warm;
                d.Scene = r.FirstExpeditionScene;
            }
            else
            {
                d.Outcome = ListOutcome.Unknown;
            }
            return d;
        }

        public sealed class PlanInput
        {
            public Mode Mode;
            public SpeciesResolve? ActivePet;
            public IEnumerable<string> ManifestScenes;
            public Func<string, bool> SceneHasUncachedKey;
            public List<SpeciesResolve> AlwaysWarm;
        }

        public sealed class Plan
        {
            public List<string> Scenes = new List<string>();
            public List<ListDecision> ListDecisions = new List<ListDecision>();
        }

        /// <summary>
        /// The mode chooses only the first group of scenes. Needed adds the active pet's needed
        /// scene, All adds each manifest scene the predicate reports as having an uncached key
        /// (both must be set), and Off adds none. AlwaysWarm species are then decided under every
        /// mode, each decision is recorded, and Warm scenes are appended without duplicates.
        /// </summary>
        public static Plan Decide(PlanInput input)
        {
            var plan = new Plan();
            if (input == null)
                return plan;

            switch (input.Mode)
            {
                case Mode.Needed:
                    if (input.ActivePet.HasValue)
                    {
                        var r = input.ActivePet.Value;
                        string s = NeededScene(in r);
                        if (s != null) ExpeditionLog.Append(plan.Scenes, s);
                    }
                    break;
                case Mode.All:
                    if (input.ManifestScenes != null && input.SceneHasUncachedKey != null)
                        foreach (var scene in input.ManifestScenes)
                            if (!string.IsNullOrEmpty(scene) && input.SceneHasUncachedKey(scene))
                                ExpeditionLog.Append(plan.Scenes, scene);
                    break;
            }

            if (input.AlwaysWarm != null)
                foreach (var alw in input.AlwaysWarm)
                {
                    var d = DecideListed(in alw);
                    plan.ListDecisions.Add(d);
                    if (d.Outcome == ListOutcome.Warm)
                        ExpeditionLog.Append(plan.Scenes, d.Scene);
                }
            return plan;
        }

        public enum WarmGate { Proceed, Wait, GiveUp }

        public struct WarmRetryPolicy
        {
            public float MaxWaitSeconds;
            public float PollSeconds;
        }

        public struct WarmRetryState
        {
            public float ElapsedSeconds;
            public int Polls;
        }

        /// <summary>
        /// When not blocked it proceeds at once, whatever the elapsed time. While blocked it waits
        /// until ElapsedSeconds reaches MaxWaitSeconds and then gives up; p.PollSeconds is not read
        /// here.
        /// </summary>
        public static WarmGate WarmRetryStep(in WarmRetryState s, bool blocked, in WarmRetryPolicy p)
        {
            if (!blocked)
                return WarmGate.Proceed;
            if (s.ElapsedSeconds >= p.MaxWaitSeconds)
                return WarmGate.GiveUp;
            return WarmGate.Wait;
        }

        /// <summary>
        /// Returns a new state. A zero or negative poll adds no time but still counts a poll.
        /// </summary>
        public static WarmRetryState WarmRetryAdvance(in WarmRetryState s, float pollSeconds)
        {
            return new WarmRetryState
            {
                ElapsedSeconds = s.ElapsedSeconds + (pollSeconds > 0f ? pollSeconds : 0f),
                Polls = s.Polls + 1,
            };
        }

        /// <summary>
        /// Replays a wait that stays blocked and returns the number of advances before a non-Wait
        /// gate, or -1 after guardSteps. With MaxWait 10 and Poll 3, elapsed 0, 3, 6 and 9 wait and
        /// 12 gives up, returning 4. A MaxWait of zero or less returns 0, while a non-positive poll
        /// with a positive MaxWait never advances time and so returns -1.
        /// </summary>
        public static int WarmRetryTerminates(in WarmRetryPolicy p, int guardSteps = 100000)
        {
            var s = default(WarmRetryState);
            for (int i = 0; i < guardSteps; i++)
            {
                var g = WarmRetryStep(in s, true, in p);
                if (g != WarmGate.Wait)
                    return i;
                s = WarmRetryAdvance(in s, p.PollSeconds);
            }
            return -1;
        }
    }
}
