/*
 * Builds ActionData step chains for moves, shoves, attacks, overwatch fire, selection changes and
 * end-of-turn AP-to-EP conversion, working against each actor's Calc state. The movement
 * generators find or take a path, pick Run or Vehicle through CalculateMovementV3IStep, and pass
 * the path to TryAddMovePathToAction. That method walks the path one coord at a time through pre
 * and post ability hooks and may cut it short. TryAddShoveToAction reuses the same walker for
 * involuntary moves. Steps are linked by passing the preceding step to TryAddNextStep, and the
 * static previousStep field carries that link between stages within one generator call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
///     ActionGenerator is a helper class which generates Action instances. So basic moves, shoves, attacks, and ability
///     calculations.
/// </summary>
public static class ActionGenerator {
    /// <summary>
    /// The last step appended to the chain being built. The movement, attack, selection and
    /// conversion generators reset it at their start. Inside TryAddMovePathToAction and
    /// TryAddShoveToAction, a parameter of the same name hides this field.
    /// </summary>
    static ActionStep previousStep = null;
    /// <summary>
    /// Holds the result of the last path added. The movement generators store
    /// TryAddMovePathToAction's result here, and the generators reset it to Success at their start.
    /// </summary>
    static StepAddResult previousStepResult = StepAddResult.Success;

    /// <summary>
    ///     Calculate an Action to move some Unit to a given destination.
    /// </summary>
    /// <param name="actor">The Actor making the movement</param>
    /// <param name="targetCoord">The coordinate that the actor is attempting to move to</param>
    /// <param name="limitToActorsAccessibleArea">
    ///     Whether we restrict to movment defined on the actor itself (true: restricted to
    ///     the actors movementRange, false: restrict to the map's accessibility area)
    /// </param>
    /// <param name="spendsActorMovement">Whether to apply an action step to the actor to subtract from it's needed ActionPoints (AP).</param>
    /// <returns>A calculated ActionData instance for the actor</returns>
    public static ActionData GetMovementAction(Actor actor, Vector3Int targetCoord, bool limitToActorsAccessibleArea = false, bool spendsActorMovement = false)
    {
        // Stays null when the early check below fails, so in that case callers get null rather
        // than an empty action.
        ActionData calculatedAction = null;

        // Unit cannot move
        if (!actor.CanMove & spendsActorMovement || !GM.Inst.CurrentStep.CanUseAbility(null)) {
            return calculatedAction;
        }

        calculatedAction = new ActionData(actor.CalcState.coord, targetCoord, actor);
        calculatedAction.LogString = actor.name + " moving from " + actor.CalcState.coord + " to " + targetCoord;

        // Clears the shared chain, so the flying wrapper or the move step becomes the first step
        // of this action.
        previousStep = null;
        previousStepResult = StepAddResult.Success;

        List<Vector3Int> path = new List<Vector3Int>();
        bool foundPath = false;
        // With limitToActorsAccessibleArea set, the search is confined to the actor's precomputed
        // accessibleArea. Otherwise the map-wide search is given int.MaxValue and float.MaxValue
        // as its limits.
        if (limitToActorsAccessibleArea) {
            foundPath = Grid.CalculatePath(actor.CalcState.coord, targetCoord, path, actor.CalcState.accessibleArea, actor.GetMoveSpace(State.Calc), State.Calc, V3IStep.VoluntaryMovement, actor);
        } else {
            foundPath = GM.Inst.Grid.CalculatePath(actor.CalcState.coord, targetCoord, path, int.MaxValue, float.MaxValue, actor.GetMoveSpace(State.Calc), State.Calc, V3IStep.VoluntaryMovement, actor);
        }

        // An unreachable target still yields a non-null action with no steps, marked only in its
        // log string, so a failed path cannot be told apart by a null check.
        if (!foundPath) {
            calculatedAction.LogString += " (No movement)";
            return calculatedAction;
        }

        // The InLine trigger makes the step follow its predecessor directly. The coords themselves
        // are filled in later by TryAddMovePathToAction, so only the movement type is set here.
        ActionStep moveStep = new ActionStep(
            actor,
            ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, default(Vector3Int), 1),
            AAnim.Move,
            default(AAnims.AArgs)) {
            v3iStep = CalculateMovementV3IStep(actor, path),
        };

        bool isFlying;
        ActorAbilityData aad;
        // Flying is read from the actor's Active-state abilities, not from the Calc state.
        isFlying = GM.Inst.TryGetActorAbilityData(actor, State.Active, out aad) && Util.HasAbilityInList(aad.allAbilities[State.Active], typeof(AbFlying));

        // Only a Vehicle path taken by a flying actor is bracketed, by an
        // ActorStep.DisableInterrupt step before the move and an EnableInterrupt step after it.
        bool flyingPath = moveStep.v3iStep == V3IStep.Vehicle && isFlying;
        ActionStep flyingEnableStep;
        if (flyingPath) {
            flyingEnableStep = ActionStep.CreateActor(
                actor,
                ActorStep.DisableInterrupt,
                null,
                AAnim.None,
                default(AAnims.AArgs),
                null,
                TargetType.All);
            // This step is added after a null previousStep, so it heads the chain. previousStep
            // then points at it so the move step is appended after it.
            calculatedAction.TryAddNextStep(previousStep, flyingEnableStep);
            previousStep = flyingEnableStep;
        }

        // moveStep is passed by ref and is never null here, so the walker fills this instance's
        // v3iValue and appends it after previousStep.
        previousStepResult = TryAddMovePathToAction(actor, path, calculatedAction, previousStep, ref moveStep);

        if (flyingPath) {
            // Re-enabling waits for an AnimComplete trigger on the actor at the action's target
            // coord. The step hangs off moveStep rather than off the end of the chain.
            ActionTrigger completeTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AnimComplete, actor, calculatedAction.targetCoord);
            ActionStep flyingDisableStep = ActionStep.CreateActor(
                actor,
                ActorStep.EnableInterrupt,
                completeTrigger,
                AAnim.None,
                default(AAnims.AArgs),
                null,
                TargetType.All);
            calculatedAction.TryAddNextStep(moveStep, flyingDisableStep);
        }

        AtMoveRange ap;
        // AP is charged only when requested and only when the actor's Active state has a move
        // range attribute. The cost depends on where the walk actually ended, not on the requested
        // target.
        if (spendsActorMovement && actor.ActiveState.TryGetAttribute(out ap)) {
            ActionStep apStep = ActionStep.CreateInt(
                actor,
                IntStep.ModifyAP,
                0,
                null,
                AAnim.None,
                default(AAnims.AArgs),
                DamageSource.None,
                null,
                TargetType.All);

            // The requested target must be in accessibleArea for any AP step to be added.
            // Otherwise an error is logged and the move is returned without an AP charge.
            if (actor.CalcState.accessibleArea.ContainsKey(targetCoord)) {
                // If the last coord reached is in accessibleArea, its stored weight is converted
                // to AP; for example, weight 3 gives -GetApCostOfRange(3). Otherwise the number of
                // coords in the move step is used, or 0 if none were added.
                if (actor.CalcState.accessibleArea.ContainsKey(moveStep.GetLastV3I())) {
                    apStep.intValue = -ap.GetApCostOfRange(actor.CalcState.accessibleArea[moveStep.GetLastV3I()].weight);
                } else {
                    apStep.intValue = -ap.GetApCostOfRange((moveStep.v3iValue?.Count ?? 0));
                }

                // I think we need to do this after because it then triggers like trip mines placed sooner, before getting back AP. We actually want any CoordCalc related things to happen after, hopefully.
                calculatedAction.TryAddNextStep(moveStep, apStep);
            } else {
                Debug.LogError(actor.name + " Tried to move somewhere inaccessible", actor.gameObject);
            }
        }

        return calculatedAction;
    }

    /// <summary>
    ///     Calculate and move some unit to a path which has already been calculated.
    /// </summary>
    /// <param name="actor">The Actor to move</param>
    /// <param name="path">The calculated Vector3 steps which the Actor will take</param>
    /// <param name="spendsActorMovement">Whether to apply an action step to the actor to subtract from it's needed ActionPoints (AP).</param>
    /// <returns>A calculated ActionData instance for the actor</returns>
    public static ActionData GetMovementAction(Actor actor, List<Vector3Int> path, bool spendsActorMovement = false)
    {
        // Null is returned on failure as in the other overload, but only CanMove is checked here;
        // the current step's CanUseAbility is not consulted.
        ActionData calculatedAction = null;

        // Unit cannot move
        if (!actor.CanMove & spendsActorMovement) {
            return calculatedAction;
        }

        // The last path entry is taken as the destination, so the path must hold at least one
        // coord.
        calculatedAction = new ActionData(actor.CalcState.coord, path[path.Count - 1], actor);
        calculatedAction.LogString = actor.name + " moving from " + actor.CalcState.coord + " to " + path[path.Count - 1];

        previousStep = null;
        previousStepResult = StepAddResult.Success;

        // The path is not recomputed or checked against the grid before it is walked.
        Util.ConditionalDebugLog("Using precalculated path for " + actor.name + ", assuming is valid");

        ActionStep moveStep = new ActionStep(
            actor,
            ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, default(Vector3Int), 1),
            AAnim.Move,
            default(AAnims.AArgs)) {
            v3iStep = CalculateMovementV3IStep(actor, path),
        };

        // Here the AP cost rides on the move step itself as a ModifyAP int step, not as a separate
        // step. It is computed from path.Count - 1 before the walk, so a 4-coord path is charged
        // GetApCostOfRange(3) even if the walk stops early.
        if (spendsActorMovement) {
            AtMoveRange ap;
            if (actor.ActiveState.TryGetAttribute(out ap)) {
                moveStep.intStep = IntStep.ModifyAP;
                moveStep.intValue = -ap.GetApCostOfRange(path.Count - 1);
            } else {
                Debug.LogError("Failed to find Move Range for Actor " + actor);
            }
        }

        bool isFlying;
        ActorAbilityData aad;
        isFlying = GM.Inst.TryGetActorAbilityData(actor, State.Active, out aad) && Util.HasAbilityInList(aad.allAbilities[State.Active], typeof(AbFlying));

        bool flyingPath = moveStep.v3iStep == V3IStep.Vehicle && isFlying;
        ActionStep flyingEnableStep;
        if (flyingPath) {
            flyingEnableStep = ActionStep.CreateActor(
                                   actor,
                                   ActorStep.DisableInterrupt,
                                   null,
                                   AAnim.None,
                                   default(AAnims.AArgs),
                                   null,
                                   TargetType.All);
            calculatedAction.TryAddNextStep(previousStep, flyingEnableStep);
            previousStep = flyingEnableStep;
        }

        previousStepResult = TryAddMovePathToAction(actor, path, calculatedAction, previousStep, ref moveStep);

        // Unlike the target-coord overload, this re-enable step has no trigger and simply follows
        // moveStep.
        if (flyingPath) {
            ActionStep flyingDisableStep = ActionStep.CreateActor(
                                   actor,
                                   ActorStep.EnableInterrupt,
                                   null,
                                   AAnim.None,
                                   default(AAnims.AArgs),
                                   null,
                                   TargetType.All);
            calculatedAction.TryAddNextStep(moveStep, flyingDisableStep);
        }

        return calculatedAction;
    }

    /// <summary>
    /// Chooses Vehicle or Run for a path. Vehicle results either from a path longer than the range
    /// for 2 AP (for non-flyers, only if no coord blocks ground movement) or from a flying actor's
    /// shorter path that needs a vault it cannot make on foot. Every other case gives Run.
    /// </summary>
    public static V3IStep CalculateMovementV3IStep(Actor actor, List<Vector3Int> path)
    {
        bool isFlying;
        ActorAbilityData aad;
        isFlying = GM.Inst.TryGetActorAbilityData(actor, State.Active, out aad) && Util.HasAbilityInList(aad.allAbilities[State.Active], typeof(AbFlying));

        bool flyingPath = false;
        AtMoveRange moveRange;
        // path.Count - 1 counts steps: 8 coords make 7 steps, which exceeds a GetRangeForAp(2) of
        // 6 and marks the path as long. A flying actor keeps Vehicle outright; any other actor
        // keeps it only if none of the coords blocks ground movement.
        if (actor.TryGetAttribute(out moveRange) && path.Count - 1 > moveRange.GetRangeForAp(2)) {
            flyingPath = true;
            if (!isFlying) {
                // This actor is moving really fast and non-flying, we need to check if it's a vehicle
                foreach (var coord in path) {
                    // If we hit a blocking coord, we got warped!
                    if (GM.Inst.Grid.IsCoordBlocking(coord, OccupySpace.Ground, State.Active, V3IStep.VoluntaryMovement, actor)) {
                        flyingPath = false;
                        break;
                    }
                }
            }
        }

        // For flyers on a short path, two consecutive ground-blocking coords force Vehicle. blockj
        // resets on every open coord, so a path of block, open, block never reaches 2.
        if (!flyingPath && isFlying) {
            // We want to fly but are not flying, make sure we don't need to vault over something big
            int blockj = 0;
            foreach (Vector3Int coord in path) {
                if (GM.Inst.Grid.IsCoordBlocking(coord, OccupySpace.Ground, State.Active, V3IStep.VoluntaryMovement, actor)) {
                    blockj++;
                    flyingPath = blockj >= 2;
                    // A single blocking coord still forces Vehicle if an actor standing there has
                    // cover that cannot be vaulted, is not a friend of the mover's team, or
                    // reports CanBlockVaulting. Otherwise the path stays Run.
                    if (!flyingPath) {
                        // This take priority over any conditions of unit being squad mates otherwise
                        foreach (Actor a in GM.Inst.Grid.GetActorsAtCoord(State.Active, coord)) {
                            ActorAbilityData aad2;
                            AbCover cover;
                            if (GM.Inst.TryGetActorAbilityData(a, State.Active, out aad2) &&
                                Util.HasAbilityInList(aad2.allAbilities[State.Active], out cover) &&
                                !cover.canBeVaulted) {
                                flyingPath = true;
                                break;
                            }

                            if (!Util.IsFriend(a.Team, actor.Team) || a.CanBlockVaulting(State.Active)) {
                                flyingPath = true;
                                break;
                            }
                        }
                    }
                    if (flyingPath) {
                        break;
                    }
                } else {
                    blockj = 0;
                }
            }
        }

        if (flyingPath == false) {
            return V3IStep.Run;
        }
        return V3IStep.Vehicle;
    }

    /// <summary>
    ///     Calculate an Action to attack with some Unit.
    /// </summary>
    /// <param name="actor">The Actor attacking</param>
    /// <param name="targetCoord">The coordinate that the actor is attempting to attack at</param>
    /// <param name="abAttack">The Ability used by the actor to attack at the target coordinate</param>
    /// <returns>The ActionData to be implemented by the actor.</returns>
    public static ActionData GetAttackAction(Actor actor, Vector3Int targetCoord, ref Ability abAttack)
    {
        // This action is returned without steps whenever the ability cannot be used, so a failed
        // attack gives an empty action rather than null.
        ActionData attackAction = new ActionData(actor.CalcState.coord, targetCoord, actor);
        attackAction.LogString = actor.name + " attacking " + targetCoord;

        previousStep = null;
        previousStepResult = StepAddResult.Success;

        // if no ability, get default
        if (abAttack == null) {
            // abAttack is passed by ref, so the caller's variable receives the default attack. It
            // stays null if the actor has no default attack.
            actor.TryGetDefaultAttackAbility(out abAttack);
        }

        AtAP ap;
        // Rejects an ability that is missing, forbidden by the current step, unusable, or costs
        // more AP than the actor has. An actor without an AtAP attribute skips the AP check.
        if (abAttack == null ||
            !GM.Inst.CurrentStep.CanUseAbility(abAttack) || 
            !abAttack.IsUsable ||
            (actor.TryGetAttribute(out ap) && ap.ap < abAttack.APCost)) {
            return attackAction;
        }

        int targetMode;
        // if targeting only, check if there is an actor to target and if so queue the attack
        if (abAttack.TryGetStat(Ability.Stat.TargettingMode, out targetMode) && targetMode == 1) {
            bool allowSelf = false;
            int range;
            if (abAttack.TryGetStat(Ability.Stat.AbilityRange, out range)) {
                allowSelf = (range == 0);
            }

            var actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoord);
            bool anyActors = false;

            foreach(Actor a in actorsAtCoord) {
                AtHP hp;
                if (a.TryGetAttribute(out hp, State.Calc)) {
                    if (a != actor || (a == actor && allowSelf)) {
                        anyActors = true;
                        break;
                    }
                }
            }

            if (!anyActors) {
                return attackAction;
            }
        }

        // The empty action built above is discarded and replaced here, and abilitySource is set
        // only on this path.
        attackAction = CalculateAttackAction(actor, targetCoord, abAttack);
        attackAction.abilitySource = abAttack;
        return attackAction;
    }

    /// <summary>
    /// The ability builds the action only when the target lies in its range from the actor's Calc
    /// coord, or when its range stat is 1. Otherwise an empty action aimed at the target is
    /// returned.
    /// </summary>
    private static ActionData CalculateAttackAction(Actor actor, Vector3Int targetCoord, Ability abAttack)
    {
        ActionData attackAction = new ActionData(actor.CalcState.coord, targetCoord, actor);

        // Get the attack pattern from the actor's CURRENT position, not from where they will be after moving,
        // as the movement has not been calculated yet.
        if (abAttack != null) {
            int range;
            if (abAttack.GetRange(actor.CalcState.coord).ContainsKey(targetCoord) || 
                (abAttack.TryGetStat(Ability.Stat.AbilityRange, out range) && range == 1)) {
                attackAction = abAttack.GetAction(actor.CalcState.coord, targetCoord);
            }
        }

        return attackAction;
    }

    /// <summary>
    ///     Select an actor from a previously selected actor.
    /// </summary>
    /// <param name="currentActor">The Actor currently selected</param>
    /// <param name="targetActor">The desired Actor</param>
    /// <returns></returns>
    public static ActionData GetSelectActorAction(Actor currentActor, Actor targetActor)
    {
        // The action is owned by targetActor and runs from the current actor's coord to the target
        // actor's coord.
        ActionData actorActionData = new ActionData(currentActor.CalcState.coord, targetActor.CalcState.coord, targetActor) {
            LogString = "Change selection from " + currentActor.name + " to " + targetActor.name
        };
        previousStep = null;
        previousStepResult = StepAddResult.Success;

        // A single SetAsCurrentActor step with no previous step forms the whole action.
        ActionStep actorStep = ActionStep.CreateActor(targetActor, ActorStep.SetAsCurrentActor, null, AAnim.None, default(AAnims.AArgs));
        actorActionData.TryAddNextStep(null, actorStep);

        return actorActionData;
    }

    /// <summary>
    ///     Calculate the end-of-turn action for converting unspent AP to EP.
    /// </summary>
    /// <param name="currentActor">An actor which is used to ensure the convert and calculate action is capable of being performed on.</param>
    /// <param name="teamData">The team of whom should have unspent AP turned into EP.</param>
    /// <returns>The ActionData to be implemented by whomever will end the turn of the @paratm teamData.</returns>
    public static ActionData GetConvertApToEpAction(Actor currentActor, TeamData teamData)
    {
        // The action is built on currentActor with default coords. Each team member's steps are
        // chained in order through previousStep.
        ActionData convertData = ActionData.Create(currentActor, default(Vector3Int), default(Vector3Int));
        previousStep = null;

        foreach (var actor in teamData.Actors) {
            AtEPModifers epMods;
            AtAP ap;
            // Actors that lack EP modifiers or AtAP, or that have 0 AP, are skipped.
            if (actor.CalcState.TryGetAttribute(out epMods) &&
                actor.CalcState.TryGetAttribute(out ap) &&
                ap.ap > 0) {

                int endOfTurnAp = ap.ap;
                // Removes all remaining AP and then reads the EP gain at index ap - 1. For
                // example, 2 AP left gives a -2 AP step and reads epGainOnAPSaved[1].
                ActionStep apStep = ActionStep.CreateInt(actor, IntStep.ModifyAP, -endOfTurnAp);
                // A failed add or an out-of-range index breaks out of the team loop, so the actors
                // after it get no conversion steps.
                if (convertData.TryAddNextStep(previousStep, apStep) == StepAddResult.Success) {
                    previousStep = apStep;
                    int apCostIdx = endOfTurnAp - 1;
                    if (apCostIdx < 0) {
                        Debug.LogError($"apCostIdx {apCostIdx} out of range for ep gain on {actor.name}, skipping EP gain...");
                        break;
                    }

                    if (apCostIdx >= epMods.epGainOnAPSaved.Length) {
                        Debug.LogError($"apCostIdx {apCostIdx} out of range for ep gain on {actor.name}, skipping EP gain...");
                        break;
                    }

                    ActionStep epStep = ActionStep.CreateInt(actor, IntStep.ModifyEP, epMods.epGainOnAPSaved[apCostIdx]);
                    if (convertData.TryAddNextStep(previousStep, epStep) == StepAddResult.Success) {
                        previousStep = apStep;
                    } else {
                        Debug.LogError("Failed to convert ap to ep at end of turn");
                        break;
                    }
                } else {
                    Debug.LogError("Failed to convert ap to ep at end of turn");
                    break;
                }
            }
        }

        return convertData;
    }

    /// <summary>
    /// Walks the path one coord at a time into moveStep, moving the actor's Calc node as it goes
    /// and running ability hooks before and after each coord. It returns Success if the walk ended
    /// without a hook or callback stop, StoppedPreAdd if a pre hook refused a coord, and
    /// StoppedPostAdd if a coord was entered but the walk ended there. A null moveStep is created
    /// from anim, source, actorType and movementType; movementType is ignored when a step is
    /// supplied.
    /// </summary>
    public static StepAddResult TryAddMovePathToAction(
        Actor moveActor,
        List<Vector3Int> path,
        ActionData action,
        ActionStep previousStep,
        ref ActionStep moveStep,
        Func<Vector3Int, bool> preCoordCalc = null,
        Func<Vector3Int, bool> postCoordCalc = null,
        V3IStep movementType = V3IStep.Run,
        AAnim anim = AAnim.Move,
        Ability source = null,
        TargetType actorType = TargetType.All)
    {
        var state = StepAddResult.Success;
        if (moveStep == null) {
            moveStep = new ActionStep(moveActor, ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, default, 1), anim, default(AAnims.AArgs), source, actorType);
            moveStep.v3iStep = movementType;
        }

        // Publishing the step lets hooks and death end the walk: the loop stops once
        // CurrentCalcMoveStep no longer equals moveStep.
        moveActor.CalcState.CurrentCalcMoveStep = moveStep;

        ActorAbilityData casterAbilityData = null;
        Actor caster;
        // Caster hooks run only if the action has a caster with ability data in the Calc state.
        bool hasCasterAbilityData = action.TryGetCaster(out caster) && GM.Inst.TryGetActorAbilityData(caster, State.Calc, out casterAbilityData);

        for (int j = 0; j < path.Count; j++) {
            Vector3Int currentV3I = path[j];

            Node node;
            // A coord off the grid ends the walk with the state still Success, so the coords
            // before it are kept and the step is added.
            if (!GM.Inst.Grid.TryGetNodeAtCoord(currentV3I, out node)) {
                break;
            }

            // A false preCoordCalc likewise stops the walk before this coord without changing the
            // state.
            if (preCoordCalc != null) {
                if (!preCoordCalc(currentV3I)) {
                    break;
                }
            }

            // The global, caster and occupant pre hooks all run even after one of them refuses.
            // Any refusal marks StoppedPreAdd, and this coord is not added.
            bool triggerGlobalAbilityPreMove = GM.Inst.GlobalPreActionStep(State.Calc, action, moveStep);
            bool triggerAbilityPreMove = hasCasterAbilityData ? Util.PreActionStep(casterAbilityData.nonGlobalAbilities[State.Calc], action, moveStep) : true;
            if (!triggerGlobalAbilityPreMove || !triggerAbilityPreMove) {
                state = StepAddResult.StoppedPreAdd;
            }
            IEnumerable<Actor> actorsAtNextCoord = GM.Inst.Grid.GetActorsAtCoord(State.Calc, currentV3I);
            foreach(Actor a in actorsAtNextCoord) {
                ActorAbilityData actorAbilityData;
                if (GM.Inst.TryGetActorAbilityData(a, State.Calc, out actorAbilityData) &&
                    !Util.PreActionStep(actorAbilityData.nonGlobalAbilities[State.Calc], action, moveStep)) {
                    state = StepAddResult.StoppedPreAdd;
                }
            }

            if (state != StepAddResult.Success) {
                break;
            }

            if (moveStep.v3iValue == null) {
                moveStep.v3iValue = new List<Vector3Int>();
            }

            // The coord is recorded and the actor's Calc node updated before the post hooks run,
            // so the hooks see the actor already on the coord.
            moveStep.v3iValue.Add(currentV3I);
            moveStep.actorValue.SetNode(State.Calc, node, true);

            bool triggerGlobalAbilityPostMove = GM.Inst.GlobalPostActionStep(State.Calc, action, moveStep);
            bool triggerAbilityPostMove = hasCasterAbilityData ? Util.PostActionStep(casterAbilityData.nonGlobalAbilities[State.Calc], action, moveStep) : true;
            if (!triggerGlobalAbilityPostMove || !triggerAbilityPostMove) {
                state = StepAddResult.StoppedPostAdd;
            }

            // Handle failing due to death
            AtHP hp;
            // Death in the Calc state clears CurrentCalcMoveStep, which the next check turns into
            // StoppedPostAdd.
            if (moveActor.TryGetAttribute(out hp, State.Calc) && hp.HP <= 0) {
                moveActor.CalcState.CurrentCalcMoveStep = null;
            }
            if (moveActor.CalcState.CurrentCalcMoveStep != moveStep) {
                state = StepAddResult.StoppedPostAdd;
            }
            
            // Occupants are queried again after the node change and the post hooks.
            actorsAtNextCoord = GM.Inst.Grid.GetActorsAtCoord(State.Calc, currentV3I);
            foreach(Actor a in actorsAtNextCoord) {
                ActorAbilityData actorAbilityData;
                if (GM.Inst.TryGetActorAbilityData(a, State.Calc, out actorAbilityData) &&
                    !Util.PostActionStep(actorAbilityData.nonGlobalAbilities[State.Calc], action, moveStep)) {
                    state = StepAddResult.StoppedPostAdd;
                }
            }

            // A false postCoordCalc ends the walk after this coord, and the coord stays in the
            // step.
            if (postCoordCalc != null) {
                if (!postCoordCalc(currentV3I)) {
                    state = StepAddResult.StoppedPostAdd;
                }
            }

            if (state != StepAddResult.Success) {
                break;
            }
        }

        // After a pre-add stop, the step is not added to the action at all, although coords
        // already walked stay in moveStep and the Calc node has already moved.
        if (state == StepAddResult.StoppedPreAdd) {
            return state;
        }

        // Post-path hooks fire only if the step was linked in. The returned state reflects the
        // walk, not the result of this add.
        if (action.TryAddNextStep(previousStep, moveStep) == StepAddResult.Success) {
            GM.Inst.GlobalPostPathAdded(State.Calc, action, moveStep);
            if (hasCasterAbilityData) {
                Util.PostPathAdded(casterAbilityData.nonGlobalAbilities[State.Calc], action, moveStep);
            }
        }
        return state;
    }

    /// <summary>
    /// Pushes shovedActor up to shoveDistance tiles along shoveDir as a Shove move, or adds an
    /// Impact animation step if it cannot move. It then applies mutual impact damage with any actor
    /// it was stopped against.
    /// </summary>
    public static StepAddResult TryAddShoveToAction(
        Actor shovedActor,
        Vector3Int shoveDir,
        int shoveDistance,
        ActionData action,
        ActionStep previousStep,
        out ActionStep shoveStep,
        OccupySpace occupyingSpace = OccupySpace.None,
        bool applyIfMoveFailed = true,
        Ability source = null,
        TargetType actorType = TargetType.All) {
        // Actors with AbIgnoreShove or AbSturdy are never moved; the result is StoppedPreAdd and
        // no step is created.
        if (shovedActor.TryGetAbilityOfType<AbIgnoreShove>(out _) || shovedActor.TryGetAbilityOfType<AbSturdy>(out _)) {
            shoveStep = null;
            return StepAddResult.StoppedPreAdd;
        }

        shoveStep = null;
        // A zero direction defaults to +z.
        if (shoveDir.sqrMagnitude == 0) {
            shoveDir.z = 1;
        }

        // A negative distance reverses x and z and uses its magnitude: direction (1,0,0) with
        // distance -2 becomes (-1,0,0) with distance 2. y is left unchanged.
        if (shoveDistance < 0) {
            shoveDir.x = -shoveDir.x;
            shoveDir.z = -shoveDir.z;
            shoveDistance = -shoveDistance;
        }
        StepAddResult result = StepAddResult.StoppedPostAdd;

        List<Vector3Int> path = new List<Vector3Int>();
        // The move needs both a path in that direction and an interruptible actor. The walker then
        // runs with Shove as its movement type.
        if (Grid.CalculatePathInDir(shovedActor.CalcState.coord, shoveDir, path, shoveDistance, occupyingSpace, State.Calc, V3IStep.InvoluntaryMovement, shovedActor) && shovedActor.CalcState.canBeInterrupted) {
            shoveStep = new ActionStep(shovedActor, ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, default, 1), AAnim.Move, default(AAnims.AArgs), source, actorType) {
                v3iStep = V3IStep.Shove,
            };
            result = TryAddMovePathToAction(shovedActor, path, action, previousStep, ref shoveStep, movementType: V3IStep.Shove);
        }
        else if (applyIfMoveFailed) {
            // Apply shove impact animation/dodge
            shoveStep = new ActionStep(shovedActor, ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, default, 1), AAnim.Impact, default(AAnims.AArgs), source, actorType);
            // The impact animation is aimed at the coord one step back, against the shove
            // direction.
            shoveStep.animArgs.vector3Arg0 = shovedActor.CalcState.coord - shoveDir;

            result = action.TryAddNextStep(previousStep, shoveStep);
            // Clearing CurrentCalcMoveStep ends any walk this actor is part way through, unless
            // the add was refused up front.
            if (result != StepAddResult.StoppedPreAdd) {
                shovedActor.CalcState.CurrentCalcMoveStep = null;
            }
        }
        else {
            // With no path and applyIfMoveFailed false, nothing is added.
            result = StepAddResult.StoppedPreAdd;
            return result;
        }

        // The check treats a full shove of N tiles as N + 1 coords, so fewer means the shove
        // stopped short; for example, distance 2 with only 2 coords. The blocker is looked for one
        // step past the last coord reached.
        if (result == StepAddResult.Success && path.Count < shoveDistance + 1) {
            // Actor shoved into another actor, apply damage
            Vector3Int impactCoord = path[path.Count - 1] + shoveDir;
            List<Actor> impactActors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, impactCoord);
            // The damage steps trigger when the shoved actor enters its last coord, through
            // ActionTrigger.ActorEnterCoord.
            var impactTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, shovedActor, path[path.Count - 1]);

            for (int actorIdx = 0; actorIdx < impactActors.Count; ++actorIdx) {
                Actor impactActor = impactActors[actorIdx];
                if (impactActor != shovedActor) {
                    // The shoved actor's impact damage hits each other occupant that has HP.
                    // Transformers-team occupants that can be interrupted also play the Impact
                    // animation.
                    if (shovedActor.TryGetAttribute(out AtImpactDamage dmg, State.Active) && impactActor.TryGetAttribute(out AtHP impactHp, State.Active)) {
                        AAnim anim = Util.Is(impactActor.Team, Team.Transformers) && impactActor.CalcState.canBeInterrupted ? AAnim.Impact : AAnim.None;
                        ActionStep otherImpactStep = ActionStep.CreateInt(impactActor, IntStep.ModifyHP, -dmg.Damage, impactTrigger, anim, damageSource: DamageSource.Impact);
                        action.TryAddNextStep(shoveStep, otherImpactStep);
                    }

                    // The occupant's impact damage hits the shoved actor, and the result of this
                    // add becomes the return value. Any add that is not refused up front upgrades
                    // Shove to ShoveWithImpact.
                    if (impactActor.TryGetAttribute(out AtImpactDamage dmg2, State.Active) && shovedActor.TryGetAttribute(out AtHP hp, State.Active)) {
                        ActionStep shovedImpactStep = ActionStep.CreateInt(shovedActor, IntStep.ModifyHP, -dmg2.Damage, impactTrigger, damageSource: DamageSource.Impact);
                        if (shoveStep != null) {
                            result = action.TryAddNextStep(shoveStep, shovedImpactStep);
                            if (result != StepAddResult.StoppedPreAdd) {
                                if (shoveStep.v3iStep == V3IStep.Shove) {
                                    shoveStep.v3iStep = V3IStep.ShoveWithImpact;
                                }
                            }
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Fires an overwatch ability over attackAOE. It drops the ability from the attacker's active
    /// global list, then runs the optional callbacks: the firing animation once, then shove, damage
    /// and post-damage for each hit actor. The chain continues from the animation step and from
    /// each successful shove step. The first non-Success result stops the loop and is returned.
    /// </summary>
    public static StepAddResult TryAddOverwatchAttackStep(Ability ability, Actor attackActor, ActionData action, ActionStep prevStep, Vector3Int targetCoord, Dictionary<Vector3Int, CoordTargetInfo> attackAOE, Func<ActionData, ActionStep, Vector3Int, StepAddData> animStep = null, Func<ActionData, ActionStep, Actor, StepAddData> calcShoveStep = null, Func<ActionData, ActionStep, Actor, StepAddData> calcDamageStep = null, Func<ActionData, ActionStep, Actor, StepAddData> postDamageStep = null)
    {
        ActorAbilityData aad;
        if (GM.Inst.TryGetActorAbilityData(attackActor, State.Calc, out aad)) {
            // The removal happens before any hit and regardless of later results.
            if (aad.activeGlobalAbilities[State.Calc].Count > 0 && Util.HasAbilityInList(aad.activeGlobalAbilities[State.Calc], ability.AbilityIdentifier)) {
                ActionStep removeOverwatch = ActionStep.CreateAbility(attackActor, AbilityStep.RemoveFromGlobal, ability);
                action.TryAddNextStep(prevStep, removeOverwatch);
            }
        }

        ActionStep currentStep = prevStep;
        StepAddResult result = StepAddResult.Success;

        StepAddData animStepData = default(StepAddData); // Used for initial firing animation
        // Without animStep, the chain starts from prevStep and animStepData.step stays null.
        if (animStep != null) {
            animStepData = animStep(action, currentStep, targetCoord);
            currentStep = animStepData.step;
            result = animStepData.result;
        }

        if (result == StepAddResult.Success) {
            // Only the last actor listed at each AOE coord is hit. The shared static list is
            // cleared both before and after use.
            overwatchHitActors.Clear();
            foreach (KeyValuePair<Vector3Int, CoordTargetInfo> coord in attackAOE) {
                var actors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, coord.Key);
                if (actors != null && actors.Count > 0) {
                    overwatchHitActors.Add(Util.Last(actors));
                }
            }

            foreach (Actor targetActor in overwatchHitActors) {
                if (targetActor != attackActor && targetActor.IsTargetable(State.Calc)) {
                    // A shove advances the chain only on Success. Its result stands unless the
                    // damage callback overwrites it.
                    if (calcShoveStep != null) {
                        StepAddData shoveData = calcShoveStep(action, currentStep, targetActor);
                        result = shoveData.result;
                        if (result == StepAddResult.Success) {
                            currentStep = shoveData.step;
                        }
                    }

                    ActionStep damageStep = null;
                    if (calcDamageStep != null) {
                        StepAddData damageData = calcDamageStep(action, currentStep, targetActor);
                        damageStep = damageData.step;
                        // The damage step records targetCoord in v3iValue. Damage does not advance
                        // currentStep, so the next target chains from the same step.
                        damageStep.v3iValue = new List<Vector3Int>();
                        damageStep.v3iValue.Add(targetCoord);
                        result = damageData.result;
                    }

                    if (result == StepAddResult.Success && damageStep != null && postDamageStep != null) {
                        if (ability.TryGetStat(Ability.Stat.TargettingAnim, out int tAnim) && tAnim == (int)TargettingAnim.Turbine) {
                            // Turbine (ball hit) anims chain post damage from the firing animation instead of
                            // the damage step.
                            result = postDamageStep(action, animStepData.step, targetActor).result;
                        } else {
                            result = postDamageStep(action, damageStep, targetActor).result;
                        }
                    }

                    if (result != StepAddResult.Success) {
                        break;
                    }
                }
            }
            overwatchHitActors.Clear();
        }

        return result;
    }

    // Sits here to prevent frequent GC allocatations
    static List<Actor> overwatchHitActors = new List<Actor>(1);

    /// <summary>
    ///     Find the best target in a set of coordinates based on cost/available movement.
    /// </summary>
    /// <param name="range">The set of coordinates which defines where a unit may attack</param>
    /// <param name="targetTeam">The team which should be considered attempting to be found.</param>
    /// <param name="bestTarget">THe vector3 position of the best target. If no target is found, this is inconsistent.</param>
    /// <param name="actorState">The state of the actor, should no longer be used.</param>
    /// <param name="ability">The ability by which the state used to generate @param range.</param>
    /// <returns>Whether a target was found.</returns>
    public static bool FindNearestTarget(
        Dictionary<Vector3Int, CoordTargetInfo> range,
        Team targetTeam,
        out Vector3Int bestTarget,
        State actorState = State.Calc,
        Ability ability = null)
    {
        // Picks the coord with the strictly lowest weight that holds a targetable actor whose team
        // flags overlap targetTeam and that the ability, if given, can target. Ties keep the coord
        // found first. For example, enemies at weight 2 and then at weight 1 give the weight-1
        // coord.
        bool hasBestTarget = false;
        bestTarget = default;

        // Please keys enumerate in their insertion order, which should be weight order here
        foreach (KeyValuePair<Vector3Int, CoordTargetInfo> info in range) {
            // First check if the cost is better than we've already seen
            if (!hasBestTarget || range[bestTarget].weight > info.Value.weight) {
                // Check all actors at coordinate
                foreach (Actor actorInRange in GM.Inst.Grid.GetActorsAtCoord(State.Calc, info.Key)) {
                    // team.team & targetTeam treats Team as bit flags, so a mask of several teams
                    // matches an actor on any of them.
                    if (actorInRange.IsTargetable(State.Calc) &&
                        actorInRange.TryGetAttribute(out AtTeam team, State.Calc) &&
                        (team.team & targetTeam) != 0) {
                        // but they must also be a valid target
                        if (ability?.CanTargetActor(actorInRange, State.Calc) ?? true) {
                            hasBestTarget = true;
                            bestTarget = info.Key;
                            break;
                        }
                    }
                }
            }
        }

        return hasBestTarget;
    }

    /// <summary>
    /// Pairs a step added by a callback with the result of adding it. CreateEmptyStep returns a
    /// placeholder step with no actor and the result StoppedPreAdd.
    /// </summary>
    public struct StepAddData {
        public static StepAddData CreateEmptyStep() {
            return new StepAddData() {
                step = new ActionStep(null, null, AAnim.None),
                result = StepAddResult.StoppedPreAdd
            };
        }
        public ActionStep step;
        public StepAddResult result;
    }
}
