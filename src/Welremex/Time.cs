using System;
using System.Diagnostics;

namespace Welremex
{
    /// <summary>
    /// Monotonic time since start. The ThisFrame values are latched by the first main-thread read
    /// of each Unity frame; other threads get the value latched last.
    /// </summary>
    public static class Time
    {
        static readonly Stopwatch watch = Stopwatch.StartNew();
        static int latchedFrame = -1;
        static long latchedTicks;

        /// <summary>
        /// In TimeSpan ticks (100 ns).
        /// </summary>
        public static long TicksSinceStart { get { return watch.Elapsed.Ticks; } }

        public static double SecondsSinceStartDouble { get { return watch.Elapsed.TotalSeconds; } }

        public static long MillisecondsSinceStart { get { return watch.ElapsedMilliseconds; } }

        public static double SecondsSinceStartDoubleThisFrame { get { return TicksThisFrame / (double)TimeSpan.TicksPerSecond; } }

        public static long MillisecondsSinceStartThisFrame { get { return TicksThisFrame / TimeSpan.TicksPerMillisecond; } }

        static long TicksThisFrame
        {
            get
            {
                if (ThreadManager.IsMainThread && latchedFrame != UnityEngine.Time.frameCount)
                {
                    latchedTicks = TicksSinceStart;
                    latchedFrame = UnityEngine.Time.frameCount;
                }
                return latchedTicks;
            }
        }

        /// <summary>
        /// Local date and time, safe in file names, e.g. "2024-05-01_13-45-09".
        /// </summary>
        public static string FullTimeStamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        }
    }
}
