// Stand-in for Unity's quality, render and graphics settings: they keep what is set; nothing renders.
namespace UnityEngine
{
    public enum FogMode
    {
        Linear = 1,
        Exponential,
        ExponentialSquared
    }

    public enum AnisotropicFiltering
    {
        Disable,
        Enable
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static float shadowCascade2Split { get; set; } = 1f / 3f;
        public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.0667f, 0.2f, 0.4667f);
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// Follows Screen.width; Unity gives the display's native width, which Screen.SetResolution
        /// does not change.
        /// </summary>
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
    }
}

namespace UnityEngine.Rendering
{
    public enum BuiltinShaderType
    {
        DeferredReflections = 1
    }

    public enum BuiltinShaderMode
    {
        Disabled
    }

    public static class GraphicsSettings
    {
        /// <summary>
        /// Stores nothing; Unity keeps the mode for built-in rendering.
        /// </summary>
        public static void SetShaderMode(BuiltinShaderType type, BuiltinShaderMode mode)
        {
        }
    }
}
