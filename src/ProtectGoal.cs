/*
 * Sends the owner toward the flag or flag carrier it should guard. protectTarget chooses between
 * the AI flag (or a computer-team actor carrying it) and a player-team flag holder. IsValid asks
 * whether that target still needs the owner nearby and whether the owner can move. SetStartState
 * picks targetCoord beside the target, and the three "Move To Target" methods then build the move,
 * allow it whenever a target was set, and mark the goal achieved. IsValid's distance checks also
 * write targetCoord, so SetStartState must run before the actions for them to use its choice.
 */
using UnityEngine;

[System.Serializable]
public class ProtectGoal : Goal
{
    [SerializeField]
    private ProtectTarget protectTarget = ProtectTarget.AIFlag;
    /// <summary>
    /// Passed to the path builder as the AP budget for one move, limited to 1–3 in the inspector.
    /// </summary>
    [SerializeField, Range(1, 3)]
    private int maxMoveAP = 3;

    Vector3Int targetCoord;
    System.Collections.Generic.List<Vector3Int> toFlagPath = new System.Collections.Generic.List<Vector3Int>();

    public override bool IsValid(AIBehaviour behaviour)
    {
        bool valid = false;

        switch (protectTarget)
        {
            case ProtectTarget.AIFlag:
                if (behaviour.GameState.aiFlag)
                {
                    // A flag lying outside the DecepticonArea is reason enough to guard it. Inside
                    // that area the goal applies only when the owner is more than one AP away.
                    valid = !(GM.Inst.CurrentStep as CaptureTheFlagStep).DecepticonArea.GetArea().ContainsKey(behaviour.GameState.aiFlag.ActiveState.coord)
                        || IsMoreThanOneAPAway(behaviour.GameState.aiFlag, behaviour.Owner);
                }
                else if (GM.Inst.TryGetCurrentTeam(out TeamData team))
                {
                    // With no flag object on the board, the goal looks for a current-team actor
                    // carrying the computer's flag. The first such actor farther than one AP makes
                    // the goal valid.
                    foreach (var actor in team.Actors)
                    {
                        if (IsActorHoldingFlag(actor, Team.Computer) && IsMoreThanOneAPAway(actor, behaviour.Owner))
                        {
                            valid = true;
                            break;
                        }
                    }
                }
                break;
            case ProtectTarget.PlayerFlagHolder:
                if (GM.Inst.TryGetCurrentTeam(out TeamData playerTeam))
                {
                    foreach (var actor in playerTeam.Actors)
                    {
                        // Same search as above, but for an actor holding the player's flag.
                        if (IsActorHoldingFlag(actor, Team.Player) && IsMoreThanOneAPAway(actor, behaviour.Owner))
                        {
                            valid = true;
                            break;
                        }
                    }
                }
                break;
        }

        // Whatever the target, an owner that can't move makes the goal invalid.
        return valid && behaviour.Owner.CanMove;
    }

    /// <summary>
    /// Returns true when no free ground node beside the target lies in the owner's accessible area,
    /// or when reaching that node costs more than 1 AP. An owner without AtMoveRange that does find
    /// a node counts as within one AP. The found node is left in targetCoord.
    /// </summary>
    private bool IsMoreThanOneAPAway(Actor targetActor, Actor aiActor)
    {
        if (!GM.Inst.Grid.TryFindNearestValidSurroundingNode(targetActor.ActiveState.coord, out targetCoord, V3IStep.VoluntaryMovement, OccupySpace.Ground, aiActor.ActiveState.accessibleArea)
            || (aiActor.TryGetAttribute<AtMoveRange>(out AtMoveRange moveRange, State.Active) && moveRange.GetApCostOfRange(aiActor.ActiveState.accessibleArea[targetCoord].weight) > 1))
        {
            return true;
        }
        return false;
    }

    public static bool IsActorHoldingFlag(Actor actor, Team flagTeam)
    {
        // The actor's active abilities must include AbHoldingFlag whose FlagTeam matches flagTeam
        // as Util.Is judges it.
        if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out ActorAbilityData data)
            && Util.HasAbilityInList(data.allAbilities[State.Active], out AbHoldingFlag holdingFlag)
            && Util.Is(holdingFlag.FlagTeam, flagTeam))
        {
            return true;
        }
        return false;
    }

    public override bool SetStartState(AIBehaviour behaviour)
    {
        // Clears whatever IsValid's distance checks wrote, so a failed search below shows up as
        // NULL_V3I.
        targetCoord = Util.NULL_V3I;

        switch (protectTarget)
        {
            case ProtectTarget.AIFlag:
                if (behaviour.GameState.aiFlag)
                {
                    // Outside the area, the flag's own cell is the target. Otherwise the search
                    // looks for the nearest valid ground node around the flag, from the owner's
                    // calc coord within 1.5f.
                    if (!(GM.Inst.CurrentStep as CaptureTheFlagStep).DecepticonArea.GetArea().ContainsKey(behaviour.GameState.aiFlag.ActiveState.coord))
                    {
                        targetCoord = behaviour.GameState.aiFlag.ActiveState.coord;
                    }
                    else if (!GM.Inst.Grid.TryFindNearestValidSurroundingNode(behaviour.Owner.CalcState.coord, behaviour.GameState.aiFlag.CalcState.coord, out targetCoord, V3IStep.VoluntaryMovement, OccupySpace.Ground, State.Calc, 1.5f))
                    {
                        break;
                    }
                }
                else if (GM.Inst.TryGetCurrentTeam(out TeamData team))
                {
                    foreach (var actor in team.Actors)
                    {
                        if (IsActorHoldingFlag(actor, Team.Computer))
                        {
                            // This break leaves only the foreach, so the first flag holder with a
                            // reachable neighbouring node decides the target.
                            if (GM.Inst.Grid.TryFindNearestValidSurroundingNode(behaviour.Owner.CalcState.coord, actor.CalcState.coord, out targetCoord, V3IStep.VoluntaryMovement, OccupySpace.Ground, State.Calc, 1.5f))
                            {
                                break;
                            }
                        }
                    }
                }
                break;
            case ProtectTarget.PlayerFlagHolder:
                if (GM.Inst.TryGetCurrentTeam(out TeamData playerTeam))
                {
                    foreach (var actor in playerTeam.Actors)
                    {
                        if (IsActorHoldingFlag(actor, Team.Player))
                        {
                            if (GM.Inst.Grid.TryFindNearestValidSurroundingNode(behaviour.Owner.CalcState.coord, actor.CalcState.coord, out targetCoord, V3IStep.VoluntaryMovement, OccupySpace.Ground, State.Calc, 1.5f))
                            {
                                break;
                            }
                        }
                    }
                }
                break;
        }

        // Success means a target cell was found, which is the same test CanMoveToTarget applies.
        return targetCoord != Util.NULL_V3I;
    }

    [GOAPAction("Move To Target")]
    public ActionData MoveToTarget(Actor actor, AIGameState gameState)
    {
        // Plans from the owner's calc-state coord to targetCoord, passing toFlagPath and the
        // calc-state move space along.
        return AdvanceGoal.GenerateTrimmedPathMoveAction(actor.CalcState.coord, targetCoord, maxMoveAP, toFlagPath, actor.GetMoveSpace(State.Calc), null, actor);
    }

    [GOAPAction("Move To Target", true)]
    public bool CanMoveToTarget(Actor actor, AIGameState gameState)
    {
        return targetCoord != Util.NULL_V3I;
    }

    [GOAPAction("Move To Target", setAsStateAction: true)]
    public void MoveToTargettStateChange(Actor actor, AIGameState gameState)
    {
        // Applying the move in the planner's state counts as achieving the goal.
        goalAchieved = true;
    }
}
