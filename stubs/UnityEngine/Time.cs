// Stand-in for the engine's UnityEngine.Time: clocks advanced by the stand-in PlayerLoop.
namespace UnityEngine
{
    /// <summary>Frame clocks; PlayerLoop.Step advances them.</summary>
    public static class Time
    {
        static float s_timeScale = 1f;
        internal static double s_time;
        internal static double s_unscaledTime;

        /// <summary>Scaled seconds since start, at the beginning of this frame.</summary>
        public static float time => (float)s_time;

        /// <summary>Scaled seconds the current frame advanced.</summary>
        public static float deltaTime { get; private set; }

        /// <summary>Unscaled seconds since start, at the beginning of this frame.</summary>
        public static float unscaledTime => (float)s_unscaledTime;

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>Seconds since start: the sum of the stepped deltas, so fast-forwarding moves it too.</summary>
        public static float realtimeSinceStartup => (float)s_unscaledTime;

        /// <summary>Frames stepped so far.</summary>
        public static int frameCount { get; private set; }

        /// <summary>Scale applied to deltaTime and time.</summary>
        public static float timeScale
        {
            get => s_timeScale;
            set => s_timeScale = value < 0f ? 0f : value;
        }

        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            deltaTime = delta * s_timeScale;
            s_unscaledTime += delta;
            s_time += deltaTime;
        }

        internal static void Reset()
        {
            s_time = s_unscaledTime = 0d;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            s_timeScale = 1f;
        }
    }
}
