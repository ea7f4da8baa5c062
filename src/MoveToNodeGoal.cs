/*
 * Walks an AI actor toward a fixed serialized coord over as many turns as it takes. Each plan is a
 * single MoveToNode action that paths to the coord, or near it when it is blocked, and trims the
 * path to the turn's movement range. The action sets completed once a move ends exactly on the
 * coord, and from then on IsValid stays false until the next level start.
 */
using System.Collections.Generic;
using UnityEngine;

public class MoveToNodeGoal : Goal
{
    [SerializeField, Tooltip("Position to move to")]
    private Vector3Int coord;

    private bool completed;

    protected override void OnLevelStartInternal(AIBehaviour behaviour)
    {
        base.OnLevelStartInternal(behaviour);

        completed = false;
    }

    public override bool IsValid(AIBehaviour behaviour)
    {
        return !completed;
    }

    public override bool SetStartState(AIBehaviour behaviour)
    {
        goalAchieved = false;
        return true;
    }


    /// <summary>
    /// Reused buffer, cleared at the start of each MoveToNode call.
    /// </summary>
    private List<Vector3Int> path = new List<Vector3Int>(32);
    #region GOAPActions
    [GOAPAction("MoveToNode", false)]
    public ActionData MoveToNode(Actor actor, AIGameState gameState)
    {
        AtMoveRange atMoveRange;
        actor.TryGetAttribute(out atMoveRange, State.Calc);

        AtAP atAP;
        actor.TryGetAttribute(out atAP, State.Calc);

        var grid = GM.Inst.Grid;

        path.Clear();
        var destination = coord;
        var hit = true;

        // If the target coord is blocked for the actor, a free node near it within 1.5 becomes the
        // destination instead; completed still compares against coord.
        if (grid.IsCoordBlocking(coord, actor.CalcState.occupyingSpace, State.Calc, V3IStep.VoluntaryMovement, null, actor))
        {
            hit = GM.Inst.Grid.TryFindNearestValidSurroundingNode(actor.CalcState.coord, coord, out destination, V3IStep.VoluntaryMovement, actor.CalcState.occupyingSpace, State.Calc, 1.5f);
        }

        if (hit && Navigation.CalculatePath(actor.CalcState.coord, destination, path, null, actor.GetMoveSpace(State.Calc), State.Active, V3IStep.VoluntaryMovement, actor, actor, false))
        {
            var moveRange = actor.CalcState.GetMovementRange(-1, true);
            // Trims the path to end within moveRange steps, taking the first entry as the start; a
            // range of 0 leaves it untrimmed. When the would-be end node is blocked, the range
            // shrinks by one and the loop removes one more entry, repeating until the end is free.
            // For example, a range of 3 and six entries with entry 3 blocked leaves entries 0 to
            // 2.
            if (path.Count - 1 > moveRange && moveRange != 0)
            {
                for (int i = path.Count - 1; i > moveRange; i--)
                {
                    if (i == 0)
                    {
                        // Pauses the editor if trimming reaches the first entry.
                        UnityEngine.Debug.Break();
                        break;
                    }

                    if (i == moveRange+1 && grid.IsCoordBlocking(path[i - 1], actor.CalcState.occupyingSpace, State.Calc, V3IStep.VoluntaryMovement, null))
                    {
                        moveRange--;
                    }
                    path.RemoveAt(i);
                }
            }

            var act = ActionData.Create(actor, actor.CalcState.coord, coord);
            ActionStep step = null;
            if (ActionGenerator.TryAddMovePathToAction(actor, path, act, null, ref step, null, null, V3IStep.Run, AAnim.Move, null, TargetType.All) == StepAddResult.Success)
            {
                // Set only when the added move ends exactly on coord, so a trimmed or redirected
                // move keeps the goal valid for later turns.
                completed = Util.Last(path) == coord;
            }

            // The action is returned even when adding the path did not succeed.
            return act;
        }

        return null;
    }

    [GOAPAction("MoveToNode", true)]
    public bool ActorCanMove(Actor actor, AIGameState gameState)
    {
        return actor.CanMove;
    }

    [GOAPAction("MoveToNode", false, true)]
    public void MovedStateUpdate(Actor actor, AIGameState gameState)
    {
        goalAchieved = true;
    }
    #endregion
}
