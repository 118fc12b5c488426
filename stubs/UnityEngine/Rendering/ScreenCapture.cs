// Stand-in for Unity's UnityEngine.ScreenCapture: nothing is rendered, so the screenshot is a blank PNG of the screen's size.
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int scale = superSize < 1 ? 1 : superSize;
            Texture2D blank = new Texture2D(Screen.width * scale, Screen.height * scale, TextureFormat.RGB24, false);
            File.WriteAllBytes(filename, blank.EncodeToPNG());
        }
    }
}
