using UnityEngine;

/*
 *
AbGodMode - Tutorial ability. Cannot be used as an action. The owner cannot lose AP nor health,
and spending attacks or ultimates is skipped.
 */

public class AbGodMode : Ability
{
    public override bool IsBuff => true;
    public override bool IsAction()
    {
        return false;
    }
    public override void CopyAbility(Ability abil)
    {
        return;
    }

    public override bool PreActionStep(ActionData action, ActionStep step)
    {
        if(step.actorValue == Owner)
        {
            // Negative HP or AP changes to the owner are set to zero. Positive changes pass
            // through unchanged.
            if(step.intStep == IntStep.ModifyHP || step.intStep == IntStep.ModifyAP)
            {
                if(step.intValue < 0)
                {
                    step.intValue = 0;
                }
            }
        }
        // Ultimate spending is cancelled for every actor, not just the owner, while attack
        // spending is cancelled only for the owner.
        if ((step.actorValue == Owner && step.actorStep == ActorStep.SpendAttack) || //don't spend attack points
            (step.actorStep == ActorStep.SpendUltimate))
        {
            step.actorStep = ActorStep.None;
        }
        return true;
    }
}
