// Stand-in for Unity's Time (UnityEngine): a clock advanced only by the frame driver (Engine.RunFrame).
namespace UnityEngine
{
    public static class Time
    {
        internal static double now;
        internal static double unscaledNow;
        static float delta;

        public static float time => (float)now;
        public static double timeAsDouble => now;
        public static float unscaledTime => (float)unscaledNow;
        public static float deltaTime => delta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }

        /// <summary>
        /// Both clocks advance by the same dt, since this stub has no timeScale, unlike Unity.
        /// </summary>
        internal static void Advance(float dt)
        {
            now += dt;
            unscaledNow += dt;
            delta = dt;
            frameCount++;
        }

        internal static void SetDelta(float dt) { delta = dt; }

        internal static void Reset()
        {
            now = 0;
            unscaledNow = 0;
            delta = 0f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
        }
    }
}
