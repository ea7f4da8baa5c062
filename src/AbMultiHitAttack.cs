/*
 * Builds the action for a multi-hit attack ability that plays one animation and then damages each
 * targetable actor other than its owner standing in the area of effect. GetAction asks
 * AddInitialAttackStep for the root animation step, which carries the cost and spend steps. It
 * then chains an optional shove and a damage step from CalculateDamageStep onto that root for each
 * victim. Each damage step waits on an AttackFired trigger whose index GetTriggerIndex reads from
 * the serialized hitOrder table, chosen by the victim's place among the eight cells around the
 * owner. The animation receives the largest entry of that same table as intArg0.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "MultiAttack", menuName = "RID/Abilities/Attacks/MultiAttack", order = 1)]
public class AbMultiHitAttack : AbAttack
{
    /// <summary>
    /// One trigger index per cell around the owner, in the order GetTriggerIndex reads them:
    /// up-left, up, up-right, left, right, down-left, down, down-right. GetTriggerIndex indexes
    /// slots 0 to 7, so the serialized array needs at least eight entries.
    /// </summary>
    [SerializeField] private int[] hitOrder = new int[8];
    
    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData data = new ActionData(sourceCoord, targetCoord, Owner);

        if (TryGetStat(Ability.Stat.AoERadius, out int radius))
        {
            data.areaOfEffect = GetAreaOfEffect(sourceCoord, targetCoord);
                
        }
        else
        {
            Debug.LogError($@"Failed to find area of effect for AbAttack");
        }

        data.LogString = LogString();
        // Victims are processed only if the root step and all its cost steps were added; otherwise
        // the action is returned holding whatever steps made it in.
        if (AddInitialAttackStep(data, out ActionStep initialAttackStep) == StepAddResult.Success)
        {
            // The avatar aims at the cell one Up from the caster, not at the chosen target.
            Owner.Avatar.SetAimTarget(Util.Plus(sourceCoord, Dir.Up));

            foreach (Vector3Int area in data.areaOfEffect.Keys)
            {
                List<Actor> actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Calc, area);
                for (int i = 0; i < actorsAtCoord.Count; i++)
                {
                    Actor target = actorsAtCoord[i];
                    // The owner is skipped even when it stands inside its own area.
                    if (target != Owner && target.IsTargetable(State.Calc))
                    {
                        // Each victim's chain starts again at the root step, so the shove and
                        // damage steps of different victims are siblings under the root, not one
                        // long sequence.
                        ActionStep lastStep = initialAttackStep;

                        bool wasShove = false;
                        if (TryGetStat(Ability.Stat.ShoveStrength, out int shoveStrength) && shoveStrength != 0)
                        {
                            // For the aimed cell the shove points away from the caster; for any
                            // other cell it points away from the aimed cell. Example: caster
                            // (0,0,0), target (1,0,0), victim at (1,1,0) gives a shove vector of
                            // (0,1,0).
                            Vector3Int sourceToTargetDirNorm = area == targetCoord ? area - sourceCoord : area - targetCoord;

                            if (CalculateShoveStep(data, initialAttackStep, out ActionStep shove, target,
                                    sourceToTargetDirNorm, shoveStrength) == StepAddResult.Success)
                            {
                                lastStep = shove;
                                wasShove = true;
                            }
                        }

                        // A successful shove suppresses the hit animation, and the damage is
                        // chained after the shove rather than after the root.
                        ActionStep damage = CalculateDamageStep(target, wasShove);
                    
                        if (data.TryAddNextStep(lastStep, damage) == StepAddResult.Success)
                        {
                            // Buffs hang off the damage step and are skipped when that step could
                            // not be added.
                            ApplyBuffs(data, damage, target);
                        }
                    }
                }
            }
        }

        return data;
    }

    protected override StepAddResult AddInitialAttackStep(ActionData action, out ActionStep initialAttackStep,
        ActionStep currentStep = null, bool skipAnim = false, bool spendAttack = true)
    {
        // Stays Success when the animation is skipped, so the cost steps below still attach, under
        // currentStep.
        StepAddResult result = StepAddResult.Success;
        if (!skipAnim)
        {
            bool actionCam = false;
            // Random.Range with int bounds returns 0 to 100 inclusive, and the camera is used only
            // when the roll is below the stat, so a stat of 0 never triggers it.
            if (TryGetStat(Ability.Stat.ActionCamPercent, out int percent) && UnityEngine.Random.Range(0, 101) < percent)
            {
                actionCam = true;
            }

            // Largest hitOrder entry, never below 0; hitOrder {1,3,2,0,...} gives 3.
            int maxDelay = 0;
            for (int i = 0; i < hitOrder.Length; i++)
            {
                if (hitOrder[i] > maxDelay)
                {
                    maxDelay = hitOrder[i];
                }
            }

            AAnim anim = AAnim.MultiHitAttack;
            AAnims.AArgs argData = new AAnims.AArgs
            {
                sfxEventArg0 = abilityAAnimSFX.TryGetValue(AnimationEventType.StartFrame, out FMODSoundAsset value) ? value : default,
                pfxData2 = manualPFXData.TryGetValue(VFXType.End, out Ability.PFXData value2) ? value2 : default,
                vector3Arg0 = action.targetCoord,
                boolArg0 = actionCam,
                intArg0 = maxDelay,
                cameraShakeArg0 = TryGetStat(Ability.Stat.CameraShakeStrength, out int cameraShake) ? (CameraShakeStrength)cameraShake : default
            };
            if (TryGetStat(Ability.Stat.TargettingAnim, out int targetAnimInt))
            {
                // AimGun also passes the ability itself to the animation; AimGun and RaiseFist
                // both fill the start and mid effect slots, and any other value leaves them
                // default.
                switch ((TargettingAnim)targetAnimInt)
                {
                    case TargettingAnim.AimGun:
                        argData.abilityArg0 = this;
                        argData.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out Ability.PFXData value0) ? value0 : default;
                        argData.pfxData1 = manualPFXData.TryGetValue(VFXType.Mid, out Ability.PFXData value1) ? value1 : default;
                        break;
                    case TargettingAnim.RaiseFist:
                        argData.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out Ability.PFXData value3) ? value3 : default;
                        argData.pfxData1 = manualPFXData.TryGetValue(VFXType.Mid, out Ability.PFXData value4) ? value4 : default;
                        break;
                    default:
                        break;
                }
            }
            if (TryGetStat(Ability.Stat.AnimClip, out int clipInt))
            {
                argData.animClipArg0 = (AnimClip) clipInt;
            }

            // The root step runs in line with trigger index 1 and is attached after currentStep,
            // which GetAction leaves at its default of null.
            initialAttackStep = new ActionStep(Owner, ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, default, 1),
                anim, argData, this, TargetType.Caster);
            result = action.TryAddNextStep(currentStep, initialAttackStep);
        }
        else
        {
            // With the animation skipped, the caller's step becomes the root that the cost steps
            // attach to.
            initialAttackStep = currentStep;
        }

        // Each cost step is a child of the root, and each block runs only while every earlier
        // addition succeeded, so the first failure leaves the later steps out and is what gets
        // returned.
        if (result == StepAddResult.Success && APCost != 0)
        {
            ActionStep apCostStep =
                ActionStep.CreateInt(Owner, IntStep.ModifyAP, -APCost, null, AAnim.None, default, DamageSource.None, null);
            result = action.TryAddNextStep(initialAttackStep, apCostStep);
        }
        if (result == StepAddResult.Success && (int)EPCost != 0)
        {
            ActionStep epCostStep =
                ActionStep.CreateInt(Owner, IntStep.ModifyEP, -(int)EPCost, null, AAnim.None, default, DamageSource.None, null);
            result = action.TryAddNextStep(initialAttackStep, epCostStep);
        }

        if (result == StepAddResult.Success && IsAttack())
        {
            ActionStep attackIDBoostStep =
                ActionStep.CreateActor(Owner, ActorStep.SpendAttack, null, AAnim.None, default, null);

            result = action.TryAddNextStep(initialAttackStep, attackIDBoostStep);
        }
        if (result == StepAddResult.Success && IsUltimate())
        {
            ActionStep ultimateIDBoostStep =
                ActionStep.CreateActor(Owner, ActorStep.SpendUltimate, null, AAnim.None, default, null);

            result = action.TryAddNextStep(initialAttackStep, ultimateIDBoostStep);
        }

        return result;
    }

    /// <summary>
    /// Builds a ModifyHP step of minus the Damage stat for one victim. Standard reactions, which
    /// are also the default without a HitReaction stat, play Damaged; KnockDown plays KnockedDown;
    /// any other value, or a skipped hit animation, plays nothing.
    /// </summary>
    protected override ActionStep CalculateDamageStep(Actor hitActor, bool skipHitAnimation = false,
        bool addSecondary = true)
    {
        if (TryGetStat(Ability.Stat.Damage, out int damage))
        {
            AAnim anim = AAnim.None;
            if (!skipHitAnimation)
            {
                HitReaction reactionType = HitReaction.Standard;
                if (TryGetStat(Ability.Stat.HitReaction, out int reaction))
                {
                    reactionType = (HitReaction)reaction;
                }

                switch (reactionType)
                {
                    case HitReaction.Standard:
                        anim = AAnim.Damaged;
                        break;
                    case HitReaction.KnockDown:
                        anim = AAnim.KnockedDown;
                        break;
                    default:
                        break;
                }
            }
            AAnims.AArgs args = default;
            // The secondary hit effect is considered only when the primary one exists and
            // addSecondary is set; without a primary, ParticleType.None is requested.
            if (manualPFXData.TryGetValue(VFXType.Hit1, out Ability.PFXData value1))
            {
                args.pfxData0 = value1;
                if (addSecondary && manualPFXData.TryGetValue(VFXType.Hit2, out Ability.PFXData value2))
                {
                    args.pfxData1 = value2;
                }
            }
            else
            {
                args.particleArg0 = ParticleType.None;
            }

            // The victim's calculated position picks which AttackFired index its damage waits for,
            // tying each hit to its hitOrder slot.
            ActionTrigger attackTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, null, default,
                GetTriggerIndex(hitActor.CalcState.coord));

            return ActionStep.CreateInt(hitActor, IntStep.ModifyHP, -damage, attackTrigger, anim, args,
                DamageSource.Attack, this, TargetType.Victim);
        }

        Debug.LogError("Trying to access the damage stat when the ability doesn't have one");
        // Without a Damage stat the victim gets an empty in-line step with no animation, so
        // callers still receive a step to chain.
        return new ActionStep(hitActor, ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, default, 1), AAnim.None, default);
    }

    /// <summary>
    /// Compares the coordinate with the eight neighbours of the owner's calculated position, built
    /// from Dir offsets, and returns the matching hitOrder slot; the owner's own cell or any
    /// farther cell yields 1.
    /// </summary>
    private int GetTriggerIndex(Vector3Int coord)
    {
        Vector3Int ownerCoord = Owner.CalcState.coord;

        if (coord == Util.Plus(Util.Plus(ownerCoord, Dir.Up), Dir.Left))
        {
            return hitOrder[0];
        }
        if (coord == Util.Plus(ownerCoord, Dir.Up))
        {
            return hitOrder[1];
        }
        if (coord == Util.Plus(Util.Plus(ownerCoord, Dir.Up), Dir.Right))
        {
            return hitOrder[2];
        }
        if (coord == Util.Plus(ownerCoord, Dir.Left))
        {
            return hitOrder[3];
        }
        if (coord == Util.Plus(ownerCoord, Dir.Right))
        {
            return hitOrder[4];
        }
        if (coord == Util.Plus(Util.Plus(ownerCoord, Dir.Down), Dir.Left))
        {
            return hitOrder[5];
        }
        if (coord == Util.Plus(ownerCoord, Dir.Down))
        {
            return hitOrder[6];
        }
        if (coord == Util.Plus(Util.Plus(ownerCoord, Dir.Down), Dir.Right))
        {
            return hitOrder[7];
        }

        return 1;
    }
}
