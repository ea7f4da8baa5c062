/*
 * Steps an enum value forward or backward through the order Enum.GetValues returns, wrapping past
 * either end.
 */
using System;

namespace Syvebex.Common
{
    public static class EnumX
    {
        public static T Next<T>(this T src) where T : struct
        {
            if (!typeof(T).IsEnum) throw new ArgumentException(String.Format("Argumnent {0} is not an Enum", typeof(T).FullName));

            T[] Arr = (T[])(object)Enum.GetValues(src.GetType());
            // IndexOf returns -1 for a value not declared in the enum, so Next gives the first
            // value and Previous the last.
            int j = Array.IndexOf<T>(Arr, src) + 1;
            return (Arr.Length == j) ? Arr[0] : Arr[j];
        }
        public static T Previous<T>(this T src) where T : struct
        {
            if (!typeof(T).IsEnum) throw new ArgumentException(String.Format("Argumnent {0} is not an Enum", typeof(T).FullName));
            T[] Arr = (T[])(object)Enum.GetValues(src.GetType());
            int j = Array.IndexOf<T>(Arr, src) - 1;
            return (j >= 0) ? Arr[j] : Arr[Arr.Length - 1];
        }
    }
}
