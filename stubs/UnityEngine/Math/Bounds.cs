// Stand-in for Unity's UnityEngine.Bounds: axis-aligned box with Unity's containment, intersection and ray tests.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds
    {
        Vector3 m_Center;
        Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center { get => m_Center; set => m_Center = value; }
        /// <summary>
        /// Read-only in this stub, unlike Unity's Bounds, where extents can also be set. Here
        /// change it through size, min, max or SetMinMax.
        /// </summary>
        public Vector3 extents => m_Extents;
        public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
        public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public Vector3 ClosestPoint(Vector3 point) => Vector3.Max(min, Vector3.Min(max, point));

        public bool Intersects(Bounds other)
        {
            Vector3 lo = min, hi = max, olo = other.min, ohi = other.max;
            return lo.x <= ohi.x && hi.x >= olo.x && lo.y <= ohi.y && hi.y >= olo.y && lo.z <= ohi.z && hi.z >= olo.z;
        }


        public bool IntersectRay(Ray ray, out float distance)
        {
            Vector3 lo = min, hi = max, o = ray.origin, d = ray.direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (far < 0f || near > far)
            {
                distance = 0f;
                return false;
            }
            distance = near < 0f ? 0f : near;
            return true;
        }

        public void Expand(float amount) => m_Extents += new Vector3(amount, amount, amount) * 0.5f;
    }
}
