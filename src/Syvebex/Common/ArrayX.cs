/*
 * Static helpers for plain arrays: lookups, duplicate checks, an in-place shuffle, and growing or
 * shrinking an array by one element through a ref parameter so the caller's variable ends up
 * holding the resized array. The lookups match in different ways: IndexOfRef, Contains(Array) and
 * HasDuplicates compare by reference, Contains<T> calls Equals, and ContentsEqual uses the default
 * equality comparer.
 */
using System;

namespace Syvebex.Common {
    public static class ArrayX {

        public static bool IsNullOrEmpty(Array array) {
            return array == null || array.Length == 0;
        }

        /// <summary>
        /// Matches with == under the class constraint, so only the same instance counts; returns
        /// the first such index, or -1 if none.
        /// </summary>
        public static int IndexOfRef<T>(this T[] array, T value) where T : class{ //only works for reference types!!!
            int  len = array.Length;
            var  o   = value;
            for (int i = 0; i < len; i++) {
                if (array[i] == o) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Walks from the last index down to 0, comparing each GetValue result to value with object
        /// ==.
        /// </summary>
        public static bool Contains(this Array array, object value) {
            int c = array.Length;
            while (--c >= 0) {
                if (array.GetValue(c) == value) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Calls Equals on each element in order, so every element scanned before a match must be
        /// non-null.
        /// </summary>
        public static bool Contains<T>(this T[] array, T value) {
            for (int i = 0; i < array.Length; i++) {
                if (array[i].Equals(value)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks every ordered pair of distinct indices with object ==, costing length squared
        /// comparisons.
        /// </summary>
        public static bool HasDuplicates(this Array array) {
            int c = array.Length;
            while (--c >= 0) {
                int c2 = array.Length;
                while (--c2 >= 0) {
                    if (c != c2 && array.GetValue(c) == array.GetValue(c2)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Fisher–Yates: Range(int,int) excludes its upper bound, so n + 1 picks i from 0 to n; for
        /// length 3 the first pass swaps slot 2 with any of slots 0–2.
        /// </summary>
        public static void Shuffle<T>(this T[] array) {
            int n = array.Length;
            while (n > 1) {
                n--;
                int i = UnityEngine.Random.Range(0, n + 1);
                var tmp = array[i];
                array[i] = array[n];
                array[n] = tmp;
            }
        }

        /// <summary>
        /// For [a,b,c] with valueIndex 1: resize to [a,b,c,default], copy the tail [b,c] into a
        /// temporary array, write it back from index 2 to get [a,b,b,c], then set slot 1 to get
        /// [a,x,b,c]; valueIndex equal to the old length appends.
        /// </summary>
        public static void Insert<T>(ref T[] array, T value, int valueIndex) {
            int oldLength = array.Length;
            Array.Resize(ref array, 1 + oldLength);
            Array tmpArr = Array.CreateInstance(typeof(T), oldLength - valueIndex);
            Array.Copy(array, valueIndex, tmpArr, 0, tmpArr.Length);
            Array.Copy(tmpArr, 0, array, valueIndex + 1, tmpArr.Length);
            array[valueIndex] = value;
        }

        /// <summary>
        /// Shifts the elements after index one step left over it, then drops the duplicated last
        /// slot: [a,b,c] with index 0 becomes [b,c].
        /// </summary>
        public static void RemoveAt<T>(ref T[] array, int index) {
            int oldLength = array.Length;
            int elementsToShift = array.Length - index - 1;
            Array.Copy(array, index + 1, array, index, elementsToShift);
            Array.Resize(ref array, oldLength - 1);
        }

        public static bool ContentsEqual<T>(T[] a1, T[] a2) {
            if (a1 == a2)
                return true;
            if (a1 == null || a2 == null)
                return false;

            int length = a1.Length;
            if (a2.Length != length)
                return false;

            var cmp = System.Collections.Generic.EqualityComparer<T>.Default;
            for (int i = 0; i < length; i++) {
                if (!cmp.Equals(a1[i], a2[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a new array without the last count elements, e.g. length 5 and count 2 keeps the
        /// first 3.
        /// </summary>
        public static T[] CroppedBy<T>(this T[] arr, int count) {
            if (arr == null) return null;
            
            int lenTo = arr.Length;
            if (lenTo <= count) return new T[0];
            
            lenTo -= count;
            
            T[] croppedBy = new T[lenTo];
            Array.Copy(arr, croppedBy, lenTo);
            return croppedBy;
        }

        public static bool AnyNull<T>(this T[] arr)where T : class{
            for (int i = 0, iend = arr.Length; i < iend; i++) {
                if (arr[i] == null) return true;
            }
            return false;
        }

        public static int MemberCount<T>(this T[] arr) where T : class {
            int memberCount = 0;
            if (arr != null) {
                for (int i = 0, iend = arr.Length; i < iend; i++) {
                    if (arr[i] != null) memberCount++;
                }
            }
            return memberCount;
        }

    }
}
