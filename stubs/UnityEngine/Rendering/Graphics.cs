// Stand-in for Unity's UnityEngine.Graphics: drawing does nothing; CopyTexture copies the pixels.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            // Compares only byte counts and bytes per pixel, so 4x8 can copy into 8x4; Unity also
            // checks width and height.
            if (src.MipBytes(srcMip) != dst.MipBytes(dstMip) || src.Bpp != dst.Bpp)
            {
                Debug.LogError("Graphics.CopyTexture called with mismatching texture sizes or formats");
                return;
            }
            Array.Copy(src.data, src.Offset(srcElement, srcMip), dst.data, dst.Offset(dstElement, dstMip), src.MipBytes(srcMip));
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null)
        {
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer)
        {
        }
    }
}
