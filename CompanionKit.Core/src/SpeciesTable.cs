using System;
using System.Collections.Generic;
using System.Globalization;

namespace CompanionKit.Core
{
    /// <summary>
    /// "Key=field,field" entries keyed by species name, and the resolver that finds a species'
    /// entry.
    /// </summary>
    public static class SpeciesTable
    {
        public struct Entry
        {
            public string Key;
            public string[] Fields;
        }

        /// <summary>
        /// Splits <paramref name="text"/> at <paramref name="sep"/> into "Key=a,b" entries; blank
        /// entries, "#" comments and entries without "=" are skipped. Key and fields are trimmed.
        /// </summary>
        public static IEnumerable<Entry> Lines(string text, char sep)
        {
            if (string.IsNullOrEmpty(text))
                yield break;
            foreach (var raw in text.Split(sep))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                int eq = line.IndexOf('=');
                // An entry with no "=" has no fields to give, so it is dropped.
                if (eq < 0)
                    continue;
                var fields = line.Substring(eq + 1).Split(',');
                for (int i = 0; i < fields.Length; i++)
                    fields[i] = fields[i].Trim();
                yield return new Entry { Key = line.Substring(0, eq).Trim(), Fields = fields };
            }
        }

        /// <summary>
        /// The float in <paramref name="fields"/> at <paramref name="index"/> (invariant culture),
        /// else <paramref name="fallback"/>; a field that is present but not a number is reported
        /// through <paramref name="log"/>, naming <paramref name="key"/>.
        /// </summary>
        public static float FloatOr(IList<string> fields, int index, float fallback,
                                    Action<string> log, string key)
        {
            if (fields == null || index < 0 || index >= fields.Count)
                return fallback;
            string s = fields[index] == null ? "" : fields[index].Trim();
            if (s.Length == 0)
                return fallback;
            float v;
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            log?.Invoke($"'{key}': field {index} '{s}' is not a number; using {fallback}.");
            return fallback;
        }

        /// <summary>
        /// Finds the entry for <paramref name="species"/>: the trimmed key equal to it ignoring
        /// case, else the longest key that <see cref="Species.NameMatches"/> accepts (ties keep
        /// the earlier key). A substring resolution is reported through <paramref name="log"/>.
        /// </summary>
        public static bool TryResolveKey<T>(IDictionary<string, T> table, string species,
                                            out string resolvedKey, out T value,
                                            Action<string> log = null)
        {
            resolvedKey = species == null ? null : species.Trim();
            value = default(T);
            if (table == null || string.IsNullOrEmpty(resolvedKey))
                return false;

            string best = null;
            foreach (var kv in table)
            {
                if (string.Equals(kv.Key, resolvedKey, StringComparison.OrdinalIgnoreCase))
                {
                    resolvedKey = kv.Key;
                    value = kv.Value;
                    return true;
                }
                if (Species.NameMatches(resolvedKey, kv.Key) && (best == null || kv.Key.Length > best.Length))
                {
                    best = kv.Key;
                    value = kv.Value;
                }
            }
            if (best == null)
                return false;
            log?.Invoke($"'{resolvedKey}' has no exact entry; using the longest matching key '{best}'.");
            resolvedKey = best;
            return true;
        }
    }
}
