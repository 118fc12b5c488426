// Stand-in for Unity's UnityEngine.ImageConversion: PNG and JPEG to and from Texture2D pixels (BigGustave, LibJpeg.NET).
using System.IO;
using BigGustave;
using BitMiracle.LibJpeg;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            Color32[] pixels;
            int w, h;
            TextureFormat format;
            // Corrupt data that starts like a PNG or JPEG makes the decoder throw here; Unity's
            // LoadImage returns false.
            if (data.Length > 8 && data[0] == 0x89 && data[1] == (byte)'P')
            {
                Png png = Png.Open(data);
                w = png.Width;
                h = png.Height;
                format = TextureFormat.ARGB32;
                pixels = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Pixel p = png.GetPixel(x, y);
                        pixels[(h - 1 - y) * w + x] = new Color32(p.R, p.G, p.B, p.A);
                    }
                }
            }
            else if (data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8)
            {
                using JpegImage jpeg = new JpegImage(new MemoryStream(data));
                w = jpeg.Width;
                h = jpeg.Height;
                format = TextureFormat.RGB24;
                int n = jpeg.ComponentsPerSample;
                pixels = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    byte[] row = jpeg.GetRow(y).ToBytes();
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * n;
                        pixels[(h - 1 - y) * w + x] = n >= 3 ? new Color32(row[i], row[i + 1], row[i + 2], 255) : new Color32(row[i], row[i], row[i], 255);
                    }
                }
            }
            else
            {
                return false;
            }
            tex.Allocate(w, h, 1, format, tex.mipChain);
            tex.SetPixels32(pixels);
            tex.Apply(true);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            Color32[] pixels = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            PngBuilder builder = PngBuilder.Create(w, h, tex.format != TextureFormat.RGB24);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[(h - 1 - y) * w + x];
                    builder.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            }
            MemoryStream stream = new MemoryStream();
            builder.Save(stream);
            return stream.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            Color32[] pixels = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            SampleRow[] rows = new SampleRow[h];
            for (int y = 0; y < h; y++)
            {
                byte[] row = new byte[w * 3];
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[(h - 1 - y) * w + x];
                    row[x * 3] = c.r;
                    row[x * 3 + 1] = c.g;
                    row[x * 3 + 2] = c.b;
                }
                rows[y] = new SampleRow(row, w, 8, 3);
            }
            MemoryStream stream = new MemoryStream();
            using (JpegImage jpeg = new JpegImage(rows, Colorspace.RGB))
            {
                jpeg.WriteJpeg(stream, new CompressionParameters { Quality = quality });
            }
            return stream.ToArray();
        }
    }
}
