/*
 * Holds the last area list the server sent, answers overlap, containment and ray queries against
 * it, and draws every active area each frame. ProcessUpdate replaces the tracked list and the held
 * types outright. MakeArea and RemoveArea only send requests; the tracked list changes when the
 * next full list arrives. Each frame DrawAreas merges the tracked areas with those added by
 * OnGatherExtraAreas into drawnAreas, which FilledAreaRenderer then reads. TryHighlightArea sets
 * the highlight state that DrawAreas reads to choose the highlight material.
 */
using System.Collections.Generic;
using Shared;
using Shared.Networking;
using Welremex.Collections;
using Welremex.JSON;
using Welremex.Meshing;
using UnityEngine;
using UnityEngine.Rendering;
using static ModLoader;

namespace Welremex.AI.Areas
{
    /// <summary>
    /// The areas the server sends (job areas, construction areas), drawn as frames each frame
    /// together with the extra areas tools add (the selection being dragged). Positions are real
    /// block coordinates.
    /// ReceiveAreaData: [VarInt n]{[VarUShort type shown while held]}, [VarInt m]{[Vector3Int min]
    /// [Vector3Int max][U8 EAreaMeshType][U8 EServerAreaType][Bool filled][U8 r, g, b, a]}, the
    /// full list each time. Requests go out as ModLoaderCallbacks with subtype 2 (make: [String key]
    /// [Bool hasData][JSON data if so][Vector3Int min][Vector3Int max]) or 3 (remove: [Vector3Int
    /// min][Vector3Int max]).
    /// </summary>
    [ModManager]
    public static class AreaTracker
    {
        /// <summary>
        /// A handler appends to drawnAreas through the reference. Areas added this way are drawn,
        /// but Intersects, IsArea and TryHighlightArea never see them, since those read only the
        /// server's list.
        /// </summary>
        public delegate void GatherAreas(ref StructList<Area> areas);

        /// <summary>
        /// Called every frame to add areas that are drawn but not tracked.
        /// </summary>
        public static readonly List<GatherAreas> OnGatherExtraAreas = new List<GatherAreas>();

        /// <summary>
        /// The lambda passed last clears a list, so every list taken from the pool starts empty.
        /// </summary>
        public static readonly ThreadedObjectPool<List<Area>> AreaListPool = new ThreadedObjectPool<List<Area>>(() => new List<Area>(), 8, list => list.Clear());

        /// <summary>
        /// Only ProcessUpdate fills this, and it marks every entry active.
        /// </summary>
        static readonly List<Area> areas = new List<Area>();
        static readonly HashSet<ushort> typesShowingAreas = new HashSet<ushort>();
        /// <summary>
        /// Only meaningful while hasHighlight is true; DrawAreas compares boxes against it.
        /// </summary>
        static BoundsInt highlighted;
        static bool hasHighlight;

        static StructList<Area> drawnAreas = new StructList<Area>(16);
        /// <summary>
        /// Cache of frame meshes keyed by box and mesh type, because the same box gives a different
        /// frame for 2D and 3D types. During DrawAreas, frameMeshesUnused holds the previous
        /// frame's meshes that have not yet been claimed.
        /// </summary>
        static Dictionary<(BoundsInt, EAreaMeshType), Mesh> frameMeshes = new Dictionary<(BoundsInt, EAreaMeshType), Mesh>();
        static Dictionary<(BoundsInt, EAreaMeshType), Mesh> frameMeshesUnused = new Dictionary<(BoundsInt, EAreaMeshType), Mesh>();
        /// <summary>
        /// Created lazily by whichever of DrawAreas and RenderFilledAreas runs first.
        /// </summary>
        static MaterialPropertyBlock properties;

        public static void ProcessUpdate(ByteReader reader)
        {
            // Each message carries the complete state, so the old contents are discarded before
            // reading.
            typesShowingAreas.Clear();
            int typeCount = reader.ReadVariableInt();
            for (int i = 0; i < typeCount; i++)
                typesShowingAreas.Add(reader.ReadVariableUShort());

            areas.Clear();
            int areaCount = reader.ReadVariableInt();
            for (int i = 0; i < areaCount; i++)
            {
                BoundsInt box = new BoundsInt(reader.ReadVector3Int(), reader.ReadVector3Int());
                EAreaMeshType meshType = (EAreaMeshType)reader.ReadU8();
                EServerAreaType areaType = (EServerAreaType)reader.ReadU8();
                bool filled = reader.ReadBool();
                // C# evaluates arguments left to right, so the four bytes land in r, g, b, a
                // order.
                Color color = new Color32(reader.ReadU8(), reader.ReadU8(), reader.ReadU8(), reader.ReadU8());
                areas.Add(new Area(box, meshType, areaType, true, filled, color));
            }
        }

        public static void MakeArea(string key, Vector3Int min, Vector3Int max)
        {
            // Sends hasData as false, with no JSON following it.
            MakeArea(key, null, min, max);
        }

        public static void MakeArea(string key, JSONNode data, Vector3Int min, Vector3Int max)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.ModLoaderCallbacks);
                builder.Write((byte)2);
                builder.Write(key);
                builder.Write(data != null);
                if (data != null)
                    builder.Write(data);
                builder.Write(min);
                builder.Write(max);
                // The local list is left as it is; the new area appears once ProcessUpdate
                // receives the server's next list.
                ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
            }
        }

        public static void RemoveArea(BoundsInt area)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.ModLoaderCallbacks);
                builder.Write((byte)3);
                builder.Write(area.min);
                builder.Write(area.max);
                ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
            }
            // Drops the highlight if it was on this box, so DrawAreas stops using the highlight
            // material for it.
            ResetHighlightArea(area);
        }

        public static bool Intersects(BoundsInt box)
        {
            for (int i = 0; i < areas.Count; i++)
            {
                if (Overlaps(areas[i].box, box))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The list comes from AreaListPool and goes back there; when nothing intersects it is null.
        /// </summary>
        public static bool Intersects(BoundsInt box, out List<Area> intersecting)
        {
            // When this returns true, the caller owns the list and must give it back to
            // AreaListPool.
            intersecting = AreaListPool.Get();
            for (int i = 0; i < areas.Count; i++)
            {
                if (Overlaps(areas[i].box, box))
                    intersecting.Add(areas[i]);
            }
            if (intersecting.Count > 0)
                return true;
            AreaListPool.Return(intersecting);
            intersecting = null;
            return false;
        }

        static bool Overlaps(BoundsInt a, BoundsInt b)
        {
            // Both bounds are inclusive, so two boxes that share a border block count as
            // overlapping.
            return a.min <= b.max && b.min <= a.max;
        }

        public static bool IsArea(Vector3Int position)
        {
            for (int i = 0; i < areas.Count; i++)
            {
                if (areas[i].Contains(position))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Highlights the nearest area the ray (real coordinates) enters within distance.
        /// </summary>
        public static bool TryHighlightArea(Vector3 eye, Vector3 direction, float distance, out BoundsInt area)
        {
            Ray ray = new Ray(eye, direction);
            float nearest = distance;
            area = default(BoundsInt);
            hasHighlight = false;
            for (int i = 0; i < areas.Count; i++)
            {
                BoundsInt box = areas[i].box;
                Bounds bounds = new Bounds();
                // Blocks are centred on whole coordinates, so the box grows by half a block on
                // each side. For example, min (2,0,2) and max (4,1,3) give bounds from
                // (1.5,-0.5,1.5) to (4.5,1.5,3.5).
                bounds.SetMinMax(box.min.Vector - Vector3.one * 0.5f, box.max.Vector + Vector3.one * 0.5f);
                // The Ray constructor normalizes direction, so hitDistance is in world units, the
                // same as distance. Because the test is <=, a tie goes to the later area in the
                // list.
                if (bounds.IntersectRay(ray, out float hitDistance) && hitDistance <= nearest)
                {
                    nearest = hitDistance;
                    area = box;
                    hasHighlight = true;
                }
            }
            // If nothing was hit, highlighted is left as the default box.
            highlighted = area;
            return hasHighlight;
        }

        public static void ResetHighlightArea(BoundsInt area)
        {
            if (hasHighlight && highlighted == area)
                hasHighlight = false;
        }

        public static bool ShouldShowWhileHolding(ushort type)
        {
            return typesShowingAreas.Contains(type);
        }

        public static void Release()
        {
            areas.Clear();
            typesShowingAreas.Clear();
            hasHighlight = false;
            // Only frameMeshes has to be destroyed here, because DrawAreas empties
            // frameMeshesUnused at the end of every frame.
            foreach (Mesh mesh in frameMeshes.Values)
                UnityEngine.Object.Destroy(mesh);
            frameMeshes.Clear();
        }

        /// <summary>
        /// Collects the tracked and the extra areas that are active into drawnAreas.
        /// </summary>
        static void GatherDrawnAreas()
        {
            drawnAreas.Clear();
            for (int i = 0; i < areas.Count; i++)
                drawnAreas.Add(areas[i]);
            for (int i = 0; i < OnGatherExtraAreas.Count; i++)
                OnGatherExtraAreas[i](ref drawnAreas);
        }

        /// <summary>
        /// Draws a frame per active area, the highlighted one with the highlight material. Frame
        /// meshes are kept while their area is drawn and destroyed once it is not.
        /// </summary>
        [ModCallback(EModCallbackType.OnUpdate, "welremex.client.drawareas")]
        static void DrawAreas()
        {
            GatherDrawnAreas();
            if (properties == null)
                properties = new MaterialPropertyBlock();

            // After the swap, last frame's meshes sit in frameMeshesUnused. For example, if areas
            // A and B were drawn last frame and only A is drawn now, A reclaims its mesh and B's
            // mesh is destroyed below.
            var swap = frameMeshesUnused;
            frameMeshesUnused = frameMeshes;
            frameMeshes = swap;
            for (int i = 0; i < drawnAreas.Count; i++)
            {
                Area area = drawnAreas[i];
                if (!area.isActive)
                    continue;
                var key = (area.box, area.meshType);
                // The second lookup lets two areas with the same box and mesh type share one mesh
                // within the same frame.
                if (frameMeshesUnused.Remove(key, out Mesh mesh) || frameMeshes.TryGetValue(key, out mesh))
                    frameMeshes[key] = mesh;
                else
                    frameMeshes[key] = mesh = MakeFrame(area);

                properties.SetColor("_Color", area.color);
                Material material = hasHighlight && highlighted == area.box ? GameManager.Instance.AreaHighlightMaterial : GameManager.Instance.AreaRenderingStandard;
                // The frame mesh is built from the origin, so it is placed at the min block
                // converted from real to render coordinates.
                Graphics.DrawMesh(mesh, Matrix4x4.TRS(FloatingOrigin.RealToFake(area.box.min.Vector), Quaternion.identity, Vector3.one), material, 0, null, 0, properties);
            }
            // Whatever is left was not drawn this frame, so its meshes are destroyed.
            foreach (Mesh mesh in frameMeshesUnused.Values)
                UnityEngine.Object.Destroy(mesh);
            frameMeshesUnused.Clear();
        }

        /// <summary>
        /// Built relative to the area's min block.
        /// </summary>
        static Mesh MakeFrame(Area area)
        {
            Bounds bounds = new Bounds();
            bounds.SetMinMax(Vector3.zero, area.box.Size.Vector);
            // Both 2D types get a flat frame; every other type gets a 3D frame.
            if (area.meshType == EAreaMeshType.TwoD || area.meshType == EAreaMeshType.TwoDActive)
                return MeshGenerator.Frame2D.Make(bounds, 0.1f, 0.05f);
            return MeshGenerator.Frame3D.Make(bounds);
        }

        /// <summary>
        /// Draws the filled areas into the lighting command buffer.
        /// </summary>
        public static class FilledAreaRenderer
        {
            public static void RenderFilledAreas(Plane[] planes, CommandBuffer buffer, Vector3 playerPosition)
            {
                if (properties == null)
                    properties = new MaterialPropertyBlock();
                // Uses drawnAreas from the most recent DrawAreas, so extra areas are included and
                // anything added after that call is not.
                for (int i = 0; i < drawnAreas.Count; i++)
                {
                    Area area = drawnAreas[i];
                    if (!area.isActive || !area.isFilled)
                        continue;
                    Bounds bounds = new Bounds();
                    // Padded by half a block on each side like the ray bounds, then culled against
                    // the planes before drawing.
                    bounds.SetMinMax(FloatingOrigin.RealToFake(area.box.min.Vector) - Vector3.one * 0.5f, FloatingOrigin.RealToFake(area.box.max.Vector) + Vector3.one * 0.5f);
                    if (!GeometryUtility.TestPlanesAABB(planes, bounds))
                        continue;
                    properties.SetColor("_Color", area.color);
                    // The cube is placed at the centre of the bounds and scaled to their size.
                    buffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(bounds.center, Quaternion.identity, bounds.size), GameManager.Instance.AreaRenderingTransparent, 0, 0, properties);
                }
            }
        }
    }
}
