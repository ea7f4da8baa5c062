/*
 * Rewrites any step acting on the owner whose movement kind includes Vehicle into a Run step, and
 * always returns true for the step.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NeverTransform", menuName = "RID/Abilities/Passives/NeverTransform", order = 1)]
public class AbNeverTransform : Ability
{
    public override void CopyAbility(Ability abil)
    {
        return;
    }

    public override bool PreActionStep(ActionData action, ActionStep step)
    {
        if(step.actorValue == Owner)
        {
            if(Util.Is(step.v3iStep, V3IStep.Vehicle))
            {
                step.v3iStep = V3IStep.Run;
            }
        }
        return true;
    }
}
