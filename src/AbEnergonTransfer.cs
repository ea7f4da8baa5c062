/*
 * Attack that damages each targetable actor in its area, drains EP from each target's team, and
 * turns the drained EP into healing for the attacker's team. For every target, the damage step
 * comes first; an EP drain of min(team EP, epDrain) is attached after it, and every same-team
 * actor within healRange of the attacker, the attacker included, is healed by CeilToInt(drain ×
 * hpGainPerEp). With 3 EP, epDrain 1 and hpGainPerEp 0.5, that is a drain of 1 and a heal of 1.
 * Drain and heal are repeated for each target, so two targets give two heals per ally. A shove can
 * come before the damage, and buffs are applied only once the damage step is added.
 */
using UnityEngine;
using System.Collections.Generic;
[CreateAssetMenu(fileName = "EnergonTransfer", menuName = "RID/Abilities/Attacks/EnergonTransfer", order = 2)]
public class AbEnergonTransfer : AbAttack
{
    [Header("Energon Transfer")]
    [SerializeField] private float hpGainPerEp = 0.5f;
    [SerializeField] private int epDrain = 1;
    [SerializeField] private int healRange;
    [SerializeField] private RangeMode healRangeMode;

    private Dictionary<Vector3Int, CoordTargetInfo> healNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData action = new ActionData(sourceCoord, targetCoord, Owner);
        

        int aoeRange;
        // aoeRange only gates the area lookup; GetAreaOfEffect takes the source and target
        // coordinates.
        if (TryGetStat(Stat.AoERadius, out aoeRange)) 
        {
            action.areaOfEffect = GetAreaOfEffect(sourceCoord, targetCoord);
        }
        else
        {
            Debug.LogError("Failed to find area of effect for AbEnergonTransfer");
        }

        action.LogString = LogString();

        ActionStep lastMajorStep;
        // Nothing is added for the targets unless the initial attack step is added successfully.
        if (AddInitialAttackStep(action, out lastMajorStep) == StepAddResult.Success)
        {
            Owner.Avatar.SetAimTarget(targetCoord);
            foreach (var areaPoint in action.areaOfEffect)
            {
                foreach (var actor in GM.Inst.Grid.GetActorsAtCoord(State.Calc, areaPoint.Key))
                {
                    if (actor != Owner && actor.IsTargetable(State.Calc))
                    {
                        var damageStep = CalculateDamageStep(actor);

                        if (actor.CalcState.TryGetAttribute(out AtTeam actorAT) && GM.Inst.TryGetTeamData(actorAT.team, out TeamData teamData))
                        {
                            // Stays 0 when the team's EP can't be read, in which case the heal
                            // steps below add 0 HP.
                            int epDrainAmount = 0;
                            if (teamData.TryGetEp(out int ep, State.Calc))
                            {
                                epDrainAmount = Mathf.Min(ep, epDrain);
                                ActionStep epModStep = ActionStep.CreateInt(actor, IntStep.ModifyEP, -epDrainAmount);
                                action.TryAddNextStep(damageStep, epModStep);
                            }
                            healNodes.Clear();
                            // Seeds the attacker's own tile so it is healed too; the range search
                            // is run against the Calc state, the same state positions come from.
                            healNodes.Add(Owner.CalcState.coord, new CoordTargetInfo(0, true));
                            healNodes = GM.Inst.Grid.GetNodesInRange(Owner.CalcState.coord, healNodes, healRange, float.MaxValue, State.Calc, default, V3IStep.VoluntaryMovement, healRangeMode);
                            //Adds healing for team when keeping the Ep drain
                            if (Owner.CalcState.TryGetAttribute(out AtTeam sourceAT))
                            {
                                foreach(var node in healNodes)
                                {
                                    foreach(var healActor in GM.Inst.Grid.GetActorsAtCoord(State.Calc, node.Key))
                                    {
                                        // Healing needs a matching team and an HP attribute; team
                                        // EP comes from the Calc state, so earlier targets in this
                                        // action can lower what later ones drain.
                                        if(healActor.CalcState.TryGetAttribute(out AtTeam healActorAT) && sourceAT.team == healActorAT.team && healActor.CalcState.TryGetAttribute(out AtHP healAT))
                                        {
                                            ActionStep healStep = ActionStep.CreateInt(healActor, IntStep.ModifyHP, Mathf.CeilToInt(epDrainAmount * hpGainPerEp));
                                            action.TryAddNextStep(damageStep, healStep);
                                        }
                                    }
                                }
                            }
                        }

                        var actorLastStep = lastMajorStep;

                        int shoveStrength;
                        if (TryGetStat(Stat.ShoveStrength, out shoveStrength) && shoveStrength != 0)
                        {
                            // The shove points from the source toward the struck tile, normalised
                            // to a direction.
                            Vector3Int shoveDir = Util.ToNormalDirection(areaPoint.Key - sourceCoord);
                            ActionStep shoveStep;
                            if (CalculateShoveStep(action, lastMajorStep, out shoveStep, actor, shoveDir, shoveStrength)
                                == StepAddResult.Success)
                            {
                                actorLastStep = shoveStep;
                            }
                        }

                        // Damage follows the shove when one was added, otherwise the initial
                        // attack step.
                        if (action.TryAddNextStep(actorLastStep, damageStep) == StepAddResult.Success)
                        {
                            ApplyBuffs(action, damageStep, actor);

                        }
                    }

                }



            }
        }
        
        return action;
    }
}
