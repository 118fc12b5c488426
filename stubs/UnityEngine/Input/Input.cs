// Stand-in for Unity's UnityEngine.Input: no device; keys, buttons and the mouse only change through UnityEngine.StandIn.Engine.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only SetKey and SetButton change state. A press counts as down until EndFrame clears it, and
    /// GetAxisRaw always returns 0, unlike Unity.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<string> held = new HashSet<string>();
        static readonly HashSet<string> down = new HashSet<string>();

        public static Vector3 mousePosition { get; internal set; }
        public static bool anyKey => held.Count > 0;

        public static bool GetKey(KeyCode key) => held.Contains(key.ToString());
        public static bool GetKeyDown(KeyCode key) => down.Contains(key.ToString());
        public static bool GetButtonDown(string buttonName) => down.Contains("button:" + buttonName);
        public static float GetAxisRaw(string axisName) => 0f;

        internal static void SetKey(KeyCode key, bool value) => Set(key.ToString(), value);
        internal static void SetButton(string name, bool value) => Set("button:" + name, value);

        static void Set(string name, bool value)
        {
            if (value && held.Add(name))
            {
                down.Add(name);
            }
            else if (!value)
            {
                held.Remove(name);
            }
        }

        internal static void EndFrame() => down.Clear();

        internal static void Reset()
        {
            held.Clear();
            down.Clear();
            mousePosition = Vector3.zero;
        }
    }
}
