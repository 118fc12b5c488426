// Stand-in for Unity's UnityEngine.SystemInfo: this machine's OS, CPU and memory; a null graphics device.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Reports this process's OS, CPU count and memory. Graphics values are fixed to a null device,
    /// operatingSystemFamily is always Linux and processorFrequency is always 0, whatever the
    /// machine.
    /// </summary>
    public enum OperatingSystemFamily
    {
        Linux = 3
    }

    public static class SystemInfo
    {
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsDeviceID => 0;
        public static string graphicsDeviceName => "Null Device";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 0;
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystemFamily.Linux;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
        public static bool supports2DArrayTextures => true;
        public static bool supports3DTextures => false;
        public static bool supportsComputeShaders => false;
        public static bool supportsInstancing => true;
    }
}
