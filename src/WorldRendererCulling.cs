/*
 * Tracks the placed meshed blocks of each mesh setting, grouped into 16-unit render chunks, and
 * turns them each frame into batches of instance matrices for instanced drawing. A block item type
 * is reduced to a MeshRendererSettings value, and equal values let several types share one
 * MeshedBlockListRenderer. Add and Remove update a sorted chunk list under a lock. Execute runs as
 * a job: it reads that list under the same lock, frustum-culls each chunk, splits matrices by
 * shadow mode and queues batches of at most 1000 on the shared RenderContext. Matrix arrays come
 * from a static pool, and whoever consumes DrawCalls must push them back after drawing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static partial class WorldRenderer
{
    #region NESTED TYPES

    /// <summary>
    /// Value key describing how one block type's mesh is drawn. Types whose settings compare equal
    /// are drawn by the same renderer, so every field that affects drawing has to take part in
    /// Equals and GetHashCode.
    /// </summary>
    public struct MeshRendererSettings : System.IEquatable<MeshRendererSettings>
    {
        /// <summary>
        /// Bit flags stored in a byte and combined with |. GetHashCode casts them to byte, so
        /// values must fit in eight bits.
        /// </summary>
        [System.Flags]
        public enum EMeshRendererFlags : byte
        {
            None = 0,
            UseFarShadows = 1,
            RenderOnlyIfSelected = 1 << 1,
            UseHeightMaps = 1 << 2,
            UseNormalMaps = 1 << 3
        }

        public MeshImporter.MeshSettings MeshSettings;
        public EMeshRendererFlags Flags;
        /// <summary>
        /// Item index of the type that must be selected for RenderOnlyIfSelected to show the mesh.
        /// It is 0 when that flag is not set.
        /// </summary>
        public ushort RenderConditionType;

        /// <summary>
        /// Reads the optional custom data of the type. The three boolean keys default to false when
        /// absent. A renderOnlyIfSelected string both sets its flag and has its name resolved to an
        /// item index. A null node leaves only the mesh settings.
        /// </summary>
        public MeshRendererSettings(ItemTypes.ItemType type)
        {
            MeshSettings = new MeshImporter.MeshSettings( type );

            // A struct constructor must assign every field before it is read, and Flags is OR-ed
            // into below, so it starts at None.
            Flags = EMeshRendererFlags.None;

            Welremex.JSON.JSONNode node = type.CustomDataNode;

            RenderConditionType = 0;

            if (node != null)
            {
                Flags
                    |= (node.GetAsOrDefault<bool>( "farShadows", false ) ? EMeshRendererFlags.UseFarShadows : EMeshRendererFlags.None)
                    | (node.GetAsOrDefault<bool>( "useNormalMap", false ) ? EMeshRendererFlags.UseNormalMaps : EMeshRendererFlags.None)
                    | (node.GetAsOrDefault<bool>( "useHeightMap", false ) ? EMeshRendererFlags.UseHeightMaps : EMeshRendererFlags.None);

                if (node.TryGetAs( "renderOnlyIfSelected", out string onlyIfSelected ))
                {
                    Flags |= EMeshRendererFlags.RenderOnlyIfSelected;
                    // Execute compares this index against the currently selected type.
                    RenderConditionType = ItemTypes.IndexLookup.GetIndex( onlyIfSelected );
                }
            }
        }

        /// <summary>
        /// Compares the cheap scalar fields first and only then the mesh settings.
        /// </summary>
        public bool Equals(MeshRendererSettings other)
        {
            if (Flags != other.Flags)
                return false;
            if (RenderConditionType != other.RenderConditionType)
                return false;
            return MeshSettings.Equals( other.MeshSettings );
        }
        /// <summary>
        /// Mixes the same three fields that Equals compares, so equal settings hash equally.
        /// unchecked lets the multiplication wrap instead of throwing. With Flags 1 and
        /// RenderConditionType 0: 27*13+1 = 352, then 352*13+0 = 4576, before the mesh hash is
        /// mixed in.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 27;
                hash = (hash * 13) + (byte)Flags;
                hash = (hash * 13) + RenderConditionType;
                hash = (hash * 13) + (MeshSettings.GetHashCode());
                return hash;
            }
        }
    }

    /// <summary>
    /// Instanced renderer for all blocks that share one MeshRendererSettings. It is scheduled as a
    /// job once per frame, and FinalizeRender draws the batches it queues.
    /// </summary>
    public class MeshedBlockListRenderer : Welremex.JobHelper.ManagedJobBase
    {
        public override string ProfilerEntry => "Meshed Culling";

        /// <summary>
        /// Pool of MAX_DRAW_COUNT-sized matrix arrays shared by all renderers. Arrays leave through
        /// GetMatrixList and come back either unused at the end of Execute or after FinalizeRender
        /// has drawn them. Jobs pop from it while the main thread pushes back, so it is a threaded
        /// stack.
        /// </summary>
        public static Welremex.Collections.Threadsafe.ThreadedStack<Matrix4x4[]> InstanceArrays = new Welremex.Collections.Threadsafe.ThreadedStack<Matrix4x4[]>( 16 );

        /// <summary>
        /// Render chunks keyed by their origin, a multiple of 16 on each axis, and kept sorted.
        /// Add, Remove and the Execute loop access it under lockObj.
        /// </summary>
        Welremex.Collections.SortedList<Welremex.Vector3Int, ChunkData> chunks = new Welremex.Collections.SortedList<Welremex.Vector3Int, ChunkData>(200, null );
        private readonly object lockObj = new object();
        /// <summary>
        /// Contents of one chunk: each distinct rotation matrix with the local positions of the
        /// blocks that use it. It is a struct, but Data is a reference, so copies returned by the
        /// sorted list still modify the stored lists.
        /// </summary>
        private struct ChunkData
        {
            public System.Collections.Generic.List<(Matrix4x4, List<Welremex.Vector3Byte>)> Data;

            public static ChunkData New()
            {
                return new ChunkData
                {
                    Data = new System.Collections.Generic.List<(Matrix4x4, List<Welremex.Vector3Byte>)>( 3 )
                };
            }

            public bool IsEmpty => Data.Count == 0;
            /// <summary>
            /// Appends the position to the group with an equal matrix, or starts a new group.
            /// Duplicates are not checked, so adding the same block twice stores it twice.
            /// </summary>
            public void Add(Matrix4x4 matrix, Welremex.Vector3Byte position)
            {
                for (int i = 0; i < Data.Count; i++)
                {
                    if (Data[i].Item1 == matrix)
                    {
                        Data[i].Item2.Add( position );
                        return;
                    }
                }
                Data.Add( (matrix, new List<Welremex.Vector3Byte>( 3 ) { position }) );
            }
            /// <summary>
            /// Removes one occurrence of the position from the matching matrix group and drops the
            /// group once it is empty. An unknown matrix or position leaves everything unchanged.
            /// </summary>
            public void Remove(Matrix4x4 matrix, Welremex.Vector3Byte position)
            {
                for (int i = 0; i < Data.Count; i++)
                {
                    if (Data[i].Item1 == matrix)
                    {
                        var list = Data[i].Item2;
                        for (int j = 0; j < list.Count; j++)
                        {
                            if (list[j].Equals( position ))
                            {
                                list.RemoveAt( j );
                                break;
                            }
                        }
                        if (list.Count == 0)
                            Data.RemoveAt( i );

                        return;
                    }
                }
            }
        }

        private Mesh mesh;
        private Material material;
        /// <summary>
        /// Tick until which the mesh is drawn even when its selection condition fails. ForceShow
        /// only ever moves it later.
        /// </summary>
        private long forceShowUpToTicks;
        private readonly ushort renderOnlyIfSelectedType;
        private readonly bool farShadows;
        private readonly bool renderOnlyIfSelected;
        private readonly MeshRendererSettings.EMeshRendererFlags flags;
        private readonly RenderContext renderContext;

        /// <summary>
        /// Instance count per draw call and the size of every pooled array. It stays under the 1023
        /// instances Graphics.DrawMeshInstanced accepts per call.
        /// </summary>
        private const int MAX_DRAW_COUNT = 1000;
        /// <summary>
        /// Square of 48 units. It is compared with a squared distance, so no square root is needed.
        /// </summary>
        private const float SHADOW_DIST_SQRD = 48 * 48;

        /// <summary>
        /// Pooled array paired with the number of filled entries. Because this is a struct, a count
        /// advanced on a local copy must be written back.
        /// </summary>
        private struct InstanceListData
        {
            public Matrix4x4[] Matrices;
            public int MatricesCount;
        }

        /// <summary>
        /// Resolves the mesh and material once from the settings. The material is one of four
        /// variants chosen by the normal and height map flags, so InitializeMaterial must have run
        /// before renderers are created.
        /// </summary>
        public MeshedBlockListRenderer(MeshRendererSettings renderSettings, RenderContext context)
        {
            renderContext = context;
            Rendering.TryGetMesh( renderSettings.MeshSettings, out mesh );
            flags = renderSettings.Flags;
            renderOnlyIfSelectedType = renderSettings.RenderConditionType;
            renderOnlyIfSelected = (renderSettings.Flags & MeshRendererSettings.EMeshRendererFlags.RenderOnlyIfSelected) != 0;
            farShadows = (renderSettings.Flags & MeshRendererSettings.EMeshRendererFlags.UseFarShadows) != 0;
            material = WorldRenderer.GetMeshMaterial( (flags & MeshRendererSettings.EMeshRendererFlags.UseNormalMaps) != 0, (flags & MeshRendererSettings.EMeshRendererFlags.UseHeightMaps) != 0 );
        }

        /// <summary>
        /// Reuses a pooled array when one is available and allocates a new MAX_DRAW_COUNT array
        /// otherwise. The count always starts at 0.
        /// </summary>
        private static InstanceListData GetMatrixList()
        {
            if (!InstanceArrays.TryPop( out Matrix4x4[] matrices ))
            {
                matrices = new Matrix4x4[MAX_DRAW_COUNT];
            }
            return new InstanceListData
            {
                Matrices = matrices,
                MatricesCount = 0
            };
        }

        /// <summary>
        /// Extends the visibility window to extraTicks past now but keeps a later deadline if one
        /// is already set, so a short request never cuts a longer one.
        /// </summary>
        public void ForceShow(long extraTicks)
        {
            forceShowUpToTicks = Welremex.Math.Max( Welremex.Time.TicksSinceStart + extraTicks, forceShowUpToTicks );
        }

        /// <summary>
        /// Splits the world position into chunk origin and offset within the chunk, then records it
        /// under the rotation. The split happens before the lock is taken.
        /// </summary>
        public void Add(Matrix4x4 rotation, Welremex.Vector3Int position)
        {
            var grid = ToRenderChunk( position );
            var local = ToRenderChunkLocal( position );

            lock (lockObj)
            {
                ChunkData list;
                int insert = 0;
                // On a miss, the out index is the insertion point that keeps the list sorted. On a
                // hit, it is the index of the existing chunk.
                if (!chunks.Contains( grid, out insert ))
                {
                    list = ChunkData.New();
                    chunks.Add( grid, list, insert );
                }
                else
                    list = chunks.GetValueAtIndex( insert );
                // Working on the copy is enough because ChunkData holds its list by reference.
                list.Add( rotation, local );
            }
        }

        /// <summary>
        /// Mirrors Add, and also drops the chunk when its last block goes, so Execute never visits
        /// empty chunks.
        /// </summary>
        public void Remove(Matrix4x4 rotation, Welremex.Vector3Int position)
        {
            var grid = ToRenderChunk( position );
            var local = ToRenderChunkLocal( position );

            lock (lockObj)
            {
                if (chunks.Contains( grid, out int index ))
                {
                    ChunkData list = chunks.GetValueAtIndex( index );
                    list.Remove( rotation, local );
                    if (list.IsEmpty)
                        chunks.RemoveAt( index );
                }
            }
        }

        /// <summary>
        /// Builds this frame's draw calls. It returns early when nothing is stored. It also returns
        /// early when the mesh is limited to a selected type that is not selected, not overridden
        /// and not force-shown. Otherwise every chunk inside the frustum contributes one matrix per
        /// block, placed in one of two lists according to that chunk's shadow mode.
        /// </summary>
        public override void Execute()
        {
            if (chunks.Count == 0)
                return;

            // All three conditions must hold to hide the mesh, and even then a ForceShow deadline
            // still in the future keeps it drawn.
            if (renderOnlyIfSelected && !renderContext.OverridesSelectedTypeShowing && renderContext.SelectedType != renderOnlyIfSelectedType)
                if (renderContext.TicksNow > forceShowUpToTicks)
                    return;

            // A cube of 22 units centred on the middle of a 16-unit chunk reaches 3 units past
            // each face.
            Bounds bounds = new Bounds
            {
                size = new Vector3( 22, 22, 22 )
            };

            // Far-shadow meshes always cast shadows and never switch lists. Other meshes start
            // with shadows off and switch per chunk below. backShadows always holds the mode of
            // otherList.
            ShadowCastingMode
                normalShadows = farShadows ? ShadowCastingMode.On : ShadowCastingMode.Off,
                backShadows = normalShadows;

            Welremex.Vector3Int offset = FloatingOrigin.Origin;
            // Added to a chunk origin, this gives the chunk centre in floating-origin coordinates.
            // For example, chunk (16,0,0) with origin floats (0,0,0) gives (24,8,8).
            Vector3 half = Vector3.one * 8 - FloatingOrigin.OriginFloats;
            Vector3 player = renderContext.PlayerPositionFake;

            // matrixList collects instances for the mode in normalShadows, and otherList for the
            // other mode.
            var matrixList = GetMatrixList();
            var otherList = GetMatrixList();

            lock (lockObj)
            {
                for (int chunkIdx = 0; chunkIdx < chunks.Count; chunkIdx++)
                {
                    Welremex.Vector3Int chunk = chunks.GetKeyAtIndex( chunkIdx );
                    Vector3 chunkPosFake = chunk + half;
                    bounds.center = chunkPosFake;

                    if (!Welremex.Math.TestPlanesAABB( renderContext.Frustum, bounds ))
                        continue;

                    // Chunk origin relative to the integer floating origin. It is added to each
                    // matrix translation so instances land in floating-origin coordinates.
                    Welremex.Vector3Int local = new Welremex.Vector3Int
                    {
                        x = chunk.x - offset.x,
                        y = chunk.y - offset.y,
                        z = chunk.z - offset.z,
                    };

                    if (!farShadows)
                    {
                        var shadowDist = player - chunkPosFake;
                        // A chunk centre more than 48 units from the player casts no shadows. At
                        // 50 units away, 2500 > 2304, so the chunk goes to the shadowless list.
                        var shadows = (shadowDist.x * shadowDist.x + shadowDist.y * shadowDist.y + shadowDist.z * shadowDist.z) > SHADOW_DIST_SQRD
                            ? ShadowCastingMode.Off
                            : ShadowCastingMode.On;

                        // Swapping both the lists and the modes keeps matrixList paired with
                        // normalShadows. Only On and Off occur here, so the previous mode is
                        // exactly the other list's mode.
                        if (shadows != normalShadows)
                        {
                            InstanceListData temp = matrixList;
                            matrixList = otherList;
                            otherList = temp;

                            backShadows = normalShadows;
                            normalShadows = shadows;
                        }
                    }

                    // Local copies of the current array and count. The count is written back at
                    // the end of the chunk.
                    var matrices = matrixList.Matrices;
                    int totalCount = matrixList.MatricesCount;

                    var toFilter = chunks.GetValueAtIndex( chunkIdx ).Data;
                    for (int indexMatrix = 0; indexMatrix < toFilter.Count; indexMatrix++)
                    {
                        var tuple = toFilter[indexMatrix];
                        var value = tuple.Item1;
                        var list = tuple.Item2;
                        // The chunk offset is applied once per matrix group, so the per-block loop
                        // only adds the 0 to 15 local offset.
                        value.m03 += local.x;
                        value.m13 += local.y;
                        value.m23 += local.z;

                        for (int pos = 0; pos < list.Count; pos++)
                        {
                            var position = list[pos];
                            var posMatrix = value;
                            posMatrix.m03 += position.x;
                            posMatrix.m13 += position.y;
                            posMatrix.m23 += position.z;

                            matrices[totalCount] = posMatrix;
                            totalCount++;

                            // A full array is handed over as a draw call and now belongs to the
                            // queue. A fresh array continues the same list, so the shadow mode is
                            // unchanged.
                            if (totalCount == MAX_DRAW_COUNT)
                            {
                                renderContext.DrawCalls.Enqueue( new RenderContext.DrawCall
                                {
                                    Matrices = matrices,
                                    MatricesLength = totalCount,
                                    mesh = mesh,
                                    material = material,
                                    shadows = normalShadows
                                } );

                                matrixList = GetMatrixList();
                                matrices = matrixList.Matrices;
                                totalCount = 0;
                            }
                        }
                    }

                    // Stores the advanced count in the struct so it survives a later swap.
                    matrixList.MatricesCount = totalCount;
                }
            }

            // The leftovers of each list become a final partial draw call. An unused array goes
            // straight back to the pool so none is lost.
            if (matrixList.MatricesCount > 0)
            {
                renderContext.DrawCalls.Enqueue( new RenderContext.DrawCall
                {
                    Matrices = matrixList.Matrices,
                    MatricesLength = matrixList.MatricesCount,
                    mesh = mesh,
                    material = material,
                    shadows = normalShadows
                } );
            }
            else
            {
                InstanceArrays.Push( matrixList.Matrices );
            }

            if (otherList.MatricesCount > 0)
            {
                renderContext.DrawCalls.Enqueue( new RenderContext.DrawCall
                {
                    Matrices = otherList.Matrices,
                    MatricesLength = otherList.MatricesCount,
                    mesh = mesh,
                    material = material,
                    shadows = backShadows
                } );
            }
            else
            {
                InstanceArrays.Push( otherList.Matrices );
            }
        }

        /// <summary>
        /// Clears the low four bits, rounding down to a multiple of 16, which also floors negative
        /// values: -1 becomes -16 and 17 becomes 16.
        /// </summary>
        private static Welremex.Vector3Int ToRenderChunk(Welremex.Vector3Int position)
        {
            // to world positioning
            return new Welremex.Vector3Int
            {
                x = position.x & ~15,
                y = position.y & ~15,
                z = position.z & ~15,
            };
        }
        /// <summary>
        /// Keeps the low four bits, always 0 to 15 even for negative values, so chunk plus local
        /// restores the position: -1 gives chunk -16 and local 15.
        /// </summary>
        private static Welremex.Vector3Byte ToRenderChunkLocal(Welremex.Vector3Int position)
        {
            return new Welremex.Vector3Byte
            {
                x = (sbyte)(position.x & 15),
                y = (sbyte)(position.y & 15),
                z = (sbyte)(position.z & 15),
            };
        }
    }

    #endregion

    /// <summary>
    /// Per-frame inputs shared by all renderers. PrepareRender writes them before the jobs are
    /// scheduled, and Execute reads them. DrawCalls collects the renderers' output for
    /// FinalizeRender.
    /// </summary>
    public class RenderContext
    {
        public Plane[] Frustum;
        /// <summary>
        /// Player position in floating-origin coordinates, compared with chunk centres to decide
        /// shadow distance.
        /// </summary>
        public Vector3 PlayerPositionFake;
        /// <summary>
        /// A single snapshot, so every renderer tests its ForceShow deadline against the same
        /// instant.
        /// </summary>
        public long TicksNow;
        public ushort SelectedType;
        public bool OverridesSelectedTypeShowing;
        public int TotalJobsLeft;

        public readonly Welremex.Collections.Threadsafe.ThreadedQueue<DrawCall> DrawCalls = new Welremex.Collections.Threadsafe.ThreadedQueue<DrawCall>( 4 );
        /// <summary>
        /// One instanced draw. Matrices may be longer than MatricesLength, and the array goes back
        /// to the pool once drawn.
        /// </summary>
        public struct DrawCall
        {
            public Matrix4x4[] Matrices;
            public int MatricesLength;
            public Mesh mesh;
            public Material material;
            public ShadowCastingMode shadows;
        }
    }

}
