using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Integer block position: three sequential ints (12 bytes), blittable for the native light
    /// code. Sorted by x, then y, then z. The comparison operators hold only if they hold for every
    /// axis.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3Int : IEquatable<Vector3Int>, IComparable<Vector3Int>
    {
        public int x;
        public int y;
        public int z;

        public static readonly Vector3Int zero = new Vector3Int(0, 0, 0);
        public static readonly Vector3Int one = new Vector3Int(1, 1, 1);
        /// <summary>
        /// Marks "no position"; see IsValid.
        /// </summary>
        public static readonly Vector3Int invalidPos = new Vector3Int(int.MinValue, int.MinValue, int.MinValue);

        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// The block holding the point: blocks are centred on whole coordinates, so each axis rounds.
        /// </summary>
        public Vector3Int(Vector3 position)
        {
            x = (int)System.Math.Floor(position.x + 0.5f);
            y = (int)System.Math.Floor(position.y + 0.5f);
            z = (int)System.Math.Floor(position.z + 0.5f);
        }

        public Vector3 Vector { get { return new Vector3(x, y, z); } }

        public bool IsValid { get { return this != invalidPos; } }

        public int MaxPartAbs { get { return Math.Max(Math.Max(Math.Abs(x), Math.Abs(y)), Math.Abs(z)); } }

        public Vector3Int Add(int x = 0, int y = 0, int z = 0)
        {
            return new Vector3Int(this.x + x, this.y + y, this.z + z);
        }

        /// <summary>
        /// The corner of the 16-block chunk holding this block, also for negative positions.
        /// </summary>
        public Vector3Int ToChunk()
        {
            return new Vector3Int(x & ~15, y & ~15, z & ~15);
        }

        /// <summary>
        /// The block's position inside its chunk, 0 to 15 on each axis.
        /// </summary>
        public Vector3Byte ToChunkLocal()
        {
            return new Vector3Byte((sbyte)(x & 15), (sbyte)(y & 15), (sbyte)(z & 15));
        }

        /// <summary>
        /// Index of the 32-block region (a quarter of a 128-block request area) holding this block.
        /// </summary>
        public Vector3Int ToQuarterRegion()
        {
            return new Vector3Int(x >> 5, y >> 5, z >> 5);
        }

        public static Vector3Int Min(Vector3Int a, Vector3Int b)
        {
            return new Vector3Int(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        }

        public static Vector3Int Max(Vector3Int a, Vector3Int b)
        {
            return new Vector3Int(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }

        public static Vector3Int AndBitwise(Vector3Int a, Vector3Int b)
        {
            return new Vector3Int(a.x & b.x, a.y & b.y, a.z & b.z);
        }

        public static Vector3Int operator +(Vector3Int a, Vector3Int b) { return new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3Int operator -(Vector3Int a, Vector3Int b) { return new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3Int operator *(Vector3Int a, int b) { return new Vector3Int(a.x * b, a.y * b, a.z * b); }
        public static Vector3Int operator /(Vector3Int a, int b) { return new Vector3Int(a.x / b, a.y / b, a.z / b); }
        public static Vector3Int operator %(Vector3Int a, int b) { return new Vector3Int(a.x % b, a.y % b, a.z % b); }
        public static Vector3Int operator &(Vector3Int a, int b) { return new Vector3Int(a.x & b, a.y & b, a.z & b); }
        public static Vector3Int operator >>(Vector3Int a, int b) { return new Vector3Int(a.x >> b, a.y >> b, a.z >> b); }
        public static Vector3 operator +(Vector3Int a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }

        public static bool operator ==(Vector3Int a, Vector3Int b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3Int a, Vector3Int b) { return !(a == b); }
        public static bool operator <(Vector3Int a, Vector3Int b) { return a.x < b.x && a.y < b.y && a.z < b.z; }
        public static bool operator >(Vector3Int a, Vector3Int b) { return a.x > b.x && a.y > b.y && a.z > b.z; }
        public static bool operator <=(Vector3Int a, Vector3Int b) { return a.x <= b.x && a.y <= b.y && a.z <= b.z; }
        public static bool operator >=(Vector3Int a, Vector3Int b) { return a.x >= b.x && a.y >= b.y && a.z >= b.z; }

        public int CompareTo(Vector3Int other)
        {
            if (x != other.x)
                return x.CompareTo(other.x);
            if (y != other.y)
                return y.CompareTo(other.y);
            return z.CompareTo(other.z);
        }

        public bool Equals(Vector3Int other) { return this == other; }
        public override bool Equals(object obj) { return obj is Vector3Int other && this == other; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        public override string ToString() { return $"({x}, {y}, {z})"; }
    }
}
