// Stand-in for the engine's UnityEngine.Time: one clock advanced by the stand-in PlayerLoop (there is no time
// scale, so scaled and unscaled time are the same).
namespace UnityEngine
{
    /// <summary>Frame clocks; PlayerLoop.Step advances them.</summary>
    public static class Time
    {
        internal static double s_time;

        /// <summary>Seconds since start, at the beginning of this frame.</summary>
        public static float time => (float)s_time;

        /// <summary>Seconds the current frame advanced.</summary>
        public static float deltaTime { get; private set; }

        /// <summary>Unscaled seconds since start, at the beginning of this frame.</summary>
        public static float unscaledTime => (float)s_time;

        /// <summary>Seconds since start: the sum of the stepped deltas, so fast-forwarding moves it too.</summary>
        public static float realtimeSinceStartup => (float)s_time;

        /// <summary>Frames stepped so far.</summary>
        public static int frameCount { get; private set; }

        internal static void Advance(float delta)
        {
            frameCount++;
            deltaTime = delta;
            s_time += delta;
        }

        internal static void Reset()
        {
            s_time = 0d;
            deltaTime = 0f;
            frameCount = 0;
        }
    }
}
