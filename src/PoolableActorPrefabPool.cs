/*
 * Pool of actor prefabs that wires each allocated instance to its own Actor and to the Actor on
 * the source prefab.
 */
using UnityEngine;

public class PoolableActorPrefabFromPool : GameObjectPool<PoolableActorPrefab, PoolableActorPrefabFromPool>.GOFromPool { }
public class PoolableActorPrefabPool : GameObjectPool<PoolableActorPrefab, PoolableActorPrefabFromPool>
{
    public Actor sourceActor { get; private set; }
    int defaultMaxSize;
    public override void Init(bool fillImmediately = true)
    {
        // Captured before base.Init, so any allocation made while it fills can already copy
        // sourceActor.
        defaultMaxSize = maxSize;
        sourceActor = sourcePrefab.GetComponent<Actor>();

        base.Init(fillImmediately);
    }

    protected override void OnAllocate(PoolableActorPrefab newObject, PoolableActorPrefabFromPool newWatcher)
    {
        newObject.sourceActor = sourceActor;
        newObject.actor = newObject.GetComponent<Actor>();
        newObject.spawnedThroughPool = true;

        // A prefab lacking an Actor is still pooled; it only logs an error.
        if (newObject.actor)
            newObject.actor.Initialise(); //calling it first because Start() may not get called when enabled
        else Debug.LogError("No Actor found on PooledActorPrefab!", newObject);
    }
}
