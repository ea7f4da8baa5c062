/*
 * Reapplies an attack's buffs to the owner when an action whose source is one of the listed
 * attacks, matched by AbilityIdentifier, produces an HP step on the owner. PostActionStep runs for
 * each step and always returns true.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ForceBuffs", menuName = "RID/Abilities/Passives/AbForceDebuffsFromAbility", order = 1)]
public class AbForceBuffsFromAbility : Ability
{
    [Header("Custom")]
    [SerializeField] private Ability[] forceBuffsFromAbilities = default;

    public override void CopyAbility(Ability abil)
    {
        AbForceBuffsFromAbility abForce = (AbForceBuffsFromAbility)abil;
        
        forceBuffsFromAbilities = abForce.forceBuffsFromAbilities;
    }

    protected override Stat[] RequiredStats => new Stat[] { };

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        if (action.abilitySource != null)
        {
            // The as-cast yields null for sources that are not AbAttack, so those actions are
            // skipped.
            AbAttack attackAbility = action.abilitySource as AbAttack;

            if (attackAbility != null)
            {
                bool found = false;
                // Matching compares identifiers rather than references, so any instance or copy of
                // a listed attack counts.
                foreach(Ability ability in forceBuffsFromAbilities)
                {
                    if (attackAbility.AbilityIdentifier == ability.AbilityIdentifier)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    // makes sure this is always getting triggered by this ability, reason we need to be on the owner is due to it being several teammates can inherit this ability
                    if (step.actorValue == Owner)
                    {
                        if (step.intStep == IntStep.ModifyHP)
                        {
                            // Runs once per HP step on the owner, so an action with several such
                            // steps applies the buffs several times.
                            attackAbility.ApplyBuffs(action, step, Owner, null, true);
                        }
                    }
                }
            }
        }
        
        return true;
    }
}
