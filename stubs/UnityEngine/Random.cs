// Stand-in for the engine's UnityEngine.Random: one seedable generator.
namespace UnityEngine
{
    /// <summary>Random numbers from one seedable generator.</summary>
    public static class Random
    {
        static System.Random s_rng = new System.Random(0);

        /// <summary>Restarts the sequence from <paramref name="seed"/>.</summary>
        public static void InitState(int seed) => s_rng = new System.Random(seed);

        /// <summary>0..1.</summary>
        public static float value => (float)s_rng.NextDouble();

        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>min..max-1 (min when max &lt;= min).</summary>
        public static int Range(int min, int max) => max <= min ? min : s_rng.Next(min, max);
    }
}
