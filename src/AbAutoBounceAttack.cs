/*
 * Builds a melee-style attack that damages every targetable actor on the chosen tile and then
 * bounces a fixed amount of damage to nearby hostile tiles. GetAction moves the caster into range
 * and adds the opening attack step. It attaches the primary damage steps to that step, then
 * collects area tiles that hold a hostile actor and sorts them by distance from the target. Each
 * actor on those tiles gets one ricochet damage step, with a larger time value than the one
 * before. GetRange drops the caster's own tile from the choices, and CanTargetActor accepts a
 * target only when some targetable actor in the resulting area is within the caster's ability
 * range.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "AutoBounceAttack", menuName = "RID/Abilities/Attacks/AutoBounceAttack", order = 2)]
public class AbAutoBounceAttack : AbAttack
{
    [Header("Bounce Attack")]
    [SerializeField] private int bounceDamage = 1;
    /// <summary>
    /// Maximum number of ricochet tiles visited; each visited tile hits every targetable actor on
    /// it, so more actors than this can be hit.
    /// </summary>
    [SerializeField] private int bounceCount = 1;
    /// <summary>
    /// ricochetTime and ricochetDelay are multiplied by the running hit order, so with 0.1 the
    /// first, second and third bounces get 0.1, 0.2 and 0.3.
    /// </summary>
    [SerializeField] private float ricochetTime = 0.1f;
    [SerializeField] private float ricochetDelay = 0.1f;

    protected override Stat[] RequiredStats => new Stat[]
    {
        Stat.ApCost,
        Stat.EpCost,
        Stat.ActionType,
        Stat.TargettingMode,
        Stat.Damage,
        Stat.AoERadius,
        Stat.ShoveStrength,
        Stat.AbilityRange,
        Stat.AoERadiusMode,
        Stat.AnimClip,
        Stat.AltAnimClip,
        Stat.TargettingAnim,
        Stat.ActionCamPercent,
        Stat.StatusChance,
        Stat.CameraShakeStrength,
        Stat.ProjectileSpeed,
        Stat.HitReaction,
        Stat.ProjectileCount,
        Stat.ProjectileDelay,
        Stat.LeftLeanOverrideAnim,
        Stat.RightLeanOverrideAnim,
        Stat.TurbineIdleAnim,
        Stat.TurbineMainAnim,
    };

    public override Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
    {

        Dictionary<Vector3Int, CoordTargetInfo> validRange = base.GetRange(sourceCoord);

        // Removing the caster's own tile keeps the ability from being aimed at its user.
        if(validRange.ContainsKey(sourceCoord))
        {
            validRange.Remove(sourceCoord);
        }

        return validRange;
    }

    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData actionData = new ActionData(sourceCoord, targetCoord, Owner);
        // If moving into range fails, the action is returned without hits; otherwise
        // newSourceCoord, where the caster ends up, becomes the origin for the area of effect.
        var state = Owner.CalcState;

        //Jet Move, Melee Attack
        if (!TryCalculateMeleeMoveIntoRangeStep(
            sourceCoord,
            targetCoord,
            actionData,
            out var newSourceCoord,
            out var initialAnimStep)) return actionData;

        // A range stat of exactly 1 marks the melee case, which clears the second hit effect on
        // primary damage steps and is passed to every ricochet as boolArg1.
        bool isRangeMelee = TryGetStat(Stat.AbilityRange, out int abilityRange) && abilityRange == 1;

        //Get AoE & Add initial steps

        if (TryGetStat(Stat.AoERadius, out int aoeRadius))
        {
            // The area is measured from the post-move position, so which tiles can be bounced to
            // depends on where the caster lands, not where it started.
            actionData.areaOfEffect = GetAreaOfEffect(newSourceCoord, targetCoord);
        }
        else
        {
            Debug.LogError("Failed to find area of effect for AbAutoBounceAttack");
        }

        actionData.LogString = LogString();

        // All primary damage and ricochet steps hang off this opening attack step; if it cannot be
        // added the action stops here.
        if (AddInitialAttackStep(actionData, out ActionStep currentStep, initialAnimStep) != StepAddResult.Success) return actionData;

        Owner.Avatar.SetAimTarget(targetCoord);

        List<Actor> targetActors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoord);
        
        // Holds the most recent actor hit, so the first ricochet gets the last primary target as
        // actorArg0 and each later one the previous bounce victim; it stays null if no primary hit
        // was accepted.
        Actor lastActor = null;
        
        //Attack target node.
        foreach (Actor actor in targetActors)
        {
            if (actor != Owner && actor.IsTargetable(State.Calc))
            {
                ActionStep damageStep = CalculateDamageStep(actor);

                if(isRangeMelee)
                {
                    damageStep.animArgs.pfxData1 = new PFXData();
                }

                if (actionData.TryAddNextStep(currentStep, damageStep) == StepAddResult.Success)
                {
                    ApplyBuffs(actionData, damageStep, actor);
                    lastActor = actor;
                }
            }
        }

        //Find ricochet targets
        List<Vector3Int> ricochetCoords = new List<Vector3Int>();

        // A tile other than the target is listed at most once, as soon as one actor on it is
        // neither friendly to the caster nor on Team.None; the break keeps crowded tiles from
        // being added twice.
        foreach (var aoeEntry in actionData.areaOfEffect)
        {
            if (aoeEntry.Key != targetCoord)
            {
                List<Actor> aoeTargets = GM.Inst.Grid.GetActorsAtCoord(State.Calc, aoeEntry.Key);

                foreach (Actor aoeTarget in aoeTargets)
                {
                    if (!Util.IsFriend(aoeTarget.Team, Owner.Team) && aoeTarget.Team != Team.None)
                    {
                        ricochetCoords.Add(aoeEntry.Key);
                        break;
                    }
                }
            }
        }

        //Sort Ricochet Targets
        ricochetCoords.Sort((a, b) =>
        {
            // Closest tiles to the target come first by straight-line distance: from a target at
            // (0,0,0), the tile (1,1,0) at about 1.41 sorts before (2,0,0) at 2. Ties have no
            // guaranteed order.
            float aToT = Vector3Int.Distance(a, targetCoord);
            float bToT = Vector3Int.Distance(b, targetCoord);
            return aToT.CompareTo(bToT);
        });

        //Add Ricochet Attack Steps
        AAnims.AArgs ricochetArgs = new AAnims.AArgs();

        // The second hit effect is only used when the first one is configured.
        if (manualPFXData.TryGetValue(VFXType.Hit1, out PFXData hit1))
        {
            ricochetArgs.pfxData0 = hit1;

            if (manualPFXData.TryGetValue(VFXType.Hit2, out PFXData hit2))
            {
                ricochetArgs.pfxData1 = hit2;
            }
        }

        int ricochetOrder = 1;
        
        for (int ricochetIndex = 0; ricochetIndex < bounceCount; ricochetIndex++)
        {
            // Fewer hostile tiles than bounceCount simply ends the bounces early.
            if (ricochetIndex >= ricochetCoords.Count)
                break;
            
            var ricochetCoord = ricochetCoords[ricochetIndex];
            List<Actor> ricochetActors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, ricochetCoord);

            for (int actorIndex = 0; actorIndex < ricochetActors.Count; actorIndex++)
            {
                var actor = ricochetActors[actorIndex];

                if (actor != Owner && actor.IsTargetable(State.Calc))
                {
                    // The middle effect is only used when there is a previous, still targetable
                    // actor different from this one; otherwise an empty effect is set.
                    if (lastActor != actor && lastActor != null && lastActor.IsTargetable(State.Calc))
                    {
                        if (manualPFXData.TryGetValue(VFXType.Mid, out PFXData mid))
                        {
                            ricochetArgs.pfxData2 = mid;
                        }
                    }
                    else
                    {
                        ricochetArgs.pfxData2 = new PFXData();
                    }

                    bool playBuffAnim = false;

                    if (TryGetStat(Stat.TargettingAnim, out TargettingAnim targettingAnim))
                    {
                        playBuffAnim = targettingAnim == TargettingAnim.Turbine;
                    }

                    // ricochetOrder counts ricochet hits across all tiles rather than tiles, so
                    // two actors on one tile get consecutive multiples.
                    ricochetArgs.floatArg0 = ricochetTime*ricochetOrder;
                    ricochetArgs.floatArg1 = ricochetDelay * ricochetOrder;
                    ricochetArgs.actorArg0 = lastActor;
                    // True while another actor on this tile or another bounce by count remains;
                    // with bounceCount 2 and one actor per tile, the first bounce gets true and
                    // the second false.
                    ricochetArgs.boolArg0 = actorIndex < ricochetActors.Count - 1 || ricochetIndex < bounceCount - 1;
                    ricochetArgs.boolArg1 = isRangeMelee;

                    // Each ricochet tile gets its own AttackFired trigger index, starting at 2 for
                    // the first tile.
                    ActionTrigger ricochetTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, triggerIdx: 2 + ricochetIndex);

                    var ricochetStep = ActionStep.CreateInt(
                        actor,
                        IntStep.ModifyHP,
                        -bounceDamage,
                        ricochetTrigger,
                        playBuffAnim ? AAnim.BounceDamage : AAnim.BounceDamage,
                        ricochetArgs,
                        DamageSource.Attack,
                        this,
                        global::TargetType.Victim);

                    // Ricochet steps attach to the opening attack step like the primary hits, and
                    // buffs are applied only when the step was accepted.
                    if (actionData.TryAddNextStep(currentStep, ricochetStep) == StepAddResult.Success)
                    {
                        ApplyBuffs(actionData, ricochetStep, actor);
                    }

                    ricochetOrder++;
                    // lastActor advances even when the step was not accepted, so the next bounce
                    // still receives this actor.
                    lastActor = actor;
                }
            }
        }

        return actionData;
    }

    protected override void SetupSFXData(ref AAnims.AArgs animArgs)
    {
        // Slots 0, 1 and 3 take the start-frame, attack-frame and untyped sounds; any missing
        // entry gets an empty sound asset, and slot 2 is left as it was.
        animArgs.sfxEventArg0 = abilityAAnimSFX.TryGetValue(AnimationEventType.StartFrame, out var sfx) ? sfx : new FMODSoundAsset();
        animArgs.sfxEventArg1 = abilityAAnimSFX.TryGetValue(AnimationEventType.AttackFrame, out sfx) ? sfx : new FMODSoundAsset();
        animArgs.sfxEventArg3 = abilityAAnimSFX.TryGetValue(AnimationEventType.None, out sfx) ? sfx : new FMODSoundAsset();
    }
    public override bool CanTargetActor(Actor target, State state, int apLimit = 3)
    {
        if (target == Owner) 
            return false;

        // Coordinates come from the live or the calculation state, depending on the state asked
        // for.
        Vector3Int targetCoord = state == State.Active ? target.ActiveState.coord : target.CalcState.coord;
        Vector3Int ownerCoord = state == State.Active ? Owner.ActiveState.coord : Owner.CalcState.coord;

        // The area is built as if the caster aimed straight at this actor from its current tile.
        Dictionary<Vector3Int, CoordTargetInfo> aoe = GetAreaOfEffect(ownerCoord, targetCoord);
        List<Actor> targetsInRange = new List<Actor>(4);

        if (GM.Inst.Grid.GetActorsInRange(aoe, state, targetsInRange, (actor) => actor.IsTargetable(State.Calc)))
        {
            foreach (Actor rangeTarget in targetsInRange)
            {
                // The first actor in the area that is itself within the caster's ability range,
                // limited by apLimit, makes the target valid.
                Vector3Int rangeTargetCoord = state == State.Active ? rangeTarget.ActiveState.coord : rangeTarget.CalcState.coord;

                //Does target actor have another target coord they are in range of?
                if (AIM.IsTargetInAbilityRange(ownerCoord, rangeTargetCoord, this, true, AIM.RangeType.Default, apLimit))
                {
                    return true;
                }
            }

            // Reached when actors were found but none lies within ability range; a failed actor
            // lookup also gives false.
            return false;

        }
        else
        {
            return false;
        }
    }
}
