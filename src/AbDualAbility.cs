 /*
  * Builds an attack that treats Transformers by side: friendly ones are healed and hostile ones
  * may be shoved and are damaged. Other actors are only shoved and damaged if they hold a
  * CoverSmall or CoverMedium ability. GetAction moves the caster in only when the range is Melee
  * and adds the opening attack step. For each targetable actor in the area it then builds a chain
  * from that step: an optional shove, an optional extra step from TryCalculateAltStep and a final
  * heal or damage step. The CalculateDamageStep override turns the Heal or Damage stat into a
  * signed HP change with matching effects, and subclasses supply the extra step by overriding
  * TryCalculateAltStep.
  */
 using System.Collections.Generic;
 using UnityEngine;

 [CreateAssetMenu(fileName = "DualAbility", menuName = "RID/Abilities/Attacks/Dual Ability", order = 2)]
    public class AbDualAbility : AbAttack
    {
        /// <summary>
        /// Hashes of the two cover ability names, computed once and matched against each
        /// non-Transformer target's abilities.
        /// </summary>
        static int coverSmallHash = "CoverSmall".GetHashCode();
        static int coverMediumHash = "CoverMedium".GetHashCode();
        protected override Stat[] RequiredStats => new Stat[]
            {
                Stat.ApCost,
                Stat.ActionType,
                Stat.TargettingMode,
                Stat.Heal,
                Stat.Damage,
                Stat.AoERadius,
                Stat.ShoveStrength,
                Stat.AbilityRange,
                Stat.AoERadiusMode,
                Stat.AnimClip,
                Stat.TargettingAnim,
                Stat.StatusChance,
                Stat.ProjectileSpeed,
                Stat.HitReaction,
                Stat.AltAnimClip,
                Stat.LeftLeanOverrideAnim,
                Stat.RightLeanOverrideAnim,
                Stat.ActionCamPercent,
            };
        public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
        {
            ActionData actionData = new ActionData(sourceCoord, targetCoord, Owner);
            var state = Owner.CalcState;

            ActionStep moveAndMeleeStep = null;
            actionData.abilitySource = this;
            // Only a Melee range moves the caster first; the opening step is then chained after
            // that move, otherwise it stands on its own.
            if (TryGetStat(Stat.AbilityRange, out AbilityRange abilityRange)
                && abilityRange == AbilityRange.Melee )
            {
                //Jet Move, Melee Attack
                if (!TryCalculateMeleeMoveIntoRangeStep(
                    sourceCoord,
                    targetCoord,
                    actionData,
                    out var newSourceCoord,
                    out var initialAnimStep)) return actionData;

                moveAndMeleeStep = initialAnimStep;
            }
            //Get AoE & Add initial steps

            if (TryGetStat(Stat.AoERadius, out int aoeRadius))
            {
                // The area uses the original source tile even when the caster moved for a melee
                // hit.
                actionData.areaOfEffect = GetAreaOfEffect(sourceCoord, targetCoord);
            }
            else
            {
                Debug.LogError("Failed to find area of effect for AbDistanceBarrier");
            }

            actionData.LogString = LogString();
            
            // Every per-target chain starts at this opening attack step; if it cannot be added the
            // action has no hits.
            if (AddInitialAttackStep(actionData, out ActionStep currentStep, moveAndMeleeStep, false) != StepAddResult.Success) return actionData;

            Owner.Avatar.SetAimTarget(targetCoord);

            //Attack Actors in AoE
            foreach (var coordEntry in actionData.areaOfEffect)
            {
                Vector3Int targetCoordInAoE = coordEntry.Key;
                List<Actor> actorsInAoESquare = GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoordInAoE);

                for (var actorIndex = 0; actorIndex < actorsInAoESquare.Count; actorIndex++)
                {
                    var targetActor = actorsInAoESquare[actorIndex];
                    if (targetActor != Owner && targetActor.IsTargetable(State.Calc))
                    {
                        // Reset for each actor, so each target's shove, extra and final steps form
                        // their own branch from the opening step.
                        moveAndMeleeStep = currentStep;
                        //Transformers can be friendly or not
                        if (Util.Is(targetActor.Team, Team.Transformers))
                        {
                            bool onSameTeam = Util.IsFriend(targetActor.Team, Owner.Team);
                            bool hasShoveStep = false;
                            //Shove


                            if (!onSameTeam)
                            {
                                if (TryGetStat(Stat.ShoveStrength, out int shoveStength) && shoveStength != 0)
                                {
                                    // The actor on the aimed tile is pushed along the
                                    // caster-to-target direction, others away from the target
                                    // tile; for source (0,0,0) and target (2,0,0), the target
                                    // actor gets (2,0,0) and an actor at (3,0,0) gets (1,0,0).
                                    Vector3Int hitDir = targetCoordInAoE == targetCoord ? targetCoordInAoE - sourceCoord : targetCoordInAoE - targetCoord;

                                    if (CalculateShoveStep(actionData,
                                            currentStep,
                                            out ActionStep shoveStep,
                                            targetActor,
                                            hitDir,
                                            shoveStength) == StepAddResult.Success)
                                    {
                                        moveAndMeleeStep = shoveStep;
                                        hasShoveStep = true;
                                    }
                                }
                            }
                            else
                            {
                                // For friendly Transformers a bark may be attached to the start of
                                // the opening step; when one is found, the apply bark key is set
                                // to -1.
                                if (BM.Inst.TryGetBarkForActor(Owner, BarkType.Attack, 40, out currentStep.onAnimStartBarkKey))
                                {
                                    currentStep.onApplyBarkKey = -1;
                                }
                            }

                            //Alt Animation Clip.

                            if (TryGetStat(Stat.AltAnimClip, out int animClipInt)
                                && animClipInt != (int)AnimClip.None)
                            {
                                // The opening step's clip is shared by all targets: a friend
                                // switches it to the alternate clip and a later enemy switches it
                                // back to the normal clip, so the last actor processed decides.
                                if (onSameTeam)
                                {
                                    currentStep.animArgs.animClipArg0 = (AnimClip)animClipInt;
                                }
                                else if ((int)currentStep.animArgs.animClipArg0 == animClipInt
                                    && TryGetStat(Stat.AnimClip, out int nonAltAnimClip) && nonAltAnimClip != (int)AnimClip.None)
                                {
                                    currentStep.animArgs.animClipArg0 = (AnimClip)nonAltAnimClip;
                                }
                            }

                            if (TryGetStat(Stat.TargettingAnim, out TargettingAnim targAnim) 
                                && targAnim == TargettingAnim.RaiseFist)
                            {
                                // With the RaiseFist targetting animation, this flag on the
                                // opening step ends up reflecting whether the last processed
                                // Transformer was friendly.
                                currentStep.animArgs.boolArg2 = onSameTeam;
                            }
                            //Alt Step

                            if (TryCalculateAltStep(onSameTeam, out ActionStep altStep))
                            {
                                if (actionData.TryAddNextStep(moveAndMeleeStep, altStep) == StepAddResult.Success)
                                {
                                    moveAndMeleeStep = altStep;
                                }
                            }

                            //Damage or Heal
                            ActionStep buffAttackStep = (onSameTeam
                                ? CalculateDamageStep(targetActor, onSameTeam)
                                : base.CalculateDamageStep(targetActor, hasShoveStep));

                            // The final step follows the last accepted step of this actor's chain;
                            // friends were given this class's heal version and enemies the base
                            // damage step, told whether a shove was added. Buffs are applied only
                            // when it is accepted.
                            if (actionData.TryAddNextStep(moveAndMeleeStep, buffAttackStep) == StepAddResult.Success)
                            {
                                ApplyBuffs(actionData, buffAttackStep, targetActor);
                            }
                        }
                        else
                        {
                            //Only damage non transformer units if they are in cover
                            if (GM.Inst.TryGetActorAbilityData(targetActor, State.Calc, out var targetActorAbilityData) &&
                                targetActorAbilityData.nonGlobalAbilities[State.Calc].Count > 0)
                            {
                                // Non-Transformer actors with neither cover ability are skipped
                                // entirely, and those that are hit get no buffs applied.
                                if (Util.HasAbilityInList(targetActorAbilityData.nonGlobalAbilities[State.Calc], coverSmallHash) ||
                                    Util.HasAbilityInList(targetActorAbilityData.nonGlobalAbilities[State.Calc], coverMediumHash))
                                {
                                    // As with hostile Transformers, an opening step still set to
                                    // the alternate clip is returned to the normal clip.
                                    if (TryGetStat(Stat.AltAnimClip, out int nonTransformerAltClip) &&
                                        nonTransformerAltClip != (int)AnimClip.None &&
                                        (int)currentStep.animArgs.animClipArg0 == nonTransformerAltClip &&
                                        TryGetStat(Stat.AnimClip, out int nonAltAnimClip) &&
                                        nonAltAnimClip != (int)AnimClip.None)
                                    {
                                        currentStep.animArgs.animClipArg0 = (AnimClip)nonAltAnimClip;
                                    }

                                    if (TryGetStat(Stat.ShoveStrength, out int shoveStength) && shoveStength != 0)
                                    {
                                        Vector3Int hitDir = targetCoordInAoE == targetCoord ? targetCoordInAoE - sourceCoord : targetCoordInAoE - targetCoord;

                                        if (CalculateShoveStep(actionData,
                                                currentStep,
                                                out ActionStep shoveStep,
                                                targetActor,
                                                hitDir,
                                                shoveStength) == StepAddResult.Success)
                                        {
                                            moveAndMeleeStep = shoveStep;
                                        }
                                    }

                                    if (TryCalculateAltStep(false, out ActionStep altStep))
                                    {
                                        if (actionData.TryAddNextStep(moveAndMeleeStep, altStep) == StepAddResult.Success)
                                        {
                                            moveAndMeleeStep = altStep;
                                        }
                                    }


                                    // Uses this class's override with onSameTeam false, so the
                                    // Damage stat is applied as negative HP.
                                    ActionStep damageStep = CalculateDamageStep(targetActor, false);
                                    actionData.TryAddNextStep(moveAndMeleeStep, damageStep);
                                }
                            }
                        }


                    }
                }
            }

            return actionData;
        }

        /// <summary>
        /// The default adds no extra step; an override that returns true with a step inserts it
        /// between the shove and the final heal or damage step.
        /// </summary>
        protected virtual bool TryCalculateAltStep(bool onSameTeam, out ActionStep altStep)
        {
            altStep = null;
            return false;
        }

        protected override ActionStep CalculateDamageStep(Actor hitActor, bool onSameTeam, bool addSecondary = true)
        {
            AAnims.AArgs animArgs;
            // Some animations made use of the opponent hit anims instead of ally.
            //  Adding this adjustment to use same node anims, gave the variable adjusting the animation called a more neutral name. 
            //  this could be a feature that is brought to the other anims as well.
            ActionStep step = ActionStep.CreateInt(
                hitActor,
                IntStep.ModifyHP,
                0,
                null,
                AAnim.None,
                new AAnims.AArgs(),
                DamageSource.Attack);

            // A missing stat leaves the change at 0; otherwise Heal is added as is and Damage is
            // negated, so Damage 4 gives -4.
            Stat abilityStat = onSameTeam ? Stat.Heal
                : Stat.Damage;

            if (TryGetStat(abilityStat, out int abilityDamage))
            {
                step.intValue = onSameTeam ? abilityDamage : -abilityDamage;
            }

            // Only enemies get the damaged reaction.
            step.SetAAnim(onSameTeam ? AAnim.None : AAnim.Damaged);

            // The instant heal effect only appears for a positive heal; every other case gets an
            // empty effect.
            animArgs = new AAnims.AArgs()
            {
                pfxData0 = (onSameTeam && step.intValue > 0) ? CommonGraphics.Inst.instantHealPFX : new PFXData()
            };

            // When the Hit1 effect is marked Friendly, it takes slot 0, the heal effect moves to
            // slot 1 and the caster is set as actorArg0.
            if (onSameTeam && step.intValue > 0 && manualPFXData.TryGetValue(VFXType.Hit1, out var originalHitPFXData) &&
                originalHitPFXData.altParticleRule == AltParticleRule.Friendly)
            {
                animArgs.pfxData1 = animArgs.pfxData0;
                animArgs.pfxData0 = originalHitPFXData;
                animArgs.actorArg0 = Owner;
            }
            
            step.animArgs = animArgs;

            return step;
        }
    }
