// Stand-in for the engine's clock (UnityEngine.Time). It moves only with Frames.Step: game time by
// the frame's length times timeScale, unscaled and "real" time by the frame's length.
namespace UnityEngine
{
    public static class Time
    {
        static double now, fixedNow, unscaledNow;
        static float frameDelta, frameUnscaled;
        internal static bool inFixed;

        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        // Inside FixedUpdate the engine answers the fixed step's values.
        public static float time => (float)(inFixed ? fixedNow : now);
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        public static float fixedTime => (float)fixedNow;
        public static float unscaledDeltaTime => frameUnscaled;
        public static float unscaledTime => (float)unscaledNow;
        public static float realtimeSinceStartup => (float)unscaledNow;

        internal static double timeD => now;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            frameUnscaled = dt;
            frameDelta = dt * timeScale;
            unscaledNow += dt;
            now += frameDelta;
        }

        // One fixed step, if game time has reached it.
        internal static bool NextFixed()
        {
            if (fixedDeltaTime <= 0f || fixedNow + fixedDeltaTime > now + 1e-7) return false;
            fixedNow += fixedDeltaTime;
            return true;
        }
    }
}
