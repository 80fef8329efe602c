// Stand-in for Unity's UnityEngine.Random (Range(int,int) excludes max, Range(float,float) and value include it).

namespace UnityEngine
{
    /// <summary>
    /// Draws from System.Random.Shared, so nothing can be seeded, unlike Unity's InitState.
    /// </summary>
    public static class Random
    {
        public static float value => System.Random.Shared.Next(0x1000001) / (float)0x1000000;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                return minInclusive + System.Random.Shared.Next(maxExclusive - minInclusive);
            }
            return minInclusive > maxExclusive ? minInclusive - System.Random.Shared.Next(minInclusive - maxExclusive) : minInclusive;
        }
    }
}
