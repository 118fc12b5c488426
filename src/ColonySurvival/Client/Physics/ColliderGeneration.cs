/*
 * Keeps engine colliders for the blocks near moving things, keyed by real block position in the
 * spawned dictionary. Callers run SpawnAround with a box of blocks; it refreshes the timestamp of
 * entries whose block type is unchanged, rebuilds those whose type changed, and creates the
 * missing ones. Update removes entries not refreshed within KEEP_SECONDS, so callers must keep
 * asking for the blocks they need. OnShift moves every collider back over its block after the
 * origin shifts, and Clear drops them all when the main menu loads.
 */
using System.Collections.Generic;
using UnityEngine;
using BoundsInt = Welremex.BoundsInt;
using Vector3Int = Welremex.Vector3Int;
using static ModLoader;

namespace ColonySurvival.Client.Physics
{
    /// <summary>
    /// Engine colliders for the blocks around whatever moves through the world: a unit box for
    /// solid blocks, the type's box colliders for other blocks that collide with players. They sit
    /// on layer 11 (mask 2048, which the player's casts use) and are removed once nothing asked
    /// for them for two seconds.
    /// </summary>
    [ModManager]
    public static class ColliderGeneration
    {
        public enum EBlockSpawnReason
        {
            Player
        }

        const int COLLIDER_LAYER = 11;
        /// <summary>
        /// The comparison in Update is strict, so an entry last used exactly 2.0 seconds ago is
        /// kept for one more check.
        /// </summary>
        const double KEEP_SECONDS = 2.0;

        class SpawnedBlock
        {
            public GameObject Object;
            public ushort Type;
            public double LastUsed;
        }

        /// <summary>
        /// The stored Type lets SpawnAround notice a block that changed and rebuild its colliders.
        /// </summary>
        static readonly Dictionary<Vector3Int, SpawnedBlock> spawned = new Dictionary<Vector3Int, SpawnedBlock>();
        /// <summary>
        /// Expired keys are collected first because the dictionary cannot be changed while it is
        /// being enumerated; the list is reused and emptied after each Update.
        /// </summary>
        static readonly List<Vector3Int> expired = new List<Vector3Int>();

        /// <summary>
        /// Makes sure every block in bounds (max included, real coordinates) has the colliders of
        /// its current type.
        /// </summary>
        public static void SpawnAround(World world, BoundsInt bounds, EBlockSpawnReason reason)
        {
            if (world == null)
                return;

            double now = Welremex.Time.SecondsSinceStartDouble;
            // All three loops include max, so bounds from (0, 0, 0) to (1, 1, 1) cover 8 blocks.
            for (int x = bounds.min.x; x <= bounds.max.x; x++)
            {
                for (int y = bounds.min.y; y <= bounds.max.y; y++)
                {
                    for (int z = bounds.min.z; z <= bounds.max.z; z++)
                    {
                        Vector3Int position = new Vector3Int(x, y, z);
                        // A position the world cannot answer for is treated as type 0, which
                        // destroys any old colliders there and makes none.
                        if (!world.TryGetTypeAt(position, out ushort type))
                            type = 0;

                        if (spawned.TryGetValue(position, out SpawnedBlock block))
                        {
                            if (block.Type == type)
                            {
                                block.LastUsed = now;
                                continue;
                            }
                            // A changed type destroys the old object before building the new one,
                            // so at most one object exists per position.
                            Object.Destroy(block.Object);
                            spawned.Remove(position);
                        }

                        GameObject colliders = MakeColliders(position, type);
                        // Air and non-colliding blocks store nothing, so every later call checks
                        // them again.
                        if (colliders != null)
                            spawned[position] = new SpawnedBlock { Object = colliders, Type = type, LastUsed = now };
                    }
                }
            }
        }

        static GameObject MakeColliders(Vector3Int position, ushort type)
        {
            if (type == 0)
                return null;
            ItemTypes.ItemType itemType = ItemTypes.GetType(type);
            bool solid = ItemTypes.Solids[type];
            if (!solid && (!itemType.CollidePlayer || itemType.BoxColliders == null || itemType.BoxColliders.Count == 0))
                return null;

            GameObject colliders = new GameObject("BlockCollider") { layer = COLLIDER_LAYER };
            colliders.transform.position = FloatingOrigin.RealToFake(position.Vector);
            if (solid)
            {
                // A solid block gets one unit box and ignores the type's own box colliders.
                colliders.AddComponent<BoxCollider>().size = Vector3.one;
                return colliders;
            }
            for (int i = 0; i < itemType.BoxColliders.Count; i++)
            {
                // The type's boxes are placed relative to the block's object, which sits at the
                // block's position.
                Bounds box = itemType.BoxColliders[i].UnityBounds;
                BoxCollider collider = colliders.AddComponent<BoxCollider>();
                collider.center = box.center;
                collider.size = box.size;
            }
            return colliders;
        }

        /// <summary>
        /// Removes colliders nobody asked for lately.
        /// </summary>
        public static void Update()
        {
            double now = Welremex.Time.SecondsSinceStartDouble;
            foreach (KeyValuePair<Vector3Int, SpawnedBlock> pair in spawned)
            {
                if (now - pair.Value.LastUsed > KEEP_SECONDS)
                    expired.Add(pair.Key);
            }
            for (int i = 0; i < expired.Count; i++)
            {
                Object.Destroy(spawned[expired[i]].Object);
                spawned.Remove(expired[i]);
            }
            expired.Clear();
        }

        [ModCallback(EModCallbackType.OnOriginShift, "welremex.client.collidersshift")]
        static void OnShift(Vector3Int shift)
        {
            // Positions are recomputed from the real key, since the stored scene positions go
            // stale after the origin moves.
            foreach (KeyValuePair<Vector3Int, SpawnedBlock> pair in spawned)
                pair.Value.Object.transform.position = FloatingOrigin.RealToFake(pair.Key.Vector);
        }

        [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.clearcolliders")]
        static void Clear()
        {
            foreach (SpawnedBlock block in spawned.Values)
                Object.Destroy(block.Object);
            spawned.Clear();
        }
    }
}
