// Stand-in for Unity's UnityEngine.Vector2Int: integer 2D vector.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2Int
    {
        public int x;
        public int y;

        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);

        public override bool Equals(object other) => other is Vector2Int v && this == v;
        public override int GetHashCode() => x ^ (y << 2);
        public override string ToString() => "(" + x + ", " + y + ")";
    }
}
