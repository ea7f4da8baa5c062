/*
 * Implements an overwatch attack. Using the ability only registers it in a global list; the shots
 * come later from PostActionStep, which inspects steps while a non-friendly team is current. When
 * a hostile, targetable actor enables interrupt, or makes an interruptible move that ends inside
 * Manhattan range and line of sight, PostActionStep asks ActionGenerator to build the reaction
 * attack from the AnimStep, ShoveStep, DamageStep and PostDamageStep callbacks. OnActionEnd sets
 * isActive once the registration step resolves. OnTurnStart injects a removal action when the
 * owner's team starts its turn, so the ability stays armed until then.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Overwatch", menuName = "RID/Abilities/Attacks/Overwatch", order = 2)]
public class AbOverwatch : AbAttack
{
    /// <summary>
    /// Reused buffer that GetOverwatchRange clears and passes to the grid query, so a new
    /// dictionary is not allocated on each call.
    /// </summary>
    Dictionary<Vector3Int, CoordTargetInfo> nodesInOverwatchRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    /// <summary>
    /// Buffer for the range check in CanDamageCoord, cleared before each use.
    /// </summary>
    Dictionary<Vector3Int, CoordTargetInfo> range = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    /// <summary>
    /// Holds a single entry, the coord under attack, while PostActionStep builds a reaction attack,
    /// which is why its capacity is 1.
    /// </summary>
    protected Dictionary<Vector3Int,CoordTargetInfo> overwatchAttackArea = new Dictionary<Vector3Int, CoordTargetInfo>(1, Util.V3ICOMPARER);
    /// <summary>
    /// Line-of-sight-filtered range computed in PostActionStep. Its keys also become the
    /// threatened-area indicator drawn after a successful attack.
    /// </summary>
    protected Dictionary<Vector3Int,CoordTargetInfo> postActionRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    /// <summary>
    /// True from the end of the deploying action until OnRemovedFromGlobal. It gates the aiming
    /// idle pose, CanDamageCoord, PostActionStep and retirement at turn start.
    /// </summary>
    protected bool isActive = false;
    /// <summary>
    /// Set in OnActionEnd when a removal step for this ability resolves during a non-friendly
    /// team's turn. No code in this class clears it again.
    /// </summary>
    bool triggered = false;
    [Header("SFX")]
    [SerializeField] private FMODSoundAsset hitSound;
    /// <summary>
    /// Set for each reaction attack: true when the target was caught moving rather than by an
    /// interrupt. DamageStep then skips the hit animation and attaches hit PFX instead.
    /// </summary>
    protected bool skipHitAnimation;
    protected override Ability.Stat[] RequiredStats => new Ability.Stat[] { Ability.Stat.ApCost, Ability.Stat.ActionType, Ability.Stat.TargettingMode,
        Ability.Stat.Damage, Ability.Stat.AbilityRange, Ability.Stat.AnimClip, Ability.Stat.TargettingAnim, Ability.Stat.ActionCamPercent, Ability.Stat.CameraShakeStrength,
        Ability.Stat.ProjectileSpeed, Ability.Stat.HitReaction, Ability.Stat.StatusChance, Ability.Stat.ShoveStrength, Ability.Stat.TurbineIdleAnim, Ability.Stat.TurbineMainAnim};

    public override bool StatusIconWhenActivated => true;

    /// <summary>
    /// Falls back to 0 when the AbilityRange stat is missing, and that 0 is still passed to
    /// GetRangeData by callers.
    /// </summary>
    protected int OverwatchRange
    {
        get
        {
            if (!TryGetStat(Stat.AbilityRange, out int overwatchRange))
            {
                return 0;
            }
            else
            {
                return overwatchRange;
            }
        }
    }

    public bool Triggered => triggered;

    /// <summary>
    /// Only the active flag is carried over; triggered and skipHitAnimation are not copied. The
    /// cast throws InvalidCastException if abil is not an AbOverwatch.
    /// </summary>
    public override void CopyAbility(Ability abil)
    {
        isActive = ((AbOverwatch)abil).isActive;
    }

    /// <summary>
    /// Queries from the Active state with the range mode taken from the range data. CanDamageCoord
    /// and PostActionStep instead force RangeMode.Free and add a blocker raycast, so this area can
    /// differ from the coords those checks accept.
    /// </summary>
    public override Dictionary<Vector3Int, CoordTargetInfo> GetOverwatchRange(Vector3Int sourceCoord)
    {
        if (TryGetStat(Stat.AbilityRange, out int overwatchRange))
        {
            RangeData data = CommonAbility.Inst.GetRangeData(overwatchRange);
            nodesInOverwatchRange.Clear();

            nodesInOverwatchRange = GM.Inst.Grid.GetNodesInRange(sourceCoord, nodesInOverwatchRange, manhattanDistance: data.distance,
                stateContext: State.Active, moveContext: V3IStep.VoluntaryMovement, rangeMode: data.mode, occupyingSpace: OccupySpace.Full, forceWeight: 1, ignoreActor: Owner);
            return nodesInOverwatchRange;
        }

        // A missing stat returns a fresh empty dictionary rather than the buffer.
        Debug.LogError("Failed to find overwatch range in AbOverwatch");
        return new Dictionary<Vector3Int, CoordTargetInfo>();
    }

    /// <summary>
    /// Deploying is two chained steps: the normal initial attack step, then an AddToGlobalList
    /// ability step. OnActionEnd later looks for that step to set isActive.
    /// </summary>
    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData action = new ActionData(sourceCoord, targetCoord, Owner);
        ActorState state = Owner.CalcState;

        action.LogString = LogString();

        // AddInitialAttackStep has no bark-blocking flags, so the initial step keeps its barks;
        // deploying overwatch plays its own awareness sound on the next step.
        AddInitialAttackStep(action, out ActionStep lastStep);
        ActionStep step;
        step = ActionStep.CreateAbility(Owner, AbilityStep.AddToGlobalList, this, null, AAnim.None, default);
        step.animArgs = new AAnims.AArgs()
        {
            sfxEventArg0 = CommonSounds.Inst.awarenessDeployed
        };
        action.TryAddNextStep(lastStep, step);

        return action;
    }

    /// <summary>
    /// Builds the firing animation step for a reaction attack, with an ActorEnterCoord trigger
    /// built from the caster and targetCoord. If the action has no caster, an empty step is
    /// returned and nothing is added.
    /// </summary>
    protected ActionGenerator.StepAddData AnimStep(ActionData action, ActionStep currentStep, Vector3Int targetCoord)
    {
        if(!action.TryGetCaster(out Actor caster))
        {
            return ActionGenerator.StepAddData.CreateEmptyStep();
        }
        ActionTrigger trigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, caster, targetCoord, 1);

        AnimClip preloadClip;
        // A missing AnimClip stat is logged, but the step is still built with AnimClip.None.
        if(!TryGetStat(Stat.AnimClip, out int preloadClipValue))
        {
            preloadClip = AnimClip.None;
            Debug.LogError("Failed to finded AnimClip for AbOverwatch");
        }
        else
        {
            preloadClip = (AnimClip)preloadClipValue;
        }

        ActionGenerator.StepAddData retVal = new ActionGenerator.StepAddData();
        bool actionCam = false;
        // Random.Range with int bounds excludes the maximum, so it yields 0..100. A stat of 30
        // passes for the values 0..29, which is 30 of 101 outcomes; a missing stat never enables
        // the action camera.
        if (TryGetStat(Stat.ActionCamPercent, out int actionCamPercentage) && Random.Range(0, 101) < actionCamPercentage)
        {
            actionCam = true;
        }

		// Turbine targeting swaps the ranged attack for TurbineThrash. Only in that case are the
		// turbine idle and main clips filled in below; otherwise both stay None.
		AAnim currentAnim = AAnim.RangedAttack;
		if (TryGetStat(Stat.TargettingAnim, out int targetingAnimVal)) {
			TargettingAnim targetingAnim = (TargettingAnim) targetingAnimVal;
			if (targetingAnim == TargettingAnim.Turbine) {
				currentAnim = AAnim.TurbineThrash;
			}
		}
		// ProjectileSpeed doubles as the animation speed and defaults to 1. Camera shake defaults
		// to None when its stat is missing.
		AAnims.AArgs args = new AAnims.AArgs() {
			animClipArg0 = preloadClip,
			animClipArg1 = currentAnim == AAnim.TurbineThrash && TryGetStat(Stat.TurbineIdleAnim, out AnimClip turbineIdle) ? turbineIdle : AnimClip.None,
			animClipArg2 = currentAnim == AAnim.TurbineThrash && TryGetStat(Stat.TurbineMainAnim, out AnimClip turbneMain) ? turbneMain : AnimClip.None,
			floatArg0 = TryGetStat(Stat.ProjectileSpeed, out int attackAnimSpeed) ? attackAnimSpeed : 1,
			floatArg1 = 0.1f,
			vector3Arg0 = targetCoord,
            boolArg0 = actionCam,
            cameraShakeArg0 = TryGetStat(Stat.CameraShakeStrength, out int camShake) ? (CameraShakeStrength)camShake : CameraShakeStrength.None,
        };
        SetupPFXData(ref args);
        SetupSFXData(ref args);

        retVal.step = new ActionStep(Owner, trigger, currentAnim, args, this, TargetType.Caster);

        // Passes on the actor of the step this attack follows, when that step has one.
        if(currentStep != null && currentStep.actorValue != null)
        {
            retVal.step.animArgs.actorArg0 = currentStep.actorValue;
        }

        if(BM.Inst.TryGetBarkData(Owner, out BarkData barkData))
        {
            // An override bark type takes precedence; otherwise the overwatch end bark is
            // requested when bark data exists for the owner.
            AttackBarkType barkType = onAnimStartBarkOverride == AttackBarkType.None ? AttackBarkType.Overwatch_End : onAnimStartBarkOverride;

            retVal.step.onAnimStartBarkKey = barkData.RequestBark(BarkType.Attack, (int)barkType);
        }

        retVal.result = action.TryAddNextStep(currentStep, retVal.step);

        return retVal;
    }

    /// <summary>
    /// Slots 0 and 1 come from the start and attack frame sounds, and slot 2 always carries the
    /// awareness-triggered cue. Slot 3 is filled only for turbine targeting, from the sound stored
    /// under AnimationEventType.None.
    /// </summary>
    protected override void SetupSFXData(ref AAnims.AArgs animArgs)
    {
        animArgs.sfxEventArg0 = abilityAAnimSFX.TryGetValue(AnimationEventType.StartFrame, out FMODSoundAsset sfx) ? sfx : default;
        animArgs.sfxEventArg1 = abilityAAnimSFX.TryGetValue(AnimationEventType.AttackFrame, out sfx) ? sfx : default;

        animArgs.sfxEventArg2 = CommonSounds.Inst.awarenessTriggered;

		if (TryGetStat(Stat.TargettingAnim, out int targetingAnimVal)) {
			TargettingAnim targetingAnim = (TargettingAnim) targetingAnimVal;
			if (targetingAnim == TargettingAnim.Turbine)
			{
				animArgs.sfxEventArg3 = abilityAAnimSFX.TryGetValue(AnimationEventType.None, out sfx) ? sfx : default;
			}
		}
	}

    protected override void SetupPFXData(ref AAnims.AArgs animArgs)
    {
		// Any missing VFX entry leaves its slot at the default value.
		animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out Ability.PFXData pfxData) ? pfxData : default;
		animArgs.pfxData1 = manualPFXData.TryGetValue(VFXType.Mid, out pfxData) ? pfxData : default;
        animArgs.pfxData2 = manualPFXData.TryGetValue(VFXType.End, out pfxData) ? pfxData : default;
    }

    /// <summary>
    /// Pushes the hit actor directly away from the owner. For example, an owner at (1,0,1) and a
    /// target at (3,0,2) give direction (2,0,1), with the ShoveStrength stat as the force. Without
    /// that stat, the default result with no step is returned.
    /// </summary>
    protected ActionGenerator.StepAddData ShoveStep(ActionData action, ActionStep currentStep, Actor hitActor)
    {
        ActionGenerator.StepAddData retVal = default;
        if (TryGetStat(Stat.ShoveStrength, out int shoveValue))
        {
            Vector3Int shoveDir = hitActor.CalcState.coord - Owner.CalcState.coord;
            retVal.result = CalculateShoveStep(action, currentStep, out retVal.step, hitActor, shoveDir, shoveValue, true);
        }

        return retVal;
    }

    protected ActionGenerator.StepAddData DamageStep(ActionData action, ActionStep currentStep, Actor hitActor)
    {
        ActionGenerator.StepAddData retVal = default;
        // The PFX copy below applies only to moving targets hit by a single projectile, meaning no
        // ProjectileCount stat or a count of 1 or less. Hit2 is used only when Hit1 exists.
        retVal.step = CalculateDamageStep(hitActor, skipHitAnimation);
        if (skipHitAnimation && (!TryGetStat(Stat.ProjectileCount, out int projCount) || projCount <= 1))
        {
            if (manualPFXData.TryGetValue(VFXType.Hit1, out Ability.PFXData pfxData))
            {
                retVal.step.animArgs.pfxData0 = pfxData;
                if (manualPFXData.TryGetValue(VFXType.Hit2, out pfxData))
                {
                    retVal.step.animArgs.pfxData1 = pfxData;
                }
            }
        }

        retVal.result = action.TryAddNextStep(currentStep, retVal.step);
        // The hit sound is written onto the step after it is added. It replaces sfxEventArg0 only
        // when the asset is valid.
        if (hitSound.IsValid)
        {
            retVal.step.animArgs.sfxEventArg0 = hitSound;
        }

        return retVal;
    }

    /// <summary>
    /// Applies buffs to the primary target and adds no step of its own. The null step with Success
    /// lets the attack chain finish normally. AbOverwatchWithBounce overrides this to add bounce
    /// hits.
    /// </summary>
    protected virtual ActionGenerator.StepAddData PostDamageStep(ActionData action, ActionStep currentStep, Actor hitActor)
    {
        ApplyBuffs(action, currentStep, hitActor, null);

        ActionGenerator.StepAddData retVal = new ActionGenerator.StepAddData();
        retVal.step = null;
        retVal.result = StepAddResult.Success;

        return retVal;
    }

    public override void OnActionEnd(ActionData action)
    {
        // Re-arming is ignored while already active. While inactive, an AddToGlobalList step arms
        // the ability and ends the scan whether or not an overhead UI exists.
        if (!isActive)
        {
            foreach (ActionStep abStep in action.steps)
            {
                // Only steps made by this owner for an ability with the same identifier count, so
                // steps from other actors or abilities are skipped.
                if (Owner == abStep.actorValue && (int)AbilityIdentifier == abStep.abilityValue?.AbilityIdentifier)
                {
                    if (abStep.abilityStep == AbilityStep.AddToGlobalList)
                    {
                        isActive = true;
                        if (Owner.TryGetOverheadUI(out UIActorOverheadPanel ui))
                        {
                            break;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else if (abStep.abilityStep == AbilityStep.RemoveFromGlobal)
                    {
                        // A removal during a non-friendly team's turn marks the overwatch as
                        // triggered and ends the scan. A removal during a friendly turn is
                        // ignored, and the scan continues.
                        if (GM.Inst.TryGetCurrentTeam(out TeamData teamData) && !Util.IsFriend(teamData.team, Owner.Team))
                        {
                            if (Owner.Team.Is(Team.Computer))
                            {
                                GM.Inst.AutoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.OverwatchDanger);
                            }
                            triggered = true;
                            return;
                        }
                    }
                }
            }
        }
    }

	public override void OnRemovedFromGlobal()
	{
		isActive = false;
    }

    /// <summary>
    /// Expires the overwatch when the owner's team starts its turn, by injecting a standalone
    /// action that holds one RemoveFromGlobal step for this ability.
    /// </summary>
    public override void OnTurnStart(Team team)
    {
        if (isActive && Owner.TryGetAttribute<AtTeam>(out AtTeam atTeam) && team == atTeam.team)
        {
            ActionData retireData = ActionData.Create(Owner, default, default);
            ActionStep retireAction = ActionStep.CreateAbility(Owner, AbilityStep.RemoveFromGlobal, this);
            retireData.TryAddNextStep(null, retireAction);

            GM.Inst.InjectAction(retireData, true);
        }
    }

    public override bool OnGetIdleAnim(ref AnimClip targetIdle)
    {
        if (isActive)
        {
            targetIdle = AnimClip.AimIdle_Loop;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reports whether an active overwatch would shoot a hostile target standing on coord. Both
    /// actors need team attributes in the Calc state, and coord must lie in Free-mode Manhattan
    /// range with no blocker hit by the raycast. It returns false when inactive or when the target
    /// is null.
    /// </summary>
    public override bool CanDamageCoord(Vector3Int coord, Actor target)
    {
        if (isActive && target != null && target.TryGetAttribute<AtTeam>(out AtTeam aTeam, State.Calc) &&
            Owner.TryGetAttribute<AtTeam>(out AtTeam owTeam, State.Calc) && !Util.IsFriend(owTeam.team, aTeam.team))
        {
            RangeData owRange = CommonAbility.Inst.GetRangeData(OverwatchRange);

            range.Clear();
            range = GM.Inst.Grid.GetNodesInRange(Owner.CalcState.coord, range, manhattanDistance: owRange.distance, moveContext: V3IStep.VoluntaryMovement,
                occupyingSpace: OccupySpace.Full, rangeMode: RangeMode.Free, ignoreActor: Owner, forceWeight: 1);

            range = GM.Inst.Grid.RaycastBlockersInRange(Owner.CalcState.coord, range, Owner.ActiveState.occupyingSpace, owTeam.team);

            if (range.ContainsKey(coord))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true on every path; its real effect is adding steps after the given step. It acts
    /// only while active and while a team unfriendly to the owner is current.
    /// </summary>
    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        if (isActive && GM.Inst.TryGetCurrentTeam(out TeamData currentTeam) && !Util.IsFriend(Owner.Team, currentTeam.team))
        {
            //If Overwatch is dead retire
            if (Owner.TryGetAttribute(out AtHP hp, State.Calc) && hp.HP == 0)
            {
                // A dead owner appends its own removal step after the current step instead of
                // attacking.
                ActionStep retireStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveFromGlobal, this);
                int result = (int)action.TryAddNextStep(step, retireStep);

                return true;
            }


            // The range distance gates the cheap Manhattan check below before the grid query runs.
            RangeData owRange = CommonAbility.Inst.GetRangeData(OverwatchRange);

            if (!TryGetStat(Stat.AbilityRange, out int sight)) {
                Debug.LogError("Failed to find area of effect for AbOverwatch");
            }

            //Check if our step was interruptable (or a move) and if the actor is hostile to us
            if ((step.actorStep == ActorStep.EnableInterrupt || (step.v3iStep & V3IStep.VoluntaryMovement) != 0
                && step.actorValue.CalcState.canBeInterrupted && step.v3iValue.Count > 1) 
                && !Util.IsFriend(Owner.Team, step.actorValue.Team) && step.actorValue.IsTargetable(State.Calc))
            {
                //Grab the last coord of the step if it is a move, or the coord of the actor if it's not a move
                Vector3Int attackCoord = Util.NULL_V3I;
                // Because && binds tighter than ||, the condition above reads: EnableInterrupt, OR
                // (voluntary move AND interruptible AND more than one coord). The hostility and
                // targetability checks apply to both cases. An interrupt attacks the actor's
                // current coord; a move attacks the last coord of its path.
                if (step.actorStep == ActorStep.EnableInterrupt)
                {
                    attackCoord = step.actorValue.CalcState.coord;
                }
                else if (step.actorValue.CalcState.canBeInterrupted && step.GetV3ICount(V3IStep.None) > 1)
                {
                    attackCoord = step.GetLastV3I();
                }

                //Check if the attack is going to be made outside of our SightRange
                Vector3Int dist = attackCoord - Owner.CalcState.coord;
                // Only x and z are counted, so height never puts a target out of range. For
                // example, a delta of (2,5,-1) gives distance 3.
                if (Mathf.Abs(dist.x) + Mathf.Abs(dist.z) > owRange.distance)
                {
                    return true;
                }

                //Make sure we have not been buffed into not being able to attack our target
                //With ability range
                postActionRange.Clear();
                // Mirrors the Free-mode query and blocker raycast in CanDamageCoord. The attack
                // only proceeds when attackCoord survives both.
                postActionRange = GM.Inst.Grid.GetNodesInRange(Owner.CalcState.coord, postActionRange, manhattanDistance: owRange.distance,
                    moveContext: V3IStep.VoluntaryMovement, occupyingSpace: OccupySpace.Full, rangeMode: RangeMode.Free,
                    ignoreActor: Owner, forceWeight: 1);

                postActionRange = GM.Inst.Grid.RaycastBlockersInRange(Owner.CalcState.coord, postActionRange, Owner.ActiveState.occupyingSpace, Owner.Team);

                if (postActionRange.ContainsKey(attackCoord))
                {
                    overwatchAttackArea.Clear();
                    overwatchAttackArea.Add(attackCoord, default);

                    skipHitAnimation = !(step.actorStep == ActorStep.EnableInterrupt); //Skip the hit animation for a base move. We manually set it with the PFXStep

                    // The shove callback stays null unless ShoveStrength is positive, so a
                    // strength of 0 adds no shove step.
                    System.Func<ActionData, ActionStep, Actor, ActionGenerator.StepAddData> shoveStep = null;
                    if (TryGetStat(Stat.ShoveStrength, out int shoveStrength) && shoveStrength > 0)
                    {
                        shoveStep = ShoveStep;
                    }

                    // ActionGenerator receives the callbacks for the animation, optional shove,
                    // damage and post-damage steps. Only a result of 0 is treated as success
                    // below.
                    int attackResult = (int)ActionGenerator.TryAddOverwatchAttackStep(this, Owner, action, step,
                        attackCoord, overwatchAttackArea, AnimStep, shoveStep, DamageStep, PostDamageStep);
                    if (attackResult == 0)
                    {
                        //Convert the attackee's move step to be a run if they're in a vehicle
                        if (step.v3iStep == V3IStep.Vehicle && step.actorValue.CalcState.canBeInterrupted && step.GetV3ICount(V3IStep.None) > 1)
                        {
                            step.v3iStep = V3IStep.Run;
                        }

                        // The danger tutorial is shown only for computer-team overwatches, the
                        // same condition under which OnActionEnd dismisses it.
                        if (Owner.Team.Is(Team.Computer))
                        {
                            GM.Inst.AutoTutorial.TryShowOverwatchDangerTutorial();
                        }

                        //Do an indicator showing the threatened range + which coord is under attack
                        ActionStep indicatorStep = ActionStep.CreateVisualStep(Owner, VisualStep.DrawCalcAoE, new List<Vector3Int>(postActionRange.Keys),
                            Icon.Overwatch, CommonGraphic.Default, lifespan: UIGridIcons.LifeSpan.SelectionPhase);
                        action.TryAddNextStep(step, indicatorStep);

                        // The area marker lasts through the selection phase, while the danger icon
                        // on the attacked coord lasts only through the pre-selection phase.
                        indicatorStep = ActionStep.CreateVisualStep(Owner, VisualStep.DrawCalcIcon, attackCoord, Icon.Attack, CommonGraphic.Danger,
                            lifespan: UIGridIcons.LifeSpan.PreSelectionPhase);
                        action.TryAddNextStep(step, indicatorStep);
                    }
                }
            }
        }

        return true;
    }

}
