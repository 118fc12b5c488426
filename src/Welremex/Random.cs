namespace Welremex
{
    /// <summary>
    /// Thread-safe shared random numbers.
    /// </summary>
    public static class Random
    {
        /// <summary>
        /// From min (inclusive) to max (exclusive).
        /// </summary>
        public static int Next(int min, int max)
        {
            return System.Random.Shared.Next(min, max);
        }

        public static float NextFloat(float min, float max)
        {
            return min + (float)System.Random.Shared.NextDouble() * (max - min);
        }

        public static double NextDouble()
        {
            return System.Random.Shared.NextDouble();
        }
    }
}
