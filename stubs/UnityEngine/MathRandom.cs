// Stand-in for the Unity engine (UnityEngine): Random, a seeded xorshift128 generator; InitState makes runs repeat.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static uint s0;
        private static uint s1;
        private static uint s2;
        private static uint s3;

        static Random()
        {
            // Seeding with 0 gives the same sequence on every run until InitState is called,
            // unlike Unity, which seeds from a varying value at startup.
            InitState(0);
        }

        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // Between 0 and 1, both included.
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                return (int)(minInclusive + (long)(Next() % (uint)((long)maxExclusive - minInclusive)));
            }
            if (minInclusive > maxExclusive)
            {
                return (int)(minInclusive - (long)(Next() % (uint)((long)minInclusive - maxExclusive)));
            }
            return minInclusive;
        }
    }
}
