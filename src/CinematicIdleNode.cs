/*
 * Sets the idle clip of one active actor found by type and spawn tag, then waits for that clip's
 * length. lockIdle is passed as stopRefresh in both RunNode and Skip. Skip applies the same idle
 * with forceToIdle set and does not wait. Invisible actors are refused with an error on either
 * path.
 */
using RoboRyanTron.SearchableEnum;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CinematicIdleNode : CutsceneNode
{
    [SerializeField]
    [SearchableEnum]
    private PoolableActorType actorType;
    [SerializeField]
    [SearchableEnum]
    private SpawnTag spawnTag;
    [SerializeField]
    [SearchableEnum]
    private AnimClip idleClip;
    [SerializeField]
    private bool lockIdle;

    public (PoolableActorType, SpawnTag) Target => (actorType, spawnTag);

    protected override IEnumerator RunNode()
    {
        if (GM.Inst == null)
        {
            yield break;
        }

        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out Actor chosenActor, spawnTag))
        {
            if (!chosenActor.Avatar.Invisible)
            {
                if (chosenActor.Avatar.TrySetIdle(idleClip, stopRefresh: lockIdle))
                {
                    // The wait covers one play of the idle clip, using the duration reported for
                    // it. If TrySetIdle fails, the node ends at once.
                    float time = chosenActor.Avatar.GetAnimDuration(idleClip);

                    yield return NodeRoutine.WaitForSeconds(time);
                }
            }
            else
            {
                Debug.LogError($"Cannot set Idle for actor {chosenActor.PoolableActorType}, {chosenActor.SpawnTag} as they are invisible, make visible first!");
                yield break;
            }
        }
    }

    public override void Skip()
    {
        if (GM.Inst == null)
        {
            return;
        }

        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out Actor chosenActor, spawnTag))
        {
            if (!chosenActor.Avatar.Invisible)
            {
                // forceToIdle is passed only when skipping; RunNode uses the plain TrySetIdle call
                // and then waits.
                chosenActor.Avatar.TrySetIdle(idleClip, forceToIdle: true, stopRefresh: lockIdle);
            }
            else
            {
                Debug.LogError($"Cannot set Idle for actor {chosenActor.PoolableActorType}, {chosenActor.SpawnTag} as they are invisible, make visible first!");
                return;
            }
        }
    }

    public override string LocalToString()
    {
        return $"Setting Idle {idleClip} on {actorType}";
    }
}
