/*
 * Checks species name matching and the table helpers the harvest and the template cache use.
 * TryResolveKey tries a trimmed, case-insensitive exact key first, then the longest key contained
 * in the asked name, and reports the fuzzy case through the optional note callback. MatchRank
 * scores names 2, 1 or 0. Lines and FloatOr cover parsing the table text.
 */
using System.Collections.Generic;
using CompanionKit.Core;
using Xunit;

namespace CompanionKit.Tests.Core
{
    /// <summary>Species naming and the table resolver the harvest and template cache rest on.</summary>
    public class SpeciesRulesTests
    {
        /// <summary>
        /// The long third key contains "Alpha Hyena", so the cases can show an exact or shorter
        /// contained key winning over it.
        /// </summary>
        private static readonly Dictionary<string, int> Table = new Dictionary<string, int>
        {
            { "Hyena", 1 }, { "Alpha Hyena", 2 }, { "Alpha Hyena Matriarch Of The Long Plains", 3 },
        };

        [Theory]
        [InlineData("  alpha hyena ", "Alpha Hyena", 2, false)]  // exact beats a longer key
        [InlineData("Alpha Hyena Brute", "Alpha Hyena", 2, true)]  // longest contained key wins
        public void TryResolveKey_ExactFirstThenLongestContainedKey(string asked, string key, int value,
                                                                    bool noted)
        {
            var notes = new List<string>();
            Assert.True(SpeciesTable.TryResolveKey(Table, asked, out var resolved, out var got, notes.Add));
            Assert.Equal(key, resolved);
            Assert.Equal(value, got);
            // A note is logged only for the contained-key match, never for an exact one.
            Assert.Equal(noted ? 1 : 0, notes.Count);
        }

        [Fact]
        public void TryResolveKey_FailsWhenNoKeyIsContained()
        {
            // "Hyen" contains no key; a key that merely contains the asked name does not match.
            Assert.False(SpeciesTable.TryResolveKey(Table, "Hyen", out _, out int _));
            Assert.False(SpeciesTable.TryResolveKey(Table, " ", out _, out int _));
        }

        [Theory]
        [InlineData("Alpha Hyena", " alpha hyena", 2)]
        [InlineData("Alpha Hyena", "hyena", 1)]
        [InlineData("Hyena", "Alpha Hyena", 0)]
        [InlineData("Hyena", "", 0)]
        public void MatchRank_ExactSubstringOrNone(string name, string query, int rank)
        {
            Assert.Equal(rank, Species.MatchRank(name, query));
        }

        [Fact]
        public void Lines_SkipsCommentsBlanksAndEntriesWithoutKeySeparator()
        {
            // " junk " has no '=', so it is skipped along with the comment and the blank line. The
            // key and each comma-separated field are trimmed.
            var lines = new List<SpeciesTable.Entry>(SpeciesTable.Lines("# c\n\n junk \n Wolf = A , B \n", '\n'));
            var only = Assert.Single(lines);
            Assert.Equal("Wolf", only.Key);
            Assert.Equal(new[] { "A", "B" }, only.Fields);
        }

        [Fact]
        public void FloatOr_ReportsAnUnparsableFieldAndFallsBack()
        {
            var notes = new List<string>();
            // Index 1 parses. Unparsable "x" at index 0 falls back to 7 and adds a note. Index 3
            // is out of range and falls back silently, so exactly one note, naming the key, is
            // expected.
            Assert.Equal(-1.5f, SpeciesTable.FloatOr(new[] { "x", "-1.5" }, 1, 7f, notes.Add, "Wolf"));
            Assert.Equal(7f, SpeciesTable.FloatOr(new[] { "x" }, 0, 7f, notes.Add, "Wolf"));
            Assert.Equal(7f, SpeciesTable.FloatOr(new[] { "x" }, 3, 7f, notes.Add, "Wolf"));
            Assert.Contains("Wolf", Assert.Single(notes));
        }
    }
}
