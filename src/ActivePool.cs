/*
 * Lends values from a fixed list to keys and takes them back once a value reports IsActiveInPool
 * false. The constructor registers with ActivePoolHost.Inst, so the host must have run OnLMAwake
 * before any pool is built. Initialize must also run before GetInactiveValue, AddValue or
 * PoolSize, because the backing list is null until then. Each frame the host calls OnLateUpdate,
 * which removes keys whose values went inactive and calls PoolUpdate on the rest.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActivePool<K, V> : IActivePool where V : IActivePoolValue
{
    protected Dictionary<K, V> activeDict = new Dictionary<K, V>();
    private List<V> pool;

    public Dictionary<K, V>.KeyCollection ActiveKeys { get { return activeDict.Keys;} }
    public int PoolSize { get { return pool.Count; } }

    public override string ToString()
    {
        return "Active Pool<" + typeof(K).ToString() + ", " + typeof(V).ToString() + ">";
    }

    public ActivePool()
    {
        ActivePoolHost.Inst.AddActivePool(this);
    }

    /// <summary>
    /// Unregisters from the host when the garbage collector finalizes the pool.
    /// </summary>
    ~ActivePool()
    {
        ActivePoolHost.Inst.RemoveActivePool(this);
    }

    public void Initialize(V[] poolValues)
    {
        pool = new List<V>(poolValues);
    }

    public void OnLateUpdate()
    {
        // Keys are collected first and removed after the loop because changing a Dictionary during
        // foreach throws InvalidOperationException.
        List<K> removals = new List<K>();
        foreach (KeyValuePair<K, V> pair in activeDict)
        {
            if (!pair.Value.IsActiveInPool())
            {
                removals.Add(pair.Key);
            }
            else
            {
                pair.Value.PoolUpdate();
            }
        }

        for (int i = 0; i < removals.Count; i++)
        {
            activeDict.Remove(removals[i]);
        }

        removals.Clear();
    }

    public V GetInactiveValue(K key)
    {
        // A key that is already mapped is not replaced: the error is logged and default(V) is
        // returned.
        if (activeDict.ContainsKey(key))
        {
            Debug.LogError("Tried to add a key (" + key.ToString() + ") to an ActiveDictionary (" + typeof(K).ToString() + ", " + typeof(V).ToString() + ") twice");
        }
        else
        {
            // First-fit linear scan, so list order decides which free value is reused.
            foreach (V value in pool)
            {
                if (!value.IsActiveInPool())
                {
                    // An inactive value may still be mapped under an old key if OnLateUpdate has
                    // not run since it went inactive; dropping those keys keeps one value from
                    // sitting under two keys.
                    RemoveKeysFor(value);
                    value.OnSpawn();
                    activeDict.Add(key, value);
                    return value;
                }
            }
            // Every value is active, so the caller gets default(V), which is null for reference
            // types.
            Debug.LogError("Ran out of values in " + ToString());
        }
        return default(V);
    }

    private void RemoveKeysFor(V value)
    {
        List<K> stale = new List<K>();
        foreach (KeyValuePair<K, V> pair in activeDict)
        {
            if (EqualityComparer<V>.Default.Equals(pair.Value, value))
            {
                stale.Add(pair.Key);
            }
        }
        for (int i = 0; i < stale.Count; i++)
        {
            activeDict.Remove(stale[i]);
        }
    }

    public bool TryGetActiveValue(K key, out V value)
    {
        return activeDict.TryGetValue(key, out value);
    }

    public void AddValue(V value)
    {
        pool.Add(value);
    }

    /// <summary>
    /// Evaluate whether we need to remove this key from our pool
    /// e.g., an ActiveProjectile's parent is dead and we wanna delete Proj from the active 'pool'. If can read condition and delete directly.
    /// </summary>
    public void EvaluateKey(K key)
    {
        // The same test OnLateUpdate applies, run for one key so a caller can prune it at once
        // rather than on the next late update.
        if (activeDict.ContainsKey(key))
        {
            if (!activeDict[key].IsActiveInPool())
            {
                activeDict.Remove(key);
            }
        }
    }
}
