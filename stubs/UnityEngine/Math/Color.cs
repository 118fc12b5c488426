// Stand-in for Unity's UnityEngine.Color: RGBA float colour with Unity's conversions.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);

        public Color linear => new Color(Mathf.GammaToLinearSpace(r), Mathf.GammaToLinearSpace(g), Mathf.GammaToLinearSpace(b), a);
        public Color gamma => new Color(Mathf.LinearToGammaSpace(r), Mathf.LinearToGammaSpace(g), Mathf.LinearToGammaSpace(b), a);

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S == 0f)
            {
                return new Color(V, V, V);
            }
            float h = (H - (float)Math.Floor(H)) * 6f;
            int i = (int)Math.Floor(h);
            float f = h - i;
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (i)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        public static Color operator *(float d, Color x) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);

        /// <summary>
        /// This stub has only this exact per-component Equals. Unity's Color also defines == and
        /// !=, which compare through Vector4 with a small tolerance, and it overrides
        /// Equals(object).
        /// </summary>
        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }
}
