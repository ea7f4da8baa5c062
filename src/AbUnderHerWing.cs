/*
 * Area attack that builds its area from the source and target coords. For each targetable actor in
 * that area other than the owner, it adds damage when the actor is not on a friendly team. It then
 * applies the ability's buffs to every such actor.
 */
using UnityEngine;
 /*
 *
AbUnderHerWing - Commander dives into the area around the target tile. It deals damage to enemy units in the area
and applies the ability's effects to every targetable unit hit.
 *
 */

[CreateAssetMenu (fileName = "UnderHerWing", menuName = "RID/Abilities/Commander/UnderHerWing")]
public class AbUnderHerWing : AbAttack
{
    protected override Stat[] RequiredStats
    {
        get
        {
            return new Stat[] { Stat.ApCost, Stat.ActionType, Stat.TargettingMode, Stat.Damage,
                                Stat.AoERadius, Stat.AbilityRange, Stat.AoERadiusMode,
                            Stat.AnimClip, Stat.StatusChance, Stat.HitReaction, Stat.ActionCamPercent };
        }
    }

    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActorState state = Owner.CalcState;
        ActionData defendAction = new ActionData(sourceCoord, targetCoord, Owner);
        int areaOfEffect;
        // The AoERadius value is only checked for presence; the area comes from GetAreaOfEffect,
        // and without the stat the action's area is left unchanged.
        if (TryGetStat(Stat.AoERadius, out areaOfEffect))
            defendAction.areaOfEffect = GetAreaOfEffect(sourceCoord, targetCoord);
        else Debug.LogError("Failed to find area of effect for AbUnderHerWing");
        
        defendAction.LogString = LogString();
        
        ActionStep initialAttackStep;
        if (AddInitialAttackStep(defendAction, out initialAttackStep, null, false, true) == StepAddResult.Success)
        {
            Owner.Avatar.SetAimTarget(targetCoord);
            // Without an active AtTeam on the owner, the action returns holding only the initial
            // attack step.
            if (!Owner.TryGetAttribute<AtTeam>(out var myAT, State.Active))
            {
                Debug.LogError($"Failed to find team for {Owner}");
                return defendAction;
            }
            foreach (var intVectorPair in defendAction.areaOfEffect)
            {
                foreach (var PA in GM.Inst.Grid.GetActorsAtCoord(State.Calc, intVectorPair.Key))
                {
                    if (PA != Owner && PA.IsTargetable(State.Calc))
                    {
                        // previousStep resets to the initial attack for each actor, so each
                        // actor's damage and buffs branch from it instead of forming one long
                        // chain; buffs follow the damage when there is one.
                        ActionStep previousStep = initialAttackStep;
                        // An actor without an active AtTeam counts as an enemy and takes damage.
                        if (!PA.TryGetAttribute<AtTeam>(out var AT, State.Active) || !Util.IsFriend(myAT.team, AT.team))
                        {
                            // Overwritten for each enemy, so vector3Arg0 ends as the coord of the
                            // last enemy processed.
                            initialAttackStep.animArgs.vector3Arg0 = PA.ActiveState.coord;
                            var damageStep = CalculateDamageStep(PA);
                            defendAction.TryAddNextStep(previousStep, damageStep);
                            previousStep = damageStep;
                        }
                        ApplyBuffs(defendAction, previousStep, PA);
                    }
                }
            }
        }
        return defendAction;
    }
}
