/*
 * Completes when an actor of the configured pooled type moves and its prefab's spawn tag matches
 * tag; an Untagged tag accepts any spawn tag.
 */
using RoboRyanTron.SearchableEnum;
using UnityEngine;

public class WaitForMovementStep : MissionStep
{
    [SerializeField][SearchableEnum]
    private PoolableActorType unit;

    [SerializeField] 
    [SearchableEnum]
    private SpawnTag tag;

    public override bool IsBlocking()
    {
        return false;
    }

    protected override void SkipInternal()
    {
    }

    public override void OnActorMoved(Actor actor)
    {
        if(actor == null || actor.PoolableActorType != unit) return;
        actor.TryGetPoolableActorPrefab(out var prefab);
        if (prefab.spawnTag == tag || tag == SpawnTag.Untagged)
        {
            OnComplete();
        }
    }

    public override string ToString()
    {
        return $"Wait for {unit} to move";
    }
}
