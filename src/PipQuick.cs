/*
 * Wraps the native pip_quick library: noise sampling, light-world storage, flood-fill light jobs
 * and ambient ray tracing are all done in native code and reached through the Native P/Invoke
 * class. Native objects are held as opaque IntPtr handles inside disposable wrappers (LightWorld,
 * LightJobBuffer, AmbientJobPrimaryBuffer), and every wrapper method checks its handle and throws
 * ObjectDisposedException once it has been zeroed. A LightWorld is created first and filled chunk
 * by chunk, then its pointer is passed into light propagation and ambient tracing, so it must stay
 * undisposed while those calls run. Arrays are pinned with fixed only for the length of each
 * native call.
 */
using Welremex;
using Welremex.Collections;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;
using BoundsInt = Welremex.BoundsInt;

public static class PipQuick
{
    /// <summary>
    /// Both pointers go straight to native code with no length, so the caller must supply buffers
    /// of whatever size the native side expects.
    /// </summary>
    public unsafe static void LerpTerrainRoughSamples(float* source, float* goal)
    {
        PipQuick.Native.pip_lerp_roughs(source, goal);
    }

    public unsafe static void LerpMetaBiomes(float x, float z, float* metaBiomeChunk, float* results)
    {
        PipQuick.Native.pip_lerp_metabiomes(x, z, metaBiomeChunk, results);
    }

    public static float SampleSimplex2D(float x, float y)
    {
        return PipQuick.Native.pip_simplex_2d(x, y);
    }

    /// <summary>
    /// x04y04 is read and result4 is written by native code; no bounds are checked on this side.
    /// </summary>
    public static unsafe void SampleSimplex2DQuad(float* x04y04, float* result4)
    {
        Native.pip_simplex_2d_quad(x04y04, result4);
    }

    /// <summary>
    /// The layout must match the native struct byte for byte, because pip_ambient_get_debug_ray
    /// returns it by value: start fills bytes 0-11, end bytes 12-23, Weight bytes 24-27 and the
    /// 4-byte Color32 bytes 28-31, for 32 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct DebugRay
    {
        [FieldOffset(0)] public Vector3Int start;
        [FieldOffset(12)] public Vector3Int end;
        [FieldOffset(24)] public float Weight;
        [FieldOffset(28)] public Color32 Color;
    }

    public class AmbientJobPrimaryBuffer : IDisposable
    {
        /// <summary>
        /// Opaque native handle, zeroed once freed; every public member checks it before use.
        /// </summary>
        private IntPtr ptr;
        private bool disposedValue;

        public AmbientJobPrimaryBuffer()
        {
            this.ptr = Native.pip_allocate_ambientjobprimarybuffer();
        }

        public int DebugRayCount {
            get {
                if (ptr == IntPtr.Zero) {
                    throw new ObjectDisposedException("AmbientJobPrimaryBuffer");
                }
                return Native.pip_ambient_get_debug_ray_count(ptr);
            }
        }

        public DebugRay GetDebugRay(int idx) {
            if (ptr == IntPtr.Zero) {
                throw new ObjectDisposedException("AmbientJobPrimaryBuffer");
            }
            return Native.pip_ambient_get_debug_ray(ptr, idx);
        }

        public float GetDebugTiming(int idx)
        {
            if (ptr == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AmbientJobPrimaryBuffer");
            }
            return Native.pip_ambient_get_debug_timing(ptr, idx);
        }

        /// <summary>
        /// Hands this buffer and the light world's handle to native tracing and returns its float
        /// result; lightworld.ToPointer throws if that world was already disposed.
        /// </summary>
        public float TraceVisibles(
            Vector3Int position, LightWorld lightworld, Vector3 sunDir, int jobIdx)
        {
            if (ptr == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AmbientJobPrimaryBuffer");
            }
            IntPtr lightworldPtr = lightworld.ToPointer();
            return Native.pip_ambient_trace_visibles(ptr, lightworldPtr, position, sunDir, jobIdx);
        }

        /// <summary>
        /// Calls to this method are removed by the compiler unless UNITY_EDITOR is defined, so it
        /// costs nothing in player builds.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        public void DebugDrawVisibles(Vector3 middlePos)
        {
            if (ptr == IntPtr.Zero)
            {
                throw new ObjectDisposedException("AmbientJobPrimaryBuffer");
            }
            // The count is read once, so every index passed to GetDebugRay falls inside the range
            // the native buffer reported.
            int len = DebugRayCount;
            for (int i = 0; i < len; i++)
            {
                DebugRay ray = GetDebugRay(i);
                // Ray ends are converted with FloatingOrigin.RealToFake before drawing; the raw
                // coordinates are not passed to Debug.DrawLine.
                Vector3 start = FloatingOrigin.RealToFake(ray.start).Vector;
                Vector3 end = FloatingOrigin.RealToFake(ray.end).Vector;
                // Multiplying the colour by Weight scales all four channels, alpha included, so a
                // weight of 0.5 turns (1, 0.5, 0, 1) into (0.5, 0.25, 0, 0.5).
                UnityEngine.Debug.DrawLine(start, end, (Color)(ray.Color) * ray.Weight, -1f, true);
            }
        }

        public IntPtr ToPointer() {
            if (ptr == IntPtr.Zero) {
                throw new ObjectDisposedException("AmbientJobPrimaryBuffer");
            }
            return ptr;
        }

        /// <summary>
        /// The native buffer is freed on both the explicit path and the finalizer path; the
        /// finalizer path also logs a leak warning. disposedValue makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (!disposing)
                {
                    Log.WriteWarning("Leaked type AmbientJobPrimaryBuffer");
                }
                if (ptr != IntPtr.Zero)
                {
                    Native.pip_free_ambientjobprimarybuffer(ptr);
                    ptr = IntPtr.Zero;
                }
                disposedValue = true;
            }
        }

        ~AmbientJobPrimaryBuffer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Native memory is already released, so the finalizer does not need to run again.
            GC.SuppressFinalize(this);
        }
    }

    public class LightWorld : IDisposable
    {
        private IntPtr lightWorldPtr;
        private bool disposedValue;

        /// <summary>
        /// The only way to create a LightWorld, since the constructor is private; the handle comes
        /// straight from the native allocator.
        /// </summary>
        public static LightWorld New()
        {
            return new LightWorld {
                lightWorldPtr = Native.pip_allocate_lightworld(),
            };
        }

        private LightWorld() {
        }

        public IntPtr ToPointer()
        {
            if (this.lightWorldPtr == IntPtr.Zero)
            {
                throw new ObjectDisposedException("LightWorld");
            }
            return this.lightWorldPtr;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (!disposing)
                {
                    Log.WriteWarning("Leaked type LightWorld");
                }
                if (this.lightWorldPtr != IntPtr.Zero)
                {
                    Native.pip_free_lightworld(this.lightWorldPtr);
                    this.lightWorldPtr = IntPtr.Zero;
                }
                this.disposedValue = true;
            }
        }

        ~LightWorld() {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Size 3 with Value at offset 2 leaves no padding, so an array of these has a 3-byte stride,
    /// which the native chunk loader reads as a flat array.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 3)]
    public struct LightRLERun
    {
        [FieldOffset(0)] public ushort Amount;
        [FieldOffset(2)] public byte Value;
    }

    /// <summary>
    /// world.ToPointer throws ObjectDisposedException for a disposed world, and a null world gives
    /// a NullReferenceException before any native call.
    /// </summary>
    public static byte GetLightWorldValue(Vector3Int position, LightWorld world)
    {
        return Native.pip_get_lightworld_block(position, world.ToPointer());
    }

    public static void UpdateLightWorldValue(Vector3Int position, byte newValue, LightWorld world)
    {
        Native.pip_update_lightworld_block(position, newValue, world.ToPointer());
    }

    /// <summary>
    /// The backing array is pinned only for the native call. runs.Count is passed as the run count
    /// rather than the array length, and a null or empty array yields a null pointer from fixed.
    /// </summary>
    public static unsafe void AddLightWorldChunk(
        Vector3Int position, StructList<LightRLERun> runs, LightWorld world)
    {
        fixed (LightRLERun* arr = runs.GetArrayUnsafe())
        {
            Native.pip_update_lightworld_new_chunk(position, arr, runs.Count, world.ToPointer());
        }
    }

    public static void RemoveLightWorldChunk(Vector3Int position, LightWorld world)
    {
        Native.pip_update_lightworld_remove_chunk(position, world.ToPointer());
    }

    /// <summary>
    /// Scratch buffer for flood-fill light jobs: starters are inserted, Propagate or
    /// PropagateMovable spreads them through a LightWorld, and ResetContent clears the buffer for
    /// reuse.
    /// </summary>
    public class LightJobBuffer : IDisposable
    {
        private IntPtr lightBufferPtr;
        private bool disposedValue;

        public LightJobBuffer() {
            lightBufferPtr = Native.pip_allocate_lightjobbuffer();
        }

        public void ResetContent()
        {
            if (lightBufferPtr == IntPtr.Zero)
            {
                throw new ObjectDisposedException("LightJobBuffer");
            }
            Native.pip_reset_light_buffer(lightBufferPtr);
        }

        /// <summary>
        /// The colors array is pinned and passed as a raw pointer, so it must not be null or
        /// shorter than native code expects. oneOverRadius is scaled by 255 before the call, e.g.
        /// 0.25 becomes 63.75.
        /// </summary>
        public unsafe void InsertStarter(
            Vector3Int position, float val, UnityEngine.Color32[] colors,
            byte transparency, float oneOverRadius)
        {
            if (lightBufferPtr == IntPtr.Zero)
            {
                throw new ObjectDisposedException("LightJobBuffer");
            }
            fixed (Color32* c = colors) {
                Native.pip_floodfill_starter(
                    lightBufferPtr, val, position, transparency, c, oneOverRadius * 255f);
            }
        }

        /// <summary>
        /// Runs the native flood fill with this buffer and the given light world. The native side
        /// writes the resulting bounds into the two ref vectors, which are returned as a BoundsInt.
        /// </summary>
        public unsafe BoundsInt Propagate(
            UnityEngine.Color32[] colors, Vector3Int minimumCorner,
            float directionality, LightWorld lightWorld, float oneOverRadius)
        {
            if (lightBufferPtr == IntPtr.Zero)
            {
                throw new ObjectDisposedException("LightJobBuffer");
            }
            // Starting values for the ref bounds; whatever the native call writes into them is
            // returned.
            Vector3Int bounds_min = new Vector3Int(16, 16, 16);
            Vector3Int bounds_max = new Vector3Int(16, 16, 16);
            fixed (Color32* color32Ptr = colors)
            {
                // oneOverRadius is scaled by 255 here just as in InsertStarter, so both calls pass
                // the native code the same scaler for one light.
                Native.pip_floodfill_buffer(
                    minimumCorner, directionality,
                    ref bounds_min, ref bounds_max,
                    lightWorld.ToPointer(), lightBufferPtr, oneOverRadius * 255f, color32Ptr);
            }
            return new BoundsInt(bounds_min, bounds_max);
        }

        /// <summary>
        /// Same as Propagate, but the native movable variant takes no directionality or radius
        /// scaler.
        /// </summary>
        public unsafe BoundsInt PropagateMovable(
            Color32[] colors, Vector3Int minimumCorner, LightWorld lightWorld)
        {
            if (lightBufferPtr == IntPtr.Zero)
            {
                throw new ObjectDisposedException("LightJobBuffer");
            }
            Vector3Int bounds_min = new Vector3Int(16, 16, 16);
            Vector3Int bounds_max = new Vector3Int(16, 16, 16);
            fixed (Color32* color32Ptr = colors)
            {
                Native.pip_floodfill_buffer_movable(
                    minimumCorner,
                    ref bounds_min, ref bounds_max,
                    lightWorld.ToPointer(), lightBufferPtr, color32Ptr);
            }
            return new BoundsInt(bounds_min, bounds_max);
        }

        /// <summary>
        /// Unlike the other wrappers, only explicit Dispose frees the native buffer. The finalizer
        /// path just logs a warning and marks the object disposed, leaving the native memory
        /// allocated.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    if (lightBufferPtr != IntPtr.Zero)
                    {
                        Native.pip_free_lightjobbuffer(lightBufferPtr);
                        lightBufferPtr = IntPtr.Zero;
                    }
                }
                else
                {
                    Log.WriteWarning("Leaking type LightJobBuffer");
                }
                this.disposedValue = true;
            }
        }

        ~LightJobBuffer() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// All entry points use the cdecl convention in the pip_quick library. The structs passed by
    /// value (Vector3Int, Vector3, Color32, DebugRay, LightRLERun) must keep layouts identical to
    /// the native definitions.
    /// </summary>
    public static class Native
    {
        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void pip_lerp_roughs(float* source, float* goal);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void pip_lerp_metabiomes(
            float x, float z, float* metaBiomeChunk, float* results);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern float pip_simplex_2d(float x, float y);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void pip_simplex_2d_quad(float* data, float* results);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr pip_allocate_lightworld();

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pip_free_lightworld(IntPtr world);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte pip_get_lightworld_block(Vector3Int position, IntPtr world);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pip_update_lightworld_block(
            Vector3Int position, byte newValue, IntPtr world);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void pip_update_lightworld_new_chunk(
            Vector3Int position, LightRLERun* runs, int runCount, IntPtr world);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pip_update_lightworld_remove_chunk(
            Vector3Int position, IntPtr world);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr pip_allocate_lightjobbuffer();

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pip_free_lightjobbuffer(IntPtr ptr);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pip_reset_light_buffer(IntPtr ptr);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void pip_floodfill_starter(
             IntPtr job_buffer_ptr,
             float val,
             Vector3Int position,
             byte transparency,
             Color32* colors,
             float best_light_scaler);

        /// <summary>
        /// The bounds are passed by ref, so native code receives their addresses and writes the
        /// results back into the caller's variables.
        /// </summary>
        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void pip_floodfill_buffer(
            Vector3Int minimum_corner,
            float directionality,
            ref Vector3Int bounds_min,
            ref Vector3Int bounds_max,
            IntPtr light_world,
            IntPtr light_buffer,
            float best_light_scaler,
            Color32* colors);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void pip_floodfill_buffer_movable(
            Vector3Int minimum_corner,
            ref Vector3Int bounds_min,
            ref Vector3Int bounds_max,
            IntPtr light_world,
            IntPtr light_buffer,
            Color32* colors);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr pip_allocate_ambientjobprimarybuffer();

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pip_free_ambientjobprimarybuffer(IntPtr ptr);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern float pip_ambient_trace_visibles(
            IntPtr ambient_primary_buffer,
            IntPtr lightworld,
            Vector3Int position,
            Vector3 sun_dir,
            int job_idx);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pip_ambient_get_debug_ray_count(IntPtr ambient_primary_buffer);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern DebugRay pip_ambient_get_debug_ray(
            IntPtr ambient_primary_buffer, int idx);

        [DllImport("pip_quick", CallingConvention = CallingConvention.Cdecl)]
        public static extern float pip_ambient_get_debug_timing(
            IntPtr ambient_primary_buffer, int idx);
    }
}
