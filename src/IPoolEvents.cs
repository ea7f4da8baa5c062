/*
 * Hooks for pooled objects on spawn, despawn, allocate and deallocate.
 */
using UnityEngine;

public interface IPoolEvents
{
    void OnSpawn();
    void OnDespawn();
    void OnAllocate();
    void OnDeallocate();
}
