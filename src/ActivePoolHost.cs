/*
 * Singleton MonoBehaviour that calls OnLateUpdate on every registered pool in Unity's LateUpdate.
 * Inst stays null until OnLMAwake runs.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActivePoolHost : MonoBehaviour
{
    public static ActivePoolHost Inst { get; private set; }
    private List<IActivePool> poolsToUpdate = new List<IActivePool>();

    public void OnLMAwake()
    {
        Inst = this;
    }

    public void AddActivePool(IActivePool pool)
    {
        poolsToUpdate.Add(pool);
    }

    public void RemoveActivePool(IActivePool pool)
    {
        poolsToUpdate.Remove(pool);
    }

    public void LateUpdate()
    {
        // A pool added or removed during this loop would invalidate the enumerator.
        foreach (IActivePool pool in poolsToUpdate)
        {
            pool.OnLateUpdate();
        }
    }
}
