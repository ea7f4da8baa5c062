/*
 * Makes the active pooled actor that matches a type and spawn tag the game's current actor, then
 * completes immediately without blocking.
 */
using UnityEngine;
using RoboRyanTron.SearchableEnum;

public class SetCurrentActorStep : MissionStep
{
    [SerializeField, SearchableEnum]
    private PoolableActorType actorType;
    [SerializeField, SearchableEnum]
    private SpawnTag spawnTag;

    public override bool IsBlocking()
    {
        return false;
    }

    protected override void SkipInternal()
    {
    }

    protected override void StartInternal()
    {
        SetCurrentActor();
        OnComplete();
    }

    private void SetCurrentActor()
    {
        Actor actorToGet;
        // If no active actor matches, the current actor is left unchanged and the step still
        // completes.
        if(GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out actorToGet, spawnTag))
        {
            GM.Inst.SetCurrentActor(actorToGet);
        }
    }

    public override string ToString()
    {
        return string.Format("Set {0} as current Actor", actorType);
    }
}
