using System;

namespace CompanionKit.Core
{
    public static class Species
    {
        /// <summary>
        /// Same name once both sides are trimmed, ignoring case; a null or blank side never
        /// matches.
        /// </summary>
        public static bool NameEquals(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when <paramref name="name"/> contains the trimmed <paramref name="key"/>, ignoring
        /// case, so "Alpha Hyena" matches the key "Hyena" but not the other way round.
        /// </summary>
        public static bool NameMatches(string name, string key)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(key))
                return false;
            return name.IndexOf(key.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// 2 for an equal name, 1 when the name only contains the query, 0 otherwise.
        /// </summary>
        public static int MatchRank(string name, string query)
        {
            if (NameEquals(name, query)) return 2;
            return NameMatches(name, query) ? 1 : 0;
        }
    }
}
