/*
 * Steers an AI actor to capture points picked by a configurable filter, and keeps it there while
 * it captures. OnLevelStartInternal builds the filter once per level. IsValid and SetStartState
 * then call RefreshCapturePointsData, which fills moveRange and capturePoints, and the GOAP action
 * methods read those lists while planning. The capturing field carries across turns: MoveToPoint
 * sets it when the planned path ends beside the chosen point. The refresh clears it once the point
 * belongs to the AI's team or the actor is no longer adjacent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CapturePointGoal : Goal
{
    /// <summary>
    /// Chooses which capture points pass the filter; MAX has no case of its own, so it falls to the
    /// logged error and matches nothing.
    /// </summary>
    public enum CaptureTargetType
    {
        Nearest,
        Unclaimed,
        AllyCapturing,
        Contested,
        EnemyCapturing,
        EnemyOwned,
        MAX
    }

    [SerializeField]
    protected CaptureTargetType targetType = CaptureTargetType.Nearest;

    [SerializeField]
    private bool targetBeyondMoveRange;

    //AI has reached capturepoint and will continue to capture until something forces them off
    Actor capturing = null;

    private Func<Actor, bool> capturePointsFilter;

    protected override void OnLevelStartInternal(AIBehaviour behaviour)
    {
        base.OnLevelStartInternal(behaviour);

        // The closure captures behaviour, so it reads the AI's team and the opposing team afresh
        // on each call, and actors without an active AbCapturePoint never match. Team values are
        // bit flags: Nearest accepts any point whose owner shares no bit with the AI's team.
        // AllyCapturing, Contested and EnemyCapturing compare only the Team.Transformers bits of
        // CapturingTeam, so Contested needs every one of those bits set at once.
        capturePointsFilter = (actor) => {
            ActorAbilityData abilityData;
            AbCapturePoint capturePoint;

            if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out abilityData) && Util.HasAbilityInList(abilityData.allAbilities[State.Active], out capturePoint))
            {
                Team opposingTeam = behaviour.GameState.opposingTeam;

                switch (targetType)
                {
                    case CaptureTargetType.Nearest:
                        return ((capturePoint.TeamOwner & behaviour.Owner.Team) == Team.None);
                    case CaptureTargetType.Unclaimed:
                        return (capturePoint.TeamOwner == Team.None && capturePoint.CapturingTeam == Team.None);
                    case CaptureTargetType.AllyCapturing:
                        return ((capturePoint.CapturingTeam & Team.Transformers) == behaviour.Owner.Team);
                    case CaptureTargetType.Contested:
                        return ((capturePoint.CapturingTeam & Team.Transformers) == Team.Transformers);
                    case CaptureTargetType.EnemyCapturing:
                        return ((capturePoint.CapturingTeam & Team.Transformers) == opposingTeam);
                    case CaptureTargetType.EnemyOwned:
                        return ((capturePoint.TeamOwner & opposingTeam) == opposingTeam);
                    default:
                        Debug.LogError(string.Format("CaptureTargetType {0} not set up.", targetType));
                        break;
                }
            }

            return false;
        };
        // Clears any capture target left over, so a new level starts with none.
        capturing = null;
    }

    public override bool IsValid(AIBehaviour behaviour)
    {
        if (!behaviour.Owner.CanMove)
        {
            return false;
        }

        RefreshCapturePointsData(behaviour);

        // Stays valid with no candidates left while a capture is in progress, which lets the Stay
        // action still be planned.
        return (capturePoints.Count > 0 || capturing != null);
    }

    public override bool SetStartState(AIBehaviour behaviour)
    {
        goalAchieved = false;
        RefreshCapturePointsData(behaviour);
        return true;
    }

    public void RefreshCapturePointsData(AIBehaviour behaviour)
    {
        AtMoveRange atMoveRange;
        AtAP atAP;
        //Populate Capturepoint List
        if (behaviour.Owner.TryGetAttribute(out atMoveRange, State.Calc) && behaviour.Owner.TryGetAttribute(out atAP, State.Calc))
        {
            // The reachable area is measured from the Calc-state coord, using the range the
            // current AP buys; if either attribute is missing, moveRange keeps what the previous
            // refresh put there.
            moveRange.Clear();
            moveRange = GM.Inst.Grid.GetNodesInRange(behaviour.Owner.CalcState.coord, moveRange, atMoveRange.GetRangeForAp(atAP.ap), float.MaxValue, State.Calc, OccupySpace.None, V3IStep.VoluntaryMovement, RangeMode.Free, 1, behaviour.Owner, false);
        }

        if (targetBeyondMoveRange)
        {
            // In beyond-range mode the list is rebuilt from every actor on the grid, so points the
            // actor cannot reach this turn remain candidates.
            capturePoints.Clear();

            foreach (var actor in GM.Inst.Grid.GetActors(State.Calc))
            {
                if (capturePointsFilter(actor))
                {
                    capturePoints.Add(actor);
                }
            }
        }
        else
        {
            // Otherwise only actors standing on nodes in moveRange are tested against the filter.
            GM.Inst.Grid.GetActorsInRange(moveRange, State.Calc, capturePoints, capturePointsFilter);
        }

        //Stop capturing if Captured or out of range
        if (capturing != null)
        {
            ActorAbilityData abilityData;
            AbCapturePoint capturePoint;
            // Uses the Active state, not Calc. Capturing is dropped when the point's owner shares
            // a bit with the AI's team, or when the squared offset exceeds 1, which keeps only the
            // same or an orthogonally adjacent coord. For example, an offset of (1,0,1) gives 2
            // and ends the capture.
            if ((GM.Inst.TryGetActorAbilityData(capturing, State.Active, out abilityData) && Util.HasAbilityInList(abilityData.allAbilities[State.Active], out capturePoint) && ((capturePoint.TeamOwner & behaviour.Owner.Team) != Team.None))
                || (capturing.ActiveState.coord - behaviour.Owner.ActiveState.coord).sqrMagnitude > 1)
            {
                capturing = null;
            }
        }
    }

    //Don't need super accurate lists of what is in range and stuff since RefreshCapturePointsData is called before this
    List<Actor> capturePoints = new List<Actor>();
    /// <summary>
    /// Keyed by coord; each entry's weight serves as the path distance when MoveToPoint ranks
    /// points.
    /// </summary>
    Dictionary<Vector3Int, CoordTargetInfo> moveRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    /// <summary>
    /// Reused buffer filled by GenerateTrimmedPathMoveAction; its last entry shows where the
    /// planned move ends.
    /// </summary>
    List<Vector3Int> toCapturePath = new List<Vector3Int>();

    #region GOAPActions

    [GOAPAction("Move To Capture Point", false)]
    public ActionData MoveToPoint(Actor actor, AIGameState gameState)
    {
        var act = ActionData.Create(actor, actor.CalcState.coord, default(Vector3Int));

        Actor targetCapturePoint = null;
        float dist = float.MaxValue;
        //Get the closest point
        for (int i = 0; i < capturePoints.Count; i++)
        {
            float currDist = float.MaxValue;

            // Reachable points are ranked by their moveRange path weight. Unreachable ones only
            // get a straight-line distance in beyond-range mode; otherwise they keep
            // float.MaxValue and can never win. The two measures are compared against each other
            // directly.
            if (moveRange.ContainsKey(capturePoints[i].CalcState.coord))
            {
                currDist = moveRange[capturePoints[i].CalcState.coord].weight;
            }
            else if (targetBeyondMoveRange)
            {
                currDist = Vector3Int.Distance(actor.CalcState.coord, capturePoints[i].CalcState.coord);
            }

            if (currDist < dist)
            {
                targetCapturePoint = capturePoints[i];
                dist = currDist;
            }
        }

        Vector3Int hitCoord;
        // Looks for a node around the chosen point for the actor to stand on; if none is found the
        // action yields null.
        if (GM.Inst.Grid.TryFindNearestValidSurroundingNode(actor.CalcState.coord, targetCapturePoint.CalcState.coord, out hitCoord, V3IStep.VoluntaryMovement, actor.CalcState.occupyingSpace, State.Calc, 1))
        {
            ActionData ret = AdvanceGoal.GenerateTrimmedPathMoveAction(actor.CalcState.coord, hitCoord, 3, toCapturePath, actor.GetMoveSpace(State.Calc), actor, actor);

            // If the returned path stops short of hitCoord, capturing stays unset and the point
            // remains a destination for a later turn.
            if (toCapturePath[toCapturePath.Count - 1] == hitCoord)
            {
                capturing = targetCapturePoint;
            }
            return ret;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Valid check for the move action; it reads capturePoints as last refreshed, not any simulated
    /// planning state.
    /// </summary>
    [GOAPAction("Move To Capture Point", true)]
    public bool CanMoveToPoint(Actor actor, AIGameState gameState)
    {
        return (capturePoints.Count > 0);
    }

    /// <summary>
    /// Reaching a point counts as fulfilling the goal, so a plan ends after this single action.
    /// </summary>
    [GOAPAction("Move To Capture Point", false, true)]
    public void MoveToPointStateChange(Actor actor, AIGameState gameState)
    {
        goalAchieved = true;
    }

    /// <summary>
    /// Produces no ActionData: staying needs no move, so this action only closes the plan with the
    /// actor where it is.
    /// </summary>
    [GOAPAction("Stay at Capture Point", false)]
    public ActionData StayAtPoint(Actor actor, AIGameState gameState)
    {
        return null;
    }

    [GOAPAction("Stay at Capture Point", true)]
    public bool CanStayAtPoint(Actor actor, AIGameState gameState)
    {
        // Plannable only while a capture begun by an earlier move is still in progress.
        return (capturing != null);
    }

    [GOAPAction("Stay at Capture Point", false, true)]
    public void StayAtPointStateChange(Actor actor, AIGameState gameState)
    {
        goalAchieved = true;
    }

    #endregion

}
