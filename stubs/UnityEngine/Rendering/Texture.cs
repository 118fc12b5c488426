// Stand-in for Unity's UnityEngine.Texture: size, sampling settings and (for readable textures) the pixel bytes, no GPU.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int w;
        internal int h;
        internal int depth = 1;
        internal int mips = 1;
        internal bool mipChain;
        internal TextureFormat fmt = TextureFormat.RGBA32;
        internal byte[] data = Array.Empty<byte>();

        public int width => w;
        public int height => h;
        public int mipmapCount => mips;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal int Bpp => fmt == TextureFormat.RGB24 ? 3 : fmt == TextureFormat.Alpha8 ? 1 : 4;
        internal int MipWidth(int mip) => Math.Max(1, w >> mip);
        internal int MipHeight(int mip) => Math.Max(1, h >> mip);
        internal int MipBytes(int mip) => MipWidth(mip) * MipHeight(mip) * Bpp;

        internal int Offset(int element, int mip)
        {
            int offset = 0;
            for (int m = 0; m < mips; m++)
            {
                offset += m < mip ? MipBytes(m) * (element + 1) : MipBytes(m) * element;
            }
            return offset;
        }

        internal void Allocate(int width, int height, int layers, TextureFormat format, bool mipChain)
        {
            w = width;
            h = height;
            depth = layers;
            fmt = format;
            this.mipChain = mipChain;
            mips = mipChain ? (int)Math.Floor(Math.Log2(Math.Max(width, height))) + 1 : 1;
            int total = 0;
            for (int m = 0; m < mips; m++)
            {
                total += MipBytes(m) * layers;
            }
            data = GC.AllocateArray<byte>(total, true);
        }

        internal Color32 Read(int at)
        {
            switch (fmt)
            {
                case TextureFormat.RGB24: return new Color32(data[at], data[at + 1], data[at + 2], 255);
                case TextureFormat.ARGB32: return new Color32(data[at + 1], data[at + 2], data[at + 3], data[at]);
                case TextureFormat.Alpha8: return new Color32(255, 255, 255, data[at]);
                default: return new Color32(data[at], data[at + 1], data[at + 2], data[at + 3]);
            }
        }

        internal void Write(int at, Color32 c)
        {
            switch (fmt)
            {
                case TextureFormat.RGB24: data[at] = c.r; data[at + 1] = c.g; data[at + 2] = c.b; break;
                case TextureFormat.ARGB32: data[at] = c.a; data[at + 1] = c.r; data[at + 2] = c.g; data[at + 3] = c.b; break;
                case TextureFormat.Alpha8: data[at] = c.a; break;
                default: data[at] = c.r; data[at + 1] = c.g; data[at + 2] = c.b; data[at + 3] = c.a; break;
            }
        }

        internal Color32[] ReadImage(int element, int mip)
        {
            int bpp = Bpp, at = Offset(element, mip);
            Color32[] result = new Color32[MipWidth(mip) * MipHeight(mip)];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Read(at + i * bpp);
            }
            return result;
        }

        internal void WriteImage(Color32[] colors, int element, int mip)
        {
            int bpp = Bpp, at = Offset(element, mip);
            int count = MipWidth(mip) * MipHeight(mip);
            for (int i = 0; i < count; i++)
            {
                Write(at + i * bpp, colors[i]);
            }
        }

        internal void BuildMips()
        {
            for (int e = 0; e < depth; e++)
            {
                for (int m = 1; m < mips; m++)
                {
                    Color32[] src = ReadImage(e, m - 1);
                    int sw = MipWidth(m - 1), sh = MipHeight(m - 1), dw = MipWidth(m), dh = MipHeight(m);
                    Color32[] dst = new Color32[dw * dh];
                    for (int y = 0; y < dh; y++)
                    {
                        for (int x = 0; x < dw; x++)
                        {
                            int r = 0, g = 0, b = 0, a = 0, n = 0;
                            for (int sy = y * 2; sy < Math.Min(y * 2 + 2, sh); sy++)
                            {
                                for (int sx = x * 2; sx < Math.Min(x * 2 + 2, sw); sx++)
                                {
                                    Color32 c = src[sy * sw + sx];
                                    r += c.r;
                                    g += c.g;
                                    b += c.b;
                                    a += c.a;
                                    n++;
                                }
                            }
                            dst[y * dw + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
                        }
                    }
                    WriteImage(dst, e, m);
                }
            }
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }
}
