using System;

namespace Welremex
{
    /// <summary>
    /// A block position inside a chunk (0 to 15 per axis). Sorted by x, then y, then z.
    /// </summary>
    public struct Vector3Byte : IEquatable<Vector3Byte>, IComparable<Vector3Byte>
    {
        public sbyte x;
        public sbyte y;
        public sbyte z;

        public Vector3Byte(sbyte x, sbyte y, sbyte z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// The world position of this block in the chunk at chunkPosition.
        /// </summary>
        public Vector3Int ToWorld(Vector3Int chunkPosition)
        {
            return chunkPosition.Add(x, y, z);
        }

        public int CompareTo(Vector3Byte other)
        {
            if (x != other.x)
                return x - other.x;
            if (y != other.y)
                return y - other.y;
            return z - other.z;
        }

        public bool Equals(Vector3Byte other) { return x == other.x && y == other.y && z == other.z; }
        public override bool Equals(object obj) { return obj is Vector3Byte other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
    }
}
