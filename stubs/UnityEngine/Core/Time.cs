// Stand-in for Unity's UnityEngine.Time: frame time advanced by UnityEngine.StandIn.Engine.Step.
namespace UnityEngine
{
    public static class Time
    {
        static float delta;
        internal static bool inFixedStep;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta * timeScale;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static int renderedFrameCount => frameCount;

        internal static void Advance(float seconds)
        {
            delta = seconds;
            time += seconds * timeScale;
            unscaledTime += seconds;
            frameCount++;
        }

        internal static void Reset()
        {
            delta = 0f;
            time = unscaledTime = fixedTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            // frameCount runs on: as in Unity it never repeats within a process, so what the
            // program keeps per frame (e.g. a time read once a frame) is not taken for this frame.
            inFixedStep = false;
        }
    }
}
