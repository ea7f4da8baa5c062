/*
 * Moves an actor away from opposing actors when it is weak, threatened or carrying a cube. IsValid
 * gates on those triggers and then requires a matching opposing actor within threatRange,
 * optionally filtered through line-of-sight raycasts. SetStartState refills opposingActors for
 * "Simple Retreat", which heads away from their summed direction. "RetreatToCover" has its valid
 * func gather cover actors inside move range, and its action ranks them. opposingActorFilter is
 * built at level start and must exist before any of these range queries run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RetreatGoal : Goal
{
    [SerializeField, Range(0, 1)]
    private float retreatHPLevel = .3f;
    [SerializeField, Tooltip("Will trigger retreat regardless of HP if enemy is in range")]
    private bool retreatWhenThreatened = false;
    [SerializeField, Tooltip("Range to identify possible enemies")]
    private int threatRange = 5;
    [SerializeField, Tooltip("On means player must have LOS on AI (to be considered a threat). Off means any player unit is range is a threa")]
    private bool checkForLineOfSight = true;
    [SerializeField, Range(1, 3), Tooltip("The max ap that can be used to move")]
    private int targetAPToUse = 1;

    List<Actor> opposingActors = new List<Actor>();
    Dictionary<Vector3Int, CoordTargetInfo> threatRangeNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    List<Actor> coverActors = new List<Actor>();
    Dictionary<Vector3Int, CoordTargetInfo> genericMoveArea = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    Dictionary<Vector3Int, CoordTargetInfo> retreatArea = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    /// <summary>
    /// Built at level start, so it captures that level's behaviour and its opposingTeam.
    /// </summary>
    Func<Actor, bool> opposingActorFilter;

    protected override void OnLevelStartInternal(AIBehaviour behaviour)
    {
        base.OnLevelStartInternal(behaviour);

        opposingActorFilter = (Actor actor) =>
        {
            // Team is compared as bit flags: any bit shared with opposingTeam counts as opposing.
            return actor.IsAlive(State.Active) && (actor.Team & behaviour.GameState.opposingTeam) != 0;
        };
    }

    public override bool IsValid(AIBehaviour behaviour)
    {
        if (behaviour == null || behaviour.Owner == null)
        {
            Debug.LogError("NULL SOMETHING in RetreatGoal " + (behaviour == null ? "Behaviour" : "Behaviour.Owner"));
            if (behaviour != null && behaviour.Owner == null)
            {
                Util.ConditionalDebugLog($"BEHAVIOUR MISSING OWNER: {behaviour.GetInstanceID()}");
            }
            return false;
        }

        if (!behaviour.Owner.CanMove)
        {
            return false;
        }

        if (retreatWhenThreatened
            || (behaviour.Owner.TryGetAttribute(out AtHP hp, State.Active) && hp.HP <= Mathf.RoundToInt(hp.maxHp * retreatHPLevel))
            || CubeStep.IsActorHoldingCube(behaviour.Owner))
        {
            threatRangeNodes.Clear();
            // IsValid measures range in the active state, while SetStartState uses the calc state.
            // The dictionary is reassigned to whatever GetNodesInRange returns.
            threatRangeNodes = GM.Inst.Grid.GetNodesInRange(behaviour.Owner.CalcState.coord, threatRangeNodes, threatRange, float.MaxValue, State.Active, 0);

            if (checkForLineOfSight)
            {
                GM.Inst.Grid.RaycastBlockersInRange(behaviour.Owner.ActiveState.coord, threatRangeNodes, OccupySpace.Ground, behaviour.GameState.actorTeam, State.Calc);
            }

            // The goal is valid only if at least one opposing actor is found among the remaining
            // nodes.
            return GM.Inst.Grid.GetActorsInRange(threatRangeNodes, State.Calc, opposingActors, opposingActorFilter);
        }
        return false;
    }

    public override bool SetStartState(AIBehaviour behaviour)
    {
        goalAchieved = false;

        threatRangeNodes.Clear();
        threatRangeNodes = GM.Inst.Grid.GetNodesInRange(behaviour.Owner.CalcState.coord, threatRangeNodes, threatRange, float.MaxValue, State.Calc, 0);

        if (checkForLineOfSight)
        {
            GM.Inst.Grid.RaycastBlockersInRange(behaviour.Owner.ActiveState.coord, threatRangeNodes, OccupySpace.Ground, behaviour.GameState.actorTeam, State.Calc);
        }

        GM.Inst.Grid.GetActorsInRange(threatRangeNodes, State.Calc, opposingActors, opposingActorFilter);
        // Always succeeds; an empty opposingActors still lets Retreat run.
        return true;
    }

    [GOAPAction("Simple Retreat")]
    public ActionData Retreat(Actor actor, AIGameState gameState)
    {
        ActionData moveData = ActionData.Create(actor, actor.CalcState.coord, default(Vector3Int));

        var threatDir = Vector3.zero;

        // Sums the vectors from each threat to the actor. Threats at (2,0,0) and (0,0,2) from an
        // actor at the origin give (-2,0,-2), which normalizes to about (-0.71,0,-0.71). With no
        // threats, the vector stays zero.
        foreach (var threat in opposingActors)
        {
            var dir = actor.CalcState.coord - threat.CalcState.coord;
            threatDir += dir;
        }
        threatDir = threatDir.normalized;

        int apToUse = -1;
        if (actor.TryGetAttribute(out AtMoveRange moveRange, State.Active) && actor.TryGetAttribute(out AtAP ap, State.Active))
        {
            // Spends the smaller of targetAPToUse and the current AP, then turns that into a tile
            // range. If either attribute is missing, apToUse stays -1.
            apToUse = Mathf.Min(targetAPToUse, ap.ap);

            apToUse = moveRange.GetRangeForAp(apToUse);
        }

        bool foundValidRetreatCoord = false;
        Vector3Int retreatCoord = Util.NULL_V3I;
        Vector3Int backupCoordIfNeeded = retreatCoord;
        // Despite its name, this holds the smallest count of opposing actors seen near any
        // reachable candidate. maxDirSwitch caps the search at 50 direction changes.
        int furthestDistance = int.MaxValue;
        int maxDirSwitch = 50;
        retreatArea.Clear();
        while (!foundValidRetreatCoord && maxDirSwitch > 0)
        {
            retreatCoord = GM.Inst.Grid.GetFurthestValidCoordInDirection(actor.CalcState.coord, threatDir.normalized, actor, V3IStep.VoluntaryMovement, State.Calc, apToUse);

            // A candidate must exist and differ from the actor's current cell.
            foundValidRetreatCoord = retreatCoord != Util.NULL_V3I && retreatCoord != actor.CalcState.coord;

            bool wasValid = foundValidRetreatCoord;
            if (foundValidRetreatCoord)
            {
                retreatArea.Clear();
                // A candidate is kept only if no opposing actor lies within threatRange of it.
                GM.Inst.Grid.GetNodesInRange(retreatCoord, retreatArea, threatRange, float.MaxValue, State.Calc, 0, V3IStep.VoluntaryMovement, RangeMode.Free, 1, actor);
                GM.Inst.Grid.GetActorsInRange(retreatArea, State.Calc, opposingActors, opposingActorFilter);

                foundValidRetreatCoord &= (opposingActors.Count == 0);
            }

            if (!foundValidRetreatCoord)
            {
                // A reachable but threatened candidate becomes the fallback when it has fewer
                // opponents nearby than any earlier one.
                if (wasValid)
                {
                    if (opposingActors.Count < furthestDistance)
                    {
                        backupCoordIfNeeded = retreatCoord;
                        furthestDistance = opposingActors.Count;
                    }
                }

                // Adding the clockwise neighbour of the rounded direction swings the search
                // direction partway around before the next try.
                threatDir += Util.ToVector3Int(Util.GetClockwise(Util.ToDir(Vector3Int.RoundToInt(threatDir.normalized))));
                maxDirSwitch--;
            }
        }

        // After all 50 turns fail, the least-threatened fallback is used. It is still NULL_V3I if
        // no candidate was ever reachable.
        if (maxDirSwitch == 0)
        {
            retreatCoord = backupCoordIfNeeded;
        }

        if (retreatCoord == Util.NULL_V3I || retreatCoord == actor.CalcState.coord)
        {
            return null;
        }

        return ActionGenerator.GetMovementAction(actor, retreatCoord);
    }

    [GOAPAction("Simple Retreat", true)]
    public bool CanRetreat(Actor actor, AIGameState gameState)
    {
        return actor.CanMove;
    }

    [GOAPAction("Simple Retreat", setAsStateAction: true)]
    public void RetreatStateChange(Actor actor, AIGameState gameState)
    {
        goalAchieved = true;
    }

    [GOAPAction("RetreatToCover")]
    public ActionData RetreatToCover(Actor actor, AIGameState gameState)
    {
        // Ranks the cover actors gathered by CanRetreatToCover, so that method must run first.
        Grid grid = GM.Inst.Grid;

        CoverGoal.CoverData bestCover = default;

        int apToUse = -1;
        if (actor.TryGetAttribute(out AtMoveRange moveRange, State.Active) && actor.TryGetAttribute(out AtAP ap, State.Active))
        {
            apToUse = Mathf.Min(targetAPToUse, ap.ap);

            apToUse = moveRange.GetRangeForAp(apToUse);
        }

        foreach (var potCover in coverActors)
        {
            if (CoverGoal.DoesProvideValidCover(potCover.CalcState.coord, actor, gameState.opposingActors, out CoverGoal.CoverData cover, CoverPriority.CloseToPlayer))
            {
                // Skips cover whose move weight costs more AP than targetAPToUse allows.
                if (moveRange.GetApCostOfRange(cover.moveWeight) > targetAPToUse)
                {
                    continue;
                }

                // The first affordable cover is taken as is, even if it blocks no enemies.
                if (!bestCover.isValid)
                {
                    bestCover = cover;
                    continue;
                }

                // A later cover replaces the best only if it blocks at least one enemy and has a
                // greater moveWeight, or an equal weight and more enemies blocked. Against a best
                // with weight 3 blocking 1, a cover of weight 3 blocking 2 wins, but one of weight
                // 2 blocking 5 does not.
                if (cover.enemiesBlocking > 0)
                {
                    if (cover.moveWeight > bestCover.moveWeight)
                    {
                        bestCover = cover;
                    }
                    else if (cover.moveWeight == bestCover.moveWeight && cover.enemiesBlocking > bestCover.enemiesBlocking)
                    {
                        bestCover = cover;
                    }
                }
            }
        }

        if (!bestCover.isValid)
        {
            return null;
        }

        return ActionGenerator.GetMovementAction(actor, bestCover.coord);
    }

    [GOAPAction("RetreatToCover", true)]
    public bool CanRetreatToCover(Actor actor, AIGameState gameState)
    {
        // This valid func also fills coverActors for RetreatToCover. enemyDir sums vectors
        // pointing away from each living opposing actor.
        coverActors.Clear();
        var enemyDir = Vector3.zero;
        foreach (var enemy in gameState.opposingActors)
        {
            if (enemy.IsAlive(State.Active))
            {
                var dir = actor.CalcState.coord - enemy.CalcState.coord;
                enemyDir += dir;
            }
        }

        int apToUse = -1;
        if (actor.TryGetAttribute(out AtMoveRange moveRange, State.Active) && actor.TryGetAttribute(out AtAP ap, State.Active))
        {
            apToUse = Mathf.Min(targetAPToUse, ap.ap);

            apToUse = moveRange.GetRangeForAp(apToUse);
        }

        genericMoveArea.Clear();
        // Collects the nodes the actor can reach within its AP-limited range, then keeps the
        // actors on them that have AbCover among their default abilities.
        GM.Inst.Grid.GetNodesInRange(actor.CalcState.coord, genericMoveArea, apToUse, float.MaxValue, State.Calc, 0, V3IStep.VoluntaryMovement, RangeMode.Free, 1, actor);
        GM.Inst.Grid.GetActorsInRange(genericMoveArea, State.Calc, coverActors, (potCover) =>
        {
            if (Util.HasAbilityInList(potCover._DefaultAbilities, typeof(AbCover)))
            {
                var dir = potCover.ActiveState.coord - actor.CalcState.coord;
                // enemyDir points away from the enemies, so this rejects only cover lying almost
                // straight toward them, more than about 143° off.
                return Vector3.Dot(enemyDir.normalized, ((Vector3)dir).normalized) > -.8; // in opposite direction of the opposing team
            }
            return false;
        });

        return actor.CanMove && coverActors.Count > 0;
    }

    [GOAPAction("RetreatToCover", setAsStateAction: true)]
    public void RetreatToCoverStateChange(Actor actor, AIGameState gameState)
    {
        goalAchieved = true;
    }
}
