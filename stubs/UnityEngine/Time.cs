// Stand-in for the game engine's clock (UnityEngine.Time), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// Frame clock, advanced by EngineLoop.RunFrame. Scaled time (time, deltaTime) advances by the
    /// frame's delta times timeScale; unscaled time by the frame's delta.
    /// </summary>
    public static class Time
    {
        internal static double timeValue;
        internal static double unscaledValue;

        public static float deltaTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        public static float timeScale { get; set; } = 1f;

        public static float time => (float)timeValue;

        public static float unscaledTime => (float)unscaledValue;

        public static double unscaledTimeAsDouble => unscaledValue;

        /// <summary>Number of frames begun; 0 before the first frame.</summary>
        public static int frameCount { get; internal set; }
    }
}
