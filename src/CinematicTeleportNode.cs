/*
 * Places a pooled actor on a target grid coord at once, as a cutscene step. The move is made only
 * when the actor and the node exist and the coord is not blocking on ground. Running just calls
 * Skip, so both paths share the same placement. Subclasses reuse the serialized actorType,
 * spawnTag and coord, along with chosenActor and node.
 */
using UnityEngine;
using RoboRyanTron.SearchableEnum;

public class CinematicTeleportNode : CutsceneNode
{
    [SerializeField]
    [SearchableEnum]
    protected PoolableActorType actorType;
    [SerializeField]
    [SearchableEnum]
    protected SpawnTag spawnTag;
    [SerializeField]
    protected Vector3Int coord;

    protected Actor chosenActor;
    protected Node node;

    public override void Skip()
    {
        if (GM.Inst == null)
        {
            return;
        }

        if (CanFindActorAndNodeIsClear())
        {
            if (chosenActor.Avatar.Invisible && chosenActor.Avatar.Invisible)
            {
                Debug.LogError(string.Format("Cannot Teleport actor {0}, {1} as they are invisible, make visible first!", chosenActor.PoolableActorType, chosenActor.SpawnTag));
                return;
            }

            chosenActor.Avatar.StopMovementRoutines();
            // Sets the transform position before SetNode, then refreshes accessible areas and the
            // idle so the actor's grid state matches its new place.
            chosenActor.transform.position = node.Coord;
            chosenActor.SetNode(State.Active, node, false);
            chosenActor.UpdateAccessibleAreasDictionaries(false);
            chosenActor.Avatar.RefreshIdle(0, null, true, true);
        }
    }

    protected override System.Collections.IEnumerator RunNode()
    {
        if (GM.Inst == null)
        {
            yield break;
        }

        Skip();
        yield break;
    }

    protected bool CanFindActorAndNodeIsClear()
    {
        chosenActor = null;
        node = null; 
        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out chosenActor, spawnTag) && GM.Inst.Grid.TryGetNodeAtCoord(coord, out node))
        {
            // Only ground occupancy is tested, against the Active state with voluntary movement
            // rules.
            if(!GM.Inst.Grid.IsCoordBlocking(coord, OccupySpace.Ground, State.Active, V3IStep.VoluntaryMovement, null, null))
            {
                return true;
            }
        }

        return false;
    }

    public override string LocalToString()
    {
        return string.Format("{0} teleport to {1}", actorType, coord);
    }
}
