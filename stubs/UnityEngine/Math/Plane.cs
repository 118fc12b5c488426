// Stand-in for Unity's UnityEngine.Plane: normal and distance, as GeometryUtility's frustum planes use them.
namespace UnityEngine
{
    public struct Plane
    {
        Vector3 m_Normal;
        float m_Distance;

        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
    }
}
