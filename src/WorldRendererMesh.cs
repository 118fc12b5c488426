/*
 * Owns the registry of instanced block renderers and drives their per-frame cycle. AddMeshedBlock
 * maps an item type to a renderer, sharing one renderer among types with equal
 * MeshRendererSettings, and forwards the block to it. RemoveMeshesBlock and ForceShowMeshedBlocks
 * look the renderer up by type. Each frame PrepareRender fills the shared RenderContext and
 * schedules every renderer, then FinalizeRender draws the queued batches and completes the jobs.
 * MeshesBlocksLock guards the registries, while block updates happen outside it under each
 * renderer's own lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Welremex.Collections.Threadsafe;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

[ModLoader.ModManager]
public static partial class WorldRenderer
{
    #region Static Renderers

    /// <summary>
    /// NoRecursion means a thread holding this lock must not enter it again, so code inside these
    /// sections must not call back into the locking methods.
    /// </summary>
    private static ReaderWriterLockSlim MeshesBlocksLock = new ReaderWriterLockSlim( LockRecursionPolicy.NoRecursion );
    private static readonly RenderContext _MeshRenderContext = new RenderContext();
    /// <summary>
    /// Several type indices may point at the same renderer. BlockRenderers holds each renderer
    /// once, and that list is what gets scheduled and disposed.
    /// </summary>
    private static readonly Dictionary<ushort, MeshedBlockListRenderer> BlocksRenderersByType = new Dictionary<ushort, MeshedBlockListRenderer>( 40 );
    private static readonly Dictionary<MeshRendererSettings, MeshedBlockListRenderer> BlocksRenderersByMesh = new Dictionary<MeshRendererSettings, MeshedBlockListRenderer>( 40 );
    private static readonly List<MeshedBlockListRenderer> BlockRenderers = new List<MeshedBlockListRenderer>( 40 );

    #endregion

    #region Static Targets

    private static Transform ParentObject;
    private static Material matHeightNormal, matHeight, matNormal, mat;

    #endregion

    /// <summary>
    /// Disposes every renderer and empties the registries and the wrapper pool under the write
    /// lock. The material instances are kept.
    /// </summary>
    public static void Release()
    {
        MeshesBlocksLock.EnterWriteLock();
        try
        {
            foreach (var renderer in BlockRenderers)
                renderer.Dispose();

            UnusedRenderers.Clear();
            ParentObject = null;
            BlocksRenderersByType.Clear();
            BlocksRenderersByMesh.Clear();
            BlockRenderers.Clear();
        }
        finally
        {
            MeshesBlocksLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Only the lookup is locked. A type that never had a block added has no renderer, so the call
    /// does nothing for it.
    /// </summary>
    public static void ForceShowMeshedBlocks(ushort type, TimeSpan span)
    {
        MeshedBlockListRenderer r;
        MeshesBlocksLock.EnterReadLock();
        try
        {
            BlocksRenderersByType.TryGetValue( type, out r );
        }
        finally
        {
            MeshesBlocksLock.ExitReadLock();
        }
        r?.ForceShow( span.Ticks );
    }

    /// <summary>
    /// The upgradeable read lock lets the common case, a known type, run alongside readers, while
    /// only one thread at a time can go on to create a renderer. If building the settings throws,
    /// the error is logged and the block is not recorded.
    /// </summary>
    public static void AddMeshedBlock(Welremex.Vector3Int position, ItemTypes.ItemType type)
    {
        MeshedBlockListRenderer r;
        MeshesBlocksLock.EnterUpgradeableReadLock();
        try
        {
            if (!BlocksRenderersByType.TryGetValue( type.ItemIndex, out r ))
            {
                MeshRendererSettings mss;
                try
                {
                    mss = new MeshRendererSettings( type );
                }
                catch (Exception e)
                {
                    Welremex.Log.WriteException( $"Problem getting mesh for type {type.Name} (mesh = {type.Mesh?.MeshPath})", e );
                    return;
                }

                MeshesBlocksLock.EnterWriteLock();
                try
                {
                    // Another type with equal settings already has a renderer, so this type is
                    // pointed at it instead of getting a second one.
                    if (BlocksRenderersByMesh.TryGetValue( mss, out r ))
                    {
                        BlocksRenderersByType[type.ItemIndex] = r;
                    }
                    else
                    {
                        r = new MeshedBlockListRenderer( mss, _MeshRenderContext );

                        BlockRenderers.Add( r );
                        BlocksRenderersByType[type.ItemIndex] = r;
                        BlocksRenderersByMesh[mss] = r;
                    }
                }
                finally
                {
                    MeshesBlocksLock.ExitWriteLock();
                }
            }
        }
        finally
        {
            MeshesBlocksLock.ExitUpgradeableReadLock();
        }

        // Runs outside the registry lock, because the renderer locks its own chunk data.
        r.Add( type.Mesh.MeshRotation, position );
    }

    /// <summary>
    /// A type without a renderer has no stored blocks, so there is nothing to remove.
    /// </summary>
    public static void RemoveMeshesBlock(Welremex.Vector3Int position, ItemTypes.ItemType type)
    {
        MeshedBlockListRenderer r;

        MeshesBlocksLock.EnterReadLock();
        try
        {
            if (!BlocksRenderersByType.TryGetValue( type.ItemIndex, out r ))
                return;
        }
        finally
        {
            MeshesBlocksLock.ExitReadLock();
        }

        r.Remove( type.Mesh.MeshRotation, position );
    }

    /// <summary>
    /// Without a player body or frustum, it stops before scheduling, and FinalizeRender then finds
    /// nothing to do. All per-frame inputs are written before any job is scheduled, since the jobs
    /// read them. The queue is cleared of the previous frame's calls.
    /// </summary>
    public static void PrepareRender()
    {
        if (!PlayerBody.Exists)
            return;

        _MeshRenderContext.Frustum = Welremex.Math.BorrowMainCameraFrameFrustrumPlanes();
        if (_MeshRenderContext.Frustum == null)
            return;

        _MeshRenderContext.TicksNow = Welremex.Time.TicksSinceStart;
        _MeshRenderContext.SelectedType = Inventory.GetSelectedType();
        _MeshRenderContext.OverridesSelectedTypeShowing = Welremex.AI.Areas.AreaTracker.ShouldShowWhileHolding( _MeshRenderContext.SelectedType );
        _MeshRenderContext.PlayerPositionFake = PlayerBody.PositionFake;

        _MeshRenderContext.DrawCalls.Clear();
        MeshesBlocksLock.EnterReadLock();
        try
        {
            for (int i = 0; i < BlockRenderers.Count; i++)
            {
                BlockRenderers[i].Schedule();
            }
        }
        finally
        {
            MeshesBlocksLock.ExitReadLock();
        }
        // Flushes the batched jobs so workers start on them immediately.
        JobHandle.ScheduleBatchedJobs();
    }

    /// <summary>
    /// Alternates between draining the queue and completing jobs until a pass does neither, and
    /// returns each drawn array to the pool. If no renderer reports completion, the first
    /// still-scheduled one is completed so the loop keeps making progress. The batches that
    /// renderer queues are drawn on the next pass.
    /// </summary>
    public static void FinalizeRender()
    {
        if (!PlayerBody.Exists || _MeshRenderContext == null)
            return;

        bool anyComplete;

        do
        {
            anyComplete = false;

            while (_MeshRenderContext.DrawCalls.TryDequeue( out RenderContext.DrawCall call ))
            {
                // Arguments: submesh 0, no property block, shadows receiving enabled, and layer 8.
                Graphics.DrawMeshInstanced( call.mesh, 0, call.material, call.Matrices, call.MatricesLength, null, call.shadows, true, 8 );
                MeshedBlockListRenderer.InstanceArrays.Push( call.Matrices );
                anyComplete = true;
            }

            bool anyCompleteInner = false;

            MeshesBlocksLock.EnterReadLock();
            try
            {
                for (int i = 0; i < BlockRenderers.Count; i++)
                {
                    MeshedBlockListRenderer rend = BlockRenderers[i];
                    if (rend.IsScheduled && rend.IsCompleted)
                    {
                        rend.Complete();
                        anyCompleteInner = true;
                    }
                }

                if (!anyCompleteInner)
                    for (int i = 0; i < BlockRenderers.Count; i++)
                    {
                        MeshedBlockListRenderer rend = BlockRenderers[i];
                        if (rend.IsScheduled)
                        {
                            rend.Complete();
                            anyCompleteInner = true;
                            break;
                        }
                    }
            }
            finally
            {
                MeshesBlocksLock.ExitReadLock();
            }

            anyComplete |= anyCompleteInner;
        }
        while (anyComplete);
    }

    /// <summary>
    /// Pops a released wrapper when one exists. Otherwise it creates the shared parent object on
    /// first use and a new wrapper under it.
    /// </summary>
    public static TerrainRenderWrapper GetRenderer()
    {
        if (UnusedRenderers.Count > 0)
            return UnusedRenderers.Pop();

        if (ParentObject == null)
            ParentObject = new GameObject( "WorldRenderer Cached renderers" ).transform;
        return TerrainRenderWrapper.New();
    }

    /// <summary>
    /// When called again, destroys the previous variants first. It then clones the base mesh
    /// material three times and enables the height and normal map keywords on the clones. The base
    /// material itself is not destroyed here.
    /// </summary>
    public static void InitializeMaterial()
    {
        if (matHeight != null)
        {
            UnityEngine.Object.Destroy( matNormal );
            UnityEngine.Object.Destroy( matHeight );
            UnityEngine.Object.Destroy( matHeightNormal );
        }
        mat = TerrainMaterial.GetMeshesMaterial();
        matHeight = UnityEngine.Object.Instantiate( mat );
        matHeight.EnableKeyword( "PIP_MESH_HEIGHTMAP" );
        matHeightNormal = UnityEngine.Object.Instantiate( mat );
        matHeightNormal.EnableKeyword( "PIP_MESH_HEIGHTMAP" );
        matHeightNormal.EnableKeyword( "PIP_MESH_NORMALMAP" );
        matNormal = UnityEngine.Object.Instantiate( mat );
        matNormal.EnableKeyword( "PIP_MESH_NORMALMAP" );
    }

    /// <summary>
    /// Maps the two flags onto the four variants. It returns null before InitializeMaterial has
    /// run.
    /// </summary>
    public static Material GetMeshMaterial(bool useNormalMap, bool useHeightMap)
    {
        if (useNormalMap)
        {
            if (useHeightMap)
                return matHeightNormal;
            return matNormal;
        }
        if (useHeightMap)
            return matHeight;
        return mat;
    }
}
