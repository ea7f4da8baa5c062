/*
 * Two-slot array indexed by State or int; a State is cast to int, so only the values 0 and 1 fit.
 */
using UnityEngine;

public class StateWrapper<T> where T : new()
{
    private T[] items;

    public StateWrapper()
    {
        items = new T[2];
    }

    public T this[State s]
    {
        get { return items[(int)s]; }
        set { items[(int)s] = value; }
    }

    public T this[int i]
    {
        get { return items[i]; }
        set { items[i] = value; }
    }
}
