// Stand-in for Unity's UnityEngine.Random: ranges from a shared generator.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            lock (rng)
            {
                return maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;
            }
        }
    }
}
