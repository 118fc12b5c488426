// Stand-in for Unity's UnityEngine.Mathf: float maths helpers with Unity's rounding.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static int ClosestPowerOfTwo(int value)
        {
            if (value <= 1)
            {
                return 1;
            }
            int lower = 1;
            while (lower * 2 <= value)
            {
                lower *= 2;
            }
            return value - lower < lower * 2 - value ? lower : lower * 2;
        }

        public static float GammaToLinearSpace(float value)
        {
            if (value <= 0.04045f)
            {
                return value / 12.92f;
            }
            return value < 1f ? Pow((value + 0.055f) / 1.055f, 2.4f) : Pow(value, 2.2f);
        }

        public static float LinearToGammaSpace(float value)
        {
            if (value <= 0f)
            {
                return 0f;
            }
            if (value <= 0.0031308f)
            {
                return 12.92f * value;
            }
            return value < 1f ? 1.055f * Pow(value, 0.4166667f) - 0.055f : Pow(value, 0.45454545f);
        }
    }
}
