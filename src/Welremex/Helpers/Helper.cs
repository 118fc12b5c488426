using System;
using UnityEngine;

namespace Welremex.Helpers
{
    /// <summary>
    /// Small helpers without a better home.
    /// </summary>
    public static class Helper
    {
        public static void ForceGarbageCollect()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Turns a global shader keyword on or off.
        /// </summary>
        public static void SetShaderKeyword(string keyword, bool enabled)
        {
            if (enabled)
            {
                Shader.EnableKeyword(keyword);
            }
            else
            {
                Shader.DisableKeyword(keyword);
            }
        }

        public static void Swap<T>(ref T a, ref T b)
        {
            T temp = a;
            a = b;
            b = temp;
        }
    }
}
