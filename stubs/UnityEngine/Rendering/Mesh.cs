// Stand-in for Unity's UnityEngine.Mesh: keeps its vertex arrays and indices, computes normals and bounds.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_UV = new Vector2[0];
        Vector2[] m_UV2 = new Vector2[0];
        Color32[] m_Colors = new Color32[0];
        int[] m_Triangles = new int[0];

        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])value.Clone(); }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetColors(List<Color32> inColors) => m_Colors = inColors.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                m_UV = uvs.ToArray();
            }
            else
            {
                m_UV2 = uvs.ToArray();
            }
        }

        /// <summary>
        /// markNoLongerReadable is ignored; Unity drops the CPU-side data when it is true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }

        /// <summary>
        /// submesh is ignored and bounds are not updated; Unity stores each submesh's list and
        /// recalculates bounds by default.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => m_Triangles = inTriangles.ToArray();

        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            m_Normals = n;
        }
    }
}
