/*
 * Builds a charge attack that walks the owner along a path to an empty target cell. It damages
 * enemies beside the path, then hits non-friendly targetable actors in an area at the path's end
 * in a staged order. GetAction first stores the target coordinate in a field, which
 * GetTriggerIndex reads to map each end-zone cell to a hit number from hitOrder.
 * CalculateMultihitDamageStep and the end-zone effect steps use that number as their AttackFired
 * trigger index, while path hits are tied to the owner entering a path node. The path list, path
 * data and both dictionaries are fields reused across calls.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "AoEMultiHit", menuName = "RID/Abilities/Ultimates/AoEMultiHit", order = 1)]
public class AbPathToAoEMultiHitAttack : AbAttack
{
    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        // The field must be set before any GetTriggerIndex call below, since that method lays its
        // grid out around this coordinate.
        this.targetCoord = targetCoord;
        ActionData action = new ActionData(sourceCoord, targetCoord, Owner);

        action.LogString = LogString();

        //abort if the target coord is already occupied by an actor
        if (GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoord).Count > 0) return action;

        //generate an initial step for the last position the actor was in - the enable input step is generated at the end of this as a common interrupt
        ActionStep currentTargetStep;
        // If the initial step cannot be added, the action is returned as built so far, without the
        // enable-input step that is otherwise chained at the end.
        if (AddInitialAttackStep(action, out currentTargetStep) != StepAddResult.Success) return action;
        TryAddOverrideBark(currentTargetStep);


        // GetRange returns ultimateNavRange, so the path search is limited to that range as it
        // currently stands.
        var range = GetRange(Owner.CalcState.coord);

        bool success = false;
        // Both path buffers are fields shared across calls and are emptied here so nodes from an
        // earlier charge do not carry into this one.
        path.Clear();
        pathData.Reset();

        // The pass-units search gets priorityTeam and secondaryTeam and fills pathData, whose
        // node-neighbour pairs drive path damage below; the other branch fills only path.
        if (pathPastEnemies)
        {
            success = GM.Inst.Grid.CalculatePathPastUnits(Owner.CalcState.coord, targetCoord, out pathData, range, Owner.GetMoveSpace(State.Calc), State.Calc, Owner, priorityTeam, secondaryTeam);
            path = pathData.path;
        }
        else
        {
            success = Grid.CalculatePath(Owner.CalcState.coord, targetCoord, path, range, Owner.GetMoveSpace(State.Calc), State.Calc, V3IStep.Vehicle, null, Owner);
        }

        // Stays the initial step unless the movement step is added, and is the step the
        // enable-input step is chained after.
        ActionStep lastMoveStep = currentTargetStep;

        int aoeRadius = 0;
        // One is added so the count covers the end cell plus the radius; e.g. an AoERadius stat of
        // 2 gives 3. Without the stat it stays 0.
        if (TryGetStat(Stat.AoERadius, out aoeRadius))
        {
            aoeRadius += 1;
        }

        if (success)
        {
            damageNodesOnPath.Clear();


            // The last aoeRadius nodes are left out of path damage, leaving the end of the path to
            // the end-zone hits. Example: a 6-node path with aoeRadius 3 gives pathCount 3, so
            // nodes 0 to 2 deal path damage.
            int pathCount = pathData.path.Count - aoeRadius;
            if (pathDamage > 0 && pathCount > 0)
            {
                // Each neighbour record pairs a path node with a cell touching it; every match
                // adds that cell to the area of effect with weight 1.
                for (int i = 0; i < pathCount; i++)
                {
                    var c = pathData.path[i];

                    //get all the immediate neighbours of the current node you are looking at and whether it makes contact with the the path, if yes then it should be added to the area of effect
                    foreach (var neighbour in pathData.neighbours)
                    {
                        if (neighbour.pathCoord == c)
                        {
                            damageNodesOnPath.Add(neighbour.neighbourCoord, new CoordTargetInfo(1, false));
                        }
                    }
                }
            }

            //the nodes tiles that are within the area of effect while traveling the path should also be added
            action.areaOfEffect = damageNodesOnPath;
            //get the area of effect
            var areaOfEffectEnd = GetAreaOfEffect(sourceCoord, targetCoord);
            // End-zone cells are merged in only where the path pass has not already put an entry,
            // so path cells keep their weight-1 info.
            foreach (var n in areaOfEffectEnd)
            {
                if (!action.areaOfEffect.ContainsKey(n.Key))
                    action.areaOfEffect.Add(n.Key, n.Value);
            }

            AtTeam team;
            // The owner's team is read from the active state, while targets below are looked up in
            // the calc state. On failure a new empty action replaces everything built so far.
            if (!Owner.TryGetAttribute(out team, State.Active))
            {
                Debug.LogError($"Failed to find team for {Owner}");
                return ActionData.Create(Owner, sourceCoord, targetCoord);
            }

            //add movement steps
            ActionStep impactMovePathStep = null;
            // Chains the move along path after the initial step; the returned step carries the
            // animation arguments set next.
            StepAddResult movementFailReason = ActionGenerator.TryAddMovePathToAction(Owner, path, action, currentTargetStep, ref impactMovePathStep,
                anim: anim, source: this, actorType: TargetType.Caster);
            impactMovePathStep.animArgs.abilityArg0 = this;
            impactMovePathStep.animArgs.sfxEventArg0 = abilityAAnimSFX.TryGetValue(AnimationEventType.StartFrame, out FMODSoundAsset sFX) ? sFX : default;
            // The animation receives the radius including the end cell, i.e. the stat plus one.
            impactMovePathStep.animArgs.intArg0 = aoeRadius;
            // intArg1 gets the largest value in hitOrder, the highest hit number any end-zone step
            // waits for; e.g. entries {1, 3, 2, 0, ...} give 3, and an all-zero array gives 0.
            int totalHitOrder = 0;
            for (int i = 0; i < hitOrder.Length; i++)
            {
                if (hitOrder[i] > totalHitOrder)
                {
                    totalHitOrder = hitOrder[i];
                }
            }
            impactMovePathStep.animArgs.intArg1 = totalHitOrder;
            impactMovePathStep.animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out var pfx0) ? pfx0 : default;
            impactMovePathStep.animArgs.pfxData1 = manualPFXData.TryGetValue(VFXType.Start2, out var pfx1) ? pfx1 : default;

            // Path damage and buffs are only added when the move step was chained; the end-zone
            // steps below are added either way.
            if (movementFailReason == StepAddResult.Success)
            {
                //set the last move step to this
                lastMoveStep = impactMovePathStep;

                //move down the path to the point just before the aoe - check if any actor is found and add them as damage steps

                ActionTrigger startTrigger = null;

                // Repeats the neighbour walk above, but now turns the actors on each touching cell
                // into hit steps.
                for (int i = 0; i < pathCount; i++)
                {
                    var c = pathData.path[i];

                    //get all the immediate neighbours of the current node you are looking at and whether it makes contact with the the path, if yes then it should be added to the area of effect
                    foreach (var neighbour in pathData.neighbours)
                    {
                        if (neighbour.pathCoord == c)
                        {
                            var actors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, neighbour.neighbourCoord);
                            for (int ii = actors.Count - 1; ii >= 0; ii--)
                            {
                                Actor hitActor = actors[ii];
                                AtTeam tempTeam;
                                bool hitActorHasTeam = hitActor.TryGetAttribute(out tempTeam, State.Active);

                                ActionStep stepAddedToAction = impactMovePathStep;
                                // The hit fires when the owner enters path node c rather than on
                                // an animation event, so enemies are struck as the charge passes
                                // them.
                                startTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, Owner, c);

                                //enemy and actor targetable
                                bool canTargetActor = hitActor.IsTargetable(State.Calc);
                                // Actors without a team count as non-friends and can be hit.
                                bool isFriend = hitActorHasTeam && tempTeam.team == team.team;
                                if (!isFriend && canTargetActor)
                                {
                                    var hitTriggerStep = new ActionStep(Owner, startTrigger, AAnim.None, new AAnims.AArgs(), null, TargetType.All);

                                    if (action.TryAddNextStep(stepAddedToAction, hitTriggerStep) == StepAddResult.Success)
                                    {
                                        stepAddedToAction = hitTriggerStep;
                                    }

                                    var dmgStep = CalculateDamageStep(hitActor, false);

                                    // A negative value means the step removes HP; whatever
                                    // CalculateDamageStep computed is replaced by -pathDamage,
                                    // e.g. -5 becomes -2 with the default pathDamage.
                                    if (dmgStep.intValue < 0)
                                    {
                                        dmgStep.intValue = -pathDamage;
                                    }

                                    if (action.TryAddNextStep(stepAddedToAction, dmgStep) == StepAddResult.Success)
                                    {
                                        stepAddedToAction = dmgStep;
                                    }
                                }

                                // Buffs chain after the last step added for this actor; only when
                                // no hit step was added do they take the enter-coord trigger
                                // themselves, since otherwise that step already carries it.
                                ApplyBuffs(action, stepAddedToAction, hitActor, stepAddedToAction == impactMovePathStep ? startTrigger : null);
                            }
                        }
                    }

                }
            }

            //pfx for end direction

            Dir dir = Dir.Up;
            // The direction of the final path step orients the end-zone grid; a path shorter than
            // two nodes falls back to Up.
            if (path.Count >= 2)
            {
                dir = (path[path.Count - 1] - path[path.Count - 2]).ToDir();
            }

            //pfx for end
            if (impactZoneCentreOnly && manualPFXData.TryGetValue(VFXType.End, out var pfxData))
            {
                zoneCentres.Clear();
                // End-zone cells are grouped by hit number so one effect can be spawned per group
                // instead of one per cell.
                foreach (var coord in areaOfEffectEnd)
                {
                    int triggerIndex = GetTriggerIndex(coord.Key, dir);
                    if (!zoneCentres.ContainsKey(triggerIndex))
                    {
                        zoneCentres.Add(triggerIndex, new List<Vector3Int>());
                        zoneCentres[triggerIndex].Add(coord.Key);
                    }
                    zoneCentres[triggerIndex].Add(coord.Key);
                }

                foreach (var coord in zoneCentres)
                {
                    // The effect is placed at the mean position of the group's cells.
                    Vector3 vector3 = Vector3.zero;
                    for (int i = 0; i < coord.Value.Count; i++)
                    {
                        vector3 += coord.Value[i];
                    }
                    vector3 /= coord.Value.Count;

                    AAnims.AArgs args = new AAnims.AArgs() { pfxData0 = pfxData, vector3Arg0 = vector3 };
                    // Here the dictionary key is the hit number, so the effect fires on the
                    // AttackFired event with that number.
                    var pfxTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, null, default, coord.Key);
                    var pfxStep = ActionStep.CreateVisualStep(Owner, VisualStep.SpawnPFXOnBuzzZone, coord.Value[0], manualIcon, default, UIGridIcons.LifeSpan.PreSelectionPhase,
                    1f, pfxTrigger, AAnim.PFXOnCoord, args, this, TargetType.All);
                    action.TryAddNextStep(impactMovePathStep, pfxStep);
                }
            }


            foreach (var coord in areaOfEffectEnd)
            {
                // The target cell itself gets no per-cell effect in this mode.
                if (coord.Key != this.targetCoord && !impactZoneCentreOnly)
                {
                    if (manualPFXData.TryGetValue(VFXType.End, out pfxData))
                    {
                        AAnims.AArgs args = new AAnims.AArgs() { pfxData0 = pfxData, vector3Arg0 = coord.Key };
                        var pfxTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, null, default, GetTriggerIndex(coord.Key, dir));
                        var pfxStep = ActionStep.CreateVisualStep(Owner, VisualStep.SpawnPFXOnBuzzZone, coord.Key, manualIcon, default, UIGridIcons.LifeSpan.PreSelectionPhase,
                        1f, pfxTrigger, AAnim.PFXOnCoord, args, this, TargetType.All);
                        action.TryAddNextStep(impactMovePathStep, pfxStep);
                    }

                }

                //damage actors within area of effect
                var actors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, coord.Key);

                //we use a for loop here so that we can start at the end and operate backwards - we also want to be able to remove each actor once then done
                for (int i = actors.Count - 1; i >= 0; i--)
                {
                    Actor hitActor = actors[i];
                    AtTeam tempTeam;
                    bool hitActorHasTeam = hitActor.TryGetAttribute(out tempTeam, State.Active);

                    ActionStep stepAddedToAction = impactMovePathStep;

                    //enemy and actor targetable
                    bool canTargetActor = hitActor.IsTargetable(State.Calc);
                    bool isFriend = hitActorHasTeam && tempTeam.team == team.team;
                    if (!isFriend && canTargetActor)
                    {
                        // End-zone hits use the full Damage stat, unlike the path hits above,
                        // which use pathDamage.
                        var shoveStep = CalculateMultihitDamageStep(hitActor, dir);

                        if (action.TryAddNextStep(stepAddedToAction, shoveStep) == StepAddResult.Success)
                        {
                            stepAddedToAction = shoveStep;
                        }
                    }

                    // Buffs here get no start trigger of their own and are chained after the
                    // damage step when one was added, else after the move step.
                    ApplyBuffs(action, stepAddedToAction, hitActor);
                }
            }
        }

        // Chained after the move step when it was added, otherwise after the initial step, so
        // every call that gets this far re-enables input.
        AddEnableInterruptStep(action, lastMoveStep);

        return action;
    }

    public override Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
    {
        // Returns the inherited ultimateNavRange as it stands; this class does not compute it.
        return ultimateNavRange;
    }

    /// <summary>
    /// Returns an HP loss of the full Damage stat for one end-zone actor, timed by the hit number
    /// of the actor's cell for the given travel direction.
    /// </summary>
    protected ActionStep CalculateMultihitDamageStep(Actor hitActor, Dir pathDir, bool skipHitAnimation = false)
    {
        if (TryGetStat(Stat.Damage, out int dmg))
        {
            var hitAnim = AAnim.None;
            if (!skipHitAnimation)
            {
                var trg = HitReaction.Standard;

                if (TryGetStat(Stat.HitReaction, out int t))
                {
                    trg = (HitReaction)t;
                }

                // Only KnockDown and Standard map to an animation; any other reaction value, or
                // skipHitAnimation, leaves AAnim.None.
                switch (trg)
                {
                    case HitReaction.KnockDown:
                        hitAnim = AAnim.KnockedDown; break;
                    case HitReaction.Standard:
                        hitAnim = AAnim.Damaged; break;
                }
            }

            // The hit effect prefers Hit2, then Hit1, then an empty PFXData.
            AAnims.AArgs args = new AAnims.AArgs
            {
                abilityArg0 = this,
                pfxData0 = manualPFXData.TryGetValue(VFXType.Hit2, out var data) ? data : manualPFXData.TryGetValue(VFXType.Hit1, out data) ? data : new Ability.PFXData(),
            };

            var trigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, null, default, GetTriggerIndex(hitActor.CalcState.coord, pathDir));

            return ActionStep.CreateInt(hitActor, IntStep.ModifyHP, -dmg, trigger, hitAnim, args, DamageSource.Attack, this);
        }

        // Without a Damage stat, a placeholder in-line step for the actor is returned that carries
        // no HP change.
        Debug.LogError("Trying to access the damage stat when the ability doesn't have one");
        return new ActionStep(hitActor, ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, default, 1), default, new AAnims.AArgs(),
            null);
    }

    /// <summary>
    /// Maps a cell of a five-by-five block around targetCoord, turned to face travelDir, to its
    /// entry in hitOrder. Rows run from two steps along travelDir (0-4) and one step (5-9), through
    /// the target's own row (10-13, where the target cell has no entry), to one and two steps
    /// toward backRight (14-18, 19-23). Within a row the order is two left, one left, centre, one
    /// right, two right. Example: travelDir Up and a coord of targetCoord plus Up twice gives
    /// hitOrder[2].
    /// </summary>
    protected int GetTriggerIndex(Vector3Int coord, Dir travelDir)
    {
        Dir left = Util.GetAntiClockwise(travelDir);
        Dir right = Util.GetClockwise(travelDir);
        Dir backRight = Util.GetClockwise(right);
        if (coord == targetCoord.Plus(travelDir).Plus(travelDir).Plus(left).Plus(left))
        {
            return hitOrder[0];
        }
        if (coord == targetCoord.Plus(travelDir).Plus(travelDir).Plus(left))
        {
            return hitOrder[1];
        }
        if (coord == targetCoord.Plus(travelDir).Plus(travelDir))
        {
            return hitOrder[2];
        }
        if (coord == targetCoord.Plus(travelDir).Plus(travelDir).Plus(right))
        {
            return hitOrder[3];
        }
        if (coord == targetCoord.Plus(travelDir).Plus(travelDir).Plus(right).Plus(right))
        {
            return hitOrder[4];
        }
        if (coord == targetCoord.Plus(travelDir).Plus(left).Plus(left))
        {
            return hitOrder[5];
        }
        if (coord == targetCoord.Plus(travelDir).Plus(left))
        {
            return hitOrder[6];
        }
        if (coord == targetCoord.Plus(travelDir))
        {
            return hitOrder[7];
        }
        if (coord == targetCoord.Plus(travelDir).Plus(right))
        {
            return hitOrder[8];
        }
        if (coord == targetCoord.Plus(travelDir).Plus(right).Plus(right))
        {
            return hitOrder[9];
        }
        if (coord == targetCoord.Plus(left).Plus(left))
        {
            return hitOrder[10];
        }
        if (coord == targetCoord.Plus(left))
        {
            return hitOrder[11];
        }
        if (coord == targetCoord.Plus(right))
        {
            return hitOrder[12];
        }
        if (coord == targetCoord.Plus(right).Plus(right))
        {
            return hitOrder[13];
        }
        if (coord == targetCoord.Plus(backRight).Plus(left).Plus(left))
        {
            return hitOrder[14];
        }
        if (coord == targetCoord.Plus(backRight).Plus(left))
        {
            return hitOrder[15];
        }
        if (coord == targetCoord.Plus(backRight))
        {
            return hitOrder[16];
        }
        if (coord == targetCoord.Plus(backRight).Plus(right))
        {
            return hitOrder[17];
        }
        if (coord == targetCoord.Plus(backRight).Plus(right).Plus(right))
        {
            return hitOrder[18];
        }
        if (coord == targetCoord.Plus(backRight).Plus(backRight).Plus(left).Plus(left))
        {
            return hitOrder[19];
        }
        if (coord == targetCoord.Plus(backRight).Plus(backRight).Plus(left))
        {
            return hitOrder[20];
        }
        if (coord == targetCoord.Plus(backRight).Plus(backRight))
        {
            return hitOrder[21];
        }
        if (coord == targetCoord.Plus(backRight).Plus(backRight).Plus(right))
        {
            return hitOrder[22];
        }
        if (coord == targetCoord.Plus(backRight).Plus(backRight).Plus(right).Plus(right))
        {
            return hitOrder[23];
        }
        // The target cell and any cell outside the block fall back to hit number 1.
        return 1;
    }

    /// <summary>
    /// pathDamage is the HP every path hit removes, in place of the amount computed from the Damage
    /// stat.
    /// </summary>
    [Header("Custom")]
    [SerializeField] private int pathDamage = 2;
    /// <summary>
    /// Both teams are passed only to the pass-units path search used when pathPastEnemies is on.
    /// </summary>
    [SerializeField] Team priorityTeam = Team.Computer;
    [SerializeField] Team secondaryTeam;
    /// <summary>
    /// Animation played by the move step along the path.
    /// </summary>
    [SerializeField] AAnim anim = AAnim.ChargeNLeap;
    [SerializeField] [Tooltip("Should be enabled if attack does path damage, eg ChargeNLeap100")] private bool pathPastEnemies;

    /// <summary>
    /// Includes the AoERadius, Damage and HitReaction stats that GetAction and
    /// CalculateMultihitDamageStep read.
    /// </summary>
    protected override Stat[] RequiredStats
    {
        get
        {
            return new Stat[]
            {
                Stat.EpCost,
                Stat.ActionType,
                Stat.TargettingMode,
                Stat.Damage,
                Stat.AoERadius,
                Stat.AbilityRange,
                Stat.AoERadiusMode,
                Stat.AnimClip,
                Stat.TargettingAnim,
                Stat.ActionCamPercent,
                Stat.StatusChance,
                Stat.CameraShakeStrength,
                Stat.ProjectileSpeed,
                Stat.HitReaction,
            };
        }
    }

    /// <summary>
    /// Written by GetAction and read by GetTriggerIndex, so hit numbers always come from the most
    /// recent GetAction call.
    /// </summary>
    private Vector3Int targetCoord;
    private List<Vector3Int> path = new List<Vector3Int>();
    /// <summary>
    /// Holds the node list and the node-neighbour pairs that the path-damage loops walk.
    /// </summary>
    private Navigation.PassUnitData pathData;

    //specifically used for affected area in path
    private Dictionary<Vector3Int, CoordTargetInfo> damageNodesOnPath = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    /// <summary>
    /// When set, end-zone effects spawn once per hit-number group at its centre instead of once per
    /// cell, and the target cell is no longer skipped.
    /// </summary>
    [SerializeField] private bool impactZoneCentreOnly;
    /// <summary>
    /// Icon shown by each end-zone effect step.
    /// </summary>
    [SerializeField] private Icon manualIcon = Icon.AccessibleArea;
    /// <summary>
    /// [0-23]
    /// </summary>
    [HideInInspector]
    [SerializeField] protected int[] hitOrder = new int[24];
    /// <summary>
    /// Maps a hit number to the end-zone cells sharing it; cleared and refilled on each centre-only
    /// pass.
    /// </summary>
    Dictionary<int, List<Vector3Int>> zoneCentres = new Dictionary<int, List<Vector3Int>>();

}
