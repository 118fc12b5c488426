// Stand-in for Unity's UnityEngine.Texture2D: keeps its pixels in the format's byte layout, with mipmaps built on Apply.
using Unity.Collections;

namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height, 1, textureFormat, mipChain);
        }

        public TextureFormat format => fmt;

        public Color32[] GetPixels32() => ReadImage(0, 0);
        public void SetPixels32(Color32[] colors) => WriteImage(colors, 0, 0);

        public byte[] GetRawTextureData() => (byte[])data.Clone();
        public NativeArray<T> GetRawTextureData<T>() where T : struct => NativeArray<T>.View(data);

        public void LoadRawTextureData(byte[] bytes)
        {
            if (bytes.Length < data.Length)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            System.Array.Copy(bytes, data, data.Length);
        }


        /// <summary>
        /// makeNoLongerReadable is ignored, so the pixels stay readable; Unity would refuse later
        /// reads.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (updateMipmaps)
            {
                BuildMips();
            }
        }

        /// <summary>
        /// Leaves the pixels unchanged; Unity copies them from the active render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }
    }

    public class UnityException : System.Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
