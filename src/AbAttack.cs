/*
 * Builds the chain of action steps for a damaging attack ability. GetAction is the entry point.
 * For melee-with-move attacks it can first add a path to a tile next to the target. It then takes
 * the area of effect around the target and adds the attack animation plus AP, EP, attack and
 * ultimate spending steps. Each distinct targetable actor in the area then gets an optional shove,
 * a damage step and optional buff or debuff steps. Range and area come from grid queries driven by
 * the ability's stats. Reusable dictionaries and a per-frame range cache are kept on the instance
 * and cleared at the start of each call.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Should be used for any ability that does damage and nothing else
/// </summary>
[CreateAssetMenu(fileName = "Attack", menuName = "RID/Abilities/Attacks/Attack", order = 1)]
public class AbAttack : Ability
{
    #region Properties
    /// <summary>
    /// Each bark override left at None is ignored. Otherwise it replaces the matching bark key on
    /// the initial animation step, but only when the owner has no AbOutgoingDamageMod ability.
    /// TryAddOverrideBark applies the same overrides to any step without that check.
    /// </summary>
    [Space]
    [Header("Misc")]
    [SerializeField] protected AttackBarkType onApplyBarkOverride;
    [SerializeField] protected AttackBarkType onAnimStartBarkOverride;
    [SerializeField] protected AttackBarkType onAttackFrameBarkOverride;
    /// <summary>
    /// MAX is the default and turns the tutorial step off. Any other value adds a tutorial step in
    /// AddInitialAttackStep when the owner's team is one of the AI teams.
    /// </summary>
    [SerializeField] protected AutoTutorials.Tutorial autoTutorialOnAIUse = AutoTutorials.Tutorial.MAX;
    /// <summary>
    /// Passed to the animation as boolArg2 for ranged and grenade attacks only.
    /// </summary>
    [SerializeField] protected bool leanAroundCover = true;

    //Buff/Debuffs
    [Header("Buffs/Debuffs")]
    [SerializeField] protected bool applyBuffToSelf = false;
    /// <summary>
    /// Only gates buffs on friendly actors other than the owner. Buffs on the owner and debuffs on
    /// enemies ignore it.
    /// </summary>
    [SerializeField] protected bool applyBuffToAllies = true;
    /// <summary>
    /// Walked from last to first by ApplyBuffs. Each entry goes to the target only if its IsBuff or
    /// IsDebuff flag matches the friend-or-enemy result.
    /// </summary>
    [SerializeField] protected TemporaryAbility[] buffsToApply = null;

    /// <summary>
    /// Stats that the code reads through TryGetStat but that are not listed here (SelfHeal,
    /// TurbineIdleAnim, TurbineMainAnim) are handled as optional: every read of them falls back
    /// when the lookup fails.
    /// </summary>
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
        Stat.ExplosionTriggerDelay, 
        Stat.HitReaction, 
        Stat.ProjectileCount,
        Stat.ProjectileDelay,
        Stat.LeftLeanOverrideAnim, 
        Stat.RightLeanOverrideAnim
    };

    public TemporaryAbility[] _BuffsToApply => buffsToApply;

    /// <summary>
    /// Keeps an actor that spans several area-of-effect coordinates from being damaged or shoved
    /// more than once in a single GetAction call. It is cleared before and after the loop that uses
    /// it.
    /// </summary>
    protected HashSet<Actor> alreadyHitActors = new HashSet<Actor>();

    // Abilities that set any of these probably need to also override the proper functions
    Dictionary<Vector3Int, CoordTargetInfo> nodesInAOERange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    /// <summary>
    /// Both dictionaries are reused to avoid allocating a new one per query. Each call clears the
    /// instance, passes it to GetNodesInRange and stores whatever comes back. A caller that keeps a
    /// returned dictionary can therefore see its contents replaced by the next call.
    /// </summary>
    Dictionary<Vector3Int, CoordTargetInfo> surroundingNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    #endregion

    #region Ability Methods
    public override void CopyAbility(Ability abil)
	{
	}
		
	/// <summary>
	/// Also initializes the ID of every configured buff or debuff, so each temporary ability is
	/// ready before it is added to an actor.
	/// </summary>
	public override void CheckIDIsInitialized()
	{
        base.CheckIDIsInitialized();

        foreach (TemporaryAbility buffOrDebuff in buffsToApply)
            buffOrDebuff.CheckIDIsInitialized();

    }

    /// <summary>
    /// The area is centred on targetCoord, not on the unit. AoERadiusMode is cast to RangeMode and
    /// AoERadius is the distance, with no owner passed to the grid. If either stat is missing, an
    /// error is logged and the dictionary is returned without being cleared.
    /// </summary>
    public override Dictionary<Vector3Int, CoordTargetInfo> GetAreaOfEffect(Vector3Int unitCoord, Vector3Int targetCoord)
	{
        int aoeRangetype;
        int abilityRange;
        if(TryGetStat(Stat.AoERadiusMode, out aoeRangetype) && TryGetStat(Stat.AoERadius, out abilityRange))
        {
            RangeMode mode = (RangeMode)aoeRangetype;
            nodesInAOERange.Clear();

            nodesInAOERange = GM.Inst.Grid.GetNodesInRange(targetCoord, nodesInAOERange, abilityRange, float.MaxValue, State.Active, OccupySpace.None, V3IStep.VoluntaryMovement, mode, 1, null, true);
        }
        else
        {
            Debug.LogError("Failed to find AOE range in AbAttack " + name);
        }

        return nodesInAOERange;
	}

	/// <summary>
	/// Results are cached per frame and source coordinate. A second call in the same frame from the
	/// same coordinate returns the same dictionary without any grid work. The AbilityRange stat is
	/// an enum value that GetRangeData turns into a distance and a mode.
	/// </summary>
	public override Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
	{
        if (cachedFrameCoord == (Time.frameCount, sourceCoord))
            return cachedFrameRange;

        cachedFrameRange.Clear();
        if (TryGetStat(Stat.AbilityRange, out var abilityRange))
        {
            // r.distance and r.mode come from the shared range table, not from the stat itself.
            var r = CommonBase<CommonAbility>.Inst.GetRangeData(abilityRange);
            
            cachedFrameRange = GM.Inst.Grid.GetNodesInRange(sourceCoord, cachedFrameRange, r.distance, float.MaxValue, State.Active, OccupySpace.None, V3IStep.VoluntaryMovement, r.mode, 1, Owner, false);
            //Also raycast if the abilityRange stat isn't the melee range
            if (abilityRange != (int)AbilityRange.Melee && abilityRange != (int)AbilityRange.MeleeMoveAllowed)
            {
                // Ranged abilities drop any node whose line from the source is blocked for the
                // owner's occupying space and team.
                cachedFrameRange = GM.Inst.Grid.RaycastBlockersInRange(sourceCoord, cachedFrameRange, Owner.ActiveState.occupyingSpace, Owner.Team, State.Active);
            }
            else 
            {
                // Plain Melee keeps the raw grid result. MeleeMoveAllowed additionally excludes
                // any tile holding an actor that has an AbDust ability.
                if (abilityRange == (int)AbilityRange.MeleeMoveAllowed)
                {
                    // Removals are collected first, because removing entries from a Dictionary
                    // while enumerating it throws an exception.
                    var toRemove = new List<Vector3Int>();
                    foreach (var rangeCoord in cachedFrameRange)
                    {
                        foreach (var actor in GM.Inst.Grid.GetActorsAtCoord(State.Active, rangeCoord.Key))
                        {
                            if (actor.TryGetAbilityOfType<AbDust>(out var _))
                            {
                                toRemove.Add(rangeCoord.Key);
                                // One dust actor is enough to drop the tile, so the remaining
                                // actors there are not checked.
                                break;
                            }
                        }
                    }

                    foreach (var toRemoveEntry in toRemove)
                    {
                        cachedFrameRange.Remove(toRemoveEntry);
                    }
                }
            }
            // The cache stamp is written only after a successful build. A failed stat lookup is
            // therefore retried on the next call instead of being served from cache.
            cachedFrameCoord = (Time.frameCount, sourceCoord);
        }
        else
        {
            Debug.LogError("Failed to find ability range in AbAttack");
        }

        return cachedFrameRange;
    }

    /// <summary>
    /// Step order in the result: optional move path, initial animation and cost steps, then per
    /// target an optional shove, damage and buff steps, and finally self-buffs. Each step is
    /// chained after the one it depends on through TryAddNextStep.
    /// </summary>
    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData action = new ActionData(sourceCoord, targetCoord, Owner);
        ActorState state = Owner.CalcState;
        action.abilitySource = this;
        action.LogString = LogString();

        // If the melee move cannot be planned, the action goes back with only its header fields
        // (source, target, owner, ability and log string) and no attack steps.
        if (!TryCalculateMeleeMoveIntoRangeStep(sourceCoord, targetCoord, action,
            out Vector3Int attackingCoord, out ActionStep attackStep))
        {
            return action;
        }

        // The area is computed from the post-move attacking coordinate, but GetAreaOfEffect
        // centres it on targetCoord.
        if (TryGetStat(Stat.AoERadius, out var abilityRange))
        {
            action.areaOfEffect = GetAreaOfEffect(attackingCoord, targetCoord);
        }
        else
        {
            Debug.LogError("Failed to find area of effect for AbAttack");
        }

        ActionStep initialStep;

        // attackStep is the final move step, or null when no move was needed. The animation and
        // cost steps are chained after it.
        if (AddInitialAttackStep(action, out initialStep, attackStep) != StepAddResult.Success)
            return action;

        Owner.Avatar.SetAimTarget(targetCoord);

        bool hitTransformer = false;

        alreadyHitActors.Clear();
        foreach (Vector3Int AOE in action.areaOfEffect.Keys)
        {
            // Actors are read from the Calc state, so positions reflect moves already planned in
            // this action.
            List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, AOE);
            for (int i = 0; i < actors.Count; i++)
            {
                Actor actor = actors[i];

                // The actor is recorded on its first appearance even when it is the owner or
                // untargetable. Its later coordinates are skipped either way.
                bool prevHit = alreadyHitActors.Contains(actor);
                if (!prevHit)
                    alreadyHitActors.Add(actor);

                if (actor != Owner && actor.IsTargetable(State.Calc) && !prevHit) 
                {
                    hitTransformer |= actor.Team.Is(Team.Transformers); // Yes, |= is being intentionally used to avoid short circuiting

                    // Without a successful shove, the damage step hangs directly off the initial
                    // step. With one, it follows the shove.
                    ActionStep prevStep = initialStep;
                    bool appliedShove = false;

                    if (TryGetStat(Stat.ShoveStrength, out var shoveStrength) && shoveStrength != 0)
                    {
                        // The actor on the target tile is pushed away from the attacker. Other
                        // actors in the area are pushed away from the target. For example,
                        // attacker (0,0,0) and target (2,0,0) give the target a push of (2,0,0),
                        // while an actor at (3,1,0) is pushed by (1,1,0) before CalculateShoveStep
                        // snaps the direction.
                        var shoveDir = AOE == targetCoord ? AOE - attackingCoord : AOE - targetCoord;
                        if (CalculateShoveStep(action, initialStep, out var shoveStep, actor, shoveDir, shoveStrength, true) == StepAddResult.Success)
                        {
                            prevStep = shoveStep;
                            appliedShove = true;
                        }
                    }

                    // A shoved actor gets no Damaged or KnockedDown animation or hit effects,
                    // since the shove step already shows the impact.
                    var damageStep = CalculateDamageStep(actor, appliedShove);
                    damageStep.animArgs.abilityArg0 = this;

                    if (action.TryAddNextStep(prevStep, damageStep, false) == StepAddResult.Success)
                    {
                        // With a shove, the HP change is asked to be shown apart from the initial
                        // step.
                        if (appliedShove)
                            action.TryDisplayHPModStepSeperately(damageStep, initialStep);

                        // Buffs are chained after the damage step, so they only appear if that
                        // step was accepted.
                        ApplyBuffs(action, damageStep, actor);
                    }
                }
            }
        }
        alreadyHitActors.Clear();

        // When no actor on the Transformers team was hit and the targeting animation is
        // NoneWithRangedAttack, the owner's Miss bark goes on animation start. The attack-frame
        // and apply barks are set to -1.
        if (!hitTransformer && TryGetStat(Stat.TargettingAnim, out var targettingAnim))
        {
            if ((TargettingAnim)targettingAnim == TargettingAnim.NoneWithRangedAttack 
            && BM.Inst.TryGetBarkForActor(Owner, BarkType.Attack, (int)AttackBarkType.Miss, out initialStep.onAnimStartBarkKey))
            {
                initialStep.onAttackFrameBarkKey = -1;
                initialStep.onApplyBarkKey = -1;
            }
        }

        // For the owner, ApplyBuffs does not consult applyBuffToAllies, so self-buffs depend only
        // on the team check and the chance roll.
        if (applyBuffToSelf)
            ApplyBuffs(action, initialStep, Owner);

        return action;
    }

    /// <summary>
    /// Hit1 and Hit2 go on the launch animation here. CalculateDamageStep adds no hit effects when
    /// more than one projectile is fired, so these are the only hit effects for multi-projectile
    /// attacks.
    /// </summary>
    void SetupMultiProjectilePFXData(ref AAnims.AArgs animArgs)
    {
        manualPFXData.TryGetValue(VFXType.Start1, out var pfx);
        animArgs.pfxData0 = pfx;
        manualPFXData.TryGetValue(VFXType.Hit1, out pfx);
        animArgs.pfxData1 = pfx;
        manualPFXData.TryGetValue(VFXType.Hit2, out pfx);
        animArgs.pfxData2 = pfx;
        manualPFXData.TryGetValue(VFXType.End, out pfx);
        animArgs.pfxData3 = pfx;
    }

    /// <summary>
    /// Single-projectile slot layout: Start1, Mid, End, Start2 in slots 0 to 3. Subclasses can
    /// override it to lay the slots out differently.
    /// </summary>
    protected virtual void SetupPFXData(ref AAnims.AArgs animArgs)
    {
        manualPFXData.TryGetValue(VFXType.Start1, out var pfx);
        animArgs.pfxData0 = pfx;
        manualPFXData.TryGetValue(VFXType.Mid, out pfx);
        animArgs.pfxData1 = pfx;
        manualPFXData.TryGetValue(VFXType.End, out pfx);
        animArgs.pfxData2 = pfx;
        manualPFXData.TryGetValue(VFXType.Start2, out pfx);
        animArgs.pfxData3 = pfx;
    }

    /// <summary>
    /// Separate from SetupSFXData to reduce error prone nature of grenade attacks
    /// </summary>
    /// <param name="animArgs"></param>
    void SetupGrenadeSFXData(ref AAnims.AArgs animArgs)
    {
        // Grenades put the VFXTrigger sound in slot 0 where other attacks put StartFrame, and they
        // set no EndAttack sound.
        abilityAAnimSFX.TryGetValue(AnimationEventType.VFXTrigger, out var sfx);
        animArgs.sfxEventArg0 = sfx;
        abilityAAnimSFX.TryGetValue(AnimationEventType.AttackFrame, out sfx);
        animArgs.sfxEventArg1 = sfx;
    }

    /// <summary>
    /// Change abilities: using this to set different args for AAnims
    /// </summary>
    /// <param name="animArgs"></param>
    protected virtual void SetupSFXData(ref AAnims.AArgs animArgs)
    {
        // Slot 2 is left untouched. The end-of-attack sound goes in slot 3.
        abilityAAnimSFX.TryGetValue(AnimationEventType.StartFrame, out var sfx);
        animArgs.sfxEventArg0 = sfx;
        abilityAAnimSFX.TryGetValue(AnimationEventType.AttackFrame, out sfx);
        animArgs.sfxEventArg1 = sfx;
        abilityAAnimSFX.TryGetValue(AnimationEventType.EndAttack, out sfx);
        animArgs.sfxEventArg3 = sfx;
    }

    protected virtual StepAddResult SetupInitialAnimStep(ActionData action, out ActionStep initialAnimStep, ActionStep currentStep = null)
    {
        bool actionCam = false;
        // Random.Range with ints returns 0 to 100 inclusive, and the roll must be strictly below
        // the chance. A chance of 25 succeeds on 25 of 101 rolls, and a chance of 0 never does.
        if (TryGetStat(Stat.ActionCamPercent, out var ActionCamChance)
            && UnityEngine.Random.Range(0, 101) < ActionCamChance)
        {
            actionCam = true;
        }

        AAnim attackType = AAnim.Attack;
        var animArgs = new AAnims.AArgs();
        // A ProjectileCount of 1, or no such stat, takes the single-projectile branch.
        bool multipleProjectiles = TryGetStat(Stat.ProjectileCount, out var projectileCount) && projectileCount > 1;

        if (multipleProjectiles)
        {
            float projDelay = 0f;
            // Delay stats are enum keys resolved by CommonGraphics into seconds. If the stat is
            // missing, the delay stays 0.
            if (this.TryGetStat(Stat.ProjectileDelay, out ProjectileDelay projDelayType))
            {
                CommonGraphics.Inst.TryGetProjectileDelay(projDelayType, out projDelay);
            }

            float explosionDelay = 0f;
            if (this.TryGetStat(Stat.ExplosionTriggerDelay, out ExplosionDelay explosionDelayType))
            {
                CommonGraphics.Inst.TryGetExplosionDelay(explosionDelayType, out explosionDelay);
            }

            // Projectile speed defaults to 1 when the stat is missing. floatArg1 is not set in
            // either branch.
            animArgs = new AAnims.AArgs
            {
                floatArg0 = TryGetStat(Stat.ProjectileSpeed, out var projectileSpeed) ? projectileSpeed : 1,
                floatArg2 = projDelay,
                floatArg3 = explosionDelay,
                intArg0 = projectileCount,
                vector3Arg0 = action.targetCoord,
                boolArg0 = actionCam,
                boolArg1 = multipleProjectiles,
                abilityArg0 = this
            };
            SetupMultiProjectilePFXData(ref animArgs);
        }
        else
        {
            animArgs = new AAnims.AArgs
            {
                floatArg0 = TryGetStat(Stat.ProjectileSpeed, out var projectileSpeed) ? projectileSpeed : 1,
                vector3Arg0 = action.targetCoord,
                boolArg0 = actionCam,
                boolArg1 = multipleProjectiles,
                abilityArg0 = this
            };
            SetupPFXData(ref animArgs);
        }

        // Only the first Calc-state actor on the target tile is passed to the animation. An empty
        // tile leaves actorArg0 at its default.
        var actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Calc, action.targetCoord);
        if (actorsAtCoord.Count > 0)
        {
            animArgs.actorArg0 = actorsAtCoord[0];
        }

        AnimClip attackAnimClip = AnimClip.None;
        if (TryGetStat(Stat.AnimClip, out var attackAnimClipInt))
            attackAnimClip = (AnimClip)attackAnimClipInt;

        // The alternate clip is used only for MeleeMoveAllowed attacks where source and target
        // differ diagonally. For example, a difference of (1,-1,0) has sqrMagnitude 2, while
        // (1,0,0) has 1. A None alternate clip keeps the normal one.
        if (TryGetStat(Stat.AbilityRange, out var abilityRange) && TryGetStat(Stat.AltAnimClip, out var altAnimClipInt))
        {
            var diff = action.sourceCoord - action.targetCoord;

            //Using an epsilon here, not sure why breakpointing and logging show the direction but not the difference to be diagonal
            if (Mathf.Abs(diff.sqrMagnitude - 2) < 0.01 && abilityRange == (int)AbilityRange.MeleeMoveAllowed)
            {
                var newClip = (AnimClip)altAnimClipInt;
                if (newClip != AnimClip.None)
                    attackAnimClip = newClip;
            }
        }
        animArgs.animClipArg0 = attackAnimClip;

        if (TryGetStat(Stat.CameraShakeStrength, out var cameraShakeStrengthInt))
            animArgs.cameraShakeArg0 = (CameraShakeStrength)cameraShakeStrengthInt;

        // Targeting animations not listed in the switch leave the generic AAnim.Attack.
        TargettingAnim animEnum = TargettingAnim.None;
        if (TryGetStat(Stat.TargettingAnim, out animEnum))
        {
            switch (animEnum)
            {
                case TargettingAnim.NoneWithRangedAttack:
                case TargettingAnim.AimGun:
                    attackType = AAnim.RangedAttack;
                    animArgs.abilityArg0 = this;
                    animArgs.boolArg2 = leanAroundCover;
                    break;
                case TargettingAnim.RaiseFist:
                    attackType = AAnim.MeleeAttack;
                    break;
                case TargettingAnim.ThrowGrenade:
                    attackType = AAnim.GrenadeAttack;
                    animArgs.boolArg2 = leanAroundCover;
                    break;
                case TargettingAnim.Turbine:
                    attackType = AAnim.TurbineThrash;
                    // Turbine clips fall back to None when their optional stats are missing.
                    animArgs.animClipArg1 = TryGetStat(Stat.TurbineIdleAnim, out var idle) ? (AnimClip)idle : AnimClip.None;
                    animArgs.animClipArg2 = TryGetStat(Stat.TurbineMainAnim, out var main) ? (AnimClip)main : AnimClip.None;
                    break;
            }
        }

        // Grenade attacks use a different sound slot layout from all other attack types.
        if (attackType == AAnim.GrenadeAttack)
        {
            SetupGrenadeSFXData(ref animArgs);
        }
        else
        {
            SetupSFXData(ref animArgs);
        }

        // The step targets the caster and runs in line, after whatever step it is chained to.
        initialAnimStep = new ActionStep(Owner, ActionTrigger.Create(ActionTrigger.TriggerType.InLine), attackType,
            animArgs, this, TargetType.Caster);

        // Default barks are picked only for ranged, melee and grenade attacks. Ranged barks fire
        // at animation start, while melee and grenade barks fire on apply.
        if (BM.Inst.TryGetBarkData(Owner, out var barks))
        {
            AttackBarkType barkType = AttackBarkType.None;
            
            AbOutgoingDamageMod buffOrDebuff;
            // When the owner has an outgoing damage modifier, its IsBuff flag chooses High or Low.
            // Otherwise an APCost above 1 gives High, so an APCost of 2 gives High and 1 gives
            // Low.
            Owner.TryGetAbilityOfType(out buffOrDebuff);
               
            if (attackType == AAnim.RangedAttack)
            {
                // default Range bark based on charge cost
                // if buff/debuff, override with buff/debuff
                barkType = buffOrDebuff
                    ? (buffOrDebuff.IsBuff ? AttackBarkType.Ranged_High : AttackBarkType.Ranged_Low)
                    : (APCost > 1 ? AttackBarkType.Ranged_High : AttackBarkType.Ranged_Low);

                initialAnimStep.onAnimStartBarkKey = barks.RequestBark(BarkType.Attack, (int)barkType);
            }
            else if (attackType == AAnim.MeleeAttack || attackType == AAnim.GrenadeAttack)
            {
                // default Melee bark based on charge cost
                // if buff/debuff, override with buff/debuff
                barkType = buffOrDebuff
                    ? (buffOrDebuff.IsBuff ? AttackBarkType.Melee_High : AttackBarkType.Melee_Low)
                    : (APCost > 1 ? AttackBarkType.Melee_High : AttackBarkType.Melee_Low);

                initialAnimStep.onApplyBarkKey = barks.RequestBark(BarkType.Attack, (int)barkType);
            }

            // if no buff/debuff
            if (!buffOrDebuff)
            {
                if (onAnimStartBarkOverride != AttackBarkType.None)
                    initialAnimStep.onAnimStartBarkKey = barks.RequestBark(BarkType.Attack, (int)onAnimStartBarkOverride);

                if (onApplyBarkOverride != AttackBarkType.None)
                    initialAnimStep.onApplyBarkKey = barks.RequestBark(BarkType.Attack, (int)onApplyBarkOverride);

                if (onAttackFrameBarkOverride != AttackBarkType.None)
                    initialAnimStep.onAttackFrameBarkKey = barks.RequestBark(BarkType.Attack, (int)onAttackFrameBarkOverride);
            }
        }
        // The animation step is chained after currentStep, which is null when nothing precedes it.
        return action.TryAddNextStep(currentStep, initialAnimStep);
    }

    /// <summary>
    /// Adds steps in a fixed chain: animation, AP spend, EP spend, attack spend, ultimate spend
    /// then removal, self heal, and the AI tutorial. Each step follows the previous one added. Once
    /// a step fails, the later conditional steps are skipped and the failure is returned.
    /// </summary>
    protected virtual StepAddResult AddInitialAttackStep(ActionData action, out ActionStep initialAttackStep, 
        ActionStep currentStep = null, bool skipAnim = false, bool spendAttack = true)
    {
        StepAddResult result = StepAddResult.Success;
        // With skipAnim, the chain starts from currentStep, and initialAttackStep is that step
        // until the check below.
        if (!skipAnim)
        {
            result = SetupInitialAnimStep(action, out initialAttackStep, currentStep);
        }
        else
        {
            initialAttackStep = currentStep;
        }

        ActionStep lastStepToInitialTeleport = initialAttackStep;

        if (result == StepAddResult.Success && APCost != 0)
        {
            // Costs are applied as negative deltas to the caster, for example APCost 2 gives
            // ModifyAP -2. A cost of 0 adds no step.
            ActionStep spendAP = ActionStep.CreateInt(Owner, IntStep.ModifyAP, -APCost, null, AAnim.None, default, DamageSource.None, this, TargetType.Caster);
            result = action.TryAddNextStep(lastStepToInitialTeleport, spendAP);
            lastStepToInitialTeleport = spendAP;
        }

        if (result == StepAddResult.Success && EPCost != 0)
        {
            ActionStep spendEP = ActionStep.CreateInt(Owner, IntStep.ModifyEP, -(int)EPCost, null, AAnim.None, default, DamageSource.None, this, TargetType.Caster);
            result = action.TryAddNextStep(lastStepToInitialTeleport, spendEP);
            lastStepToInitialTeleport = spendEP;
        }

        // Attack and ultimate points are spent only when spendAttack is true and the ability
        // reports itself as an attack or an ultimate.
        if (result == StepAddResult.Success && spendAttack && IsAttack())
        {
            var spendPoint = ActionStep.CreateActor(Owner, ActorStep.SpendAttack, null, AAnim.None, default, this, TargetType.Caster);
            result = action.TryAddNextStep(lastStepToInitialTeleport, spendPoint);
            lastStepToInitialTeleport = spendPoint;
        }

        if (result == StepAddResult.Success && spendAttack && IsUltimate())
        {
            var spendUltimate = ActionStep.CreateActor(Owner, ActorStep.SpendUltimate, null, AAnim.None, default, this, TargetType.Caster);
            result = action.TryAddNextStep(lastStepToInitialTeleport, spendUltimate);
            var resetUltimate = ActionStep.CreateActor(Owner, ActorStep.RemoveUltimate, null, AAnim.None, default, this, TargetType.Caster);
            result = action.TryAddNextStep(spendUltimate, resetUltimate);
            lastStepToInitialTeleport = resetUltimate;
        }

        // Only a positive SelfHeal adds a heal. The heal step carries the shared heal effect as
        // its only animation data.
        if (result == StepAddResult.Success && TryGetStat(Stat.SelfHeal, out int selfHeal) && selfHeal > 0)
        {
            var selfHealStep = ActionStep.CreateInt(Owner, IntStep.ModifyHP, selfHeal, null, AAnim.None, default, DamageSource.None, this, TargetType.Caster);

            AAnims.AArgs healPFX = new AAnims.AArgs()
            {
                pfxData0 = CommonGraphics.Inst.healPFX
            };
            selfHealStep.animArgs = healPFX;

            result = action.TryAddNextStep(lastStepToInitialTeleport, selfHealStep);
            lastStepToInitialTeleport = selfHealStep;
        }

        // When skipAnim was set with a null currentStep, the last cost or heal step added becomes
        // the initial step that callers chain targets onto.
        if (initialAttackStep == null)
            initialAttackStep = lastStepToInitialTeleport;

        // The tutorial step's add result is not folded into the returned result.
        if(autoTutorialOnAIUse != AutoTutorials.Tutorial.MAX && Owner.TryGetAttribute<AtTeam>(out var team) && GM.Inst.aiTeams.Contains(team.team))
        {
            var autoTutStep = ActionStep.CreateVisualShowAutoTutorialStep(Owner, autoTutorialOnAIUse);
            action.TryAddNextStep(lastStepToInitialTeleport, autoTutStep);
            lastStepToInitialTeleport = autoTutStep;
        }
        return result;
    }

    protected StepAddResult AddEnableInterruptStep(ActionData action, ActionStep currentStep = null)
    {
        // The interrupt is enabled once the owner's animation at the target coordinate completes.
        var trigger = ActionTrigger.Create(ActionTrigger.TriggerType.AnimComplete, Owner, action.targetCoord);
        var interrupt = ActionStep.CreateActor(Owner, ActorStep.EnableInterrupt, trigger, AAnim.None, 
            default, null, TargetType.All);

        return action.TryAddNextStep(currentStep, interrupt);
    }

    //Note to AIs: The Owner's CalcState is updated to be the state at the end of the player's movement, 
    //but not the owner's CalcGraphics. Don't calc with CalcGraphics, and the ActionShowPath should be dummied
    //when calcing the melee dagger. This may be something I should improve
    protected bool TryCalculateMeleeMoveIntoRangeStep(Vector3Int sourceCoord, Vector3Int targetCoord, ActionData action, 
        out Vector3Int endPathCoord, out ActionStep moveStep)
    {
        // Returns true with endPathCoord equal to sourceCoord when no move is needed, and false
        // when the attack cannot happen. Returns true with the chosen adjacent coordinate after
        // adding move steps and their AP cost.
        moveStep = null;
        endPathCoord = sourceCoord;

        // Only MeleeMoveAllowed abilities can move. All other ranges return true immediately with
        // no steps added.
        if (!TryGetStat(Stat.AbilityRange, out var abilityRange) || abilityRange != (int)AbilityRange.MeleeMoveAllowed)
            return true;

        //Unit is already within normal melee range OR they can't move and are too far away to hit normally
        if (!Owner.CanMove && Vector3Int.Distance(sourceCoord, targetCoord) > 1.5f)
            return false;

        // The 1.5 distance above admits diagonal neighbours (about 1.41 away) but not tiles two
        // steps away. If the target is already in range, no move is planned.
        if (GetRange(sourceCoord).ContainsKey(targetCoord))
            return true;

        // Moving needs AP strictly above the attack's own cost. For example, 3 AP with a cost of 1
        // leaves 2 AP for movement, while 1 AP with a cost of 1 fails.
        if (!Owner.TryGetAttribute<AtAP>(out var ap, State.Active)
            || !TryGetStat(Stat.ApCost, out var apCost)
            || ap.ap <= apCost)
            //Move not allowed, already pathed too far before activating attack
            return false;

        // The leftover AP is converted into how far the owner can move in its Calc state.
        int maxMoveRange = Owner.CalcState.GetMovementRange(ap.ap - apCost);

        //Search for a node one away from the target that unit can reach within its movement
        surroundingNodes.Clear();
        // Collects the tiles within 1.5 of the target at any grid distance, which gives the
        // straight and diagonal neighbours.
        surroundingNodes = GM.Inst.Grid.GetNodesInRange(targetCoord, surroundingNodes, int.MaxValue, 1.5f, State.Active, OccupySpace.None, V3IStep.VoluntaryMovement, RangeMode.Free, 1, null, false);

        // Keeps the reachable neighbour with the smallest accessible-area weight within the move
        // budget. On ties the first one found is kept. NULL_V3I means nothing qualified.
        int bestDistance = int.MaxValue;
        Vector3Int bestAttackingCoord = Util.NULL_V3I;
        foreach (var node in surroundingNodes)
        {
            // Tiles blocking ground occupation are skipped, as are tiles holding a dust actor and
            // tiles missing from the owner's accessible area.
            if (GM.Inst.Grid.IsCoordBlocking(node.Key, OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement, null, Owner))
            {
                continue;
            }

            List<Actor> actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Active, node.Key);
            bool shouldSkip = false;
            foreach (var actor in actorsAtCoord)
            {
                if (actor.TryGetAbilityOfType<AbDust>(out var _))
                {
                    shouldSkip = true;
                    break;
                }
            }


            if (shouldSkip || !Owner.CalcState.accessibleArea.TryGetValue(node.Key, out var entry))
                continue;

            if (entry.weight <= maxMoveRange && entry.weight < bestDistance)
            {
                bestDistance = entry.weight;
                bestAttackingCoord = node.Key;
            }
        }

        //Unit can't reach any targets, don't attack
        if (bestAttackingCoord == Util.NULL_V3I)
            return false;

        List<Vector3Int> path = new List<Vector3Int>();
        // The path is computed in the Calc state using the owner's move space. A failure here
        // cancels the attack.
        if (!GM.Inst.Grid.CalculatePath(sourceCoord, bestAttackingCoord, path, int.MaxValue, float.MaxValue, Owner.GetMoveSpace(State.Calc), State.Calc, V3IStep.VoluntaryMovement, null, Owner))
            return false;
        
        V3IStep direction = ActionGenerator.CalculateMovementV3IStep(Owner, path);
        if (ActionGenerator.TryAddMovePathToAction(Owner, path, action,
            null, ref moveStep, null, null, direction, AAnim.Move, this, TargetType.Caster) != StepAddResult.Success)
            return false;

        // The movement AP cost comes from the chosen tile's weight and is chained after the final
        // move step.
        if (Owner.TryGetAttribute<AtMoveRange>(out var moveRange, State.Calc))
        {
            int cost = moveRange.GetApCostOfRange(Owner.CalcState.accessibleArea[bestAttackingCoord].weight);
            var spendMovement = ActionStep.CreateInt(Owner, IntStep.ModifyAP, -cost);
            action.TryAddNextStep(moveStep, spendMovement);
        }

        endPathCoord = bestAttackingCoord;

        return true;
    }

    /// <summary>
    /// Produces a negative HP change on the victim, fired on the AttackFired trigger. If Damage is
    /// missing, it logs an error and returns an empty in-line step instead.
    /// </summary>
    protected virtual ActionStep CalculateDamageStep(Actor hitActor, bool skipHitAnimation = false, bool addSecondary = true)
    {
        if (TryGetStat(Stat.Damage, out int damage))
        {
            AAnim hitAnim = AAnim.None;
            var animArgs = new AAnims.AArgs();
            if (!skipHitAnimation)
            {
                HitReaction reactionType = HitReaction.Standard;
                if (TryGetStat(Stat.HitReaction, out int hitReaction))
                {
                    reactionType = (HitReaction)hitReaction;
                }

                // Hit reactions other than Standard and KnockDown leave the hit animation at None.
                switch (reactionType)
                {
                    case HitReaction.Standard:
                        hitAnim = AAnim.Damaged;
                        break;
                    case HitReaction.KnockDown:
                        hitAnim = AAnim.KnockedDown;
                        break;
                }

                if (!TryGetStat(Stat.ProjectileCount, out var projectileCount) || projectileCount <= 1)
                {
                    // Hit2 is added only when Hit1 exists and addSecondary is true.
                    if (manualPFXData.TryGetValue(VFXType.Hit1, out var pfx))
                    {
                        animArgs.pfxData0 = pfx;
                        if (addSecondary && manualPFXData.TryGetValue(VFXType.Hit2, out pfx))
                        {
                            animArgs.pfxData1 = pfx;
                        }
                    }
                }
            }

            var trigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired);
            return ActionStep.CreateInt(hitActor, IntStep.ModifyHP, -damage, trigger, hitAnim, 
                animArgs, DamageSource.Attack, this, TargetType.Victim);
        }
        else
        {
            Debug.LogError("Trying to access the damage stat when the ability doesn't have one");
            return new ActionStep(hitActor, ActionTrigger.Create(ActionTrigger.TriggerType.InLine), AAnim.None, default, null, TargetType.All);
        }
    }

    protected StepAddResult CalculateShoveStep(ActionData action, ActionStep prevStep, out ActionStep shoveStep,
                                               Actor hitActor, Vector3Int shoveDir, int shoveDistance, bool applyIfMoveFailed = true)
    {   
        // The shove direction is snapped. If it is within 30 degrees of its nearest Dir, that
        // Dir's vector is used. Otherwise the vector is normalized to a direction.
        Dir baseDir = shoveDir.ToDir();
        float angle = Vector3.Angle(baseDir.ToVector3(), shoveDir);

        shoveDir = angle > 30? shoveDir.ToNormalDirection() : baseDir.ToVector3Int();

        StepAddResult result = ActionGenerator.TryAddShoveToAction(hitActor, shoveDir, shoveDistance, action,
            prevStep, out shoveStep, hitActor.CalcState.occupyingSpace, applyIfMoveFailed, this, TargetType.Victim);
        // On success, the shove step shows the Hit1 effect and the victim's Shoved bark at
        // animation start.
        if (result == StepAddResult.Success && manualPFXData.TryGetValue(VFXType.Hit1, out var pfx))
        {
            shoveStep.animArgs.pfxData0 = pfx;
        }

        if (result == StepAddResult.Success && BM.Inst.TryGetBarkForActor(hitActor, BarkType.Defend, (int)DefendBarkType.Shoved, out int barkKey))
        {
            shoveStep.onAnimStartBarkKey = barkKey;
        }

        return result;
    }

    /// <summary>
    /// The team check needs both caster and target to have a team attribute. Friends can receive
    /// buffs and non-friends can receive debuffs. If either actor has no team attribute, nothing is
    /// applied.
    /// </summary>
    public void ApplyBuffs(ActionData action, ActionStep step, Actor actor, ActionTrigger trigger = null, bool ignoreChance = false)
    {
        bool casterIsSentinel = Owner.TryGetAttribute<AtTeam>(out var casterTeam, State.Active);
        bool targetIsSentinel = actor.TryGetAttribute<AtTeam>(out var targetTeam, State.Active);

        bool bothSentinels = casterIsSentinel && targetIsSentinel;

        bool isFriendly = bothSentinels && casterTeam.team.IsFriend(targetTeam.team);
        bool canApplyBuff = isFriendly;
        if(actor != Owner)
            canApplyBuff &= applyBuffToAllies;

        bool canApplyDebuff = !isFriendly && bothSentinels;

        // The roll is 0 to 100 inclusive and passes when it is at or below StatusChance. A chance
        // of 50 passes on rolls 0 to 50, and 100 always passes. ignoreChance skips the roll, and a
        // missing stat fails unless it is set.
        int rng = UnityEngine.Random.Range(0, 101);

        if ((TryGetStat(Stat.StatusChance, out var statusChance) && rng <= statusChance) || ignoreChance)
        {
            if (buffsToApply?.Length > 0) {
                for (int i = buffsToApply.Length - 1; i >= 0; i--)
                {
                    TemporaryAbility effectToApply = buffsToApply[i];
                    if ((canApplyBuff && effectToApply.IsBuff)
                         || (canApplyDebuff && effectToApply.IsDebuff))
                    {
                        var infectStep = ActionStep.CreateAbility(actor, AbilityStep.AddAnInstanceToActor, effectToApply,
                            trigger, AAnim.None, default(AAnims.AArgs), null, TargetType.All);
                        // Every effect is chained after the same step, so they sit side by side
                        // rather than in sequence.
                        action.TryAddNextStep(step, infectStep);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applies the inspector bark overrides to the given step whether or not the owner has a damage
    /// modifier.
    /// </summary>
    protected void TryAddOverrideBark( ActionStep step )
    {
        BarkData barks;
        if( BM.Inst.TryGetBarkData(Owner, out barks) )
        {
            if ( onAnimStartBarkOverride != AttackBarkType.None )
                step.onAnimStartBarkKey = barks.RequestBark(BarkType.Attack, (int)onAnimStartBarkOverride);

            if ( onApplyBarkOverride != AttackBarkType.None )
                step.onApplyBarkKey = barks.RequestBark(BarkType.Attack, (int)onApplyBarkOverride);

            if( onAttackFrameBarkOverride != AttackBarkType.None )
                step.onAttackFrameBarkKey = barks.RequestBark(BarkType.Attack, (int)onAttackFrameBarkOverride);
        }
    }    
    #endregion
}
