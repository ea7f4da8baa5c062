using UnityEngine;

[CreateAssetMenu(fileName = "GainEP", menuName = "RID/Abilities/Passives/GainEP", order = 1)]
public class AbGainEP : Ability
{
    public override void CopyAbility(Ability abil)
    {
    }

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        // first checks if the because of this action, this unit is gaining EP (on damage)
        // second to see if instead this steps lost AP and has gained Ability (after wait)
        if (action.TryGetCaster(out Actor caster) && caster == Owner
            && Owner.CalcState.TryGetAttribute(out AtEPModifers atEP))
        {
            // Qualifying effects are a nonzero HP change, an added buff or debuff, or forced
            // movement of another actor.
            if (
                ((step.intStep == IntStep.ModifyHP) && (step.intValue != 0)) || 
                ((step.abilityStep == AbilityStep.AddAnInstanceToActor) &&
                (step.abilityValue.IsBuff || step.abilityValue.IsDebuff))
                || 
                ((step.v3iStep & V3IStep.InvoluntaryMovement) != 0 && step.actorValue != Owner)
                )
            {
                bool foundAttackStep = false;
                ActionStep foundAPStep = null;
                bool foundMovement = false;
                foreach(ActionStep foundStep in action.steps)
                {
                    // check if the action was caused by an attack (at most 1 attack can be done per turn)
                    if (!foundAttackStep && foundStep.actorStep == ActorStep.SpendAttack)
                    {
                        foundAttackStep = true;
                    }
                    // this is just to check how much AP was spent
                    else if (foundStep.intStep == IntStep.ModifyAP && (foundStep.intValue < 0))
                    {
                        foundAPStep = foundStep;
                    }
                    // try to find movement, if found this supersedes any other attempts to gain EP (like on damage via attacks)
                    else if (!foundMovement && foundStep.intStep == IntStep.ModifyEP && (foundStep.intValue > 0))
                    {
                        // Any positive EP step stops the attack bonus: the one that follows
                        // voluntary movement, or a bonus this action already holds.
                        foundMovement = true;
                        break;
                    }
                }

                // if found the attack step, AP stepand didn't find movement is in that same step add EP bonus
                if (foundAttackStep && !(foundAPStep is null) && !foundMovement)
                {
                    // The AP spent picks the table index, clamped to the last entry. For example,
                    // 3 AP spent gives index 2.
                    int amount = Mathf.Abs(foundAPStep.intValue) - 1;
                    amount = Mathf.Min(amount, atEP.epGainOnAttack.Length - 1);

                    ActionStep bonusEPStep = ActionStep.CreateInt(Owner, IntStep.ModifyEP, atEP.epGainOnAttack[amount]);
                    action.TryAddNextStep(step, bonusEPStep);
                }
            }
        }


        return true;
    }

    public override void PostPathAdded(ActionData action, ActionStep step)
    {
        // FIRST check is to make sure this action is caused by this actor
        // SECOND check it the action is being moved along a path (not instantly positioned)
        if (!action.GetUsesUltimateAction() && action.TryGetCaster(out Actor caster) && caster == Owner)
        {
            // THIRD this ability is the owner of the step steo (checked if grounded for this)
            if (step.actorValue == Owner && (step.v3iStep & V3IStep.VoluntaryMovement) != 0)
            {
                // FOURTH make sure that there is a path was actually created with this step
                if (((step.v3iValue?.Count ?? 0) > 0) && Owner.CalcState.TryGetAttribute(out AtEPModifers atEP) && Owner.CalcState.TryGetAttribute(out AtMoveRange atMove)
                    && Owner.CalcState.accessibleArea.TryGetValue(step.GetLastV3I(), out CoordTargetInfo coordInfo))
                {
                    // creates a bonus EP step and adds it AFTER the movement step (in the coord info func we get the ability cost from the coord, so this is the ap cost of movement)
                    int amount = Mathf.Max(atMove.GetApCostOfRange(coordInfo.weight) - 1, 0);

                    if (step.GetLastV3I() == Owner.ActiveState.coord)
                    {
                        Debug.LogError("Trying to move to the node your already on!", Owner);
                    }

                    // This clamps the index to the table, so long moves use the last entry.
                    amount = Mathf.Min(amount, atEP.epGainOnMovement.Length - 1);

                    ActionStep bonusEPStep = ActionStep.CreateInt(Owner, IntStep.ModifyEP, atEP.epGainOnMovement[amount]);
                    action.TryAddNextStep(step, bonusEPStep);
                }
            }
        }
    }
}
