/*
 * Scores how far a chunk lies from a player, from the squared per-axis offsets between them, each
 * offset first shifted by a small fixed constant. Nearby chunks get a plain weighted distance.
 * Farther ones are scored mainly by the horizontal distance to the centre of the 128-unit cell
 * that holds them.
 */
using System.Runtime.CompilerServices;
using Welremex;

namespace Shared
{
    public static class ChunkSendPriority
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Get(Vector3Int chunk, Vector3Int player)
        {
            float dx = ((float)(chunk.x - player.x)) + 0.023f;
            float dy = ((float)(chunk.y - player.y)) - 0.053f;
            float dz = ((float)(chunk.z - player.z)) + 0.060f;
            float numX = dx * dx;
            float numY = dy * dy;
            float numZ = dz * dz;
            float distSq = numX + numY + numZ;
            // The y term is scaled by 0.001, so height difference barely counts: chunk (3,10,4)
            // from player (0,0,0) gives about 9.14 + 0.10 + 16.48 = 25.7.
            float goalScore = numX + 0.001f * numY + numZ;
            // The threshold is 16 squared, so 256; the example above has distSq of about 124.6 and
            // returns 25.7.
            if (distSq < (16.0f * 16.0f))
            {
                return goalScore;
            }
            // Masking with ~127 rounds down to a multiple of 128 and +64 moves to the cell middle;
            // chunk.x 300 becomes 256 + 64 = 320.
            float block16dx = 5.5f + (float)((chunk.x & ~127) + 64) - (float)player.x;
            float block16dz = -3.6f + (float)((chunk.z & ~127) + 64) - (float)player.z;
            float blockscore = (block16dx * block16dx + block16dz * block16dz) * 5.0f;
            // goalScore is scaled down by 0.001, so chunks in the same cell are ordered mostly by
            // their own distance.
            return goalScore * 0.001f + blockscore;
        }
    }
}
