// Stand-in for Unity's UnityEngine.Screen: a fixed 1920x1080 display that keeps what is set.
namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, SetResolution changes width and height at once, and it ignores the refresh
    /// rate.
    /// </summary>
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static Resolution[] resolutions => new[] { new Resolution { width = 1920, height = 1080, refreshRate = 60 } };

        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate = 0)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }
}
