/*
 * Turns a pooled actor, found by its type and spawn tag in the Active state, to face the inherited
 * coord. It reuses the teleport node's serialized fields but none of its movement. Running
 * animates the turn over time, and skipping snaps it with a zero duration. Both paths refuse
 * invisible actors with an error.
 */
using UnityEngine;

public class CinematicLookAtNode : CinematicTeleportNode
{
    [SerializeField]
    private float time = 0.35f;

    public override void Skip()
    {
        if (GM.Inst == null)
        {
            return;
        }
        // Overrides the teleport Skip entirely, so the actor is only rotated and is never moved to
        // coord.
        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out chosenActor, spawnTag))
        {
            if (chosenActor.Avatar.Invisible)
            {
                Debug.LogError(string.Format("Cannot LookAt for actor {0}, {1} as they are invisible, make visible first!", chosenActor.PoolableActorType, chosenActor.SpawnTag));
                return;
            }

            chosenActor.Avatar.LookAt(coord, 0, false);
        }
    }

    protected override System.Collections.IEnumerator RunNode()
    {
        if (GM.Inst == null || !GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out chosenActor, spawnTag))
        {
            yield break;
        }

        if (chosenActor.Avatar.Invisible)
        {
            Debug.LogError(string.Format("Cannot LookAt for actor {0}, {1} as they are invisible, make visible first!", chosenActor.PoolableActorType, chosenActor.SpawnTag));
            yield break;
        }

        TransformerAvatar transformer = chosenActor.Avatar as TransformerAvatar;
        // Transformer avatars turn while holding the active idle loop. A time of zero or less
        // falls through to the plain LookAt with that time.
        if(transformer != null && time > 0)
        {
            yield return transformer.TurnToFaceCoordWait(coord, AnimClip.ActiveIdle_Loop, 0, 5, true, time);
        }
        else
        {
            yield return chosenActor.Avatar.LookAt(coord, time, true);
        }
    }

    public override string LocalToString()
    {
        return string.Format("{0} look at {1}", actorType, coord);
    }
}
