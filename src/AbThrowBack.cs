/*
 * Builds the move-and-shove action for a "throw back" ultimate, along with the range and AI
 * queries that reuse it. GetAction picks the first targetable enemy at the target coordinate and
 * paths the owner to a free node beside it, then steps onto the target. It then shoves the enemy
 * and chains damage, optional area damage and buffs onto the shove step. GetRange filters the
 * navigation range, and the two AI checks run GetAction per opponent in range and inspect the
 * resulting steps. The path list and range dictionary are fields reused and cleared on every call.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "ThrowBack", menuName = "RID/Abilities/Ultimates/ThrowBack", order = 1)]
public class AbThrowBack : AbAttack
{
    #region ATTRIBUTES

    [Header("Custom")]
    [SerializeField] int aoeDamage = default;

    #endregion

    /// <summary>
    /// Without a valid enemy, free neighbour node or path, it returns early, so callers must accept
    /// an action with few or no steps.
    /// </summary>
    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData result = new ActionData(sourceCoord, targetCoord, Owner);

        _ = Owner.CalcState;
        result.LogString = LogString();
        Actor shoveActor = null;
        // The first actor that is targetable and not on the owner's team becomes the shove target,
        // and any others on the coordinate are ignored.
        List<Actor> actorsInRange = GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoord);
        for (int i = 0; i < actorsInRange.Count; i++)
        {
            Actor actor = actorsInRange[i];
            if (!actor.IsTargetable(State.Calc) || Util.IsFriend(Owner.Team, actor.Team))
                continue;
            shoveActor = actor;
            break;
        }

        if (shoveActor == null)
            return result;

        ActionStep spawningActionStep;
        ActionStep currentActionStep;
        StepAddResult addInitialStepResult = AddInitialAttackStep(result, out spawningActionStep, null);
        if (addInitialStepResult == StepAddResult.Success)
        {
            TryAddOverrideBark(spawningActionStep);
            path.Clear();
            currentActionStep = spawningActionStep;
            Vector3Int destination;
            // The owner must arrive on a free ground node near the target inside ultimateNavRange;
            // if none exists the whole action is replaced by an empty one.
            if (!GM.Inst.Grid.TryFindNearestValidSurroundingNode(targetCoord, out destination, V3IStep.VoluntaryMovement, OccupySpace.Ground, ultimateNavRange))
                return ActionData.Create(null, default(Vector3Int), default(Vector3Int));
            bool foundPath = GM.Inst.Grid.CalculatePath(sourceCoord, destination, path, int.MaxValue, float.MaxValue, Owner.GetMoveSpace(State.Calc), State.Calc, V3IStep.Vehicle, null, Owner);
            if (foundPath)
            {
                // Appending the target coordinate makes the last move step onto the enemy, which
                // is what triggers the shove.
                path.Add(targetCoord);
                // Path length minus one is the number of moves; for example six coordinates give
                // five moves, and more than three moves allow the faster vehicle movement.
                V3IStep movementTypeValue = path.Count - 1 > 3 ? V3IStep.Vehicle : V3IStep.Run;

                // Determine if the movement type should be modified. It only matters if going in a straight line for remaining moves.
                if (movementTypeValue == V3IStep.Vehicle)
                {
                    bool canVehicle = true;
                    // With six coordinates the final direction is path[5]-path[4], and i=2 and i=3
                    // compare path[4]-path[3] and path[3]-path[2], so the last three moves must
                    // all point the same way.
                    Vector3Int sharedDirToTargetCoord = path[path.Count - 1] - path[path.Count - 2];
                    for (int i = 2; i < 4; i++)
                    {
                        canVehicle = path[path.Count - i] - path[path.Count - i - 1] == sharedDirToTargetCoord;
                        if (!canVehicle)
                            break;
                    }
                    // A run isn't safe to do here unless you can vehicle.
                    if (!canVehicle || GM.Inst.Grid.CheckForObstacleInPath(path, path.Count - 1, State.Calc, Owner.Team))
                    {
                        movementTypeValue = V3IStep.Run;
                    }
                }
                // The in-line trigger ties the throwback animation to the movement, and its shove
                // target and mid effect are carried in animArgs.
                ActionStep throwBackActionStep = new ActionStep(Owner, ActionTrigger.Create(ActionTrigger.TriggerType.InLine), AAnim.Throwback, default, this)
                {
                    v3iStep = movementTypeValue,
                };
                throwBackActionStep.animArgs.actorArg0 = shoveActor;
                throwBackActionStep.animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Mid, out var midPFX) ? midPFX : default;
                SetupSFXData(ref throwBackActionStep.animArgs);

                bool moveResult = ActionGenerator.TryAddMovePathToAction(Owner, path, result, spawningActionStep, ref throwBackActionStep, null, null, movementTypeValue, AAnim.Throwback, null) == StepAddResult.Success;
                if (moveResult)
                {
                    currentActionStep = throwBackActionStep;
                    ActionStep shoveActionStep = null;
                    #region SHOVE ALONG PREDETERMINED PATH
                    // A missing or zero ShoveStrength stat skips both attempts, leaves
                    // shoveActionStep null and ends at the error below.
                    if (TryGetStat(Stat.ShoveStrength, out int shoveStrength) && shoveStrength != 0)
                    {
                        // The first attempt shoves along the direction from target to source; a
                        // stop before adding, or a shove with no coordinates, triggers a retry.
                        if (CalculateShoveStep(result, currentActionStep, out shoveActionStep, shoveActor, sourceCoord - targetCoord, shoveStrength) == StepAddResult.StoppedPreAdd || !(shoveActionStep?.v3iValue?.Count > 0))
                        {
                            // The retry shoves toward the node the owner arrives from (the
                            // second-to-last path entry) with the extra flag set; if that also
                            // stops before adding, the appended step onto the target is dropped.
                            if (CalculateShoveStep(result, throwBackActionStep, out shoveActionStep, shoveActor, path[path.Count - 2] - targetCoord, shoveStrength, true) == StepAddResult.StoppedPreAdd)
                            {
                                throwBackActionStep.v3iValue.RemoveAt(throwBackActionStep.v3iValue.Count - 1); // Return to the original destination if it failed
                                return result;
                            }
                        }
                    }
                    if (shoveActionStep == null)
                    {
                        Debug.LogError("AbThrowback failed to shove!");
                        return result;
                    }
                    #endregion
                    #region SHOVE EFFECT
                    ActionTrigger shoveWindowTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired);
                    ActionStep shoveVisualsStep = ActionStep.CreateVisualStep(shoveActor, VisualStep.PlayPFX, null, Icon.AccessibleArea, CommonGraphic.Default, UIGridIcons.LifeSpan.SelectionPhase, 1, trigger: shoveWindowTrigger);
                    PFXData pfxData1 = manualPFXData.TryGetValue(VFXType.Hit1, out PFXData pfxData) ? pfxData : default;
                    // The hit effect loops for as long as the shove lasts, for example three
                    // shoved nodes at 0.2 seconds per node gives 0.6 seconds.
                    pfxData1.loopDuration = shoveActor.Avatar.ShoveTimePerNode * shoveActionStep.v3iValue.Count;
                    shoveVisualsStep.animArgs.pfxData0 = pfxData1;

                    // Attaching the visual step after the throwback step makes the effect play
                    // when the attack fires rather than after the shove.
                    result.TryAddNextStep(throwBackActionStep, shoveVisualsStep);
                    #endregion
                    currentActionStep = shoveActionStep;
                    // Re-triggering the shove on the attack-fired event of the shoved actor keeps
                    // it in sync with the throwback hit.
                    ActionTrigger shoveAttackTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, shoveActor);
                    shoveActionStep.startTrigger = shoveAttackTrigger;
                    // A clean shove becomes an impact shove, and any other shove type becomes the
                    // sloppy impact variant.
                    shoveActionStep.v3iStep = shoveActionStep.v3iStep == V3IStep.Shove ? V3IStep.ShoveImpact : V3IStep.SloppyShoveImpact;

                    ActionStep ultimateDamageStep = CalculateDamageStep(shoveActor, true, true);
                    // If the main damage step cannot be added, no area damage or buffs are
                    // applied.
                    if (result.TryAddNextStep(shoveActionStep, ultimateDamageStep) == StepAddResult.StoppedPreAdd)
                        return result;

                    ActionStep mostRecentDamageStep = ultimateDamageStep;

                    #region AOE
                    // Area damage runs only when the AoERadius stat exists and is positive.
                    if (TryGetStat(Stat.AoERadius, out int aoeRadius) && aoeRadius > 0)
                    {
                        // The collision coordinate is read from the shove step's actor after the
                        // shove has been calculated, and the area spans from the target's current
                        // calc position to that point.
                        Vector3Int shoveActorCollisionCoord = shoveActionStep.actorValue.CalcState.coord;
                        result.areaOfEffect = GetAreaOfEffect(shoveActor.CalcState.coord, shoveActorCollisionCoord);
                        
                        foreach (KeyValuePair<Vector3Int, CoordTargetInfo> infoKvp in result.areaOfEffect)
                        {
                            List<Actor> actorsInArea = GM.Inst.Grid.GetActorsAtCoord(State.Calc, infoKvp.Key);
                            for (int i = 0; i < actorsInArea.Count; i++)
                            {
                                Actor affectedActor = actorsInArea[i];
                                // Skips actors with no team attribute, the owner's team, the
                                // shoved target, the owner itself and anything untargetable, so
                                // nobody on the owner's side takes area damage.
                                if (!affectedActor.TryGetAttribute(out AtTeam aTeam, State.Active) || aTeam.team == Owner.Team || affectedActor == shoveActor || affectedActor == Owner || !affectedActor.IsTargetable(State.Calc))
                                    continue;
                                
                                // Each hit fires when the affected actor is at the collision
                                // coordinate, so area damage lands on impact rather than at cast
                                // time.
                                ActionTrigger aoeDamageTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, actor: affectedActor, coord: shoveActorCollisionCoord);
                                ActionStep aoeDamage = ActionStep.CreateInt(affectedActor, IntStep.ModifyHP, -this.aoeDamage, aoeDamageTrigger);
                                // When multiple actors are damaged shove should always be atached to the first actor in case the ultimate target is damaged by a subsequent AOE hit so that lingering stamps are removed.
                                bool addResult = result.TryAddNextStep(shoveActionStep, aoeDamage) == StepAddResult.Success;
                                // Only successfully added hits update the step that buffs are
                                // chained to, so buffs follow the last area hit or else the main
                                // damage step.
                                if (addResult)
                                    mostRecentDamageStep = aoeDamage;
                            }
                        }
                    }
                    #endregion

                    ApplyBuffs(result, mostRecentDamageStep, shoveActor);
                }
            }

            // The interrupt window attaches to the furthest step reached, which is the spawning,
            // throwback or shove step; early returns above skip it.
            AddEnableInterruptStep(result, currentActionStep);
        }
        return result;
    }
    /// <summary>
    /// Shared scratch path, cleared before each calculation in GetAction.
    /// </summary>
    private List<Vector3Int> path = new List<Vector3Int>();
    /// <summary>
    /// Reused result of GetRange, so a dictionary returned earlier changes on the next call.
    /// </summary>
    private Dictionary<Vector3Int, CoordTargetInfo> range = new Dictionary<Vector3Int, CoordTargetInfo>();
    /// <summary>
    /// Returns the nav range minus any coordinate holding an actor with AbSturdy or AbDust in the
    /// active state; sourceCoord is not consulted.
    /// </summary>
    public override Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
    {
        // Filter all valid source coords by making sure none of them are inside an actor with resist shove.
        range.Clear();
        foreach (var rangeElement in ultimateNavRange)
        {
            List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(State.Active, rangeElement.Key);
            bool isValidNavCoord = true;
            for (int i = 0; i < actors.Count; i++)
            {
                Actor actor = actors[i];
                // Test for resist shove attribute (Lord Vitriol and Marv) or dust which has the same property and can be retained from a previous turn
                if (actor.TryGetAbilityOfType<AbSturdy>(out _, State.Active) || actor.TryGetAbilityOfType<AbDust>(out _, State.Active))
                {
                    isValidNavCoord = false;
                    break;
                }
            }
            if (isValidNavCoord)
                range.Add(rangeElement.Key, rangeElement.Value);
        }
        return range;
    }

    public override bool CanDefeatEnemyActor(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;
        // A missing Damage stat makes the AI check fail straight away.
        bool hasDamageStat = TryGetStat(Stat.Damage, out int damage);
        if (!hasDamageStat)
        {
            Util.ConditionalDebugLog("Failed to get damage stat");
            return false;
        }
        Vector3Int actor_coord = behaviour.Owner.CalcState.coord;
        Dictionary<Vector3Int, CoordTargetInfo> range = GetRange(actor_coord);
        // Opponents are scanned from last to first without stopping, so a later match overwrites
        // targetCoord and the lowest-index killable opponent wins.
        for (int oppponent_actor_index = behaviour.GameState.opposingActors.Count - 1; oppponent_actor_index >= 0; oppponent_actor_index--)
        {
            Actor opponent_actor = behaviour.GameState.opposingActors[oppponent_actor_index];
            Vector3Int opponent_coord = opponent_actor.CalcState.coord;
            if (range.TryGetValue(opponent_coord, out var target_info))
            {
                // Each candidate is evaluated by building the full action against that opponent's
                // coordinate.
                ActionData action = GetAction(actor_coord, opponent_coord);
                foreach (ActionStep step in action.steps)
                {
                    // Only steps on opposing actors count, and the first one reading zero or less
                    // HP in the calc state sets the target.
                    if (step.actorValue && behaviour.GameState.opposingActors.Contains(step.actorValue) && step.actorValue.TryGetAttribute(out AtHP atHP, State.Calc))
                    {
                        if (atHP.HP <= 0)
                        {
                            // The target may be an area-damaged bystander, in which case its own
                            // calc coordinate is used.
                            targetCoord = step.actorValue == opponent_actor ? opponent_coord : step.actorValue.CalcState.coord;
                            break;
                        }
                    }
                }
            }
        }
        return targetCoord != Util.NULL_V3I;
    }
    /// <summary>
    /// Picks an opponent whose action touches at least two distinct player-friendly actors other
    /// than the owner; the last such opponent in list order wins.
    /// </summary>
    public override bool CanHitMultipleEnemyActors(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;
        bool hasDamageStat = TryGetStat(Stat.Damage, out int damage);
        if (!hasDamageStat)
        {
            Util.ConditionalDebugLog("Failed to get damage stat");
            return false;
        }
        Vector3Int actor_coord = behaviour.Owner.CalcState.coord;
        Dictionary<Vector3Int, CoordTargetInfo> range = GetRange(actor_coord);
        List<Actor> hit_actors = new List<Actor>(behaviour.GameState.opposingActors.Count);
        // Whether dead actors may still count comes from the common AI settings for this owner's
        // name.
        bool can_take_kill_shot = CommonBase<CommonAI>.Inst.CanTakeKillShot(Owner.name);
        foreach (Actor opponent_actor in behaviour.GameState.opposingActors)
        {
            Vector3Int opponent_coord = opponent_actor.CalcState.coord;
            if (range.TryGetValue(opponent_coord, out var target_info))
            {
                hit_actors.Clear();
                ActionData action = GetAction(actor_coord, opponent_coord);
                // If the primary opponent is dead and kill shots are not allowed, no steps are
                // counted, so that opponent can never qualify.
                if (opponent_actor.IsAlive(State.Calc) || can_take_kill_shot) // Only count attacking the opponent as part of the attack, if it matters
                    foreach (ActionStep step in action.steps)
                    {
                        if (step.actorValue == Owner)
                            continue;

                        // Duplicates are excluded because one actor can appear in several steps
                        // (shove, damage, area damage, buffs).
                        if (step.actorValue && Util.IsFriend(step.actorValue.Team, Team.Player) && !hit_actors.Contains(step.actorValue))
                        {
                            if (step.actorValue.IsAlive(State.Calc) || can_take_kill_shot) // Only count units that are still alive, unless a kill shot can be taken
                                hit_actors.Add(step.actorValue);
                        }
                    }
                if (hit_actors.Count >= 2)
                    targetCoord = opponent_coord;
            }
        }

        return targetCoord != Util.NULL_V3I;
    }

}
