// Stand-in for Unity's immediate-mode UnityEngine.GUILayout: nothing is drawn or clicked.
namespace UnityEngine
{
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, string text)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginVertical()
        {
        }

        public static void EndVertical()
        {
        }

        public static void Space(float pixels)
        {
        }

        /// <summary>
        /// Never reports a click, unlike Unity's button.
        /// </summary>
        public static bool Button(string text) => false;
        public static bool Toggle(bool value, string text) => value;
    }
}
