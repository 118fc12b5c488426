// Stand-in for Unity's UnityEngine.Texture2DArray: keeps the pixels of each slice, with mipmaps built on Apply.
namespace UnityEngine
{
    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height, depth, textureFormat, mipChain);
        }

        public new int depth => base.depth;

        public void SetPixels32(Color32[] colors, int arrayElement) => WriteImage(colors, arrayElement, 0);

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (updateMipmaps)
            {
                BuildMips();
            }
        }
    }
}
