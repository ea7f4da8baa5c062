/*
 * Defines a dash ultimate: the owner travels in a straight line toward the chosen coord as far as
 * its range allows. Actors in strips beside the path are shoved in toward it, and non-allies also
 * take damage. GetAction finds the furthest valid coord in the target's direction, paths there and
 * adds the move steps. It then builds the side-strip AoE in path order and hangs shove, damage and
 * buff steps off the move step, each tied to the owner entering the matching path cell. GetRange
 * gives the cardinal cells within range, and CalculateNavigationRange leaves the navigation range
 * empty. The path, orderedAOE and nodesInRange collections are asset fields reused on each call.
 */
using System.Collections.Generic;
using UnityEngine;


[CreateAssetMenu(fileName = "MagnetDash", menuName = "RID/Abilities/Ultimates/Magnet Dash", order = 2)]
public class AbMagnetDash : AbAttack
{
    /// <summary>
    /// Number of cells on each side of the path that join the AoE; 2 covers offsets 1 and 2 left
    /// and right of each path cell that has valid grid nodes there.
    /// </summary>
    [SerializeField] private int width = 2;

    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData actionData = new ActionData(sourceCoord, targetCoord, Owner);
        ActorState state = Owner.CalcState;
        actionData.LogString = LogString();

        ActionStep initialAttackStep;
        StepAddResult stepResult = AddInitialAttackStep(actionData, out initialAttackStep);
        if (stepResult == StepAddResult.Success)
        {
            TryAddOverrideBark(initialAttackStep);
            // This is the shared nodesInRange field returned by GetRange; it bounds the jump
            // search below.
            Dictionary<Vector3Int, CoordTargetInfo> nodesInAbilityRange = GetRange(Owner.CalcState.coord);
            ActionStep actionStep = initialAttackStep;

            Grid grid = GM.Inst.Grid;
            Vector3Int jumpCoord = Util.NULL_V3I;
            // Only the direction toward targetCoord is kept, so the dash runs along that line
            // rather than stopping at targetCoord itself.
            Vector3Int targetDir = Util.ToNormalDirection(targetCoord - sourceCoord);


            // First we calculate where exactly we want to jump to, which is the furthest valid coord in the direction from the
            // ideal target coordinate
            if (TryGetStat(Ability.Stat.AbilityRange, out int mdRange))
            {
                // The AbilityRange stat is converted through CommonAbility's range data to a
                // distance that caps the dash.
                Ability.RangeData rangeData = CommonAbility.Inst.GetRangeData(mdRange);
                jumpCoord = grid.GetFurthestValidCoordInDirection(sourceCoord, targetDir, Owner, V3IStep.Vehicle, State.Calc, rangeData.distance, nodesInAbilityRange);
            }

            path.Clear();
            bool validPath = GM.Inst.Grid.CalculatePath(sourceCoord, jumpCoord, path, int.MaxValue, float.MaxValue, Owner.GetMoveSpace(State.Calc), State.Calc, V3IStep.VoluntaryMovement, null, Owner);
            

            ActionStep moveActionStep = null;
            StepAddResult moveAddResult = StepAddResult.StoppedPreAdd;

            // The move is added before validPath is checked, but an invalid path discards the
            // whole action below.
            moveAddResult = ActionGenerator.TryAddMovePathToAction(Owner, path, actionData, initialAttackStep, ref moveActionStep, null, null, V3IStep.Vehicle, AAnim.MagnetDash, this, TargetType.All);
            if (validPath && moveAddResult == StepAddResult.Success)
            {
                //VFX
                SetupSFXData(ref moveActionStep.animArgs);
                moveActionStep.animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out PFXData data1) ? data1 : default;
                moveActionStep.animArgs.pfxData1 = manualPFXData.TryGetValue(VFXType.Start2, out PFXData data2) ? data2 : default;

                actionStep = moveActionStep;

                    // Now determine the AOE
                    Dir dir = Util.ToDir(targetDir);
                    // Left and right are the anticlockwise and clockwise turns of the dash
                    // direction, giving the two sides of the strip.
                    Vector3Int leftDir = Util.ToVector3Int(Util.GetAntiClockwise(dir));
                    Vector3Int rightDir = Util.ToVector3Int(Util.GetClockwise(dir));

                    // Handle AOE first
                    actionData.areaOfEffect.Clear();
                    // orderedAOE keeps the side cells in path order, left before right, each
                    // paired with the path cell it is pulled toward; areaOfEffect holds the same
                    // cells with their weights.
                    orderedAOE.Clear();

                    foreach (Vector3Int node in path)
                    {
                        for (int i = 0; i < width; i++)
                        {
                            // Weight is the side offset minus one, plus one for every path cell
                            // except the last, and later becomes the shove strength; e.g. with
                            // width 2, a mid-path cell gives weights 1 and 2 at offsets 1 and 2,
                            // while the last cell gives 0 and 1.
                            int multiplier = i + 1;
                            int weight = i;
                            if (node != path[path.Count - 1])
                            {
                                weight++;
                            }

                            Vector3Int leftAOECoord = node + leftDir * multiplier;
                            // Side cells that are not valid grid nodes are dropped and get neither
                            // an AoE entry nor a pull.
                            if (grid.IsCoordValidNode(leftAOECoord))
                            {
                                actionData.areaOfEffect.Add(leftAOECoord, new CoordTargetInfo(weight));
                                orderedAOE.Add(new PullData(leftAOECoord, node));
                            }

                            Vector3Int rightAOECoord = node + rightDir * multiplier;
                            if (grid.IsCoordValidNode(rightAOECoord))
                            {
                                actionData.areaOfEffect.Add(rightAOECoord, new CoordTargetInfo(weight));
                                orderedAOE.Add(new PullData(rightAOECoord, node));
                            }
                        }
                    }

                    foreach(PullData pullData in orderedAOE)
                    {
                        Vector3Int pullCoord = pullData.pullCoord;
                        List<Actor> actors = grid.GetActorsAtCoord(State.Calc, pullCoord);

                        // Actors at each cell are visited last to first, and each one restarts its
                        // chain from the move step.
                        for (int i = actors.Count - 1; i >= 0; i--)
                        {
                            actionStep = moveActionStep;
                            Actor target = actors[i];
                            bool hasTeam = target.TryGetAttribute(out AtTeam team);
                            if (target != Owner && target.IsTargetable(State.Calc))
                            {
                                // One trigger per actor, tied to the owner entering the path cell
                                // this side cell belongs to, is shared by the shove, damage and
                                // buff steps.
                                ActionTrigger trigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, Owner,pullData.pathCoord);
                                bool isShove = false;
                                if (actionData.areaOfEffect.TryGetValue(pullCoord, out CoordTargetInfo info))
                                {
                                    int shoveMod = info.weight;
                                    // The shove points from the side cell back to its path cell,
                                    // with length equal to the offset; e.g. path cell (3,0,0) and
                                    // side cell (3,0,2) give (0,0,-2), pulling the actor toward
                                    // the dash line.
                                    Vector3Int shoveDir = pullData.pathCoord - pullCoord;
                                    if (CalculateShoveStep(actionData, actionStep, out ActionStep shoveStep, target, shoveDir, shoveMod) == StepAddResult.Success)
                                    {
                                        shoveStep.startTrigger = trigger;
                                        actionStep = shoveStep;
                                        isShove = true;
                                    }
                                }

                                // Add Damage
                                if ((hasTeam && team.team != Owner.Team) || !hasTeam)
                                {
                                    ActionStep damageStep = CalculateDamageStep(target, isShove); // The ActionType.HPDamage type step will be applied to the right spot. The target will display "Hit", "Critical", "Barrier, etc.
                                    if (actionData.TryAddNextStep(actionStep, damageStep) == StepAddResult.Success)
                                    {
                                        damageStep.startTrigger = trigger;
                                        actionStep = damageStep;
                                    }
                                }
                                
                                // Buffs hang off the last step added for this actor: the damage
                                // step, else the shove step, else the move step.
                                ApplyBuffs(actionData, actionStep, target, trigger, false);
                            }
                        }
                    }
            }
            else
            {
                // If invalid path at some point, returning null of empty action data is necessary for avoiding invalid movements from being sent to clients.
                return ActionData.Create(null);
            }

            // Follows the last step chained, which is the final actor's last step, or the move
            // step when no one was hit.
            AddEnableInterruptStep(actionData, actionStep);
        }

        return actionData;
    }


    /// <summary>
    /// Buffers sized up front and refilled by each GetAction call.
    /// </summary>
    List<Vector3Int> path = new List<Vector3Int>(16);
    List<PullData> orderedAOE = new List<PullData>(32);
    /// <summary>
    /// Holds GetRange's result; the same instance is cleared and refilled on each call.
    /// </summary>
    Dictionary<Vector3Int,CoordTargetInfo> nodesInRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    /// <summary>
    /// Clears ultimateNavRange and adds nothing, so this ability reports an empty navigation range.
    /// </summary>
    public override void CalculateNavigationRange(Vector3Int sourceCoord)
    {
        ultimateNavRange.Clear();
    }

    /// <summary>
    /// Seeds the result with the source coord marked as perimeter, then adds cardinal-line nodes
    /// within the range-data distance. Nodes are queried against the active state, while the move
    /// space comes from the calculated state. With no AbilityRange stat, an error is logged and
    /// only the source coord is returned.
    /// </summary>
    public override Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
    {
        var centerNode = new CoordTargetInfo { isPerimeter = true };
        nodesInRange.Clear();
        nodesInRange.Add(sourceCoord, centerNode);

        if (TryGetStat(Ability.Stat.AbilityRange, out int mdRange))
        {
            Ability.RangeData rangeData = CommonAbility.Inst.GetRangeData(mdRange);
            nodesInRange = GM.Inst.Grid.GetNodesInRange(sourceCoord, nodesInRange, rangeData.distance, float.MaxValue, State.Active, Owner.GetMoveSpace(State.Calc), V3IStep.VoluntaryMovement, RangeMode.Cardinal);
        }
        else
            Debug.LogError("Failed to find ability range in AbMagnetDash");
        return nodesInRange;
    }

    /// <summary>
    /// Pairs a side cell with the path cell it is pulled toward, so GetAction can walk them in the
    /// order it built them.
    /// </summary>
    private struct PullData
    {
        public Vector3Int pullCoord;
        public Vector3Int pathCoord;

        public PullData(Vector3Int _pullCoord, Vector3Int _pathCoord)
        {
            pullCoord = _pullCoord;
            pathCoord = _pathCoord;
        }
    }
}
