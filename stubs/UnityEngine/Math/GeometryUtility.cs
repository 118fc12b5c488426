// Stand-in for Unity's UnityEngine.GeometryUtility: frustum planes from a camera's matrices and the plane-box test.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        }

        /// <summary>
        /// Unity throws unless planes holds exactly six entries, but this stub does not check it:
        /// null or a shorter array fails partway through, and extra entries stay untouched.
        /// </summary>
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            float[,] rows = new float[6, 4];
            for (int c = 0; c < 4; c++)
            {
                rows[0, c] = m[3, c] + m[0, c];
                rows[1, c] = m[3, c] - m[0, c];
                rows[2, c] = m[3, c] + m[1, c];
                rows[3, c] = m[3, c] - m[1, c];
                rows[4, c] = m[3, c] + m[2, c];
                rows[5, c] = m[3, c] - m[2, c];
            }
            for (int i = 0; i < 6; i++)
            {
                Vector3 n = new Vector3(rows[i, 0], rows[i, 1], rows[i, 2]);
                float len = n.magnitude;
                planes[i] = new Plane { normal = n / len, distance = rows[i, 3] / len };
            }
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (Vector3.Dot(n, c) + p.distance + r < 0f)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
