using System;
using System.Collections.Generic;

namespace CompanionKit.Core
{
    /// <summary>
    /// Engine-free rules of the ranged special: which shooter to capture, which bolts a volley
    /// launched, and how each impact counts.
    /// </summary>
    public static class RangedSpecial
    {
        /// <summary>A censused shooter: its projectile's name (null = none) and its path.</summary>
        public struct ShooterCandidate
        {
            public string ProjectileName;
            public string Path;

            public ShooterCandidate(string projectileName, string path)
            {
                ProjectileName = projectileName;
                Path = path;
            }
        }

        /// <summary>
        /// Index of the first candidate with a projectile whose projectile name or path holds
        /// <paramref name="filter"/> (ignoring case); failing that, or with no filter, the first
        /// candidate with a projectile; -1 when none has one.
        /// </summary>
        public static int ChooseShooter(IReadOnlyList<ShooterCandidate> candidates, string filter)
        {
            if (candidates == null) return -1;
            int fallback = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c.ProjectileName == null) continue;
                if (string.IsNullOrEmpty(filter) || Holds(c.ProjectileName, filter) || Holds(c.Path, filter))
                    return i;
                if (fallback < 0) fallback = i;
            }
            return fallback;
        }

        private static bool Holds(string s, string part)
        {
            return s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public enum VolleyState
        {
            /// <summary>No bolt launched.</summary>
            Idle,
            /// <summary>Bolts are still flying and none has hit a valid target.</summary>
            InFlight,
            /// <summary>A bolt hit a valid target.</summary>
            Hit,
            /// <summary>Every launched bolt exploded without a valid hit.</summary>
            Missed,
        }

        public static VolleyState AssessVolley(bool resolved, int exploded, int fired)
        {
            if (resolved) return VolleyState.Hit;
            if (fired <= 0) return VolleyState.Idle;
            return exploded < fired ? VolleyState.InFlight : VolleyState.Missed;
        }

        /// <summary>A bolt was shot when its last shoot time changed across the activation.</summary>
        public static bool WasShot(float lastShootBefore, float lastShootAfter)
        {
            return lastShootAfter != lastShootBefore;
        }

        public enum ImpactOutcome
        {
            /// <summary>The volley was already resolved; the impact changes nothing.</summary>
            Ignored,
            Resolved,
            Invalid,
        }

        /// <summary>
        /// The first valid character hit resolves the volley; later impacts are ignored, and an
        /// impact with no character or an invalid one is reported as invalid.
        /// </summary>
        public static ImpactOutcome ResolveImpact(bool alreadyResolved, bool hitCharacter, bool valid)
        {
            if (alreadyResolved) return ImpactOutcome.Ignored;
            return hitCharacter && valid ? ImpactOutcome.Resolved : ImpactOutcome.Invalid;
        }
    }
}
