/*
 * Serializable pair of a poolable actor type and spawn tag; TryGetActor forwards both, plus a
 * state defaulting to Active, to GM.Inst.Grid.TryFindPooledActor.
 */
using UnityEngine;
using RoboRyanTron.SearchableEnum;

[System.Serializable]
public struct ActorSearchData
{
    [SearchableEnum]
    public PoolableActorType actorType;
    [SearchableEnum]
    public SpawnTag spawnTag;

    public bool TryGetActor(out Actor actor, State state = State.Active)
    {
        return GM.Inst.Grid.TryFindPooledActor(actorType, state, out actor, spawnTag);
    }

    public override string ToString()
    {
        return actorType.ToString() + " (" + spawnTag + ")";
    }
}
