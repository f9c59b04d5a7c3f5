// Stand-in for Unity's UnityEngine.Time (the engine cannot be had here): a simulated clock that Engine.Frame advances; the real-time
// values advance by the unscaled frame time too, so runs are repeatable.
namespace UnityEngine
{
    public static class Time
    {
        static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_fixedTime, s_levelLoadTime;
        static double s_realtime;
        static int s_frameCount;
        static bool s_inFixedStep;

        public static float time => s_inFixedStep ? s_fixedTime : s_time;

        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;

        public static float unscaledTime => s_unscaledTime;

        public static float unscaledDeltaTime => s_unscaledDeltaTime;

        public static float realtimeSinceStartup => (float)s_realtime;

        public static int frameCount => s_frameCount;

        public static float timeScale { get; set; } = 1f;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>
        /// Only stored here: Advance uses the delta it is given as is, while Unity caps deltaTime
        /// at this value.
        /// </summary>
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        internal static void Advance(float unscaledDelta)
        {
            s_frameCount++;
            s_unscaledDeltaTime = unscaledDelta;
            s_deltaTime = unscaledDelta * timeScale;
            s_time += s_deltaTime;
            s_unscaledTime += unscaledDelta;
            s_realtime += unscaledDelta;
        }

        internal static void BeginFixedStep(float step)
        {
            s_fixedTime += step;
            s_inFixedStep = true;
        }

        internal static void EndFixedStep() => s_inFixedStep = false;

        internal static void MarkLevelLoad() => s_levelLoadTime = s_time;
    }
}
