/*
 * Asset, created from the RID/Tools menu, that holds lists of poolable actor prefabs and
 * actor-ability links, shown read-only in the inspector.
 */
using System.Collections.Generic;
using UnityEngine;
using NaughtyAttributes;

[CreateAssetMenu(fileName = "CachedActors", menuName = "RID/Tools/CachedActors")]
public class CachedActors : ScriptableObject
{
    [ReadOnly, SerializeField]
    public List<PoolableActorPrefab> pooledActorPrefabs;
    [ReadOnly, SerializeField]
    public List<ActorAbilityLink> rawActorAbilityLinks;
}
