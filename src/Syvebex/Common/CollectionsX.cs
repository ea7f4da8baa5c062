using System.Collections.Generic;

namespace Syvebex.Common
{
    public static class CollectionsX
    {
        /// <summary>
        /// Appends value to the list stored at key, creating that list on first use.
        /// </summary>
        public static void AddToList<K, V>(Dictionary<K, List<V>> dictionary, K key, V value)
        {
            if (!dictionary.TryGetValue(key, out List<V> list))
            {
                list = new List<V>();
                dictionary.Add(key, list);
            }
            list.Add(value);
        }

        /// <summary>
        /// Finds the first element equal to item; index is -1 when there is none.
        /// </summary>
        public static bool TryFindIndex<T>(this List<T> list, T item, out int index)
        {
            index = list.IndexOf(item);
            return index >= 0;
        }
    }
}
