/*
 * Debuff that deals a fixed amount of damage to its owner each time its turn counter is
 * decremented. It removes itself right after the hit that brings the counter to 0, and it puts its
 * damage and turns into its description text.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Debuff_DoT", menuName = "RID/Abilities/Buffs/DoT", order = 1)]
public class AbDoT : TemporaryAbility
{
    /// <summary>
    /// Positive amount, negated into the ModifyHP step, so the default 2 gives -2 HP per decrement.
    /// </summary>
    [SerializeField] int damage = 2;
    public override bool IsDebuff => true;

    protected override void TurnCounterDecremented(ActionData startAction)
    {
        ActionStep takeDamageStep = ActionStep.CreateInt(Owner, IntStep.ModifyHP, -damage, null, AAnim.Damaged, default, DamageSource.DamageOverTime);
        startAction.TryAddNextStep(null, takeDamageStep);
        ShowInfo(displayName);
        //remove the ability after we deal damage
        if(turnCounter == 0)
        {
            ActionStep removeAbilityStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, this);
            startAction.TryAddNextStep(takeDamageStep, removeAbilityStep);
        }
    }

    /// <summary>
    /// The turns shown are the current remaining counter, not a starting value.
    /// </summary>
    protected override void OnSetupCustomDescription(DisplayString displayString)
    {
        CommonBase<CommonUI>.Inst.ApplyFormattingManual(damage, displayString, CommonUI.FormatTag.Damage);
        CommonBase<CommonUI>.Inst.ApplyFormattingManual(turnCounter, displayString, CommonUI.FormatTag.Turns);
    }
}
