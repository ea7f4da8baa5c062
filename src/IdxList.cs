/*
 * Keeps a list alongside a dictionary from each value to its list position, so Contains is a hash
 * lookup and Remove finds its index without scanning.
 */
using System.Collections.Generic;

public class IdxList<T>
{
    private Dictionary<T, int> dict;

    public List<T> List { get; private set; }

    public int Count
    {
        get { return List.Count; }
    }

    public IdxList(int capacity = 0)
    {
        List = new List<T>(capacity);
        dict = new Dictionary<T, int>(capacity);
    }

    public void Add(T value)
    {
        List.Add(value);
        // Values must be distinct, since the dictionary holds one index per value.
        dict.Add(value, List.Count - 1);
    }

    public void AddRange(IdxList<T> idxList)
    {
        foreach (T item in idxList.List)
        {
            Add(item);
        }
    }

    public void Remove(T value)
    {
        int index = dict[value];
        List.RemoveAt(index);
        dict.Remove(value);
        // RemoveAt shifts later items down a slot, so their stored indices are rewritten; removing
        // index 1 of [a,b,c] maps c to 1.
        for (int i = index; i < List.Count; i++)
        {
            dict[List[i]] = i;
        }
    }

    public void Clear()
    {
        List.Clear();
        dict.Clear();
    }

    public bool Contains(T value)
    {
        return dict.ContainsKey(value);
    }
}
