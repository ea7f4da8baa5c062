/*
 * Plays a sequence of animation clips on one active actor found by type and spawn tag, then waits
 * until its animation layer is back to idle. The first clip is started with TryPlay and the rest
 * are queued in list order, so the node lasts for the whole chain. Invisible actors are refused
 * with an error. Skip does nothing and leaves the actor's animation as it is.
 */
using RoboRyanTron.SearchableEnum;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CinematicAnimateNode : CutsceneNode
{
    [SerializeField]
    [SearchableEnum]
    private PoolableActorType actorType;
    [SerializeField]
    [SearchableEnum]
    private SpawnTag spawnTag;
    [SerializeField]
    [SearchableEnum]
    private List<AnimClip> animClips = new List<AnimClip>();
    [SerializeField]
    private bool noTransition;

    public (PoolableActorType, SpawnTag) Target => (actorType, spawnTag);

    protected override IEnumerator RunNode()
    {
        if(GM.Inst == null)
        {
            yield break;
        }

        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out Actor chosenActor, spawnTag) 
            && animClips.Count > 0)
        {
            if (!chosenActor.Avatar.Invisible)
            {
                // noTransition passes a transition time of 0; otherwise float.MaxValue is passed,
                // the same value every queued clip gets.
                if (chosenActor.Avatar.TryPlay(animClips[0], out AnimationHandle handle, transitionTime: noTransition ? 0 : float.MaxValue))
                {
                    for (int i = 1; i < animClips.Count; i++)
                    {
                        chosenActor.Avatar.TryQueue(animClips[i], float.MaxValue);
                    }

                    // This wait happens only if the first clip started. If TryPlay fails, the
                    // other clips are never queued and the node ends.
                    while (!chosenActor.Avatar.IsLayerPlayingIdle())
                    {
                        yield return null;
                    }
                }
            }
            else
            {
                Debug.LogError($"Cannot animate actor {chosenActor.PoolableActorType}, {chosenActor.SpawnTag} as they are invisible, make visible first!");
                yield break;
            }
        }
    }

    public override void Skip()
    {
        return;
    }

    public override string LocalToString()
    {
        string clips = "";
        for (int i = 0; i < animClips.Count; i++)
        {
            AnimClip clip = animClips[i];
            clips += $"{clip}";
            if (i < animClips.Count - 1)
            {
                clips += ", ";
            }
        }
        return $"{actorType} plays {clips}";
    }
}
