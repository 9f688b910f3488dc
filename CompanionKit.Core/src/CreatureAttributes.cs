/*
 * Holds a creature's scalar stats and three per-type arrays indexed 0 to TypeCount-1, and converts
 * them to and from a compact semicolon-separated text. Flatten writes key=value for non-zero
 * scalars and key=index:value,... for non-zero array entries, using round-trip invariant
 * formatting. Parse reads the same keys back and leaves omitted values at zero. DistributeTotal
 * rescales a damage profile to a new total, and Clone gives the copy its own arrays.
 */
using System;
using System.Globalization;
using System.Text;

namespace CompanionKit.Core
{
    public sealed class CreatureAttributes
    {
        public const int TypeCount = 9;

        /// <summary>
        /// Clone copies exactly TypeCount elements from each of these public arrays, so replacing
        /// one with a shorter array makes Clone throw.
        /// </summary>
        public float[] Resist = new float[TypeCount];
        public float[] Protection = new float[TypeCount];
        public float[] Damage = new float[TypeCount];

        public float MaxHealth;
        public float MoveSpeed;
        public float Impact;
        public float ImpactResistance;
        public float Barrier;
        public float ProtectionAll;

        /// <summary>
        /// Sums every entry, negatives included, so HasDamage is true only when the net total is
        /// positive.
        /// </summary>
        public float DamageTotal
        {
            get
            {
                float t = 0f;
                for (int i = 0; i < Damage.Length; i++) t += Damage[i];
                return t;
            }
        }

        public bool HasDamage { get { return DamageTotal > 0f; } }

        public CreatureAttributes Clone()
        {
            var c = new CreatureAttributes
            {
                MaxHealth = MaxHealth, MoveSpeed = MoveSpeed, Impact = Impact,
                ImpactResistance = ImpactResistance, Barrier = Barrier, ProtectionAll = ProtectionAll,
            };
            Array.Copy(Resist, c.Resist, TypeCount);
            Array.Copy(Protection, c.Protection, TypeCount);
            Array.Copy(Damage, c.Damage, TypeCount);
            return c;
        }

        public float[] DistributeTotal(float total)
        {
            return DistributeTotal(Damage, total, TypeCount);
        }

        // Spreads total over the positive entries of profile in proportion to them, so the
        // per-type values sum to the requested total.
        // Null/empty/all-zero profile has no shape to keep, so it collapses to the untyped (index 0)
        // shape.
        public static float[] DistributeTotal(float[] profile, float total, int typeCount)
        {
            // Clamping keeps index 0 valid for the untyped fallback below.
            if (typeCount < 1) typeCount = 1;
            var dist = new float[typeCount];
            int n = profile == null ? 0 : Math.Min(typeCount, profile.Length);
            float sum = 0f;
            for (int i = 0; i < n; i++) if (profile[i] > 0f) sum += profile[i];
            if (sum <= 0f) { dist[0] = total; return dist; }
            // For profile [0, 2, 6] and total 40, sum is 8 and k is 5, giving [0, 10, 30]. Zero
            // and negative entries get 0, and entries at or past typeCount are ignored.
            float k = total / sum;
            for (int i = 0; i < n; i++) if (profile[i] > 0f) dist[i] = profile[i] * k;
            return dist;
        }

        /// <summary>
        /// Produces text such as hp=120;res=2:0.5;dmg=0:10,3:4. Zero values are omitted, and the R
        /// invariant format keeps floats exact and culture-independent so Parse reads them back
        /// unchanged.
        /// </summary>
        public string Flatten()
        {
            var sb = new StringBuilder();
            Scalar(sb, "hp", MaxHealth);
            Scalar(sb, "spd", MoveSpeed);
            Scalar(sb, "imp", Impact);
            Scalar(sb, "impres", ImpactResistance);
            Scalar(sb, "bar", Barrier);
            Scalar(sb, "protall", ProtectionAll);
            Sparse(sb, "res", Resist);
            Sparse(sb, "prot", Protection);
            Sparse(sb, "dmg", Damage);
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for blank input or when no key yielded a parsed value. Tokens without '=',
        /// tokens with an empty key, and unknown keys are skipped, and a repeated key overwrites
        /// the earlier value. A scalar that fails to parse is still written as 0 through the out
        /// argument, so it resets any earlier value.
        /// </summary>
        public static CreatureAttributes Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var a = new CreatureAttributes();
            bool any = false;
            foreach (var tok in s.Split(';'))
            {
                int eq = tok.IndexOf('=');
                if (eq <= 0) continue;
                string key = tok.Substring(0, eq).Trim();
                string val = tok.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "hp": any |= TryF(val, out a.MaxHealth); break;
                    case "spd": any |= TryF(val, out a.MoveSpeed); break;
                    case "imp": any |= TryF(val, out a.Impact); break;
                    case "impres": any |= TryF(val, out a.ImpactResistance); break;
                    case "bar": any |= TryF(val, out a.Barrier); break;
                    case "protall": any |= TryF(val, out a.ProtectionAll); break;
                    case "res": any |= ParseSparse(val, a.Resist); break;
                    case "prot": any |= ParseSparse(val, a.Protection); break;
                    case "dmg": any |= ParseSparse(val, a.Damage); break;
                }
            }
            return any ? a : null;
        }

        private static void Scalar(StringBuilder sb, string key, float v)
        {
            if (v == 0f) return;
            if (sb.Length > 0) sb.Append(';');
            sb.Append(key).Append('=').Append(v.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void Sparse(StringBuilder sb, string key, float[] values)
        {
            // first turns true once the key prefix has been written, and each later entry is
            // preceded by a comma. An all-zero array writes nothing.
            bool first = false;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == 0f) continue;
                if (!first)
                {
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(key).Append('=');
                    first = true;
                }
                else sb.Append(',');
                sb.Append(i.ToString(CultureInfo.InvariantCulture))
                  .Append(':')
                  .Append(values[i].ToString("R", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Reads index:value pairs into the array. It skips pairs with no index, an unparsable or
        /// out-of-range index, or an unparsable value, and returns true if any entry was stored.
        /// Entries that are not mentioned keep their current values.
        /// </summary>
        private static bool ParseSparse(string list, float[] into)
        {
            bool any = false;
            foreach (var elem in list.Split(','))
            {
                int c = elem.IndexOf(':');
                if (c <= 0) continue;
                int idx;
                float v;
                if (!int.TryParse(elem.Substring(0, c), NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out idx)) continue;
                if (idx < 0 || idx >= into.Length) continue;
                if (!TryF(elem.Substring(c + 1), out v)) continue;
                into[idx] = v;
                any = true;
            }
            return any;
        }

        private static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
