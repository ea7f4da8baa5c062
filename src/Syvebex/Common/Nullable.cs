/*
 * Wrapper<T> holds one value in a serializable reference type, so holders of the same wrapper see
 * each other's changes; Wrapper.Around creates one with the type inferred. StackedBool counts
 * nested false settings and reads true only at zero.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Syvebex.Common
{
    public static class Wrapper
    {
        public static Wrapper<T> Around<T>(T valIn = default(T))
        {
            return new Wrapper<T>(valIn);
        }
    }

    [Serializable]
    public class Wrapper<T>
    {
        public T val;

        public Wrapper(T valIn)
        {
            this.val = valIn;
        }

        public static explicit operator T(Wrapper<T> wrapper)
        {
            // Casting a null wrapper throws NullReferenceException.
            return wrapper.val;
        }

        public override string ToString()
        {
            return val is null ? "null" : val.ToString();
        }
    }
    public struct StackedBool
    {
        int count;
        public bool Value
        {
            get => count == 0;
            set
            {
                // Example: setting false twice and true once leaves count 1, so Value is still
                // false; extra trues clamp at 0.
                count += value ? -1 : 1;
                count = Mathf.Max(count, 0);
            }
        }
        public void Reset()
        {
            count = 0;
        }
    }
}
