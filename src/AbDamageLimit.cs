/*
 * Caps damage taken by the owner at damageLimit before each step runs, and shows that limit in the
 * ability description.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "DamageLimit", menuName = "RID/Abilities/Environmental/DamageLimit", order = 1)]
public class AbDamageLimit : Ability
{
    [SerializeField, Range(0,10)] private int damageLimit = 1;

    [Tooltip("If false, damage over the limit will be limited. If true, ANY damage will be set to the limit.")]
    [SerializeField] bool forceDamageLimit = false;

    public override bool IsBuff { get { return true; } }

    #region Action overrides

    public override void CopyAbility ( Ability abil )
    {
    }

    public override bool PreActionStep(ActionData action, ActionStep step)
    {
        if (step.actorValue == Owner)
        {
            if (step.GetMod(IntStep.ModifyHP) < 0)
            {
                // For example, with limit 1, a hit of -3 becomes -1 and a hit of -1 stays. With
                // forceDamageLimit set, any damage becomes -limit, so limit 2 turns -1 into -2.
                if (step.GetMod(IntStep.ModifyHP) < -damageLimit || forceDamageLimit)
                {
                    step.intValue = -damageLimit;
                }
            }
        }

        return true;
    }

    protected override void OnSetupCustomDescription(DisplayString displayString)
    {
        CommonBase<CommonUI>.Inst.ApplyFormattingManual(damageLimit, displayString, CommonUI.FormatTag.Damage);
    }

    #endregion

}
