using UnityEngine;
using System.Collections.Generic;

// A type of list that grabs random objects without repeats
public class RandomBag<T>
{
    public bool bagWillAutoRefill;
    List<T> bag = new List<T>();
    public int BagCount { get { return bag.Count; } }
    List<T> contents;

    public void SetContents(List<T> newContents)
    {
        contents = newContents;
        RefillBag();
    }

    public void RefillBag()
    {
        bag.Clear();
        // Throws if SetContents has not been called, because contents is still null.
        foreach (T item in contents)
        {
            bag.Add(item);
        }
    }

    public T Grab()
    {
        if (bag.Count == 0)
        {
            Debug.LogError("Tried to grab from an Empty Random Bag");
            return default(T);
        }

        //Obtain random value within the range of the bag's left contents
        int numberInBag = Random.Range(0, bag.Count);
        T resultObject = bag[numberInBag];
        bag.RemoveAt(numberInBag);

        //Running out? Refill if a particular Bag requires.
        if (bagWillAutoRefill && bag.Count == 0)
        {
            RefillBag();
        }

        return resultObject;
    }
}
