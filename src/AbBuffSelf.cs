/*
 * Applies the ability's configured buffs to the caster alone, attaching them to a single opening
 * attack step. No damage step is added here, and the target coordinate only goes into the action
 * data. The description is assembled from each buff's own custom description.
 */
using UnityEngine;

    [CreateAssetMenu(fileName = "BuffSelf", menuName = "RID/Abilities/Attacks/BuffSelf", order = 1)]
    public class AbBuffSelf : AbAttack
    {
        protected override Stat[] RequiredStats => new Stat[]
        {
            Stat.ApCost,
            Stat.EpCost,
            Stat.ActionType,
            Stat.AbilityRange,
            Stat.AnimClip,
            Stat.TargettingAnim,
            Stat.ActionCamPercent,
            Stat.StatusChance,
            Stat.TargettingMode // applies to which target
        };

        /// <summary>
        /// Left empty, so copying from another ability changes nothing here.
        /// </summary>
        public override void CopyAbility(Ability abil)
        {
        }

        public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
        {
            ActionData abilityActionData = new ActionData(sourceCoord, targetCoord, Owner);

            // Without the opening step there is nothing to attach buffs to, so the empty action is
            // returned.
            if (AddInitialAttackStep(abilityActionData, out ActionStep firstStep, null, true) != StepAddResult.Success) return abilityActionData;

            //Attack Actors in AoE
            ApplyBuffs(abilityActionData, firstStep, Owner);

            return abilityActionData;
        }

        protected override void OnSetupCustomDescription(DisplayString displayString)
        {
            foreach (TemporaryAbility buffToApply in buffsToApply)
            {
                buffToApply.SetupCustomDescription(displayString);
            }
        }
    }
