/*
 * Changes the damage its owner receives by a signed amount for a limited time; positive values
 * reduce incoming damage and negative values raise it. PreActionStep rewrites each qualifying
 * HP-loss step before it applies and records that it did so. With the int.MaxValue setting,
 * OnActionEnd then injects an action that removes the ability once it has absorbed damage, so it
 * acts as a single-action shield. OnTurnStart plays a start bark on the owner's team turn.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Buff_IncomingDamage", menuName = "RID/Abilities/Buffs/IncomingDamage", order = 1)]
public class AbIncomingDamageMod : TemporaryAbility
{
    [SerializeField][Tooltip("Negative is more damage")]int damageMod = 1;
    public int DamageMod => damageMod;

    /// <summary>
    /// A mod of 0 counts as a buff.
    /// </summary>
    public override bool IsBuff => damageMod >= 0;
    public override bool IsDebuff => damageMod < 0;

    /// <summary>
    /// Set once any damage step has been changed. CopyAbility carries it over, and OnActionEnd
    /// reads it from the calculated-state instance.
    /// </summary>
    public bool HasAffectedDamage { get; private set; }

    public override void CopyAbility( Ability abil ) 
    {
        var dr = abil as AbIncomingDamageMod;
        base.turnCounter = dr.turnCounter;
        this.HasAffectedDamage = dr.HasAffectedDamage;
    }

    public override bool PreActionStep( ActionData action, ActionStep step )
    {
        // Impact and Mission damage are modified only when damageMod is -1 or lower, so protective
        // values leave those sources alone while penalties apply to all damage.
        if( step.actorValue == Owner && step.GetMod(IntStep.ModifyHP) < 0 
        && (step.damageSource != DamageSource.Impact && step.damageSource != DamageSource.Mission || damageMod <= -1))
        {
            int oldValue = step.intValue;
            // Clamped at 0 so a reduction never turns into healing. For damage of -3, mod 1 gives
            // -2, mod 5 gives 0, and mod -1 gives -4.
            step.intValue = Mathf.Min(step.intValue + damageMod, 0);
            HasAffectedDamage = true;
            step.debugStr += $"Modified damage - Old: {oldValue} New: {step.intValue}";

            if (damageMod == int.MaxValue && BM.Inst.TryGetBarkForActor(Owner, BarkType.Buff, (int)BuffBarkType.Invincible_Hit, out int barkData))
                step.onApplyBarkKey = barkData;
        }

        return true;
    }

    public override void OnActionEnd( ActionData action ) 
    {

        // The flag is checked on the instance held in the calculated state, not on this object.
        if (damageMod == int.MaxValue && GM.Inst.TryGetActorAbilityData(Owner, State.Calc, out var abilData))
        {
            if(Util.HasAbilityInList(abilData.allAbilities[(int)State.Calc], AbilityIdentifier, out var hasDmgStatus) && ((AbIncomingDamageMod)hasDmgStatus).HasAffectedDamage)
            {
                var destroyAction = ActionData.Create(Owner, Vector3Int.zero, Vector3Int.zero);
                var destroy = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, this);
                destroyAction.TryAddNextStep(null, destroy);
                
                GM.Inst.InjectAction(destroyAction);
            }
        }
    }

    protected override void OnSetupCustomDescription( DisplayString displayString )
    {
        CommonBase<CommonUI>.Inst.ApplyFormattingManual( damageMod, displayString, CommonUI.FormatTag.Damage );
        CommonBase<CommonUI>.Inst.ApplyFormattingManual( turnCounter, displayString, CommonUI.FormatTag.Turns );
    }

    public override void OnTurnStart(Team team)
    {
        base.OnTurnStart(team);

        if (Owner.Team == team && BM.Inst.TryGetBarkData(Owner, out var barkData))
        {
            int barkKey = -1;
            if (IsDebuff)
            {
                barkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Defense_Drop_Start);
            }
            else
            {
                // For a buff, values above 1 choose the mission-damage bark, and 0 or 1 choose the
                // invincible bark.
                BuffBarkType buffBarkType = damageMod > 1 ? BuffBarkType.ImmuneToMissionDamage : BuffBarkType.Invincible;
                barkKey = barkData.RequestBark(BarkType.Buff, (int)buffBarkType);
            }
            CommonBase<CommonVO>.Inst.TryPlayBark(barkKey, Owner);

        }
    }
}
