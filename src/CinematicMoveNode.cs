/*
 * Walks a pooled actor along a grid path to a target coord as a cutscene step, or places it there
 * at once on skip. CanFindActorAndPath refills the shared path list and chosenActor, and both
 * RunNode and Skip call it before using either. During the animated move the actor's grid node is
 * updated at each coord reached, and the accessible-area dictionaries are refreshed once at the
 * end.
 */
using System.Collections.Generic;
using UnityEngine;
using RoboRyanTron.SearchableEnum;

public class CinematicMoveNode : CutsceneNode
{
    [SerializeField]
    [SearchableEnum]
    private PoolableActorType actorType;
    [SerializeField]
    [SearchableEnum]
    private SpawnTag spawnTag;
    [SerializeField]
    private Vector3Int coord;
    [SerializeField]
    public MoveType moveType = MoveType.Run;

    private Actor chosenActor;
    private Node node;
    private List<Vector3Int> path = new List<Vector3Int>(16);
    /// <summary>
    /// Returned to MoveOverGrid from the per-step callback, and cleared at each step and on skip.
    /// </summary>
    public List<WaitWhile> waitWhiles = new List<WaitWhile>(8);

    public enum MoveType
    {
        Run,
        Transform,
        Shove,
        ShoveWithImpactAtEnd,
        ShoveAndStayDown,
    }

    public override void Skip()
    {
        if (GM.Inst == null)
        {
            return;
        }

        // Also proceeds when no path is found but the actor already stands on coord, so an actor
        // that is already in place still has its movement stopped and its idle refreshed.
        if (CanFindActorAndPath() || (chosenActor != null && chosenActor.ActiveState.coord == coord))
        {
            if (chosenActor.Avatar.Invisible)
            {
                Debug.LogError("Cannot move actor " + chosenActor.name + " as they are invisible, make visible first!");
                return;
            }

            waitWhiles.Clear();

            chosenActor.Avatar.StopMovementRoutines();
            TransformerAvatar transformerAvatar = chosenActor.Avatar as TransformerAvatar;
            if (transformerAvatar != null)
                transformerAvatar.SetForm(TransformerAvatar.Form.Bot);

            // Steps the actor through every path coord in order rather than jumping to the last
            // one, so SetNode sees each intermediate node just as the per-step callback does
            // during the animated move.
            foreach (Vector3Int p in path)
            {
                chosenActor.transform.position = p;
                chosenActor.SetNode(State.Active, p, true);
            }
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

        if (CanFindActorAndPath())
        {
            if (chosenActor.Avatar.Invisible)
            {
                Debug.LogError(string.Format("Cannot move actor {0}, {1} as they are invisible, make visible first!", chosenActor.PoolableActorType, chosenActor.SpawnTag));
                yield break;
            }

            // Run is the default step, used for MoveType.Run. ShoveAndStayDown differs from Shove
            // only by setting bool0 on the movement data.
            V3IStep stepType = V3IStep.Run;
            Avatar.MovementData data = new Avatar.MovementData();
            switch (moveType)
            {
                case MoveType.Transform:
                    stepType = V3IStep.Vehicle;
                    break;
                case MoveType.Shove:
                    stepType = V3IStep.Shove;
                    break;
                case MoveType.ShoveAndStayDown:
                    stepType = V3IStep.Shove;
                    data.bool0 = true;
                    break;
                case MoveType.ShoveWithImpactAtEnd:
                    stepType = V3IStep.ShoveWithImpact;
                    break;
            }

            // Called for each coord reached. It registers the actor on that node and returns
            // waitWhiles, which is empty right after the clear.
            yield return chosenActor.Avatar.MoveOverGrid(path, stepType, delegate (Vector3Int coord)
            {
                waitWhiles.Clear();

                chosenActor.SetNode(State.Active, coord, true);
                return waitWhiles;
            }, default, true, float.MaxValue, data);
            chosenActor.UpdateAccessibleAreasDictionaries(false);
        }
    }

    private bool CanFindActorAndPath()
    {
        path.Clear();
        chosenActor = null;
        node = null;
        // Short-circuits in order: no actor means no node lookup, and no node means no path
        // search. The search starts from the actor's current Active coord, has no step or cost
        // limit and uses the actor's own move space.
        return GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out chosenActor, spawnTag) && GM.Inst.Grid.TryGetNodeAtCoord(coord, out node)
            && GM.Inst.Grid.CalculatePath(chosenActor.ActiveState.coord, coord, path, int.MaxValue, float.MaxValue, chosenActor.GetMoveSpace(State.Active), State.Active, V3IStep.VoluntaryMovement, null, null);
    }

    public override string LocalToString()
    {
        return string.Format("{0} {1} to {2}", actorType, moveType, coord);
    }
}
