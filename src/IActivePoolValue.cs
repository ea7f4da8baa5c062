/*
 * Contract for pooled values: report activity, update in pool, react to spawn.
 */
using UnityEngine;

public interface IActivePoolValue
{
    bool IsActiveInPool();
    void PoolUpdate();
    void OnSpawn();
}
