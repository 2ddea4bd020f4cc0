// A stand-in for the Unity engine: its clocks, advanced by the host once per frame. Real time is the
// sum of the frames' real lengths, so a host that feeds the wall clock's deltas gets the wall clock.
namespace UnityEngine
{
    public static class Time
    {
        private static float _timeScale = 1f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get { return _timeScale; }
            set { _timeScale = Mathf.Max(0f, value); }
        }

        internal static void BeginFrame(float realDelta)
        {
            frameCount++;
            unscaledDeltaTime = realDelta;
            unscaledTime += realDelta;
            time += realDelta * _timeScale;
        }

        internal static void Reset()
        {
            _timeScale = 1f;
            time = unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0;
        }
    }
}
