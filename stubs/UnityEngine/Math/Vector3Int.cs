// Stand-in for Unity's UnityEngine.Vector3Int: integer 3D vector.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Vector3Int
    {
        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static bool operator ==(Vector3Int a, Vector3Int b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3Int a, Vector3Int b) => !(a == b);

        public override bool Equals(object other) => other is Vector3Int v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }
}
