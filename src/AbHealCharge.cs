/*
 * Heals its owner on each turn tick of a charge. Every decrement appends an HP change step, using
 * the Heal stat and the shared heal effect, to the action that started the tick, and then the base
 * countdown logic runs. The description reads a separate serialized display value rather than the
 * stat.
 */
using UnityEngine;

[CreateAssetMenu( fileName = "Charge_Heal", menuName = "RID/Abilities/Charge/Heal", order = 1 )]
public class AbHealCharge : AbCharging
{
    /// <summary>
    /// Used only in the description text. The applied heal comes from Stat.Heal, and changing one
    /// does not change the other.
    /// </summary>
    [SerializeField][HideInInspector] private int DISPLAYONLY_Heal = 1;

    protected override Ability.Stat[] RequiredStats 
    {
        get { return new Ability.Stat[] { Stat.Heal }; }
    }

    protected override void TurnCounterDecremented( ActionData startAction )
    {
        // If the owner lacks the stat, no heal step is added, but the countdown still advances.
        if (TryGetStat( Stat.Heal, out int heal))
        {
            var healStep = ActionStep.CreateInt( Owner, IntStep.ModifyHP, heal );
            healStep.animArgs = new AAnims.AArgs()
            {
                pfxData0 = CommonBase<CommonGraphics>.Inst.healPFX,
            };
            // Added to the tick's own action so the heal plays within that tick.
            startAction.TryAddNextStep(null, healStep);
        }

        base.TurnCounterDecremented( startAction );
    }


    protected override void OnSetupCustomDescription( DisplayString displayString )
    {
        CommonBase<CommonUI>.Inst.ApplyFormattingManual( turnCounter, displayString, CommonUI.FormatTag.Turns );
        CommonBase<CommonUI>.Inst.ApplyFormattingManual( DISPLAYONLY_Heal, displayString, CommonUI.FormatTag.Heal);
    }
}
