/*
 * Defines an ultimate that drives the owner along a path from its tile to a chosen tile. It leaves
 * dust on each tile it passes, splashes dust and hits around the start, and can also hit an area
 * at the end. GetAction builds the whole sequence as one action: an opening attack step, a move
 * step, and dust spawns and hit steps hung off the move. Each of those is started by a trigger on
 * the owner entering a coord or on the attack firing. AddHitStep turns any enemy on a coord into
 * an optional shove followed by damage, and the Can* methods let the AI pick a target tile using
 * the same range GetRange returns.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Burnout", menuName = "RID/Abilities/Ultimates/Burnout", order = 1)]
public class AbBurnout : AbAttack
{
    /// <summary>
    /// dustAoERange is the radius of the dust ring spawned around the starting tile, measured in
    /// the range mode given by the AoERadiusMode stat.
    /// </summary>
    [Header("Custom")]
    [SerializeField]
    private int dustAoERange = 1;


    /// <summary>
    /// These four scratch collections are reused by every call instead of being reallocated. Each
    /// is cleared before use, so anything read from them is valid only until the next call on this
    /// same asset.
    /// </summary>
    List<Vector3Int> path = new List<Vector3Int>();
    Dictionary<Vector3Int, CoordTargetInfo> dustAOE = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    List<Actor> opposingActors = new List<Actor>();
    Dictionary<Vector3Int, CoordTargetInfo> maxRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    /// <summary>
    /// Ignores sourceCoord and returns the inherited ultimateNavRange map as is, so the AI checks
    /// below share the same tile set.
    /// </summary>
    public override Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
    {
        return ultimateNavRange;
    }

    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        var calcState = Owner.CalcState;

        ActionData action = new ActionData(sourceCoord, targetCoord, Owner);
        action.LogString = LogString();

        // A target tile that blocks ground movement yields an action with no steps besides its log
        // string.
        if (GM.Inst.Grid.IsCoordBlocking(targetCoord, OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement, null))
        {
            return action;
        }

        // Everything else hangs off a successful opening attack step; if that step fails, the
        // action is returned without an interrupt step.
        if (AddInitialAttackStep(action, out var attackStep, null, true) == StepAddResult.Success)
        {
            TryAddOverrideBark(attackStep);

            var lastStep = attackStep;

            path.Clear();

            // The path is found in the Calc state with the owner's move space, Vehicle movement
            // and no step or cost limit; with no path, only the attack and interrupt steps remain.
            if (GM.Inst.Grid.CalculatePath(sourceCoord, targetCoord, path, int.MaxValue, float.MaxValue, Owner.GetMoveSpace(State.Calc), State.Calc, V3IStep.Vehicle, null, Owner))
            {
                ActionStep moveStep = null;

                // The callback runs for each coord the move covers, and every coord except the
                // last one in path gets a dust spawn, so the destination stays clear.
                var result = ActionGenerator.TryAddMovePathToAction(Owner, path, action, lastStep, ref moveStep, (Vector3Int coord) =>
                {
                    if (coord != path[path.Count - 1])
                    {
                        var dustSpawn = ActionStep.CreatePooledActor(Owner, PooledActorStep.SpawnActorData, new PooledActorData()
                        {
                            coord = coord,
                            actorType = PoolableActorType.Dust,
                        });

                        dustSpawn.spawnActorInCalcState = true;

                        // The dust appears only once the owner enters that coord, so it trails
                        // behind the moving actor instead of appearing all at once.
                        var anchor = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, Owner, coord, 1);
                        dustSpawn.startTrigger = anchor;

                        action.TryAddNextStep(moveStep, dustSpawn, false, false);
                    }
                    return true;
                }, null, V3IStep.Vehicle, AAnim.Burnout, this);

                // Missing entries in manualPFXData or abilityAAnimSFX fall back to
                // default-constructed data.
                moveStep.animArgs = new AAnims.AArgs()
                {
                    boolArg0 = true, //Turn on attack fx trail.
                    pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out var pfxData0) ? pfxData0 : new Ability.PFXData(),
                    pfxData1 = manualPFXData.TryGetValue(VFXType.Start2, out var pfxData1) ? pfxData1 : new Ability.PFXData(),
                    pfxData2 = manualPFXData.TryGetValue(VFXType.End, out var pfxData2) ? pfxData2 : new Ability.PFXData(),
                    sfxEventArg0 = abilityAAnimSFX.TryGetValue(AnimationEventType.StartFrame, out var animSoundEffect) ? animSoundEffect : new FMODSoundAsset() 
                };

                if (result == StepAddResult.Success)
                {
                    lastStep = moveStep;
                    // The dust ring is measured around the start tile, and the map returned is the
                    // shared dustAOE field.
                    var dustDict = GetInitialDustAoE(sourceCoord, sourceCoord);

                    // One trigger is shared by every ring spawn and fires when the owner enters
                    // its start coord.
                    var dustTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, Owner, sourceCoord, 1);

                    foreach (var coord in dustDict)
                    {
                        // The start tile itself gets no ring dust but is still passed to
                        // AddHitStep.
                        if (coord.Key != sourceCoord)
                        {
                            var dustSpawn = ActionStep.CreatePooledActor(Owner, PooledActorStep.SpawnActorData, new PooledActorData()
                            {
                                coord = coord.Key,
                                actorType = PoolableActorType.Dust,

                            }, dustTrigger);

                            dustSpawn.spawnActorInCalcState = true;

                            action.TryAddNextStep(lastStep, dustSpawn, false, false);
                        }

                        // Hits are measured from sourceCoord, so a shove pushes a ring target away
                        // from the start. For example, a target at (1,0,0) with the source at
                        // (0,0,0) gets direction (1,0,0).
                        AddHitStep(moveStep, action, coord.Key, sourceCoord);
                    }

                    var endCoord = path[path.Count - 1];
                    // boolArg2 tells the move animation whether an end-of-path area hit plays; it
                    // stays false unless the AoERadius stat exists and is above zero.
                    moveStep.animArgs.boolArg2 = false;

                    if (TryGetStat(Stat.AoERadius, out int val))
                    {
                        if (val > 0) //If we have aoe
                        {
                            // End-area hits are measured from endCoord, so shoves push outward
                            // from the final tile.
                            action.areaOfEffect = GetAreaOfEffect(endCoord, endCoord);

                            moveStep.animArgs.boolArg2 = true;

                            foreach (var coord in action.areaOfEffect)
                            {
                                AddHitStep(moveStep, action, coord.Key, endCoord);
                            }
                        }
                    }

                    // Dust coords are merged into areaOfEffect after the end area, skipping keys
                    // already present, so a tile in both keeps its end-area info.
                    foreach (var coord in dustDict)
                    {
                        if(!action.areaOfEffect.ContainsKey(coord.Key))
                        {
                            action.areaOfEffect.Add(coord.Key, coord.Value);
                        }
                    }
                }
            }

            // lastStep is the move step when the path was added, otherwise the opening attack
            // step.
            AddEnableInterruptStep(action, lastStep);
        }
        return action;
    }

    /// <summary>
    /// For every enemy on hitCoord in the Calc state, adds a damage step, optionally preceded by a
    /// shove. All of these branch from currentStep and wait on a trigger fired when the attack from
    /// attackFromCoord reaches that target.
    /// </summary>
    void AddHitStep(ActionStep currentStep, ActionData action, Vector3Int hitCoord, Vector3Int attackFromCoord)
    {
        List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, hitCoord);

        for (int i = 0; i < actors.Count; i++)
        {
            var target = actors[i];

            if (target.Team != Owner.Team && target != Owner && target.IsTargetable(State.Calc))
            {
                var anchor = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, target, attackFromCoord);

                ActionStep innerPrevious = currentStep;
                bool hasShove = false;

                if (TryGetStat(Stat.ShoveStrength, out int shoveStrength) && shoveStrength != 0)
                {
                    // The direction is the target's offset from attackFromCoord, so targets are
                    // pushed away from where the hit came from; a zero or missing ShoveStrength
                    // stat skips the shove.
                    if (CalculateShoveStep(action, innerPrevious, out var shoveStep, target, target.CalcState.coord - attackFromCoord, shoveStrength) == StepAddResult.Success)
                    {
                        shoveStep.startTrigger = anchor;
                        innerPrevious = shoveStep;
                        hasShove = true;
                    }
                }

                // With a shove, the trigger sits on the shove and damage follows it; otherwise the
                // trigger goes on the damage step, but only if adding that step succeeded.
                ActionStep damageStep = CalculateDamageStep(target, hasShove);

                StepAddResult result = action.TryAddNextStep(innerPrevious, damageStep, false, false);

                if (result == StepAddResult.Success && !hasShove)
                {
                    damageStep.startTrigger = anchor;
                }
            }
        }
    }

    /// <summary>
    /// Fills the reused dustAOE map with nodes within dustAoERange of targetCoord in the Active
    /// state, using the AoERadiusMode stat as the range mode. Without that stat it logs an error
    /// and returns the map empty.
    /// </summary>
    Dictionary<Vector3Int, CoordTargetInfo> GetInitialDustAoE(Vector3Int unitCoord, Vector3Int targetCoord)
    {
        dustAOE.Clear();

        if (TryGetStat(Stat.AoERadiusMode, out int aoeModeInt))
        {
            dustAOE = GM.Inst.Grid.GetNodesInRange(targetCoord, dustAOE, dustAoERange, float.MaxValue, State.Active, OccupySpace.Ground, V3IStep.VoluntaryMovement, (RangeMode)aoeModeInt);
        }
        else
        {
            Debug.LogError("Failed to find AOE range in AbBurnout " + name);
        }

        return dustAOE;
    }



    /// <summary>
    /// Finds the first opposing actor in range whose Calc HP the Damage stat would bring to zero or
    /// below, then returns a valid tile near it within the range. HP 3 and damage 5 gives -2, so
    /// that actor qualifies; HP 6 would not. Without a Damage stat it returns false at once.
    /// </summary>
    public override bool CanDefeatEnemyActor(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;

        if (!TryGetStat(Stat.Damage, out int damage))
        {
            Util.ConditionalDebugLog($"Failed to get damage stat");
            return false;
        }

        var range = GetRange(Owner.CalcState.coord);

        foreach (var actor in behaviour.GameState.opposingActors)    
        {
            if(range.TryGetValue(actor.CalcState.coord, out var info) && actor.TryGetAttribute<AtHP>(out var atHP, State.Calc))
            {
                if (atHP.HP - damage <= 0)
                {
                    if (GM.Inst.Grid.TryFindNearestValidSurroundingNode(actor.CalcState.coord, out targetCoord, V3IStep.Vehicle, OccupySpace.Ground, range))
                    {
                        break;
                    }
                }
            }
        }

        return targetCoord != Util.NULL_V3I;
    }

    /// <summary>
    /// Picks a tile whose area of effect would hit at least two hittable enemies, scanning along
    /// the line between each pair of close enemies. Returns false when the AbilityRange or
    /// AoERadius stat is missing.
    /// </summary>
    public override bool CanHitMultipleEnemyActors(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        var action = ActionData.Create(behaviour.Owner, default(Vector3Int), default(Vector3Int));

        targetCoord = Util.NULL_V3I;

        Grid grid = GM.Inst.Grid;

        var range = GetRange(behaviour.Owner.CalcState.coord);

        maxRange.Clear();
        opposingActors.Clear();

        if (TryGetStat(Stat.AbilityRange, out int rangeStat) && TryGetStat(Stat.AoERadius, out int aoeStat))
        {
            // Candidates come from range plus area radius, so enemies just outside range can still
            // be splashed; range 4 and radius 1 search 5 tiles out in Free mode.
            int finalRange = rangeStat + aoeStat;

            maxRange = grid.GetNodesInRange(behaviour.Owner.CalcState.coord, maxRange, finalRange, float.MaxValue, State.Calc, OccupySpace.Ground, V3IStep.VoluntaryMovement, RangeMode.Free);
        }
        else
        {
            return false;
        }

        // When the AI may take kill shots, the survival check in ActorCanBeHit is waived.
        bool canKill = CommonBase<CommonAI>.Inst.CanTakeKillShot(Owner.name);

        bool ActorCanBeHit(Actor actor)
        {
            //Can only hit opponents that will survive
            if (Util.IsFriend(actor.Team, behaviour.GameState.opposingTeam) && actor.TryGetAttribute<AtHP>(out var atHP, State.Active) && TryGetStat(Stat.Damage, out int dmg) && (atHP.HP - dmg > 0 || canKill))
            {
                return true;
            }
            return false;
        }

        List<Actor> splashActors = new List<Actor>();

        int mostActors = 0;

        //As in take out the enemies closest to each other first
        if (grid.GetActorsInRange(maxRange, State.Calc, opposingActors, ActorCanBeHit))
        {
            //Go from the back of the list forwards
            for (int j = opposingActors.Count - 1; j >= 0; j--)
            {
                // Each pair is visited once, with j as the later actor in opposingActors and i as
                // every actor before it.
                var second = opposingActors[j];

                for(int i = 0; i < j; i++)
                {
                    var first = opposingActors[i];
                    Vector3Int dir = first.CalcState.coord - second.CalcState.coord;

                    // Only pairs at most twice the area radius apart can share one area; with
                    // radius 1, that is a distance of 2.
                    if(dir.magnitude <= aoeStat * 2)
                    {
                        int distFromSecond = aoeStat * 2;

                        Vector3Int currCoord = second.CalcState.coord;

                        // Walks from the second actor toward the first one step at a time, for up
                        // to twice the radius in steps, testing each tile that is in range and not
                        // blocking.
                        while(distFromSecond > 0)
                        {
                            currCoord += dir.ToNormalDirection();

                            if(range.ContainsKey(currCoord) && !grid.IsCoordBlocking(currCoord,OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement, null, behaviour.Owner))
                            {
                                //Calculate the AOE for this potential coord
                                var currAOE = GetAreaOfEffect(behaviour.Owner.CalcState.coord, currCoord);

                                if (grid.GetActorsInRange(currAOE, State.Calc, splashActors, ActorCanBeHit) && splashActors.Count >= 2)
                                {
                                    //If it hits more units than the previous coord, update the actors hit
                                    if (splashActors.Count > mostActors)
                                    {
                                        targetCoord = currCoord;
                                        mostActors = splashActors.Count;
                                        // A better tile ends the walk for this pair, and later
                                        // pairs can replace it only by hitting more actors.
                                        break;
                                    }
                                }
                            }

                            distFromSecond--;
                        }
                    }
                }
            }
        }

        return targetCoord != Util.NULL_V3I;
    }

    /// <summary>
    /// Returns the player flag's Calc coord when it lies inside the range; a missing flag returns
    /// false.
    /// </summary>
    public override bool CanCaptureFlag(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;

        if(behaviour.GameState.playerFlag == null)
        {
            return false;
        }

        var range = GetRange(behaviour.Owner.CalcState.coord);

        if (range.ContainsKey(behaviour.GameState.playerFlag.CalcState.coord))
        {
            targetCoord = behaviour.GameState.playerFlag.CalcState.coord;
            return true;
        }
        else
        {
            return false;
        }
    }
}
