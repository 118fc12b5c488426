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
    }
}
