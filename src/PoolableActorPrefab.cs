/*
 * Marks an actor prefab as pooled and derives its PoolableActorType from an asset name or path.
 * The pool-event methods fire the OnSpawned and OnDespawned triggers, and despawning also resets
 * rotation and the spawn tag so a reused instance does not keep them.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Actor))]
public class PoolableActorPrefab : MonoBehaviour, IPoolEvents
{
    [ReadOnly] public PoolableActorType pooledActorType;

    [HideInInspector] public bool spawnedThroughPool = false;

    [HideInInspector] public Actor actor;
    [HideInInspector] public Actor sourceActor;
    [HideInInspector] public SpawnTag spawnTag;

    [HideInInspector] public bool destroyExcessInstances = false;

    [HideInInspector] public Trigger OnSpawned = new Trigger();
    [HideInInspector] public Trigger OnDespawned = new Trigger();

    public int intialNum = 5;
    public int maxNum = 10;

    /// <summary>
    /// Drops the first two characters and turns spaces into underscores, so "XYMy Actor" becomes
    /// "My_Actor"; a name shorter than two characters makes Remove throw.
    /// </summary>
    public static string GetTypeNameFromName(string name)
    {
        return name.Remove(0, 2).Replace(" ", "_");
    }

    public static string GetTypeNameFromPath(string path)
    {
        return GetTypeNameFromName(System.IO.Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// Enum.Parse throws when the derived name matches no PoolableActorType member, and the match
    /// is case-sensitive.
    /// </summary>
    public static PoolableActorType GetTypeFromName(string name)
    {
        return (PoolableActorType)System.Enum.Parse(typeof(PoolableActorType), GetTypeNameFromName(name));
    }

    public static PoolableActorType GetTypeFromPath(string name)
    {
        return (PoolableActorType)System.Enum.Parse(typeof(PoolableActorType), GetTypeNameFromPath(name));
    }

    public void OnSpawn()
    {
        OnSpawned.Trip();
    }

    public virtual void OnDespawn()
    {
        OnDespawned.Trip();

        transform.rotation = Quaternion.identity;
        spawnTag = SpawnTag.Untagged;
    }

    public void OnAllocate()
    {
    }

    public void OnDeallocate()
    {
    }
}
