using Client.NPCs;
using Welremex;
using Welremex.Collections;
using UnityEngine;
using static VoxelPhysics;
using Vector3Int = Welremex.Vector3Int;

namespace NPC
{
    public static class NPCManager
    {
        /// <summary>
        /// Called to release all visual effects of the NPCs.
        /// </summary>
        public static void Release()
        {
            NPCManagerInternal.Release();
        }

        public static void UpdatePosition(ByteReader data)
        {
            if(GameManager.WorldContext.World == null)
            {
                return;
            }
            NPCManagerInternal.UpdatePosition(data);
        }

        public static void UpdateVisualPositions()
        {
            NPCManagerInternal.UpdateVisualPositions();
        }

        public static void Remove(NPCIdentifier ID)
        {
            NPCManagerInternal.Remove(ID);
        }

        public static void Ragdoll(NPCIdentifier ID)
        {
            NPCManagerInternal.Ragdoll(ID);
        }

        public static bool Exists(NPCIdentifier ID)
        {
            return NPCManagerInternal.Exists(ID);
        }

        /// <summary>
        /// Performs a raycast from <paramref name="start"/> to *<paramref name="end"/>* for finding an <see cref="NPCBase"/> object.
        /// </summary>
        public static bool TryCollision(Vector3 start, Vector3 end, out VoxelPhysics.RayHit.NPCHit collision)
        {
            // Distance doubles as the "no hit" sentinel: the result is a hit only when a smaller
            // distance was found.
            float totalDistance = Vector3.Distance(start, end);


            // Reuses one static set to avoid allocation; this, like TryOverlap, is not reentrant
            // or thread safe.
            SortedSet<Vector3Int> localCollisionChunks = CollisionChunks;
            localCollisionChunks.Clear();

            Vector3 currentCheck = start;
            do
            {
                // The movetowards method does exactly what you think it does
                currentCheck = Vector3.MoveTowards(currentCheck, end, 4f);
                for(int i = 0; i < CollisionCorners.Length; i++)
                {
                    localCollisionChunks.AddIfUnique(new Vector3Int(currentCheck + CollisionCorners[i]).ToChunk());
                }
            }
            while (currentCheck != end);

            Ray ray = new Ray(start, end - start);

            // 0.35 width, 1.85f height, 0.2f depth, default width of NPCs
            Bounds unitBox = new Bounds(Vector3.zero, new Vector3(0.35f, 1.85f, 0.2f));

            // Set the default return value to `totalDistance`, if the distance to the hit object is equal to `totalDistance` we know no NPC was hit (see `TryCollision`)
            collision = new RayHit.NPCHit() { Distance = totalDistance };

            for(int i = 0; i < localCollisionChunks.Count; i++)
            {
                Vector3Int vec = CollisionChunks[i];

                if(NPCManagerInternal.TryGetByChunk(vec, out SortedList<NPCIdentifier, NPCBase> list))
                {
                    for(int j = 0; j < list.Count; j++)
                    {
                        NPCBase npc = list.GetValueAtIndex(j);

                        Quaternion relativeRotation = UnityEngine.Quaternion.Inverse(npc.body.selfRotation);
                        // The ray is moved into the NPC's local frame so the unrotated unit box
                        // can be tested against it.
                        Vector3 rotatedRayOrigin = relativeRotation * (ray.origin - npc.body.selfPosition);
                        Vector3 rotatedRayDirection = relativeRotation * ray.direction;
                        Ray relativeRay = new Ray(rotatedRayOrigin, rotatedRayDirection);

                        // Check if the ray hits this NPC body
                        if (unitBox.IntersectRay(relativeRay, out float distance) && distance < collision.Distance)
                        {
                            collision.Distance = distance;
                            collision.Identifier = npc.identifier;
                            collision.BoundsHit = new RotatedBounds(unitBox, npc.body.selfRotation); // A bit unneccesary
                            collision.BoundsCenter = npc.body.selfPosition; // More useful, gets combined with BoundsHit center to get the actual AABB
                        }
                    }
                }
            }

            return collision.Distance < totalDistance;
        }

        /// <summary>
        /// Offsets to the corners of a 4 by 4 by 4 cube around each sample point, used to find
        /// nearby chunks.
        /// </summary>
        private static readonly Vector3[] CollisionCorners = new Vector3[]
        {
            new Vector3(-2f, -2f, -2f),
            new Vector3(-2f, -2f, 2f),
            new Vector3(-2f, 2f, -2f),
            new Vector3(-2f, 2f, 2f),
            new Vector3(2f, -2f, -2f),
            new Vector3(2f, -2f, 2f),
            new Vector3(2f, 2f, -2f),
            new Vector3(2f, 2f, 2f),
        };

        private static SortedSet<Vector3Int> CollisionChunks = new SortedSet<Vector3Int>(100);

        /// <summary>
        /// Performs a overlap check of the bounds, finding the first <see cref="NPCBase"/> that overlaps.
        /// </summary>
        public static bool TryOverlap(Bounds bounds, out NPCBase hitNPC)
        {
            CollisionChunks.Clear();

            // The chunks of the two bounds corners are enough only while the bounds are no larger
            // than one chunk on any axis.
            Vector3Int vMin = new Vector3Int(bounds.min).ToChunk();
            Vector3Int vMax = new Vector3Int(bounds.max).ToChunk();

            if(vMin == vMax) // most of the time they will be the same, even when not overlapping, save on some hashing.
            {
                CollisionChunks.AddIfUnique(vMin);
            }
            else // less work than looping
            {
                CollisionChunks.AddIfUnique(new Vector3Int(vMin.x, vMin.y, vMin.z));
                CollisionChunks.AddIfUnique(new Vector3Int(vMin.x, vMin.y, vMax.z));
                CollisionChunks.AddIfUnique(new Vector3Int(vMin.x, vMax.y, vMin.z));
                CollisionChunks.AddIfUnique(new Vector3Int(vMin.x, vMax.y, vMax.z));
                CollisionChunks.AddIfUnique(new Vector3Int(vMax.x, vMin.y, vMin.z));
                CollisionChunks.AddIfUnique(new Vector3Int(vMax.x, vMin.y, vMax.z));
                CollisionChunks.AddIfUnique(new Vector3Int(vMax.x, vMax.y, vMin.z));
                CollisionChunks.AddIfUnique(new Vector3Int(vMax.x, vMax.y, vMax.z));
            }

            for(int i = 0; i < CollisionChunks.Count; i++)
            {
                Vector3Int vec = CollisionChunks[i];

                if (NPCManagerInternal.TryGetByChunk(vec, out SortedList<NPCIdentifier, NPCBase> list))
                {
                    for (int j = 0; j < list.Count; j++)
                    {
                        NPCBase npc = list.GetValueAtIndex(j);

                        // The NPC box is rotated and turned into a world-space AABB, so the test
                        // can report overlaps a little larger than the rotated box.
                        Bounds npcBox = new RotatedBounds(new Bounds(Vector3.zero, new Vector3(0.35f, 1.85f, 0.2f)), npc.body.selfRotation).CalculateAABB().UnityBounds.Shift(npc.body.selfPosition);

                        // The first overlap found is returned, ordered by chunk and then by
                        // identifier, not by nearness.
                        if (npcBox.Intersects(bounds))
                        {
                            hitNPC = npc;
                            return true;
                        }
                    }
                }
            }
            
            hitNPC = null;
            return false;
        }
    }
}
