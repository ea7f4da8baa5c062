/*
 * Debug attack whose action, after the initial attack step, takes 3 HP from the owner and then
 * adds ten separate +1 HP steps with no previous step given, to exercise steps not chained to
 * others. Source and target are both zero rather than the coords passed in.
 */
using UnityEngine;
[CreateAssetMenu (fileName = "UnchainedStepTest", menuName = "RID/Abilities/Debug/Unchained Step Test")]
public class AbUnchainedStepTest : AbAttack
{
    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData defendAction = ActionData.Create(Owner, Vector3Int.zero, Vector3Int.zero);
        ActionStep initialAttackStep = null;
        if (AddInitialAttackStep(defendAction, out initialAttackStep, null, false, true) == StepAddResult.Success)
        {
            ActionStep firstStep = ActionStep.CreateInt(Owner, IntStep.ModifyHP, -3);
            defendAction.TryAddNextStep(initialAttackStep, firstStep, true, false);
            for (int i = 0; i < 10; i++)
            {
                ActionStep someStep = ActionStep.CreateInt(Owner, IntStep.ModifyHP, 1);
                defendAction.TryAddNextStep(null, someStep);
            }
        }
        return defendAction;
    }
}
