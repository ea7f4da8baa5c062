/*
 * Builds a melee attack that first moves the caster into range. It then hits every targetable
 * actor in its area with normal damage, an energy drain and a heal for the caster. All of these
 * steps hang off the opening attack step, and buffs are applied to each actor whose damage step
 * was accepted.
 */
using System.Collections.Generic;
using UnityEngine;
 [CreateAssetMenu(fileName = "AxeSlash", menuName = "RID/Abilities/Attacks/AxeSlash", order = 2)]
    public class AbAxeSlash : AbAttack
    {
        [Header("Custom")]
        [SerializeField] private int epDamage = 3;
        /// <summary>
        /// Added to the caster once per actor hit, so with the default 3 and two actors hit the
        /// caster gains 6 HP.
        /// </summary>
        [SerializeField] private int healAmount = 3;

        public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
        {
            ActionData abilityActionData = new ActionData(sourceCoord, targetCoord, Owner);
            var state = Owner.CalcState;

            abilityActionData.LogString = LogString();

            //Jet Move, Melee Attack
            if (!TryCalculateMeleeMoveIntoRangeStep(
                sourceCoord,
                targetCoord,
                abilityActionData,
                out var newSourceCoord,
                out var initialAnimStep)) return abilityActionData;

            //Get AoE & Add initial steps
            if (TryGetStat(Stat.AoERadius, out int aoeRadius))
            {
                abilityActionData.areaOfEffect = GetAreaOfEffect(newSourceCoord, targetCoord);
            }
            else
            {
                Debug.LogError("Failed to find area of effect for AbAxeSlash");
            }

            // If the opening attack step cannot be added, the action is returned without any hits.
            if (AddInitialAttackStep(abilityActionData, out ActionStep currentStep, initialAnimStep) != StepAddResult.Success) return abilityActionData;

            //Attack Actors in AoE
            foreach (var coordEntry in abilityActionData.areaOfEffect)
            {
                Vector3Int targetAtCoord = coordEntry.Key;
                List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetAtCoord);
                foreach (Actor actor in actors)
                {
                    if (actor != Owner && actor.IsTargetable(State.Calc))
                    {
                        ActionStep damageStep = CalculateDamageStep(actor);

                        if (abilityActionData.TryAddNextStep(currentStep, damageStep) == StepAddResult.Success)
                        {
                            // The EP and heal steps are only built after the damage step is
                            // accepted, and their own add results are not checked.
                            ActionStep epStep = ActionStep.CreateInt(actor, IntStep.ModifyEP, -epDamage);

                            abilityActionData.TryAddNextStep(currentStep, epStep);

                            ActionStep healStep = ActionStep.CreateInt(Owner, IntStep.ModifyHP, healAmount);

                            abilityActionData.TryAddNextStep(currentStep, healStep);
                            ApplyBuffs(abilityActionData, damageStep, actor);
                        }
                    }
                }
            }

            return abilityActionData;
        }

    }
