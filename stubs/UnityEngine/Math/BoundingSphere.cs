// Stand-in for Unity's UnityEngine.BoundingSphere: position and radius.
namespace UnityEngine
{
    public struct BoundingSphere
    {
        public Vector3 position;
        public float radius;
    }
}
