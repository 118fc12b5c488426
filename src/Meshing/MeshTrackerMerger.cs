/*
 * Tracks chunk meshes in regions of 2×2×2 chunks, each chunk 16 units on a side, keyed by the
 * region origin position & -32. Each region keeps the terrain and water buffers of its eight
 * chunks and tries to draw each mesh type with one merged renderer. When the vertex total is above
 * VertexMergingMax, it falls back to one renderer per chunk. Writing or removing a chunk releases
 * the affected renderers, then rebuilds the merge or repairs the per-chunk renderers, and a region
 * left with no buffers is dropped. The tracker keeps the buffers it is given and disposes them
 * when they are replaced or removed.
 */
using Welremex;
using System.Collections.Generic;
using static WorldRenderer;

namespace Meshing
{
  public class MeshTrackerMerger : IMeshTracker
  {
    /// <summary>
    /// A value type stored in the dictionary, but it holds only array references that are never
    /// reassigned after New. Copies returned by TryGetValue therefore still change the shared
    /// arrays.
    /// </summary>
    struct ChunkRendererMerged
    {
      /// <summary>
      /// Merging is refused when one mesh type's eight buffers together hold more than this many
      /// vertices; e.g. three chunks of 4000 vertices (12000) stay on per-chunk renderers.
      /// </summary>
      public static int VertexMergingMax = 10000;

      /// <summary>
      /// Slot 0 is the merged terrain renderer, slots 1–8 are terrain per chunk slot, slot 9 is
      /// merged water and slots 10–17 are water per chunk slot.
      /// </summary>
      TerrainRenderWrapper[] Renderers;
 
      /// <summary>
      /// Slots 0–7 hold terrain and slots 8–15 hold water, indexed by chunk slot within the region.
      /// </summary>
      MeshBuffersNative[] Buffers;

      /// <summary>
      /// Releases all 18 renderer slots and disposes each buffer still held, clearing the slots.
      /// </summary>
      public void Dispose()
      {
        for (int i = 0; i < Renderers.Length; i++)
        {
          Renderers[i].Release();
          Renderers[i] = default;
        }
        for (int i = 0; i < Buffers.Length; i++)
        {
          if (Buffers[i] != null)
          {
            Buffers[i].Dispose();
            Buffers[i] = null;
          }
        }
      }

      public static ChunkRendererMerged New(Vector3Int largePos)
        => new ChunkRendererMerged()
        {
          Renderers = new TerrainRenderWrapper[2 * 9],
          Buffers = new MeshBuffersNative[2 * 8]
        };

      public bool Clean(Vector3Int position)
      {
        // Masking with 31 and shifting right by 4 gives 0 or 1 per axis. The chunk slot is x*4 +
        // y*2 + z, so a chunk at offset (16, 0, 16) from the region origin is slot 5.
        Vector3Int iChunkMod = (position & 31) >> 4;
        int iChunk = iChunkMod.x * 4 + iChunkMod.y * 2 + iChunkMod.z;
        for (int meshTypeIndex = 0; meshTypeIndex < 2; meshTypeIndex++)
        {
          int meshIndex = meshTypeIndex * 8 + iChunk;

          if (Buffers[meshIndex] != null)
          {
            Buffers[meshIndex].Dispose();
            Buffers[meshIndex] = null;
            // Both the chunk's own renderer and the merged renderer are released before TryMerge,
            // because TryMerge overwrites the merged slot without releasing it.
            int rendererBase = meshTypeIndex * 9;

            int individualRenderer = rendererBase + iChunk + 1;
            Renderers[individualRenderer].Release();
            Renderers[individualRenderer] = default;

            Renderers[rendererBase].Release();
            Renderers[rendererBase] = default;

            // & -32 clears the low five bits, rounding down even for negatives, e.g. -5 becomes
            // -32.
            Vector3Int chunkPosition = position & -32;
            if (!TryMerge(chunkPosition, meshTypeIndex))
              RepairIndividuals(chunkPosition, meshTypeIndex);
          }
        }
        // True tells the caller the region holds no buffers of either type and can be removed.
        return IsEmpty();
      }

      /// <summary>
      /// Takes both buffers into the region; either may be null to clear that mesh type for this
      /// chunk.
      /// </summary>
      public void WriteMesh(Vector3Int chunkPosition, MeshBuffersNative meshesTerrain, MeshBuffersNative meshesWater)
      {
        Vector3Int chunkMod = (chunkPosition & 31) >> 4;
        Vector3Int mergedPosition = chunkPosition & -32;

        int iChunk = chunkMod.x * 4 + chunkMod.y * 2 + chunkMod.z;
        {
          // A replaced buffer is disposed, and both the chunk's renderer and the merged renderer
          // built over the old buffer set are released.
          bool hadTerrain = Buffers[iChunk] != null;
          if (hadTerrain)
          {
            Buffers[iChunk].Dispose();
            Buffers[iChunk] = null;

            int individualRenderer = iChunk + 1;
            Renderers[individualRenderer].Release();
            Renderers[individualRenderer] = default;
            Renderers[0].Release();
            Renderers[0] = default;
          }

          bool hasTerrain = meshesTerrain != null;
          if (hasTerrain)
          {
            // A chunk that gains terrain also makes the merged renderer stale, since it was built
            // without this chunk.
            if (!hadTerrain)
            {
              Renderers[0].Release();
              Renderers[0] = default;
            }
            Buffers[iChunk] = meshesTerrain;
          }

          // Nothing is rebuilt when the chunk had no terrain before and has none now.
          if (hasTerrain || hadTerrain)
          {
            if (!TryMerge(mergedPosition, 0))
              RepairIndividuals(mergedPosition, 0);
          }
        }

        {
          // Water follows the same steps with buffer slots offset by 8 and renderer slots offset
          // by 9.
          int iWater = iChunk + 8;
          bool hadWater = Buffers[iWater] != null;
          if (hadWater)
          {
            Buffers[iWater].Dispose();
            Buffers[iWater] = null;
            int individualRenderer = iChunk + 1 + 9;
            Renderers[individualRenderer].Release();
            Renderers[individualRenderer] = default;
            Renderers[9].Release();
            Renderers[9] = default;
          }

          bool hasWater = meshesWater != null;
          if (hasWater)
          {
            if (!hadWater)
            {
              Renderers[9].Release();
              Renderers[9] = default;
            }
            Buffers[iWater] = meshesWater;
          }

          if (hasWater || hadWater)
          {
            if (!TryMerge(mergedPosition, 1))
              RepairIndividuals(mergedPosition, 1);
          }
        }
      }

      /// <summary>
      /// Runs after a refused merge. It gives its own renderer to each chunk slot that has a buffer
      /// but no valid renderer, and leaves valid ones alone.
      /// </summary>
      void RepairIndividuals(Vector3Int mergedPosition, int typeIndex)
      {
        for (int iChunk = 0; iChunk < 8; iChunk++)
        {
          int bufferIndex = iChunk + typeIndex * 8;
          if (Buffers[bufferIndex] != null)
          {
            int individualRendererIndex = iChunk + typeIndex * 9 + 1;
            if (!Renderers[individualRendererIndex].IsValid)
            {
              // This inverts the slot formula: slot 5 gives an offset of (16, 0, 16) from the
              // region origin.
              Vector3Int individualPosition = mergedPosition.Add(
                16 * (iChunk / 4),
                16 * ((iChunk % 4) / 2),
                16 * (iChunk % 2)
              );
              Renderers[individualRendererIndex] = WorldRenderer.GetRenderer();
              Renderers[individualRendererIndex].Set(Buffers[bufferIndex], typeIndex == 0 ? TerrainMaterial.Get() : WaterMaterial.Get(),
                individualPosition, typeIndex == 0, 8);
            }
          }
        }
      }

      bool IsEmpty()
      {
        for (int i = 0; i < Buffers.Length; i++)
        {
          if (Buffers[i] != null)
            return false;
        }
        return true;
      }

      /// <summary>
      /// Sums vertex counts over the type's eight slots; above the limit it returns false and
      /// creates nothing.
      /// </summary>
      bool TryMerge(Vector3Int mergedPosition, int meshTypeIndex)
      {
        int totalVertices = 0;
        int totalIndices = 0;
        int numberOfChunks = 0;
        int bufferIndex = meshTypeIndex * 8;
        for (int iChunk = 0; iChunk < 8; iChunk++)
        {
          MeshBuffersNative buffer = Buffers[bufferIndex + iChunk];
          if (buffer != null)
          {
            totalVertices += buffer.VertexCount;
            totalIndices += buffer.IndexCount;
            numberOfChunks++;
          }
        }

        if (totalVertices > VertexMergingMax)
          return false;

        // A type with no vertices gets no merged renderer but still returns true, so the caller
        // skips the repair step.
        if (totalVertices > 0)
        {
          TerrainRenderWrapper renderWrapper = WorldRenderer.GetRenderer();

          renderWrapper.Set(Buffers, bufferIndex, 8, meshTypeIndex == 0 ? TerrainMaterial.Get() : WaterMaterial.Get(), mergedPosition, meshTypeIndex == 0, 8);

          Renderers[meshTypeIndex * 9] = renderWrapper;
        }

        // Once merged, or when empty, the per-chunk renderers of this type are released and reset
        // to an invalid default wrapper.
        for (int j = 0; j < 8; j++)
        {
          int individualRenderer = meshTypeIndex * 9 + 1 + j;
          Renderers[individualRenderer].Release();
          Renderers[individualRenderer] = new TerrainRenderWrapper();
        } 

        return true;
      }

      public void OnNewOrigin(Vector3Int mergedPosition)
      {
        for (int i = 0; i < 2; i++)
        {
          // Merged renderers sit at the region origin, and each valid per-chunk renderer is moved
          // to its slot offset.
          Renderers[i * 9].UpdatePosition(mergedPosition);

          for (int j = 0; j < 8; j++)
          {
            int index = i * 9 + 1 + j;
            if (Renderers[index].IsValid)
              Renderers[index].UpdatePosition(mergedPosition.Add(16 * (j / 4), 16 * ((j % 4) / 2), 16 * (j % 2)));
          }
        }
      }
    }
    
    /// <summary>
    /// Keyed by region origin; an entry exists from the first write into that region until Clean
    /// reports it empty.
    /// </summary>
    Dictionary<Vector3Int, ChunkRendererMerged> Meshes { get; } = new Dictionary<Vector3Int, ChunkRendererMerged>();

    public void Dispose()
    {
      foreach (var renderer in Meshes.Values)
        renderer.Dispose();
    }

    public void RemoveMesh(Vector3Int position)
    {
      Vector3Int largePos = position & -32;
      // A chunk in a region that was never written is ignored.
      if (Meshes.TryGetValue(largePos, out ChunkRendererMerged renderer))
      {
        if (renderer.Clean(position))
          Meshes.Remove(largePos);
      }
    }

    public void OnNewOrigin()
    {
      foreach (KeyValuePair<Vector3Int, ChunkRendererMerged> kvp in Meshes)
        kvp.Value.OnNewOrigin(kvp.Key);
    }

    public void WriteMesh(Vector3Int position, MeshBuffersNative meshesTerrain, MeshBuffersNative meshesWater, bool hasMesh)
    {
      Vector3Int largePos = position & -32;
      if (!Meshes.TryGetValue(largePos, out ChunkRendererMerged renderer))
      {
        // The new region is stored before it is written to; because it only holds arrays, the
        // later write reaches the stored copy.
        renderer = ChunkRendererMerged.New(largePos);
        Meshes[largePos] = renderer;
      }

      renderer.WriteMesh(position, meshesTerrain, meshesWater);
    }
  }
}
