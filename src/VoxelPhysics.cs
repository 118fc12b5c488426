using Shared;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// Ray casts in real coordinates against the loaded blocks and the NPCs.
/// </summary>
public static class VoxelPhysics
{
    public enum RayCastType
    {
        /// <summary>
        /// Blocks and NPCs are both tested; the nearer hit counts.
        /// </summary>
        Bidirectional
    }

    public struct RayHit
    {
        public struct NPCHit
        {
            public float Distance;
            public NPC.NPCIdentifier Identifier;
            public RotatedBounds BoundsHit;
            public Vector3 BoundsCenter;
        }

        private float distance;

        /// <summary>
        /// What stopped the ray: a block, given with the cell in front of it, or an NPC.
        /// </summary>
        public PlayerClickedData.EHitType HitType;
        public PlayerClickedData.VoxelHit Voxel;
        public int NPCID;

        public RayHit(float distance)
        {
            this.distance = distance;
        }

        public float GetDistance()
        {
            return distance;
        }
    }

    /// <summary>
    /// Walks the blocks along the ray up to range; air, water and unloaded blocks let it pass.
    /// NPCs are tested unless layerMask is 0.
    /// </summary>
    public static bool RayCast(Vector3 start, Vector3 direction, float range, RayCastType type, int layerMask, out RayHit hit)
    {
        direction.Normalize();
        float distance = range;
        PlayerClickedData.VoxelHit voxel = default;
        bool found = TryCastBlocks(start, direction, range, ref distance, ref voxel);
        hit = new RayHit(distance) { HitType = found ? PlayerClickedData.EHitType.Block : PlayerClickedData.EHitType.None, Voxel = voxel };
        if (layerMask != 0 && NPC.NPCManager.TryCollision(start, start + direction * distance, out RayHit.NPCHit npcHit))
        {
            hit = new RayHit(npcHit.Distance) { HitType = PlayerClickedData.EHitType.NPC, NPCID = npcHit.Identifier.ID };
            found = true;
        }
        return found;
    }

    static bool TryCastBlocks(Vector3 start, Vector3 direction, float range, ref float distance, ref PlayerClickedData.VoxelHit voxel)
    {
        World world = GameManager.WorldContext.World;
        if (world == null)
            return false;

        // Blocks are centred on whole coordinates, so cell edges lie at .5.
        Vector3 origin = start + new Vector3(0.5f, 0.5f, 0.5f);
        int[] cell = new int[3], step = new int[3];
        float[] next = new float[3], delta = new float[3];
        for (int axis = 0; axis < 3; axis++)
        {
            cell[axis] = Mathf.FloorToInt(origin[axis]);
            step[axis] = direction[axis] >= 0f ? 1 : -1;
            delta[axis] = direction[axis] != 0f ? Mathf.Abs(1f / direction[axis]) : float.PositiveInfinity;
            float toEdge = step[axis] > 0 ? cell[axis] + 1 - origin[axis] : origin[axis] - cell[axis];
            next[axis] = direction[axis] != 0f ? toEdge * delta[axis] : float.PositiveInfinity;
        }

        float travelled = 0f;
        Vector3Int previous = new Vector3Int(cell[0], cell[1], cell[2]);
        while (travelled <= range)
        {
            Vector3Int current = new Vector3Int(cell[0], cell[1], cell[2]);
            if (world.TryGetTypeAt(current, out ushort blockType) && blockType != 0 && blockType != BlockTypes.BuiltinBlocks.Indices.water)
            {
                distance = travelled;
                voxel = new PlayerClickedData.VoxelHit { BlockHit = current, PositionBuild = previous, TypeHit = blockType };
                return true;
            }
            previous = current;
            int nearest = next[0] < next[1] ? (next[0] < next[2] ? 0 : 2) : (next[1] < next[2] ? 1 : 2);
            cell[nearest] += step[nearest];
            travelled = next[nearest];
            next[nearest] += delta[nearest];
        }
        return false;
    }
}
