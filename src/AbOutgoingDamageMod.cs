/*
 * Changes the damage dealt by its owner's attacks by a signed amount for a limited time; negative
 * values add damage and positive values reduce it. It only changes HP-loss steps with
 * DamageSource.Attack in actions whose caster is the owner, and only when the owner has an AtTeam
 * attribute in its active state. OnTurnStart plays a surge or drop bark on the owner's team turn.
 */
using UnityEngine;

[CreateAssetMenu( fileName = "Buff_OutgoingDamage", menuName = "RID/Abilities/Buffs/OutgoingDamage", order = 1 )]
public class AbOutgoingDamageMod : TemporaryAbility 
{
    [SerializeField][Tooltip("Negative is more damage")] int damageMod = 1;

    /// <summary>
    /// A mod of 0 counts as a buff.
    /// </summary>
    public override bool IsBuff => damageMod <= 0;
    public override bool IsDebuff => damageMod > 0;

    public override bool PreActionStep( ActionData action, ActionStep step )
    {
        if (action.TryGetCaster(out Actor caster) && caster == Owner
            && step.GetMod(IntStep.ModifyHP) < 0 
            && step.damageSource == DamageSource.Attack 
            && Owner.TryGetAttribute( out AtTeam team, State.Active ) )
        {
            int oldValue = step.intValue;
            // Added without a floor. For damage of -3, mod -1 gives -4 and mod 1 gives -2.
            step.intValue = step.intValue + damageMod;
            step.debugStr += $"Modified damage - Old: {oldValue} New: {step.intValue}";
        }

        return true;
    }

    protected override void OnSetupCustomDescription( DisplayString displayString )
    {
        // Shows only the magnitude, so +2 and -2 read the same here.
        CommonBase<CommonUI>.Inst.ApplyFormattingManual( Mathf.Abs(damageMod), displayString, CommonUI.FormatTag.Damage );
        CommonBase<CommonUI>.Inst.ApplyFormattingManual( turnCounter, displayString, CommonUI.FormatTag.Turns );
    }

    public override void OnTurnStart(Team team)
    {
        base.OnTurnStart(team);

        if (Owner.Team == team && BM.Inst.TryGetBarkData(Owner, out var barkData))
        {
            // The bark follows the buff or debuff sign of damageMod.
            var bark = IsBuff ? BuffBarkType.Attack_Surge_Start : BuffBarkType.Attack_Drop_Start;
            int barkKey = barkData.RequestBark(BarkType.Buff, (int)bark);
            CommonBase<CommonVO>.Inst.TryPlayBark(barkKey, Owner);

        }
    }
}
