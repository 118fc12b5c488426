using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Shadows System.Math inside Welremex.*: float versions where System.Math gives doubles, and
    /// the Unity vector, plane and color helpers. Lerp and InverseLerp clamp t to [0, 1], except
    /// InverseLerp of ints, which gives fractions outside it for values outside the range.
    /// </summary>
    public static class Math
    {
        static Plane[] framePlanes = new Plane[6];
        static int framePlanesFrame = -1;

        public static int Abs(int value) { return value < 0 ? -value : value; }
        public static long Abs(long value) { return value < 0 ? -value : value; }
        public static float Abs(float value) { return value < 0f ? -value : value; }

        public static int Min(int a, int b) { return a < b ? a : b; }
        public static int Min(int a, int b, int c) { return Min(Min(a, b), c); }
        public static long Min(long a, long b) { return a < b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static double Min(double a, double b) { return a < b ? a : b; }

        public static int Max(int a, int b) { return a > b ? a : b; }
        public static long Max(long a, long b) { return a > b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static double Max(double a, double b) { return a > b ? a : b; }

        public static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }

        public static float Sqrt(float value) { return (float)System.Math.Sqrt(value); }
        public static double Floor(double value) { return System.Math.Floor(value); }
        public static int CeilToInt(float value) { return (int)System.Math.Ceiling(value); }
        public static int RoundToInt(float value) { return (int)System.Math.Round(value); }

        public static bool IsPowerOfTwo(int value) { return value > 0 && (value & (value - 1)) == 0; }

        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp(t, 0f, 1f); }
        public static double Lerp(long a, long b, double t) { return a + (b - a) * (t < 0.0 ? 0.0 : (t > 1.0 ? 1.0 : t)); }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return Vector3.Lerp(a, b, t); }
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) { return Quaternion.Lerp(a, b, t); }

        public static float InverseLerp(int a, int b, int value) { return a == b ? 0f : (float)(value - a) / (b - a); }
        public static float InverseLerp(float a, float b, float value) { return a == b ? 0f : Clamp((value - a) / (b - a), 0f, 1f); }
        public static double InverseLerp(double a, double b, double value) { return a == b ? 0.0 : Max(0.0, Min(1.0, (value - a) / (b - a))); }

        /// <summary>
        /// The main camera's frustum planes, computed once per frame into a shared array that
        /// callers must not keep or change. Null without a main camera.
        /// </summary>
        public static Plane[] BorrowMainCameraFrameFrustrumPlanes()
        {
            Camera camera = Camera.main;
            if (camera == null)
                return null;
            if (framePlanesFrame != UnityEngine.Time.frameCount)
            {
                GeometryUtility.CalculateFrustumPlanes(camera, framePlanes);
                framePlanesFrame = UnityEngine.Time.frameCount;
            }
            return framePlanes;
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            return GeometryUtility.TestPlanesAABB(planes, bounds);
        }

        /// <summary>
        /// Parses "#RRGGBB", "#RRGGBBAA" or a named color.
        /// </summary>
        public static bool TryParseColor(string text, out Color32 color)
        {
            bool parsed = ColorUtility.TryParseHtmlString(text, out Color c);
            color = c;
            return parsed;
        }
    }
}
