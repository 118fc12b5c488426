using System;
using System.Runtime.InteropServices;

namespace Meshing
{
    /// <summary>
    /// Helpers for the unmanaged meshing buffers.
    /// </summary>
    public static unsafe class AtlasHelper
    {
        /// <summary>
        /// Frees memory from Marshal.AllocHGlobal; null pointers are skipped.
        /// </summary>
        public static void SaferFree(void* pointer)
        {
            if (pointer != null)
                Marshal.FreeHGlobal((IntPtr)pointer);
        }
    }
}
