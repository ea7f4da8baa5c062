/*
 * Returns false for steps on the owner flagged as involuntary movement, and turns a knocked-down
 * animation on it into a plain damaged one.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Sturdy", menuName = "RID/Abilities/Passives/Sturdy", order = 5)]
public class AbSturdy : Ability
{
    public override bool IsBuff => true;
    public override void CopyAbility(Ability abil)
    {
    }

    public override bool PreActionStep(ActionData action, ActionStep step)
    {
        if(step.actorValue != null && step.actorValue == Owner)
        {
            if (Util.Is(step.v3iStep, V3IStep.InvoluntaryMovement))
            {
                return false;
            }
            else if(step.AAnimId == AAnim.KnockedDown)
            {
                step.SetAAnim(AAnim.Damaged);
                return true;
            }
        }
        return true;
    }
}
