/*
 * Keeps the lights spawned by block types whose custom data has a "torches" node, indexed by
 * quarter region and block position, and draws them through a nested renderer into a camera
 * command buffer. World callbacks forward block changes and chunk loads or unloads to a
 * LightProcessingThread. Changes that alter lighting transparency also mark lights for
 * recalculation, either at once or, under a spin lock, as pending per-chunk work that is consumed
 * when that chunk is meshed. A recalculation widens the changed bounds by MAX_SUPPORTED_RANGE,
 * visits each quarter region inside and asks every light there, plus every movable light, to queue
 * an update if it overlaps. OnLateUpdate drives the per-frame update checks and rendering, and
 * Dispose tears down the thread, the placed lights and the renderer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;
using UnityEngine;
using UnityEngine.Rendering;
using Vector3 = UnityEngine.Vector3;
using Vector3Int = Welremex.Vector3Int;

namespace Lighting
{
    using Welremex.Collections;

    /// <summary>
    /// World callbacks are explicit interface members, so they are reachable only through a
    /// World.IWorldUpdateReceiver reference, not on the class itself.
    /// </summary>
    public class LightingManager : ILightingManager, IDisposable, World.IWorldUpdateReceiver
    {
        #region private vars
        /// <summary>
        /// Cache from block type to the settings that spawn its lights, created lazily on the first
        /// OnAddedBlock. A type whose "torches" node yields no settings is never stored, so its
        /// node is read again on every later placement.
        /// </summary>
        private Dictionary<ushort, IBlockTypeLightSettings> lightSettingsByType;

        /// <summary>
        /// Pending light recalculations per chunk position, waiting for that chunk's OnChunkMeshed.
        /// all = true asks for the whole chunk; otherwise ponits holds chunk-local block positions.
        /// The world callbacks write it and TryExtractTorchUpdates empties it, always under
        /// perChunkTorchLock.
        /// </summary>
        readonly SortedList<Vector3Int, (bool all, SortedSet<Vector3Byte> ponits)> perChunkTorchUpdates;
        /// <summary>
        /// Every read and write of perChunkTorchUpdates happens between Enter and an Exit in a
        /// finally block, so an early return inside still releases it.
        /// </summary>
        Welremex.Threading.SpinLock perChunkTorchLock;

        /// <summary>
        /// Margin in blocks added on every side of a changed region before searching for lights, so
        /// a light this far away from the change is still asked whether it overlaps.
        /// </summary>
        public const int MAX_SUPPORTED_RANGE = 16;

        private RenderingManager renderManager;

        /// <summary>
        /// Background light work: receives block changes, chunk loads and unloads, and the
        /// per-frame CheckUpdate calls. Disposed and set to null in Dispose.
        /// </summary>
        private LightProcessingThread processThread;

        /// <summary>
        /// Set at the end of Dispose(bool), so a second call returns at once.
        /// </summary>
        private bool isDiposed;

        /// <summary>
        /// Spatial index of placed lights: outer key is the block position's quarter region, inner
        /// key the block position itself, and the value holds the up to two lights spawned there.
        /// OnRemovedBlock drops a region whose inner list empties.
        /// </summary>
        private SortedList<Vector3Int, SortedList<Vector3Int, LightInstanceCombination>> lightInstancesByPosition = new SortedList<Vector3Int, SortedList<Vector3Int, LightInstanceCombination>>(50);

        /// <summary>
        /// Movable lights are kept out of the spatial index and scanned in full by OnLateUpdate and
        /// UpdateLightsCovering.
        /// </summary>
        private List<LightInstance> lightInstancesMovable = new List<LightInstance>();
        #endregion

        #region Public Methods
        public LightingManager()
        {
            processThread = new LightProcessingThread();

            perChunkTorchUpdates = new SortedList<Vector3Int, (bool all, SortedSet<Vector3Byte> ponits)>(50);
            renderManager = new RenderingManager(this);

            // Hooks placement and removal only for item types that are already in _TypeByUShort
            // when this constructor runs and whose custom data has a "torches" child.
            foreach (ItemTypes.ItemType type in ItemTypes._TypeByUShort.Values)
                if (type.CustomDataNode != null && type.CustomDataNode.HasChild("torches"))
                    ItemTypesClient.RegisterItemAction(type.ItemIndex, new ItemTypesClient.ItemAction(OnAddedBlock, true, OnRemovedBlock, true));
        }

        /// <summary>
        /// RenderingManager.Add first takes the instance out of any slot, so the renderer keeps one
        /// slot for it.
        /// </summary>
        public void RegisterMovable(LightInstance instance)
        {
            lightInstancesMovable.Add(instance);
            renderManager.Add(instance);
        }

        public void RemoveMovable(LightInstance instance)
        {
            lightInstancesMovable.Remove(instance);
            renderManager.Remove(instance);
        }
        #endregion

        #region World
        /// <summary>
        /// Only changes that alter lighting transparency matter. The processing thread always hears
        /// of them; light recalculation runs at once when no remesh follows, and otherwise it is
        /// recorded for the chunk and runs in OnChunkMeshed.
        /// </summary>
        void World.IWorldUpdateReceiver.OnBlockChange(Vector3Int blockPosition, ushort oldType, ushort newType, bool willUpdateMesh)
        {
            if (!ShouldUpdateTorchOnBlockChange(oldType, newType))
                return;

            processThread.QueueBlockUpdate(blockPosition, newType);

            if (!willUpdateMesh)
            {
                RecalculateNearPoint(blockPosition);
                return;
            }

            Vector3Int chunk = blockPosition.ToChunk();
            Vector3Byte local = blockPosition.ToChunkLocal();
            perChunkTorchLock.Enter();
            try
            {
                (bool all, SortedSet<Vector3Byte> ponits) updates;
                if (perChunkTorchUpdates.Contains(chunk, out int idx))
                    updates = perChunkTorchUpdates.GetValueAtIndex(idx);
                else
                    updates = default;

                // A pending whole-chunk recalculation already covers this point.
                if (updates.all)
                    return;
                bool createdPoints = false;

                // The tuple is a copy, but the set inside it is a shared reference: a new set must
                // be stored with AddOverride, while adding to an existing set updates the stored
                // entry in place. Example: the first change in a chunk finds no entry, gets
                // default (false, null), creates a set and stores it; a second change finds that
                // set and just adds to it.
                if (updates.ponits == null)
                {
                    createdPoints = true;
                    updates.ponits = new SortedSet<Vector3Byte>(5);
                }
                
                // AddIfUnique keeps each chunk-local position once, however often the block
                // changes before meshing.
                updates.ponits.AddIfUnique(local);

                if (createdPoints)
                    perChunkTorchUpdates.AddOverride(chunk, updates);
            }
            finally
            {
                perChunkTorchLock.Exit();
            }
        }

        /// <summary>
        /// A freshly loaded chunk gets a whole-chunk recalculation once it is meshed; points
        /// already recorded stay in the tuple, but OnChunkMeshed ignores them when all is set.
        /// </summary>
        void World.IWorldUpdateReceiver.OnChunkDataLoaded(Chunk chunk)
        {
            // Unlike the other callbacks, this one skips the thread call when processThread is
            // null.
            processThread?.QueueChunkLoad(chunk);
            perChunkTorchLock.Enter();
            try
            {
                (bool all, SortedSet<Vector3Byte> ponits) updates;
                if (perChunkTorchUpdates.Contains(chunk.ChunkPosition, out int idx))
                    updates = perChunkTorchUpdates.GetValueAtIndex(idx);
                else
                    updates = default;

                if (updates.all)
                    return;

                updates.all = true;
                perChunkTorchUpdates.AddOverride(chunk.ChunkPosition, updates);
            }
            finally
            {
                perChunkTorchLock.Exit();
            }
        }

        /// <summary>
        /// The processing thread is told first, then the pending entry is dropped so no
        /// recalculation runs for a chunk that is gone.
        /// </summary>
        void World.IWorldUpdateReceiver.OnChunkUnloaded(Chunk chunk)
        {
            processThread.QueueChunkUnload(chunk.ChunkPosition);
            perChunkTorchLock.Enter();
            try
            {
                perChunkTorchUpdates.Remove(chunk.ChunkPosition);
            }
            finally
            {
                perChunkTorchLock.Exit();
            }
        }

        /// <summary>
        /// Consumes the chunk's pending entry, if any. A whole-chunk request wins over individual
        /// points, and each point is turned back into a world position with the chunk's position
        /// before recalculating around it.
        /// </summary>
        void World.IWorldUpdateReceiver.OnChunkMeshed(Chunk chunk)
        {
            if (TryExtractTorchUpdates(chunk.ChunkPosition, out var updates))
            {
                if (updates.all)
                {
                    RecalculateNearChunk(chunk.ChunkPosition);
                    return;
                }

                if (updates.ponits == null)
                    return;
                for (int i = 0; i < updates.ponits.Count; i++)
                    RecalculateNearPoint(updates.ponits[i].ToWorld(chunk.ChunkPosition));
            }
        }

        /// <summary>
        /// Reads and removes the entry in one locked step, so each pending request is handed out
        /// once; a change that arrives afterwards starts a new entry. Returns false and default
        /// data when nothing is pending.
        /// </summary>
        public bool TryExtractTorchUpdates(Vector3Int chunkPosition, out (bool all, SortedSet<Vector3Byte> ponits) data)
        {
            perChunkTorchLock.Enter();
            try
            {
                if (perChunkTorchUpdates.Contains(chunkPosition, out int idx))
                {
                    data = perChunkTorchUpdates.GetValueAtIndex(idx);
                    perChunkTorchUpdates.RemoveAt(idx);
                    return true;
                }
                else
                {
                    data = default;
                    return false;
                }
            }
            finally
            {
                perChunkTorchLock.Exit();
            }
        }
        #endregion

        /// <summary>
        /// Compares per-type transparency values indexed by type id. Swapping between two types
        /// with the same value needs no light update, so OnBlockChange returns early.
        /// </summary>
        public bool ShouldUpdateTorchOnBlockChange(ushort oldType, ushort newType)
        {
            return ItemTypesClient.LightingTransparency[oldType] != ItemTypesClient.LightingTransparency[newType];
        }

        #region local recalcs
        /// <summary>
        /// Runs in this order: every movable and every placed light checks whether it needs an
        /// update and may queue work on processThread, then the thread's own per-frame step runs,
        /// then the renderer rebuilds the camera command buffer.
        /// </summary>
        public void OnLateUpdate()
        {
            for (int i = 0; i < lightInstancesMovable.Count; i++)
                lightInstancesMovable[i].CheckUpdate(processThread);

            for (int i = 0; i < lightInstancesByPosition.Count; i++)
            {
                SortedList<Vector3Int, LightInstanceCombination> combinations = lightInstancesByPosition.GetValueAtIndex(i);
                for (int j = 0; j < combinations.Count; j++)
                {
                    LightInstanceCombination combination = combinations.GetValueAtIndex(j);
                    combination.lightA?.CheckUpdate(processThread);
                    combination.lightB?.CheckUpdate(processThread);
                }
            }
            processThread.OnLateUpdate();

            renderManager.OnLateUpdate();
        }

        /// <summary>
        /// Calls Recalculate on every placed light; movable lights are not touched.
        /// </summary>
        public void RecalculateAll()
        {
            for (int i = 0; i < lightInstancesByPosition.Count; i++)
            {
                SortedList<Vector3Int, LightInstanceCombination> combinations = lightInstancesByPosition.GetValueAtIndex(i);
                for (int j = 0; j < combinations.Count; j++)
                {
                    LightInstanceCombination combination = combinations.GetValueAtIndex(j);
                    combination.lightA?.Recalculate();
                    combination.lightB?.Recalculate();
                }
            }
        }

        /// <summary>
        /// Appends lights to instancesFound without clearing it and returns only the number added.
        /// The sphere's bounding box is floored and ceiled to blocks and turned into quarter-region
        /// indices. Each region in that inclusive range is looked up, and a light passes if its
        /// squared distance to position is at most range squared. Example: x = 10.4 with range 2
        /// gives blocks 8 to 13 on x before the region conversion, and sqrRange 4. Movable lights
        /// are not searched.
        /// </summary>
        public int GetSourcesInSphereRange(Vector3 position, float range, List<LightInstance> instancesFound)
        {
            Vector3Int minBounds;
            minBounds.x = Mathf.FloorToInt(position.x - range);
            minBounds.y = Mathf.FloorToInt(position.y - range);
            minBounds.z = Mathf.FloorToInt(position.z - range);

            Vector3Int maxBounds;
            maxBounds.x = Mathf.CeilToInt(position.x + range);
            maxBounds.y = Mathf.CeilToInt(position.y + range);
            maxBounds.z = Mathf.CeilToInt(position.z + range);

            minBounds = minBounds.ToQuarterRegion();
            maxBounds = maxBounds.ToQuarterRegion();

            float sqrRange = range * range;
            int initialCount = instancesFound.Count;
            for (int i = minBounds.x; i <= maxBounds.x; i++)
            {
                for (int j = minBounds.y; j <= maxBounds.y; j++)
                {
                    for (int k = minBounds.z; k <= maxBounds.z; k++)
                    {
                        Vector3Int key = new Vector3Int(i, j, k);
                        if (lightInstancesByPosition.TryGetValue(key, out SortedList<Vector3Int, LightInstanceCombination> list))
                        {
                            for (int l = 0; l < list.Count; l++)
                            {
                                LightInstanceCombination combination = list.GetValueAtIndex(l);
                                if (combination.lightA != null && (combination.lightA.Position - position).sqrMagnitude <= sqrRange)
                                    instancesFound.Add(combination.lightA);

                                if (combination.lightB != null && (combination.lightB.Position - position).sqrMagnitude <= sqrRange)
                                    instancesFound.Add(combination.lightB);
                            }
                        }
                    }
                }
            }

            return instancesFound.Count - initialCount;
        }
        #endregion

        #region recalcs
        /// <summary>
        /// Treats chunkPos as the block coordinate of the chunk's lowest corner: the box runs from
        /// x - 0.5 to x + 15.5, covering 16 blocks per axis with block centres on whole numbers.
        /// </summary>
        public void RecalculateNearChunk(Vector3Int chunkPos)
        {
            Bounds bounds = new Bounds();
            bounds.min = new Vector3(chunkPos.x - 0.5f, chunkPos.y - 0.5f, chunkPos.z - 0.5f);
            bounds.max = new Vector3(chunkPos.x + 15.5f, chunkPos.y + 15.5f, chunkPos.z + 15.5f);

            UpdateLightsCovering(bounds);
        }

        /// <summary>
        /// The box is the unit cube around the block's centre.
        /// </summary>
        public void RecalculateNearPoint(Vector3Int posInt)
        {
            Bounds bounds = new Bounds();
            bounds.min = new Vector3(posInt.x - 0.5f, posInt.y - 0.5f, posInt.z - 0.5f);
            bounds.max = new Vector3(posInt.x + 0.5f, posInt.y + 0.5f, posInt.z + 0.5f);

            UpdateLightsCovering(bounds);
        }
        #endregion

        #region Placement
        /// <summary>
        /// Builds settings for the type on first use and spawns its light combination at position.
        /// It registers each non-null light with audio and the renderer, then files the combination
        /// in lightInstancesByPosition under its quarter region. A type without usable settings
        /// returns before anything is registered.
        /// </summary>
        public void OnAddedBlock(Vector3Int position, ushort type)
        {
            if (lightSettingsByType == null)
                lightSettingsByType = new Dictionary<ushort, IBlockTypeLightSettings>();

            LightInstanceCombination combination;
            if (!lightSettingsByType.TryGetValue(type, out IBlockTypeLightSettings data))
            {
                // CreateSettings assigns the captured local data, which is why data is tested
                // after the call.
                CreateSettings();
                if (data == null)
                    return;
                
                lightSettingsByType[type] = data;
            }

            combination = data.Spawn(position);
            
            RegisterInstance(combination.lightA);
            RegisterInstance(combination.lightB);

            Vector3Int regionIndex = position.ToQuarterRegion();
            SortedList<Vector3Int, LightInstanceCombination> list;
            if (!lightInstancesByPosition.Contains(regionIndex, out int index))
            {
                list = new SortedList<Vector3Int, LightInstanceCombination>(10);
                lightInstancesByPosition.Add(regionIndex, list, index);
            }
            else
                list = lightInstancesByPosition.GetValueAtIndex(index);

            list.Add(position, combination);

            // Reads the type's "torches" child into torchesNode. Children "a" or "b" select the
            // legacy settings and are checked first, so they win when "merged" is also present;
            // with none of them data stays null.
            void CreateSettings()
            {
                JSONNode torchesNode = ItemTypes.GetType(type).CustomDataNode;
                if (torchesNode == null || !torchesNode.TryGetChild("torches", out torchesNode))
                    return;
                
                if (torchesNode.HasChild("a") || torchesNode.HasChild("b"))
                    data = new BlockTypeLightSettingsLegacy(torchesNode);
                else if (torchesNode.HasChild("merged"))
                    data = new BlockTypeLightSettingsMerged(torchesNode);
            }

            // Skips a null light, so a combination with one light registers only that one.
            void RegisterInstance(LightInstance instance)
            {
                if (instance == null)
                    return;

                AudioManager.AddTorch(instance.Position, instance.Volume);
                renderManager.Add(instance);
            }
        }

        /// <summary>
        /// Does nothing when no combination is filed at position. Otherwise each light is removed
        /// from audio, destroyed and taken out of the renderer before the entry is deleted, and a
        /// region left empty is removed from the outer list.
        /// </summary>
        public void OnRemovedBlock(Vector3Int position, ushort type)
        {
            Vector3Int regionIndex = position.ToQuarterRegion();
            if (
                lightInstancesByPosition.TryGetValue(regionIndex, out SortedList<Vector3Int, LightInstanceCombination> list) &&
                list.Contains(position, out int index)
            )
            {
                LightInstanceCombination combination = list.GetValueAtIndex(index);
                UnregisterInstance(combination.lightA);
                UnregisterInstance(combination.lightB);

                list.RemoveAt(index);
                if (list.Count == 0)
                    lightInstancesByPosition.Remove(regionIndex);

                void UnregisterInstance(LightInstance instance)
                {
                    if (instance == null)
                        return;
                    AudioManager.RemoveTorch(instance.Position);
                    instance.OnDestroy();
                    renderManager.Remove(instance);
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Widens the box by MAX_SUPPORTED_RANGE on every side, converts the corners to
        /// quarter-region indices and visits every region in that inclusive range. Each light then
        /// decides itself whether it overlaps the unwidened bounds. Example: RecalculateNearPoint
        /// at x = 5 gives bounds 4.5 to 5.5, widened to blocks -12 to 22 before the conversion.
        /// Movable lights are all checked, whatever their position.
        /// </summary>
        private void UpdateLightsCovering(Bounds bounds)
        {
            Vector3 min = bounds.min, max = bounds.max;

            Vector3Int minBounds;
            minBounds.x = Mathf.FloorToInt(min.x - MAX_SUPPORTED_RANGE);
            minBounds.y = Mathf.FloorToInt(min.y - MAX_SUPPORTED_RANGE);
            minBounds.z = Mathf.FloorToInt(min.z - MAX_SUPPORTED_RANGE);

            Vector3Int maxBounds;
            maxBounds.x = Mathf.CeilToInt(max.x + MAX_SUPPORTED_RANGE);
            maxBounds.y = Mathf.CeilToInt(max.y + MAX_SUPPORTED_RANGE);
            maxBounds.z = Mathf.CeilToInt(max.z + MAX_SUPPORTED_RANGE);

            minBounds = minBounds.ToQuarterRegion();
            maxBounds = maxBounds.ToQuarterRegion();

            for (int i = minBounds.x; i <= maxBounds.x; i++)
            {
                for (int j = minBounds.y; j <= maxBounds.y; j++)
                {
                    for (int k = minBounds.z; k <= maxBounds.z; k++)
                    {
                        Vector3Int key = new Vector3Int(i, j, k);
                        if (lightInstancesByPosition.TryGetValue(key, out SortedList<Vector3Int, LightInstanceCombination> list))
                            for (int l = 0; l < list.Count; l++)
                            {
                                LightInstanceCombination combination = list.GetValueAtIndex(l);
                                combination.lightA?.QueueUpdateIfOverlap(bounds);
                                combination.lightB?.QueueUpdateIfOverlap(bounds);
                            }
                    }
                }
            }

            for (int i = 0; i < lightInstancesMovable.Count; i++)
                lightInstancesMovable[i].QueueUpdateIfOverlap(bounds);
        }
        #endregion

        /// <summary>
        /// With disposing true, the processing thread is disposed first, every placed light is
        /// destroyed and removed from the renderer, and then the renderer is disposed. The
        /// finalizer path only clears the references.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDiposed)
                return;

            if (disposing)
            {
                processThread.Dispose();
                processThread = null;

                foreach (var list in lightInstancesByPosition)
                    foreach (var combinationKVT in list.Value)
                    {
                        LightInstanceCombination combination = combinationKVT.Value;
                        if (combination.lightA != null)
                        {
                            combination.lightA.OnDestroy();
                            renderManager.Remove(combination.lightA);
                        }
                        if (combination.lightB != null)
                        {
                            combination.lightB.OnDestroy();
                            renderManager.Remove(combination.lightB);
                        }
                    }

                renderManager.Dispose();
                renderManager = null;
            }

            lightSettingsByType = null;
            lightInstancesByPosition = null;
            
            isDiposed = true;
        }

        ~LightingManager()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Owns the fixed-size LightLists, the close and far light materials, and one command
        /// buffer attached to the main camera at CameraEvent.AfterLighting, which it refills every
        /// frame.
        /// </summary>
        private class RenderingManager : IDisposable
        {
            /// <summary>
            /// Slots per LightList; also the length of the far-pass scratch arrays, and the layer
            /// count and height of each list's texture array.
            /// </summary>
            private const int PER_LIST_MAX = 32;

            private LightingManager Parent { get; }
            private List<LightList> lightLists = new List<LightList>();
            private Material lightMaterialClose;
            private Material lightMaterialFar;
            private Mesh lightMesh;
            /// <summary>
            /// Looked up again in OnLateUpdate whenever it compares equal to null, as a destroyed
            /// camera does.
            /// </summary>
            private Camera thisCamera;

            /// <summary>
            /// Created lazily and removed from the camera when there is nothing to draw.
            /// </summary>
            private CommandBuffer thisBuffer;

            private bool isDiposed;

            public RenderingManager(LightingManager parent)
            {
                Parent = parent;

                lightMesh = GameManager.Instance.LightMesh;
                thisCamera = Camera.main;
                lightMaterialClose = new Material(GameManager.Instance.LightShaderClose)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };
                // Only the far material enables instancing, because far lights are drawn with
                // DrawMeshInstanced while the close pass uses a single DrawMesh.
                lightMaterialFar = new Material(GameManager.Instance.LightShaderFar)
                {
                    enableInstancing = true,
                    hideFlags = HideFlags.HideAndDontSave,
                };

                LightList.closepass_max = SavedVariables.Get.TorchClosePassOptimizationCount;
                // The scratch arrays and the close-pass texture array are static and shared by all
                // lists, so they are built once per close-pass size. closepass_max sets both the
                // layer count and the batch size of the close pass.
                if (LightList.closepass_textures == null || LightList.closepass_textures.depth != LightList.closepass_max)
                {
                    // The old array is destroyed before a new one with the new layer count is
                    // made.
                    if (LightList.closepass_textures != null)
                        UnityEngine.Object.Destroy(LightList.closepass_textures);

                    LightList.farpass_propblock = new MaterialPropertyBlock();

                    LightList.farpass_matrices = new Matrix4x4[PER_LIST_MAX];

                    LightList.farpass_pipLightColors = new Vector4[PER_LIST_MAX];
                    LightList.farpass_pipLightIndices = new float[PER_LIST_MAX];
                    LightList.farpass_pipLightPositionRanges = new Vector4[PER_LIST_MAX];
                    LightList.farpass_pipLightVoxelPositions = new Vector4[PER_LIST_MAX];

                    LightList.closepass_textures = new Texture2DArray(1024, PER_LIST_MAX, LightList.closepass_max, TextureFormat.RGB24, false, true)
                    {
                        name = "LightListClose",
                        hideFlags = HideFlags.DontSave,
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        anisoLevel = 1
                    };

                    LightList.closepass_propblock = new MaterialPropertyBlock();

                    LightList.closepass_matrices = new Matrix4x4[LightList.closepass_max];
                    LightList.closepass_voxelpos = new Vector4[LightList.closepass_max];
                    LightList.closepass_indices = new float[LightList.closepass_max];
                    LightList.closepass_colors = new Vector4[LightList.closepass_max];
                    LightList.closepass_positionranges = new Vector4[LightList.closepass_max];
                }
            }

            /// <summary>
            /// Skips the frame while no main camera exists. With no lights and no banner the buffer
            /// is detached and dropped; otherwise it is cleared and refilled with the list passes,
            /// the close pass, banners and filled areas.
            /// </summary>
            public void OnLateUpdate()
            {
                if (thisCamera == null)
                {
                    thisCamera = Camera.main;
                    if (thisCamera == null)
                        return;
                }

                if (lightLists.Count == 0 && !Client.Rendering.BannerRenderer.HasBanner)
                {
                    if (thisBuffer != null)
                    {
                        thisCamera.RemoveCommandBuffer(CameraEvent.AfterLighting, thisBuffer);
                        thisBuffer.Clear();
                        thisBuffer = null;
                    }
                    return;
                }

                if (thisBuffer != null)
                    thisBuffer.Clear();
                else
                {
                    thisBuffer = new CommandBuffer
                    {
                        name = "Deferred custom lights"
                    };
                    thisCamera.AddCommandBuffer(CameraEvent.AfterLighting, thisBuffer);
                }

                Vector3 playerPos = thisCamera.transform.position;
                // When no frustum planes are available the buffer stays cleared for this frame.
                Plane[] planes = Welremex.Math.BorrowMainCameraFrameFrustrumPlanes();
                if (planes != null)
                {
                    // Texture-update budget for the frame, passed by ref into every list and
                    // light; each list that applies copied texture data lowers it by one.
                    int textureUpdates = 1;

                    for (int i = 0; i < lightLists.Count; i++)
                        lightLists[i].Render(planes, thisBuffer, playerPos, lightMesh, lightMaterialClose, ref textureUpdates);

                    // Close-pass lights gather across all lists in the static arrays and draw
                    // early only when the batch is full, so the remainder is flushed here after
                    // the last list.
                    LightList.DrawClosePass(thisBuffer, lightMaterialClose, playerPos);

                    Client.Rendering.BannerRenderer.RenderPass(planes, thisBuffer, playerPos);
                    Welremex.AI.Areas.AreaTracker.FilledAreaRenderer.RenderFilledAreas(planes, thisBuffer, playerPos);
                }
            }

            /// <summary>
            /// Removing first keeps the instance in one slot even if it was added before. It goes
            /// into the first list with a free slot, and a new list is created when all are full.
            /// </summary>
            public void Add(LightInstance instance)
            {
                Remove(instance);

                for (int i = 0; i < lightLists.Count; i++)
                {
                    LightList list = lightLists[i];
                    if (list.Add(instance))
                        return;
                }

                LightList toAdd = new LightList(lightMaterialFar);
                toAdd.Add(instance);
                lightLists.Add(toAdd);
            }

            /// <summary>
            /// Clears the instance's slot. A list that becomes empty is disposed and removed and
            /// the scan stops there; otherwise the scan goes on through later lists.
            /// </summary>
            public void Remove(LightInstance instance)
            {
                for (int i = 0; i < lightLists.Count; i++)
                {
                    LightList list = lightLists[i];
                    if (list.Remove(instance) && list.Occupied == 0)
                    {
                        list.Dispose();
                        lightLists.RemoveAt(i);
                        return;
                    }
                }
            }

            public void Clear()
            {
                for (int i = 0; i < lightLists.Count; i++)
                    lightLists[i].Dispose();
                lightLists.Clear();
            }

            /// <summary>
            /// Destroys the lists and both materials and detaches the buffer. The static close-pass
            /// arrays and texture stay, and the next RenderingManager reuses them when
            /// closepass_max is unchanged.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (isDiposed)
                    return;

                if (disposing)
                {
                    for (int i = 0; i < lightLists.Count; i++)
                        lightLists[i].Dispose();
                    lightLists.Clear();

                    if (thisCamera != null && thisBuffer != null)
                        thisCamera.RemoveCommandBuffer(CameraEvent.AfterLighting, thisBuffer);

                    UnityEngine.Object.DestroyImmediate(lightMaterialClose);
                    UnityEngine.Object.DestroyImmediate(lightMaterialFar);
                }

                isDiposed = true;
            }

            ~RenderingManager()
            {
                // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
                Dispose(false);
            }

            // This code added to correctly implement the disposable pattern.
            public void Dispose()
            {
                // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Holds up to PER_LIST_MAX lights, and slot i owns layer i of texArray. The static
            /// scratch arrays and the close-pass texture are shared by every list and overwritten
            /// on each Render call.
            /// </summary>
            public class LightList : IDisposable
            {
                public LightInstance[] Lights;
                public Texture2DArray texArray;
                public Material LightMaterial;
                /// <summary>
                /// Number of non-null slots; Add refuses a light when it equals Lights.Length.
                /// </summary>
                public int Occupied;

                public static Matrix4x4[] farpass_matrices;
                public static float[] farpass_pipLightIndices;
                public static Vector4[] farpass_pipLightVoxelPositions;
                public static Vector4[] farpass_pipLightColors;
                public static Vector4[] farpass_pipLightPositionRanges;
                public static MaterialPropertyBlock farpass_propblock;

                public static Texture2DArray closepass_textures;
                public static MaterialPropertyBlock closepass_propblock;
                public static Matrix4x4[] closepass_matrices;
                public static Vector4[] closepass_voxelpos;
                public static float[] closepass_indices;
                public static Vector4[] closepass_colors;
                public static Vector4[] closepass_positionranges;
                public static int closepass_max;
                /// <summary>
                /// Lights gathered into the close-pass arrays since the last DrawClosePass; it
                /// carries over from one list's Render to the next within a frame.
                /// </summary>
                private static int closepass_count;

                /// <summary>
                /// Shader property IDs, set again by every LightList constructor to the same
                /// values.
                /// </summary>
                static int prop_PipLightColor;
                static int prop_PipLightPositionRange;
                static int prop_PipLightVoxel;
                static int prop_PipLightIndex;
                static int prop_PipLightShadowTexture;
                static int prop_PipLightCount;

                public LightList(Material lightFarSource)
                {
                    prop_PipLightShadowTexture = Shader.PropertyToID("_PipLightShadowTexture");
                    prop_PipLightColor = Shader.PropertyToID("_PipLightColor");
                    prop_PipLightPositionRange = Shader.PropertyToID("_PipLightPositionRange");
                    prop_PipLightVoxel = Shader.PropertyToID("_PipLightVoxel");
                    prop_PipLightIndex = Shader.PropertyToID("_PipLightIndex");
                    prop_PipLightCount = Shader.PropertyToID("_PipLightCount");

                    Lights = new LightInstance[PER_LIST_MAX];

                    texArray = new Texture2DArray(1024, PER_LIST_MAX, PER_LIST_MAX, TextureFormat.RGB24, false, true)
                    {
                        name = "LightList",
                        hideFlags = HideFlags.DontSave,
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        anisoLevel = 1
                    };

                    // Each list clones the far material so it can bind its own texArray as the
                    // shadow texture.
                    LightMaterial = new Material(lightFarSource);
                    LightMaterial.SetTexture(prop_PipLightShadowTexture, texArray);
                }

                public void Dispose()
                {
                    UnityEngine.Object.Destroy(texArray);
                    UnityEngine.Object.Destroy(LightMaterial);
                }

                /// <summary>
                /// The slot index doubles as the texture layer, so a light keeps the first free
                /// slot it gets until it is removed.
                /// </summary>
                public bool Add(LightInstance light)
                {
                    if (Occupied == Lights.Length)
                        return false;

                    for (int i = 0; i < Lights.Length; i++)
                        if (Lights[i] == null)
                        {
                            Lights[i] = light;
                            Occupied++;
                            return true;
                        }

                    return false;
                }

                /// <summary>
                /// Compares by reference and frees the first slot holding the light.
                /// </summary>
                public bool Remove(LightInstance light)
                {
                    for (int i = 0; i < Lights.Length; i++)
                    {
                        if (Lights[i] == light)
                        {
                            Lights[i] = null;
                            Occupied--;
                            return true;
                        }
                    }

                    return false;
                }

                /// <summary>
                /// For each occupied slot the light may write its shadow data into layer i and
                /// report that through hasCopy. A light whose Render returns false, or whose bounds
                /// fall outside the frustum, is skipped. A light whose bounds, expanded by 1.5,
                /// contain the camera goes to the close pass, and the rest go to this list's far
                /// pass.
                /// </summary>
                public void Render(Plane[] planes, CommandBuffer cameraBuffer, Vector3 playerPos, Mesh lightMesh, Material lightMaterialClose, ref int allowTextureUpdates)
                {
                    int count = 0;

                    bool hasCopy = false;
                    for (int i = 0; i < Lights.Length; i++)
                    {
                        LightInstance instance = Lights[i];
                        if (instance == null)
                            continue;
                        if (!instance.Render(texArray, i, ref hasCopy, ref allowTextureUpdates))
                            continue;

                        Bounds lightBounds = instance.GetBounds();
                        if (!GeometryUtility.TestPlanesAABB(planes, lightBounds))
                            continue;

                        lightBounds.Expand(1.5f);
                        if (lightBounds.Contains(playerPos))
                        {
                            // Close-pass entries are indexed by closepass_count, and the light's
                            // layer is copied into the matching layer of the shared close-pass
                            // texture.
                            instance.GetMatrix(ref closepass_matrices[closepass_count]);

                            closepass_colors[closepass_count] = instance.prop_LightColor;
                            closepass_positionranges[closepass_count] = instance.prop_LightPositionRange;
                            closepass_voxelpos[closepass_count] = instance.prop_LightVoxelPosition;
                            closepass_indices[closepass_count] = closepass_count;

                            cameraBuffer.CopyTexture(texArray, i, 0, closepass_textures, closepass_count, 0);
                            closepass_count++;

                            // A full batch is drawn at once and the count reset, so the next close
                            // light starts again at index 0.
                            if (closepass_count == closepass_max)
                                DrawClosePass(cameraBuffer, lightMaterialClose, playerPos);
                        }
                        else
                        {
                            instance.GetMatrix(ref farpass_matrices[count]);

                            farpass_pipLightColors[count] = instance.prop_LightColor;
                            farpass_pipLightPositionRanges[count] = instance.prop_LightPositionRange;
                            farpass_pipLightVoxelPositions[count] = instance.prop_LightVoxelPosition;
                            // The far pass keeps the slot index, which picks the layer of this
                            // list's own texArray.
                            farpass_pipLightIndices[count] = i;

                            count++;
                        }
                    }

                    // One Apply per list uploads every layer changed this frame.
                    if (hasCopy)
                    {
                        texArray.Apply();
                        allowTextureUpdates--;
                    }

                    // count is at most PER_LIST_MAX, so a list's whole far pass fits one instanced
                    // draw; entries past count are left from earlier calls, and only the first
                    // count instances are drawn.
                    if (count > 0)
                    {
                        farpass_propblock.SetVectorArray(prop_PipLightColor, farpass_pipLightColors);
                        farpass_propblock.SetVectorArray(prop_PipLightPositionRange, farpass_pipLightPositionRanges);
                        farpass_propblock.SetVectorArray(prop_PipLightVoxel, farpass_pipLightVoxelPositions);
                        farpass_propblock.SetFloatArray(prop_PipLightIndex, farpass_pipLightIndices);

                        cameraBuffer.DrawMeshInstanced(lightMesh, 0, LightMaterial, 0, farpass_matrices, count, farpass_propblock);
                    }
                }

                /// <summary>
                /// Draws every gathered close light in one call, as a cube centred on the camera
                /// position and scaled by 67, with the light count passed as _PipLightCount. Does
                /// nothing when the batch is empty.
                /// </summary>
                public static void DrawClosePass(CommandBuffer cameraBuffer, Material lightMaterial, Vector3 playerPos)
                {
                    if (closepass_count > 0)
                    {

                        closepass_propblock.SetVectorArray(prop_PipLightColor, closepass_colors);
                        closepass_propblock.SetVectorArray(prop_PipLightPositionRange, closepass_positionranges);
                        closepass_propblock.SetVectorArray(prop_PipLightVoxel, closepass_voxelpos);
                        closepass_propblock.SetFloatArray(prop_PipLightIndex, closepass_indices);
                        closepass_propblock.SetFloat(prop_PipLightCount, closepass_count);
                        closepass_propblock.SetTexture(prop_PipLightShadowTexture, closepass_textures);

                        cameraBuffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(playerPos, Quaternion.identity, Vector3.one * 67f), lightMaterial, 0, 0, closepass_propblock);
                        closepass_count = 0;
                    }

                }

            }

        }
    }
}
