// Stand-in for the Unity engine (UnityEngine): a driven clock; Engine.Frame advances it by a fixed step.
namespace UnityEngine
{
    public static class Time
    {
        public const float Step = 1f / 60f;

        internal static float s_Time;
        internal static float s_UnscaledTime;
        internal static float s_LevelLoadTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        internal static float s_TimeScale = 1f;

        public static float time
        {
            get { return s_Time; }
        }

        public static float deltaTime
        {
            get { return s_DeltaTime; }
        }

        public static float unscaledTime
        {
            get { return s_UnscaledTime; }
        }

        public static float unscaledDeltaTime
        {
            get { return s_UnscaledDeltaTime; }
        }

        public static float realtimeSinceStartup
        {
            // Unity measures real elapsed time here; the stub returns the stepped unscaled clock,
            // so it only moves when frames advance.
            get { return s_UnscaledTime; }
        }

        public static float timeSinceLevelLoad
        {
            get { return s_Time - s_LevelLoadTime; }
        }

        public static float fixedUnscaledTime
        {
            get { return s_UnscaledTime; }
        }

        public static int frameCount
        {
            get { return s_FrameCount; }
        }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        internal static void Advance()
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = Step;
            s_DeltaTime = Step * s_TimeScale;
            s_UnscaledTime += s_UnscaledDeltaTime;
            s_Time += s_DeltaTime;
        }

        internal static void ResetClock()
        {
            s_Time = 0f;
            s_UnscaledTime = 0f;
            s_LevelLoadTime = 0f;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_FrameCount = 0;
            s_TimeScale = 1f;
        }
    }
}
