/*
 * Extends overwatch so each reaction hit can chain flat damage to nearby allies of the struck
 * actor. PostDamageStep collects coords around the target, within the area from GetAreaOfEffect,
 * that hold actors friendly to it, and sorts them by distance. It then adds a ModifyHP step for
 * each targetable actor on the nearest bounceCount coords, and finally applies buffs to the main
 * target. The area size and shape come from the AoERadius and AoERadiusMode stats.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "OverwatchWithBounce", menuName = "RID/Abilities/Attacks/OverwatchWithBounce", order = 2)]
public class AbOverwatchWithBounce : AbOverwatch
{
    /// <summary>
    /// Flat HP lost per bounce, and the number of coords bounced to. Every targetable actor on a
    /// chosen coord is hit.
    /// </summary>
    [Header("Bounce Attack")]
    [SerializeField] private int bounceDamage = 1;
    [SerializeField] private int bounceCount = 1;

    /// <summary>
    /// Reused buffer of candidate coords, cleared at the start of every PostDamageStep.
    /// </summary>
    List<Vector3Int> enemyCoords = new List<Vector3Int>();
    Dictionary<Vector3Int, CoordTargetInfo> nodesInRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    protected override Ability.Stat[] RequiredStats => new Ability.Stat[] { Ability.Stat.ApCost, Ability.Stat.ActionType, Ability.Stat.TargettingMode,
        Ability.Stat.Damage, Ability.Stat.AbilityRange, Ability.Stat.AnimClip, Ability.Stat.TargettingAnim, Ability.Stat.ActionCamPercent, Ability.Stat.CameraShakeStrength,
        Ability.Stat.ProjectileSpeed, Ability.Stat.HitReaction, Ability.Stat.StatusChance, Ability.Stat.ShoveStrength, Ability.Stat.AoERadius, Ability.Stat.AoERadiusMode,
        Ability.Stat.TurbineIdleAnim, Ability.Stat.TurbineMainAnim};

    protected override ActionGenerator.StepAddData PostDamageStep(ActionData action, ActionStep currentStep, Actor hitActor)
    {
        enemyCoords.Clear();
        Vector3Int targetCoord = hitActor.CalcState.coord;

        // The target's own coord is skipped. A coord qualifies once any actor there is friendly to
        // the hit actor and has a nonzero team value.
        foreach (KeyValuePair<Vector3Int, CoordTargetInfo> item in GetAreaOfEffect(Owner.ActiveState.coord, targetCoord))
        {
            if (item.Key != targetCoord)
            {
                foreach (Actor a in GM.Inst.Grid.GetActorsAtCoord(State.Calc, item.Key))
                {
                    if (Util.IsFriend(a.Team, hitActor.Team) && (int)a.Team != 0)
                    {
                        enemyCoords.Add(item.Key);
                        break;
                    }
                }
            }
        }

        // Uses Euclidean distance, so (1,0,1) at about 1.41 sorts before (2,0,0) at 2. Ties have
        // no guaranteed order, because List.Sort is unstable.
        enemyCoords.Sort((Vector3Int a, Vector3Int b) => {
            float o1 = Vector3Int.Distance(a, targetCoord);
            float o2 = Vector3Int.Distance(b, targetCoord);
            return o1.CompareTo(o2);
        });

        // Stops early when there are fewer candidates than bounceCount; for example, with
        // bounceCount 2 and one candidate, only that coord is hit.
        for(int i = 0; i < bounceCount; i++)
        {
            if(i >= enemyCoords.Count)
            {
                break;
            }

            var coord = enemyCoords[i];
            foreach(Actor a in GM.Inst.Grid.GetActorsAtCoord(State.Calc, coord))
            {
                if (a == Owner || !a.IsTargetable(State.Calc))
                {
                    continue;
                }

                AAnim anim = AAnim.None;
                AAnims.AArgs aArgs = default;
                HitReaction hitReaction = HitReaction.Standard;
                if (TryGetStat(Stat.HitReaction, out int hitReactionValue))
                {
                    hitReaction = (HitReaction)hitReactionValue;
                }
                // Hit reactions other than Standard and KnockDown leave the animation at None.
                switch (hitReaction)
                {
                    case HitReaction.Standard:
                        anim = AAnim.Damaged;
                        break;
                    case HitReaction.KnockDown:
                        anim = AAnim.KnockedDown;
                        break;
                }

                if (manualPFXData.TryGetValue(VFXType.Hit1, out Ability.PFXData pfxData))
                {
                    aArgs.pfxData0 = pfxData;
                    if (manualPFXData.TryGetValue(VFXType.Hit2, out pfxData))
                    {
                        aArgs.pfxData1 = pfxData;
                    }
                }

                // The trigger index grows with the bounce index, starting at 2 for the first
                // bounce.
                ActionTrigger trigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, null, default, i + 2);
                // Bounce damage comes off HP (ModifyHP) at a flat bounceDamage, not the Damage stat.
                ActionStep intStep = ActionStep.CreateInt(a, IntStep.ModifyHP, -bounceDamage, trigger, anim, aArgs, DamageSource.Attack, this);
                // Buffs are applied only to bounce targets whose step was accepted.
                if (action.TryAddNextStep(currentStep, intStep) == StepAddResult.Success)
                {
                    ApplyBuffs(action, intStep, a);
                }
            }
        }


        ApplyBuffs(action, currentStep, hitActor);

        ActionGenerator.StepAddData retVal = new ActionGenerator.StepAddData();
        retVal.step = null;
        retVal.result = StepAddResult.Success;
        return retVal;
    }

    /// <summary>
    /// Centred on targetCoord; unitCoord is not used. If either stat is missing, an error is logged
    /// and the cleared, empty buffer is returned.
    /// </summary>
    public override Dictionary<Vector3Int, CoordTargetInfo> GetAreaOfEffect(Vector3Int unitCoord, Vector3Int targetCoord)
    {
        nodesInRange.Clear();
        if(TryGetStat(Stat.AoERadiusMode, out int mode) && TryGetStat(Stat.AoERadius, out int radius))
        {
            nodesInRange = GM.Inst.Grid.GetNodesInRange(targetCoord, nodesInRange, manhattanDistance: radius,
                moveContext: V3IStep.VoluntaryMovement, rangeMode: (RangeMode)mode, ignoreActor: null);
        }
        else
        {
            Debug.LogError("Failed to find AOE range in AbAttack " + name);
        }

        return nodesInRange;
    }
}
