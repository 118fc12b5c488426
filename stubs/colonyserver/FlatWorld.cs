// Stand-in for the game's server: a flat world whose surface height comes from the seed, plus the
// blocks changed since the server started.
using System.Collections.Generic;
using Shared.Networking;
using Welremex;

namespace ServerStandIn
{
    public class FlatWorld
    {
        /// <summary>
        /// Height of the grass layer; dirt lies 3 deep under it, stone below.
        /// </summary>
        public readonly int Surface;
        readonly Dictionary<Vector3Int, ushort> changes = new Dictionary<Vector3Int, ushort>();

        public FlatWorld(int seed)
        {
            Surface = 24 + (int)((uint)seed % 16);
        }

        public void SetType(Vector3Int position, ushort type)
        {
            changes[position] = type;
        }

        public ushort TypeAt(Vector3Int position)
        {
            if (changes.TryGetValue(position, out ushort type))
                return type;
            if (position.y > Surface)
                return LoadingData.Air;
            if (position.y == Surface)
                return LoadingData.Grass;
            return position.y > Surface - 4 ? LoadingData.Dirt : LoadingData.Stone;
        }

        /// <summary>
        /// The chunk message Chunk.SetData reads: air, one type, or all 4096 blocks (index x * 256
        /// + y * 16 + z) compressed.
        /// </summary>
        public void WriteChunk(ByteBuilder builder, Vector3Int chunk)
        {
            ushort[] blocks = new ushort[4096];
            bool uniform = true;
            for (int i = 0; i < 4096; i++)
            {
                blocks[i] = TypeAt(chunk.Add(i >> 8, (i >> 4) & 15, i & 15));
                uniform &= blocks[i] == blocks[0];
            }
            if (uniform)
            {
                builder.Write(blocks[0] == LoadingData.Air ? ClientMessageType.ReceiveChunkAir : ClientMessageType.ReceiveChunkUniform);
                builder.WriteChunkPosition(chunk);
                if (blocks[0] != LoadingData.Air)
                    builder.Write(blocks[0]);
                return;
            }
            builder.Write(ClientMessageType.ReceiveChunkCompressed);
            builder.WriteChunkPosition(chunk);
            using (ByteBuilder content = ByteBuilder.Get())
            {
                for (int i = 0; i < 4096; i++)
                    content.Write(blocks[i]);
                builder.WriteCompressed(content);
            }
        }
    }
}
