// Stand-in for the Unity engine (UnityEngine): Time (simulated clock advanced by Engine.Frame).
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_fixedTime, s_unscaledTime;
        internal static float s_delta, s_unscaledDelta;
        internal static bool s_inFixed;

        /// Inside a fixed step these give the fixed clock, as in the engine.
        public static float time => (float)(s_inFixed ? s_fixedTime : s_time);
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_delta;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float dt)
        {
            s_unscaledDelta = dt;
            s_unscaledTime += dt;
            s_delta = dt;
            s_time += s_delta;
        }

        internal static void Reset()
        {
            s_time = s_fixedTime = s_unscaledTime = 0;
            s_delta = s_unscaledDelta = 0f;
            s_inFixed = false;
            fixedDeltaTime = 0.02f;
        }
    }
}
