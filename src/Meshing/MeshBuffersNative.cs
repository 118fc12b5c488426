/*
 * Owns a native copy of one chunk's vertices, colours and triangle indices, and moves it into
 * Unity meshes. The constructor copies the caller's buffers into its own unmanaged blocks, so the
 * source can be reused at once. SetTo and SetToMerged stage the data in three static lists,
 * growing them only when they are too small, and then hand those lists to the Mesh. SetToMerged
 * also combines several children into one mesh, shifting each child's vertices by its position in
 * the given range and rebasing its indices.
 */
using Welremex.Collections;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using UnityEngine;
using static Meshing.AtlasHelper;

namespace Meshing
{

    /// <summary>
    /// Wrapper class used for allocating <see cref="Mesh"/> data on the heap, to assist with copying
    /// dispose of this when allocation is no longer needed.
    /// Optimization code, so Unsafe code is used. Unfortunately warnings regarding unicode and disposable cannot be turned off.
    /// </summary>
    [SuppressMessage("Usage", "CA1806:Do not ignore method results", Justification = "Unsafe methods are fine")]
    [SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "Stack to Heap Allocation Conversion")]
    public unsafe class MeshBuffersNative : IDisposable
    {
        /// <summary>
        /// Read-only views of the copied counts, which are fixed at construction.
        /// </summary>
        public int IndexCount => madeIndicesCount;
        public int VertexCount => madeVerticesCount;

        /// <summary>
        /// Static, so one set of staging lists is shared by every instance; each SetTo or
        /// SetToMerged call overwrites what the previous call left in them.
        /// </summary>
        private static readonly UnsafeListWrapper<Vector3> Cache_Vertices = new UnsafeListWrapper<Vector3>();
        private static readonly UnsafeListWrapper<int> Cache_Triangles = new UnsafeListWrapper<int>();
        private static readonly UnsafeListWrapper<Color32> Cache_LUTIndices = new UnsafeListWrapper<Color32>();

        private Vector3* madeVertices;
        private Color32* madeColors;
        private int* madeIndices;
        private int madeVerticesCount = 0;
        private int madeIndicesCount = 0;
        private bool isDisposed;
        /// <summary>
        /// Allocates exactly the requested sizes and block-copies from the source pointers. Zero
        /// counts give zero-byte allocations and copies.
        /// </summary>
        public MeshBuffersNative(Vector3* ogVerts, Color32* ogCols, int* ogIndices, int vertCount, int indexCount)
        {
            int sizeofVerts = sizeof(Vector3) * vertCount;
            int sizeofCols = sizeof(Color32) * vertCount;
            int sizeofIndices = sizeof(int) * indexCount;
            madeVertices = (Vector3*)Marshal.AllocHGlobal(sizeofVerts);
            madeColors = (Color32*)Marshal.AllocHGlobal(sizeofCols);
            madeIndices = (int*)Marshal.AllocHGlobal(sizeofIndices);

            madeVerticesCount = vertCount;
            madeIndicesCount = indexCount;

            Buffer.MemoryCopy(ogVerts, madeVertices, sizeofVerts, sizeofVerts);
            Buffer.MemoryCopy(ogCols, madeColors, sizeofCols, sizeofCols);
            Buffer.MemoryCopy(ogIndices, madeIndices, sizeofIndices, sizeofIndices);
        }

        /// <summary>
        /// Copies enclosed data to the provided mesh.
        /// </summary>
        /// <param name="mesh"></param>
        public void SetTo(Mesh mesh)
        {
            if (isDisposed)
                throw new ObjectDisposedException("MeshBuffersNative");

            // The vertex and colour caches are grown together because both hold one element per
            // vertex. Capacity only ever grows, so the lists are reused across meshes.
            if (Cache_Vertices.Capacity < madeVerticesCount)
            {
                Cache_Vertices.Capacity = madeVerticesCount;
                Cache_LUTIndices.Capacity = madeVerticesCount;
            }
            if (Cache_Triangles.Capacity < madeIndicesCount) Cache_Triangles.Capacity = madeIndicesCount;

            // Passing the cache capacity as the destination size lets MemoryCopy check that the
            // count fits, which the growth above ensures.
            Buffer.MemoryCopy(
                madeVertices, 
                Cache_Vertices.ListItemsPtr.ToPointer(), 
                sizeof(Vector3) * Cache_Vertices.Capacity, 
                sizeof(Vector3) * madeVerticesCount);
            Buffer.MemoryCopy(
                madeColors,
                Cache_LUTIndices.ListItemsPtr.ToPointer(),
                sizeof(Color32) * Cache_LUTIndices.Capacity,
                sizeof(Color32) * madeVerticesCount);
            Buffer.MemoryCopy(
                madeIndices, 
                Cache_Triangles.ListItemsPtr.ToPointer(), 
                sizeof(int) * Cache_Triangles.Capacity,
                sizeof(int) * madeIndicesCount);

            // Size limits the list to this mesh's elements, so leftover data from a larger earlier
            // mesh is not passed to Unity.
            Cache_Vertices.Size = madeVerticesCount;
            Cache_LUTIndices.Size = madeVerticesCount;
            Cache_Triangles.Size = madeIndicesCount;

            mesh.SetVertices(Cache_Vertices.List);
            mesh.SetColors(Cache_LUTIndices.List);
            // Triangles are set after vertices so that every index refers to a vertex already on
            // the mesh; they go into submesh 0.
            mesh.SetTriangles(Cache_Triangles.List, 0);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the three native blocks on both paths and marks the object disposed, so repeated
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            SaferFree(madeVertices);
            SaferFree(madeColors);
            SaferFree(madeIndices);
            madeVertices = null;
            madeColors = null;
            madeIndices = null;

            isDisposed = true;
        }

        ~MeshBuffersNative()
        {
            Dispose(false);
        }

        /// <summary>
        /// Two passes: the first sums the counts and checks for disposed children before anything
        /// is written, and the second fills the staging lists. Null entries contribute nothing but
        /// still occupy their slot in the position layout.
        /// </summary>
        public static void SetToMerged(MeshBuffersNative[] childs,int childsIndex,int childsCount, Mesh mesh)
        {
            int totalVertexCount = 0;
            int totalIndexCount = 0;
            for(int child = 0; child < childsCount; child++)
            {
                MeshBuffersNative current = childs[childsIndex + child];
                if (current == null)
                    continue;

                if (current.isDisposed)
                    throw new ObjectDisposedException("MeshBuffersNative");

                totalVertexCount += current.madeVerticesCount;
                totalIndexCount += current.madeIndicesCount;
            }

            if (Cache_Vertices.Capacity < totalVertexCount)
            {
                Cache_Vertices.Capacity = totalVertexCount;
                Cache_LUTIndices.Capacity = totalVertexCount;
            }
            if (Cache_Triangles.Capacity < totalIndexCount) Cache_Triangles.Capacity = totalIndexCount;

            Vector3* vertPtr = (Vector3*)Cache_Vertices.ListItemsPtr;
            Color32* colPtr = (Color32*)Cache_LUTIndices.ListItemsPtr;
            int* indexPtr = (int*)Cache_Triangles.ListItemsPtr;

            int regionVertexIndex = 0;
            int regionIndexIndex = 0;
            for(int child = 0; child < childsCount; child++)
            {
                MeshBuffersNative current = childs[childsIndex + child];
                if (current == null)
                    continue;
                // The child's slot within the range sets its 16-unit offset: x from child/4, y
                // from (child%4)/2 and z from child%2. For example, child 5 gives (16, 0, 16) and
                // child 2 gives (0, 16, 0).
                float offsetx = 16*(child / 4);
                float offsety = 16*((child % 4) / 2);
                float offsetz = 16*(child % 2);
                for (int i = 0; i < current.madeVerticesCount; i++)
                {
                    Vector3 vertOffset = current.madeVertices[i];
                    vertOffset.x += offsetx;
                    vertOffset.y += offsety;
                    vertOffset.z += offsetz;
                    vertPtr[regionVertexIndex + i] = vertOffset;
                }
                // Indices are rebased by the number of vertices already written. If the first
                // child wrote 100 vertices, the second child's index 0 becomes 100.
                for(int i = 0; i < current.madeIndicesCount; i++)
                {
                    indexPtr[regionIndexIndex + i] = current.madeIndices[i] + regionVertexIndex;
                }
                // The destination size is the space left after this child's start, which is at
                // least this child's vertex count because the totals were summed in the first
                // pass.
                Buffer.MemoryCopy(
                    current.madeColors,
                    colPtr + regionVertexIndex,
                    sizeof(Color32) * (totalVertexCount - regionVertexIndex),
                    current.madeVerticesCount * sizeof(Color32));
                
                regionVertexIndex += current.madeVerticesCount;
                regionIndexIndex += current.madeIndicesCount;
            }

            Cache_Vertices.Size = totalVertexCount;
            Cache_LUTIndices.Size = totalVertexCount;
            Cache_Triangles.Size = totalIndexCount;

            mesh.SetVertices(Cache_Vertices.List);
            mesh.SetColors(Cache_LUTIndices.List);
            mesh.SetTriangles(Cache_Triangles.List, 0);
        }
    }
}
