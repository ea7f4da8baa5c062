/*
 * Random helpers on the shared UnityEngine.Random state, mostly extension methods; NextDouble
 * instead scales the passed System.Random instance's [0, 1) draw to [min, max).
 */
using UnityEngine;
using System;

namespace Syvebex.Common
{
    public static class RandomX
    {
        public static float RandomSignedRange(float min, float max)
        {
            // Draws over twice the range and folds the upper part negative: with min 1 and max 4,
            // a draw of 6 returns -3.
            float value = UnityEngine.Random.Range(min, max * 2f);
            if (value > max)
            {
                value *= -0.5f;
            }
            return value;
        }

        public static bool randomBool
        {
            get
            {
                return UnityEngine.Random.Range(0, 2) == 1;
            }
        }

        public static bool PercentChance(this int chance)
        {
            // The int overload of Range excludes 100, so a chance of 25 passes on 25 of the 100
            // values 0 to 99.
            return UnityEngine.Random.Range(0, 100) < chance;
        }

        public static bool PercentChance(this float chance)
        {
            return UnityEngine.Random.Range(float.Epsilon, 100f) <= chance;
        }

        public static float RandomSign(this float val)
        {
            if (!randomBool)
            {
                return -val;
            }
            else
            {
                return val;
            }
        }

        public static T RandomElement<T>(this T[] array)
        {
            return array[UnityEngine.Random.Range(0, array.Length)];
        }

        public static double NextDouble(this System.Random random, double min, double max)
        {
            return (random.NextDouble() * (max - min)) + min;
        }
    }
}
