/*
 * Pairs two ints with value equality: Equals compares both fields and GetHashCode combines them,
 * so equal pairs work as dictionary keys or set entries.
 */
using System;

namespace Welremex
{
    /// <summary>
    /// Two ints, e.g. a screen resolution; hashable.
    /// </summary>
    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(Vector2Int other) { return x == other.x && y == other.y; }
        public override bool Equals(object obj) { return obj is Vector2Int other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(x, y); }
    }
}
