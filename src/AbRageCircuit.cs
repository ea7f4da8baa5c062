using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ability asset that runs a loop through enemies in range, shoving and damaging each, and ends
/// back on the start tile.
/// </summary>
[CreateAssetMenu(fileName = "RageCircuit", menuName = "RID/Abilities/Ultimates/RageCircuit", order = 1)]
public class AbRageCircuit : AbAttack
{  

    protected override Stat[] RequiredStats
    {
        get
        {
            return new Stat[]
            {
                Stat.ActionType,
                Stat.EpCost,
                Stat.Damage,
                Stat.ShoveStrength,
                Stat.AbilityRange,
                Stat.AoERadius,
                Stat.AoERadiusMode,
                Stat.TargettingMode,
                Stat.HitReaction,
                Stat.ActionCamPercent,
            };
        }
    }

    /// <summary>
    /// Builds one move path from the source through each enemy in angle order and back to the
    /// source, then hangs a shove and damage on reaching each enemy.
    /// </summary>
    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData action = ActionData.Create(Owner, sourceCoord, targetCoord);

        //prepare variables
        List<Actor> targetActors = new List<Actor>();
        Dictionary<Vector3Int, CoordTargetInfo> closestTargetToOwnerRange = null;

        if (!Owner.TryGetAttribute(out AtTeam owningTeam, State.Active))
        {
            return action;
        }

        // Any owner that includes the Player flag targets Transformers; every other team targets
        // Player.
        Team targetTeam = (owningTeam.team & Team.Player) != 0 ? Team.Transformers : Team.Player;

        //check nearby action positions
        if (TryGetStat(Stat.AoERadius, out int aoeRadius))
        {
            closestTargetToOwnerRange = GetAreaOfEffect(sourceCoord, sourceCoord);
            // No step is built when no living enemy is in the area.
            if (!GM.Inst.Grid.GetActorsInRange(closestTargetToOwnerRange, State.Calc, targetActors,
                (actor) => actor.IsAlive(State.Active) && actor.TryGetAttribute(out AtTeam team, State.Active) && (team.team & targetTeam) != 0))
                return action;
        }

        //generate an initial step for the last position the actor was in - the enable input step is generated at the end of this as a common interrupt
        ActionStep currentTargetStep;
        if (AddInitialAttackStep(action, out currentTargetStep) != StepAddResult.Success) return action;
        TryAddOverrideBark(currentTargetStep);

        ActionGenerator.FindNearestTarget(closestTargetToOwnerRange, targetTeam, out var candidateCoord, State.Calc);
        List<Actor> hitActors = new List<Actor>(targetActors.Count);
        List<Vector3Int> listOfPaths = new List<Vector3Int>();

        //absolute first path node will always be the senders coordinate
        listOfPaths.Add(sourceCoord);
        List<Vector3Int> pathToTarget = listOfPaths;

        //find a path from the sender to the closest target using the first coordinate of each list as the origin and the target
        Actor targetActor = GM.Inst.Grid.GetActorsAtCoord(State.Calc, candidateCoord)[0];

        //a path that exists from owner to target, once complete will be added for movement from start,
        List<Vector3Int> localPath = new List<Vector3Int>();

        //vaulting is switched off while the circuit is generated
        AbCanVault vault = null;
        // Vaulting is turned off during path search and turned back on once the steps are built.
        if (GM.Inst.TryGetActorAbilityData(Owner, State.Calc, out ActorAbilityData abilityData) && Util.HasAbilityInList<AbCanVault>(abilityData.allAbilities[State.Calc], out vault))
            vault.isActivated = false;

        if (targetActors.Count > 1)
        {

            // Angles are measured around the source, starting from the nearest target.
            Vector3Int startPosition = (targetActor.CalcState.coord - sourceCoord);

            // Bubble sort by clockwise angle from the nearest target, largest first, so the list
            // end holds the next target to visit.
            for (int j = targetActors.Count - 1; j >= 0; j--)
            {
                for (int i = 0; i < j; i++)
                {
                    Actor previousActor = targetActors[i];
                    Actor nextActor = targetActors[i + 1];

                    //previous angle 
                    Vector3Int previousMag = previousActor.CalcState.coord - sourceCoord;
                    float previousAngle = Vector3.SignedAngle(startPosition, previousMag, Vector3.up);
                    // Moves SignedAngle's range of -180 to 180 into 0 to 360, so the sweep goes
                    // all the way round.
                    previousAngle = previousAngle < 0 ? 360 + previousAngle : previousAngle;

                    //next angle
                    Vector3Int nextMag = nextActor.CalcState.coord - sourceCoord;
                    float nextAngle = Vector3.SignedAngle(startPosition, nextMag, Vector3.up);
                    nextAngle = nextAngle < 0 ? 360 + nextAngle : nextAngle;

                    if (previousAngle < nextAngle)
                    {
                        targetActors[i] = nextActor;
                        targetActors[i + 1] = previousActor;
                    }
                }
            }
        }

        // Drops the nearest target, already held in targetActor.
        targetActors.Remove(targetActor);


        do
        {

            localPath.Clear();
            // Each leg starts at the current end of the combined path; limits are maximum because
            // the circuit may run beyond the ability range.
            if (!GM.Inst.Grid.CalculatePath(pathToTarget[pathToTarget.Count - 1], candidateCoord,
                localPath, int.MaxValue, float.MaxValue, Owner.GetMoveSpace(State.Calc), State.Calc, V3IStep.VoluntaryMovement, targetActor, pathActor: Owner))
            {
                break;
            }

            if (!Navigation.TryCombinePaths(pathToTarget, localPath))
            {
                Debug.LogError("Failed to combine path for RageCircuit", Owner);
                break;
            }

            // Once targetActor is the owner, the leg just added is the return to the source, so no
            // hit is recorded.
            if (targetActor != Owner)
            {
                //add target to array for later damage
                hitActors.Add(targetActor);


                //check against targeting list to see if theres any targets left
                if (targetActors.Count > 0)
                {
                    //move to the new target
                    targetActor = targetActors[targetActors.Count - 1];
                    targetActors.RemoveAt(targetActors.Count - 1);
                    candidateCoord = targetActor.CalcState.coord;
                }
                else
                {
                    //else, move to origin of the path and stop searching
                    candidateCoord = sourceCoord;
                    targetActor = Owner;
                }
            }

        }
        //checks if the path has reached the centre of ability
        while (pathToTarget[pathToTarget.Count - 1] != sourceCoord);

        //add movement steps
        ActionStep movePathStep = null;
        StepAddResult movementFailReason = ActionGenerator.TryAddMovePathToAction(Owner, pathToTarget, action, currentTargetStep, ref movePathStep,
            anim: AAnim.RageCircuit, source: this, actorType: TargetType.All);
        if (movementFailReason == StepAddResult.Success)
        {
            SetupPFXData(ref movePathStep.animArgs);

            SetupSFXData(ref movePathStep.animArgs);

            foreach (Actor actor in hitActors)
            {
                ActionStep damageStepAddedToAction = movePathStep;

                ActionTrigger startTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, Owner, actor.CalcState.coord);

                bool hitEnemy = false;
                if (TryGetStat(Stat.ShoveStrength, out var strength) && strength > 0
                    && CalculateShoveStep(action, movePathStep, out var shoveActorStep, actor, actor.CalcState.coord - sourceCoord, strength, true) == StepAddResult.Success)
                {
                    damageStepAddedToAction = shoveActorStep;
                    // Shove and damage both wait until the caster enters the target's tile.
                    shoveActorStep.startTrigger = startTrigger;
                    hitEnemy = true;
                }

                var dmgStep = CalculateDamageStep(actor, hitEnemy, true);

                dmgStep.startTrigger = startTrigger;

                action.TryAddNextStep(damageStepAddedToAction, dmgStep);
            }
        }

        // Turned back on even when building the steps failed.
        if (vault)
            vault.isActivated = true;

        AddEnableInterruptStep(action, movePathStep != null ? movePathStep : currentTargetStep);
        return action;
    }

    public override Dictionary<Vector3Int, CoordTargetInfo> GetAreaOfEffect(Vector3Int unitCoord, Vector3Int targetCoord)
    {
        // Returns the full navigation area plus enemy tiles at its edge, regardless of the
        // coordinates passed in.
        return ultimateNavRange;
    }

    /// <summary>
    /// Calculatiing the ultimate nav range needs weight for multi target
    /// </summary>
    /// <param name="sourceCoord"></param>
    public override void CalculateNavigationRange(Vector3Int sourceCoord)
    {
        // Rebuilds ultimateNavRange as the ground area within the AoE radius, plus enemy tiles one
        // step past any node that is at least a step inside it.
        if (TryGetStat(Stat.AoERadius, out int ultRadius) && ultRadius > 0)
        {
            ultimateNavRange.Clear();
            Navigation.CalculateNavigationArea(sourceCoord, ultimateNavRange, ultRadius, OccupySpace.Ground, State.Active, V3IStep.VoluntaryMovement, Owner, Owner);

            //find key units within the range
            List<(Vector3Int point, CoordTargetInfo info)> addToRangeList = new List<(Vector3Int, CoordTargetInfo)>();
            foreach (var node in ultimateNavRange)
            {
                if (GM.Inst.Grid.TryGetNodeAtCoord(node.Key, out Node realNode))
                {
                    //check if theres a target in the wider range and only add it if its closer than any other target
                    if (node.Value.weight + 1 <= ultRadius)
                    {
                        //get the surrounding nodes of key units within range which will be hit
                        foreach (Node surNode in realNode.Neighbours)
                        {
                            var actors = surNode.GetActors(State.Active);
                            //if no Actor is Found dont care continue searching - else
                            if (actors.Count > 0)
                            {
                                foreach (Actor target in actors)
                                {
                                    //check if target is part of the player group
                                    if (target.Team.Is(Team.Transformers) && !target.Team.IsFriend(Owner.Team))
                                        addToRangeList.Add((surNode.Coord, new CoordTargetInfo(node.Value.weight + 1, false)));
                                }
                            }
                        }
                    }

                }

            }

            //combine the lists
            foreach (var item in addToRangeList)
            {
                if (ultimateNavRange.TryGetValue(item.point, out CoordTargetInfo value))
                {
                    // Repeated tiles keep the lowest weight.
                    if (value.weight > item.info.weight) ultimateNavRange[item.point] = item.info;
                    continue;
                }
                else
                    ultimateNavRange.Add(item.point, item.info);
            }
        }
        else
        {
            Debug.LogError(name + " Tried to calculate navigation area for none ultimate range!", this);
        }
    }

    /// <summary>
    /// Runs GetAction as a trial and reports success if any non-owner ends at 0 HP or less in the
    /// calc state.
    /// </summary>
    public override bool CanDefeatEnemyActor(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        ActionData dummyAction = ActionData.Create(behaviour.Owner, default, default);
        targetCoord = Util.NULL_V3I;
        Dictionary<Vector3Int, CoordTargetInfo> closestTargetRange = null;
        List<Actor> targetActors = new List<Actor>();

        if (TryGetStat(Stat.AoERadius, out var ultRadius))
        {
            closestTargetRange = GetAreaOfEffect(behaviour.Owner.CalcState.coord, behaviour.Owner.CalcState.coord);
            if (GM.Inst.Grid.GetActorsInRange(closestTargetRange, State.Calc, targetActors,
                (actor) => actor.IsAlive(State.Active) &&
                      actor.TryGetAttribute(out AtTeam team, State.Active) &&
                      team.team.IsFriend(behaviour.GameState.opposingTeam)))
            {
                foreach (var step in GetAction(behaviour.Owner.CalcState.coord, behaviour.Owner.CalcState.coord).steps)
                {
                    //if the hp of the current actor is zero then use it
                    if (step.actorValue != behaviour.Owner && step.intStep == IntStep.ModifyHP)
                    {
                        if (step.actorValue.TryGetAttribute(out AtHP hp, State.Calc))
                        {
                            if (hp.HP <= 0)
                            {
                                // The ability is cast on the owner's own tile, so that is the
                                // coordinate returned.
                                targetCoord = behaviour.Owner.ActiveState.coord;
                                break;
                            }
                        }
                    }
                }
            }
        }

        return targetCoord != Util.NULL_V3I;
    }

    /// <summary>
    /// gets_area_set, check if any teams are within the set, filter out actors that can be killed, return if enough targets left to hit
    /// </summary>
    /// <param name="behaviour"></param>
    /// <param name="targetCoord"></param>
    /// <returns></returns>
    public override bool CanHitMultipleEnemyActors(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        ActionData dummyAction = ActionData.Create(behaviour.Owner, default, default);
        targetCoord = Util.NULL_V3I;
        Dictionary<Vector3Int, CoordTargetInfo> closestTargetRange = null;
        List<Actor> targetActors = new List<Actor>();

        if (TryGetStat(Stat.AoERadius, out var ultRadius) && TryGetStat(Stat.Damage, out var damage))
        {
            // When kill shots are allowed, every living Player-friendly target in range counts;
            // otherwise only ones the damage won't kill.
            bool canKill = CommonBase<CommonAI>.Inst.CanTakeKillShot(Owner.name);
            closestTargetRange = GetAreaOfEffect(behaviour.Owner.CalcState.coord, behaviour.Owner.CalcState.coord);
            GM.Inst.Grid.GetActorsInRange(closestTargetRange, State.Calc, targetActors,
                (actor) => actor.IsAlive(State.Active) && actor.Team.IsFriend(Team.Player) && actor.TryGetAttribute(out AtHP hp, State.Active) && hp.HP - damage > 0 | canKill);

            // Two or more qualifying targets are needed for the ability to count as hitting
            // several.
            if (targetActors.Count >= 2)
            {
                targetCoord = behaviour.Owner.ActiveState.coord;
            }
        }

        return targetCoord != Util.NULL_V3I;
    }
}
