/*
 * Builds an attack that strikes a straight band of cells in front of the caster, width cells wide
 * and as long as the ability's range, ending each column at the first cell that blocks overlap.
 * GetRange offers neighbouring cells as aim points. GetAreaOfEffect turns one of them into cells
 * weighted by their distance along the column, and CanTargetActor combines both to test a single
 * actor. GetAction orders the cells by weight and, for each targetable victim, chains a shove and
 * then a damage step onto the root attack step. The shove goes forward, or back toward the caster
 * when reverseShove is set.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "OverlapAttack", menuName = "RID/Abilities/Attacks/OverlapAttack", order = 1)]
public class AbOverlapAttack : AbAttack
{
    [Header("Overlap Attack Info")]
    [SerializeField] private int width = 1;
    [SerializeField] private int damageModPerDistance;
    /// <summary>
    /// When set, victims are pulled toward the caster instead of pushed away, cells are handled
    /// nearest first, and interruption is switched off and back on around each shoved victim's
    /// damage.
    /// </summary>
    [SerializeField] private bool reverseShove;

    /// <summary>
    /// Scratch lists shared by every GetAreaOfEffect call and cleared at its start; their contents
    /// mean nothing outside that call.
    /// </summary>
    private List<Dir> sideDirs = new List<Dir>(2);
    private List<Vector3Int> startRow = new List<Vector3Int>();

    public override Dictionary<Vector3Int, CoordTargetInfo> GetAreaOfEffect(Vector3Int unitCoord, Vector3Int targetCoord)
    {
        Dictionary<Vector3Int, CoordTargetInfo> foundCoords = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

        if (TryGetStat(Ability.Stat.AbilityRange, out int rangeID) &&
            Owner.TryGetAttribute(out AtTeam teamAtt, State.Active))
        {
            // Cells on each side of the centre column: width 1 gives 0, width 3 gives 1, and width
            // 4 also gives 1 (floor of 1.5), so an even width acts like the odd width below it.
            int sideDistance = Mathf.FloorToInt((width - 1) / 2f);
            Dir dir;

            // A target that is not in a straight cardinal line from the caster yields an empty
            // area, with no error logged.
            if (Util.IsInCardinalDirection(unitCoord, targetCoord, out dir))
            {
                sideDirs.Clear();
                sideDirs.Add(Util.GetClockwise(dir));
                sideDirs.Add(Util.GetAntiClockwise(dir));

                Ability.RangeData range = CommonAbility.Inst.GetRangeData(rangeID);
                Vector3Int startCoord = unitCoord;

                startRow.Clear();
                // The first start cell is directly in front of the caster; each side direction
                // then adds sideDistance cells stepping outward from it, for 1 + 2 × sideDistance
                // start cells.
                startRow.Add(Util.Plus(startCoord, dir));

                for (int i = 0; i < sideDirs.Count; i++)
                {
                    startCoord = startRow[0];
                    for (int j = 0; j < sideDistance; j++)
                    {
                        startCoord = Util.Plus(startCoord, sideDirs[i]);
                        startRow.Add(startCoord);
                    }
                }
                
                for (int i = 0; i < startRow.Count; i++)
                {
                    startCoord = startRow[i];
                    // Walks each column forward up to range.distance cells; weight j + 1 is the
                    // distance along the column, so the first cell has weight 1. Example: width 3
                    // and distance 2 give at most six cells, weighted 1 and 2 in each of three
                    // columns.
                    for (int j = 0; j < range.distance; j++)
                    {
                        // Coordinates with no grid node are not added, but the walk still steps
                        // past them.
                        if (GM.Inst.Grid.TryGetNodeAtCoord(startCoord, out Node node))
                        {
                            // A blocking cell ends its column and is included only if it holds at
                            // least one targetable actor, so cells behind a blocker are never
                            // reached.
                            if (!node.CanBlockOverlap(State.Calc, teamAtt.team))
                            {
                                foundCoords.Add(startCoord, new CoordTargetInfo(j + 1, false));
                            }
                            else
                            {
                                foreach (Actor actor in node.GetActors(State.Calc))
                                {
                                    if (actor.IsTargetable(State.Calc))
                                    {
                                        foundCoords.Add(startCoord, new CoordTargetInfo(j + 1, false));
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                        startCoord = Util.Plus(startCoord, dir);
                    }
                }
            }
        }
        else
        {
            Debug.LogError($@"Failed to find ability range in AbOverlapAttack");
        }

        return foundCoords;
    }

    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData data = new ActionData(sourceCoord, targetCoord, Owner);

        if (TryGetStat(Ability.Stat.AoERadius, out int radius))
        {
            data.areaOfEffect = GetAreaOfEffect(sourceCoord, targetCoord);
                
        }
        else
        {
            Debug.LogError($@"Failed to find area of effect for AbOverlapAttack");
        }

        if (AddInitialAttackStep(data, out ActionStep initialAttackStep) == StepAddResult.Success)
        {
            Owner.Avatar.SetAimTarget(targetCoord);
            List<Vector3Int> sortedCoords = new List<Vector3Int>();
            foreach (KeyValuePair<Vector3Int, CoordTargetInfo> details in data.areaOfEffect)
            {
                sortedCoords.Add(details.Key);
            }

            // Default order is highest weight first, so the farthest victims are handled and
            // shoved before nearer ones; reverseShove handles the nearest first. Weights 1,2,3 run
            // as 3,2,1 by default and as 1,2,3 when reversed.
            sortedCoords.Sort((a, b) =>
            {
                int result = data.areaOfEffect[a].weight.CompareTo(data.areaOfEffect[b].weight);
                return reverseShove ? result : result * -1;
            });

            foreach (Vector3Int area in sortedCoords)
            {
                List<Actor> actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Calc, area);
                
                // Actors sharing a cell are visited from the end of the list backward.
                for (int i = actorsAtCoord.Count - 1; i >= 0; i--)
                {
                    Actor target = actorsAtCoord[i];
                    if (target != Owner  && target.IsTargetable(State.Calc))
                    {
                        // Only logs; the damage itself comes from CalculateDamageStep, which reads
                        // the stat again.
                        if (TryGetStat(Ability.Stat.Damage, out int damage))
                        {
                            if (!data.areaOfEffect.TryGetValue(area, out _))
                            {
                                Util.ConditionalDebugLog($@"{AbilityName} Failed to find coord {area} in area for effect!!!", Owner.gameObject);
                            }
                        }
                        else
                        {
                            Debug.LogError("Trying to access the damage stat when the ability doesn't have one");
                        }

                        ActionStep lastStep = initialAttackStep;

                        bool wasShove = false;
                        bool wasReverseShove = false;
                        if (TryGetStat(Ability.Stat.ShoveStrength, out int shoveStrength) && shoveStrength != 0)
                        {
                            // Forward shoves follow the vector from caster to aimed cell; reverse
                            // shoves use its opposite.
                            Vector3Int sourceToTargetDifForShove = targetCoord - sourceCoord;
                            if (reverseShove)
                            {
                                sourceToTargetDifForShove = sourceCoord - targetCoord;
                                if (data.areaOfEffect.TryGetValue(area, out CoordTargetInfo info))
                                {
                                    // Caps a pull at weight minus 1, so a full pull ends on the
                                    // weight 1 row. Example: strength 3 at weight 2 pulls at most
                                    // 1, and at weight 1 the strength becomes 0.
                                    shoveStrength = Mathf.Min(shoveStrength, info.weight - 1);
                                }
                            }

                            bool playShoveSFX = true;
                            // The shove sound plays unless the victim's current node blocks
                            // overlap for the owner's team.
                            if (GM.Inst.Grid.TryGetNodeAtCoord(target.ActiveState.coord, out Node targetNode))
                            {
                                playShoveSFX = !targetNode.CanBlockOverlap(State.Calc, Owner.Team);
                            }

                            if (CalculateShoveStep(data, initialAttackStep, out ActionStep shove, target,
                                    sourceToTargetDifForShove, shoveStrength, playShoveSFX) == StepAddResult.Success)
                            {
                                lastStep = shove;
                                wasShove = true;
                                // Shoves start on AttackFired index 1 instead of their own
                                // trigger.
                                shove.startTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, null, default, 1);

                                // Created for each successful shove but chained only when
                                // reverseShove is set; it is paired with the EnableInterrupt step
                                // added after the damage.
                                ActionStep enableDamageInterruptStep = ActionStep.CreateActor(target, ActorStep.DisableInterrupt, null, AAnim.None, default, null);

                                if (reverseShove && data.TryAddNextStep(lastStep, enableDamageInterruptStep) == StepAddResult.Success)
                                {
                                    wasReverseShove = true;
                                }
                            }
                        }

                        ActionStep damageStep = CalculateDamageStep(target, wasShove);
                        
                        // Damage follows the shove when there was one, and a successful add makes
                        // it the step that the later EnableInterrupt step attaches to.
                        if (data.TryAddNextStep(lastStep, damageStep) == StepAddResult.Success)
                        {
                            lastStep = damageStep;
                            if (wasShove)
                            {
                                // After a shove, TryDisplayHPModStepSeperately is called with the
                                // damage and root steps; without a shove, the damage instead waits
                                // for AttackFired index 1.
                                data.TryDisplayHPModStepSeperately(lastStep, initialAttackStep);
                            }
                            else
                            {
                                damageStep.startTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, null, default, 1);
                            }
                            ApplyBuffs(data, lastStep, target);
                        }

                        // If the damage step could not be added, EnableInterrupt attaches to the
                        // shove instead.
                        if (wasReverseShove)
                        {
                            ActionStep disableDamageInterruptStep = ActionStep.CreateActor(target, ActorStep.EnableInterrupt, null, AAnim.None, default, null);
                            data.TryAddNextStep(lastStep, disableDamageInterruptStep);
                        }
                    }
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Offers the cells one step away along each of the first four Dir values that exist on the
    /// grid, each with weight 1; the range stat is not consulted here.
    /// </summary>
    public override Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
    {
        Dictionary<Vector3Int, CoordTargetInfo> foundCoords = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
        Vector3Int coord = sourceCoord;

        for (int i = 0; i < 4; i++)
        {
            Vector3Int newCoord = Util.Plus(coord, (Dir)i);
            if (GM.Inst.Grid.TryGetNodeAtCoord(newCoord, out Node node))
            {
                foundCoords.Add(newCoord, new CoordTargetInfo(1, false));
            }
        }
        return foundCoords;
    }

    /// <summary>
    /// Reads positions from the Active or Calc state as asked. The actor can be targeted when the
    /// neighbour in its direction is in range and the area aimed at that neighbour contains the
    /// actor's cell.
    /// </summary>
    public override bool CanTargetActor(Actor target, State state, int apLimit = 3)
    {
        Vector3Int checkCoord = (state == State.Active) ? target.ActiveState.coord : target.CalcState.coord;
        Vector3Int sourceCoord = (state == State.Active) ? Owner.ActiveState.coord : Owner.CalcState.coord;
        Dir dirToTarget = Util.ToDir(checkCoord - sourceCoord);
        return GetRange(sourceCoord).ContainsKey(Util.Plus(sourceCoord, dirToTarget))
               && GetAreaOfEffect(sourceCoord, Util.Plus(sourceCoord, dirToTarget)).ContainsKey(checkCoord);
    }
}
