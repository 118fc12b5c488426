/*
 * Holds scratch memory for building one chunk's mesh at a time. Callers write each side's quads
 * straight into native arrays obtained from GetBaseQuadPtr and record how many they wrote with
 * SetQuadCount. ResolveQuads then expands those quads into the vertex, colour and index buffers.
 * GetResultsCopyAndClear copies the result into a MeshBuffersNative and rewinds the counters, so
 * the same buffers serve the next chunk. The native memory is released once, by Dispose or by the
 * finalizer.
 */
using System;
using Welremex.Collections;
using UnityEngine;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using static Meshing.SimpleChunkMeshManager;
using static Meshing.AtlasHelper;

namespace Meshing
{
    /// <summary>
    /// per-thread class containing a bunch of preallocated data to prevent rebuilding items per chunk
    /// Optimization code, so Unsafe code is used. Unfortunately associated unicode warnings cannot be turned off.
    /// </summary>
    [SuppressMessage("Utilities", "CA1806:Do not ignore method results", Justification = "Unsafe code is fine")]
    [SuppressMessage("Utilities", "CA2014:Do not use stackalloc in loops.", Justification = "Using stack allocation in loops is expected.")]
    public unsafe class BufferDataCollection : IDisposable
    {
        /// <summary>
        /// Number of bits per entry; bitsSelf's 8192 bits equal Data's 4096 entries times this
        /// value.
        /// </summary>
        private const int BITS_PER_ITEM = 2;
        public bool HasWater = false;
        public bool HasMeshables = false;
        /// <summary>
        /// 4096 entries, which is 16 × 16 × 16.
        /// </summary>
        public ushort[] Data;
        /// <summary>
        /// One native quad array per side, six in all, each allocated in the constructor with room
        /// for 2048 quads.
        /// </summary>
        private Quad*[] QuadSides;
        private int[] QuadCounts;
        /// <summary>
        /// Output buffers, sized for the worst case of every side being full; vertex and colour
        /// slots are written in lockstep at the same index.
        /// </summary>
        private Vector3* madeVertices;
        private Color32* madeColors;
        private int* madeIndices;
        /// <summary>
        /// Write cursors into the output buffers, advanced by AddCorner and ResolveQuads and reset
        /// to zero by GetResultsCopyAndClear.
        /// </summary>
        private int madeVerticesCount = 0;
        private int madeIndicesCount = 0;
        private bool isDisposed;

        public BitArray bitsSelf = new BitArray(8192);
        /// <summary>
        /// Each 512-bit array is 256 entries (16 × 16) times BITS_PER_ITEM.
        /// </summary>
        public BitArray bitsXP = new BitArray(512);
        public BitArray bitsXN = new BitArray(512);
        public BitArray bitsYP = new BitArray(512);
        public BitArray bitsYN = new BitArray(512);
        public BitArray bitsZP = new BitArray(512);
        public BitArray bitsZN = new BitArray(512);

        /// <summary>
        /// Twenty-four 3-bit values, laid out as six rows of four.
        /// </summary>
        public byte[] CornerIndexOffsets = new byte[]
        {
            0b111, 0b101, 0b100, 0b110,
            0b010, 0b000, 0b001, 0b011,
            0b111, 0b110, 0b010, 0b011,
            0b100, 0b101, 0b001, 0b000,
            0b011, 0b001, 0b101, 0b111,
            0b110, 0b100, 0b000, 0b010,
        };
        /// <summary>
        /// 24576 bits is 4096 × 6.
        /// </summary>
        public BitArray bitsSurfaces = new BitArray(24576);


        /// <summary>
        /// Capacities follow from 2048 quads per side: 6 × 2048 = 12288 quads; at 4 vertices each
        /// that is 49152 vertices, and at 6 indices each it is 73728 indices. 49152 is below 65536,
        /// so AddCorner's ushort vertex index cannot wrap.
        /// </summary>
        public BufferDataCollection()
        {
            Data = new ushort[4096];
            QuadSides = new Quad*[6];
            for (int i = 0; i < 6; i++) QuadSides[i] = (Quad*)Marshal.AllocHGlobal(sizeof(Quad) * 2048);
            QuadCounts = new int[6];
            madeVertices = (Vector3*)Marshal.AllocHGlobal(sizeof(Vector3) * 49152);
            madeColors = (Color32*)Marshal.AllocHGlobal(sizeof(Color32) * 49152);
            madeIndices = (int*)Marshal.AllocHGlobal(sizeof(int) * 73728);
        }

        /// <summary>
        /// The MeshBuffersNative constructor copies the current contents into its own allocation.
        /// Resetting the counters afterwards lets the next ResolveQuads overwrite these buffers
        /// without affecting the returned object.
        /// </summary>
        public MeshBuffersNative GetResultsCopyAndClear()
        {
            if (isDisposed)
                throw new ObjectDisposedException("QuadSides");

            MeshBuffersNative mesh = new MeshBuffersNative(madeVertices, madeColors, madeIndices, madeVerticesCount, madeIndicesCount);
            madeVerticesCount = 0;
            madeIndicesCount = 0;
            return mesh;
        }

        /// <summary>
        /// The caller writes quads through this pointer and must stay within 2048 per side. The
        /// quads are only read if the matching SetQuadCount call follows.
        /// </summary>
        public Quad* GetBaseQuadPtr(int side)
        {
            if (isDisposed)
                throw new ObjectDisposedException("QuadSides");

            return QuadSides[side];
        }

        /// <summary>
        /// The count bounds ResolveQuads' loop for this side; it stays in force until ResolveQuads
        /// resets it.
        /// </summary>
        public void SetQuadCount(int side, int count)
        {
            QuadCounts[side] = count;
        }

        /// <summary>
        /// Turns the gathered quads of all six sides into vertices, colours and indices (two
        /// triangles, A-B-C and A-C-D, per quad), coloured with the LUT index of the quad's type on
        /// that side. The quad counts are reset, since sides without surfaces are not gathered
        /// again for the next chunk.
        /// </summary>
        public void ResolveQuads()
        {
            if (isDisposed)
                throw new ObjectDisposedException("QuadSides");

            for (int side = 0; side < 6; side++)
            {
                Quad* quads = QuadSides[side];
                for (int i = 0; i < QuadCounts[side]; i++)
                {
                    Quad quad = quads[i];
                    // Looked up once per quad, because all four corners of a quad share the same
                    // type and side.
                    ushort materialIndex = Rendering.GetLUTIndex(quad.Type, side);
                    ushort a = AddCorner(materialIndex, quad.CornerA);
                    ushort b = AddCorner(materialIndex, quad.CornerB);
                    ushort c = AddCorner(materialIndex, quad.CornerC);
                    ushort d = AddCorner(materialIndex, quad.CornerD);
                    // Runs only after all four AddCorner calls, because the refs point into
                    // madeVertices at the slots those calls just filled.
                    TJunctionFix(ref madeVertices[a], ref madeVertices[b], ref madeVertices[c], ref madeVertices[d]);

                    // Each quad appends six indices at the cursor, forming two triangles that
                    // share the A–C diagonal.
                    int* indices = madeIndices + madeIndicesCount;
                    indices[0] = a;
                    indices[1] = b;
                    indices[2] = c;
                    indices[3] = a;
                    indices[4] = c;
                    indices[5] = d;
                    madeIndicesCount += 6;
                }
                QuadCounts[side] = 0;
            }
        }

        /// <summary>
        /// Pushes both diagonals of the quad outward by 0.001 on each axis where the two ends
        /// differ. For example, A=(0,0,0) and C=(1,1,0) give offset (-0.001,-0.001,0), so A moves
        /// to (-0.001,-0.001,0) and C to (1.001,1.001,0). The axis with no difference, the quad's
        /// normal, is left alone, so the quad stays in its plane.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void TJunctionFix(ref Vector3 posA, ref Vector3 posB, ref Vector3 posC, ref Vector3 posD)
        {
            // expand the outside of the cross between opposing positions, prevents gaps between t-junctions
            Vector3 offset = posA - posC;
            // Reduces each component to its sign scaled by 0.001, so the push does not depend on
            // the quad's size; a zero component stays zero.
            offset.x = (offset.x == 0) ? 0 : ((offset.x > 0) ? 0.001f : -0.001f);
            offset.y = (offset.y == 0) ? 0 : ((offset.y > 0) ? 0.001f : -0.001f);
            offset.z = (offset.z == 0) ? 0 : ((offset.z > 0) ? 0.001f : -0.001f);
            posA += offset;
            posC -= offset;

            offset = posB - posD;
            offset.x = (offset.x == 0) ? 0 : ((offset.x > 0) ? 0.001f : -0.001f);
            offset.y = (offset.y == 0) ? 0 : ((offset.y > 0) ? 0.001f : -0.001f);
            offset.z = (offset.z == 0) ? 0 : ((offset.z > 0) ? 0.001f : -0.001f);
            posB += offset;
            posD -= offset;
        }


        /// <summary>
        /// Appends one vertex and its colour at the shared cursor and returns the slot index. No
        /// vertices are shared, so every quad adds four new ones.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ushort AddCorner(ushort materialIndex, int cornerID)
        {
            if (isDisposed)
                throw new ObjectDisposedException("QuadSides");

            Vector3 cornerVertex;
            // A corner ID packs the cell position in nibbles (x in bits 12–15, y in 8–11, z in
            // 4–7) and the corner within the cell in bits 2, 1 and 0. For example, 0x2315 gives x
            // = 2+1−0.5 = 2.5, y = 3+0−0.5 = 2.5 and z = 1+1−0.5 = 1.5. The −0.5 puts coordinates
            // in the range −0.5 to 15.5.
            cornerVertex.x =
            ((cornerID & 0xF000) >> 12) +
            ((cornerID & 0x0004) >> 2) - 0.5f;
            cornerVertex.y =
            ((cornerID & 0x0F00) >> 8) +
            ((cornerID & 0x0002) >> 1) - 0.5f;
            cornerVertex.z =
            ((cornerID & 0x00F0) >> 4) +
            (cornerID & 0x0001) - 0.5f;
            madeVertices[madeVerticesCount] = cornerVertex;
            // The 16-bit material index is split across the red (low byte) and green (high byte)
            // channels; blue and alpha are always zero.
            madeColors[madeVerticesCount] = new Color32
            {
                r = (byte)(materialIndex & 0xFF),
                g = (byte)(materialIndex >> 8),
                b = (byte)0,
                a = (byte)0,
            };
            
            // Post-increment returns the slot just written and moves the cursor to the next one.
            return (ushort)(madeVerticesCount++);
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The buffers are unmanaged memory that the garbage collector never reclaims, so they are
        /// freed on both the explicit and the finalizer paths. Nulling the pointers and setting
        /// isDisposed make a second call return immediately.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            for (int i = 0; i < 6; i++) { SaferFree(QuadSides[i]); QuadSides[i] = null; }
            SaferFree(madeVertices); SaferFree(madeIndices);
            SaferFree(madeColors);
            madeVertices = null;
            madeIndices = null;
            madeColors = null;

            isDisposed = true;
        }

        /// <summary>
        /// Frees the native buffers if Dispose was never called.
        /// </summary>
        ~BufferDataCollection()
        {
            Dispose(false);
        }
    }
}
