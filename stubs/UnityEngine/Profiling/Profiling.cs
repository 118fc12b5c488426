// Stand-in for Unity's UnityEngine.Profiling: samplers and the profiler switch, recording nothing.
namespace UnityEngine.Profiling
{
    public class CustomSampler
    {
        public static CustomSampler Create(string name) => new CustomSampler();

        public void Begin()
        {
        }

        public void End()
        {
        }
    }

    public static class Profiler
    {
        public static bool supported => false;
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static string logFile { get; set; }
    }
}
