// Stand-in for Unity's UnityEngine.Time (advanced once per frame by PlayerLoopStandIn).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        public static float timeScale { get; set; } = 1f;

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        /// <summary>
        /// Internal here, unlike Unity's public Time.frameCount.
        /// </summary>
        internal static int frameCount { get; set; }
    }
}
