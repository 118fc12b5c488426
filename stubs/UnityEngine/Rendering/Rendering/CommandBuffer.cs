// Stand-in for Unity's UnityEngine.Rendering.CommandBuffer: records nothing; nothing renders.
namespace UnityEngine.Rendering
{
    public class CommandBuffer
    {
        public string name { get; set; }

        public void Clear()
        {
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
        }

        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties)
        {
        }

        /// <summary>
        /// Copies nothing; dst keeps its pixels, unlike Unity.
        /// </summary>
        public void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
        }
    }
}
