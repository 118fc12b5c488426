/*
 * Tracks one terrain renderer and one water renderer per chunk, keyed by the exact position given.
 * Each write releases the chunk's previous renderers, creates new ones for the non-null meshes and
 * stores the struct back, then disposes both buffers.
 */
using System.Collections.Generic;
using UnityEngine;
using static WorldRenderer;

namespace Meshing
{
  public class MeshTrackerSimple : IMeshTracker
  {
    /// <summary>
    /// A value type, so changes made to a copy taken from the dictionary only persist once that
    /// copy is stored back.
    /// </summary>
    struct ChunkRenderer
    {
      TerrainRenderWrapper TerrainRenderer;
      TerrainRenderWrapper WaterRenderer;

      public void WriteMesh(Welremex.Vector3Int chunkPosition, MeshBuffersNative meshesTerrain, MeshBuffersNative meshesWater)
      {
        // Releasing first means a rewrite with a null buffer leaves that mesh type without a
        // renderer.
        Clean();

        if (meshesTerrain != null)
        {
          TerrainRenderer = WorldRenderer.GetRenderer();
          TerrainRenderer.Set(meshesTerrain, TerrainMaterial.Get(), chunkPosition, true, 8);
        }
        if (meshesWater != null)
        {
          WaterRenderer = WorldRenderer.GetRenderer();
          WaterRenderer.Set(meshesWater, WaterMaterial.Get(), chunkPosition, false, 8);
        }
      }

      public void Clean()
      {
        TerrainRenderer.Release();
        TerrainRenderer = default;
        WaterRenderer.Release();
        WaterRenderer = default;
      }

      public void OnNewOrigin(Welremex.Vector3Int chunkPosition)
      {
        TerrainRenderer.UpdatePosition(chunkPosition);
        WaterRenderer.UpdatePosition(chunkPosition);
      }
    }

    Dictionary<Welremex.Vector3Int, ChunkRenderer> Meshes { get; } = new Dictionary<Welremex.Vector3Int, ChunkRenderer>();

    public void Dispose()
    {
      foreach (var renderer in Meshes.Values)
        renderer.Clean();
    }

    public void RemoveMesh(Welremex.Vector3Int position)
    {
      if (Meshes.TryGetValue(position, out ChunkRenderer renderer))
      {
        renderer.Clean();
        Meshes.Remove(position);
      }
    }

    public void OnNewOrigin()
    {
      foreach (var kvp in Meshes)
        kvp.Value.OnNewOrigin(kvp.Key);
    }

    public void WriteMesh(Welremex.Vector3Int position, MeshBuffersNative meshesTerrain, MeshBuffersNative meshesWater, bool hasMesh)
    {
      // When hasMesh is true and an entry exists, that struct is reused so its Clean releases the
      // old renderers; otherwise a fresh struct with default wrappers is used.
      if (!hasMesh || !Meshes.TryGetValue(position, out ChunkRenderer renderer))//always creates new renderer if !hasMesh
        renderer = new ChunkRenderer();

      renderer.WriteMesh(position, meshesTerrain, meshesWater);
      // Storing the copy back is the only way the new wrappers reach the dictionary.
      Meshes[position] = renderer;

      // The buffers are disposed right after Set, unlike the merging tracker, which keeps them;
      // callers must not use them afterwards.
      meshesTerrain?.Dispose();
      meshesWater?.Dispose();
    }
  }
}
