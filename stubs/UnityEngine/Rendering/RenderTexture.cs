// Stand-in for Unity's UnityEngine.RenderTexture: a sized target that nothing renders into.
namespace UnityEngine
{
    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            // Depth is ignored; Unity allocates a depth buffer.
            Allocate(width, height, 1, TextureFormat.RGBA32, false);
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => Object.DestroyImmediate(temp);
    }
}
