/*
 * Acts as a dual-effect ability that always counts as self-damaging. Its alt step is a ModifyHP
 * change whose stat and sign depend on whether the target is on the caster's team.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "LifeSwap", menuName = "RID/Abilities/Attacks/LifeSwap", order = 1)]
public class AbLifeSwap : AbDualAbility
{
  protected override Ability.Stat[] RequiredStats
  {
    get
    {
      return new Ability.Stat[16]
      {
        Ability.Stat.ApCost,
        Ability.Stat.ActionType,
        Ability.Stat.TargettingMode,
        Ability.Stat.Heal,
        Ability.Stat.AltHeal,
        Ability.Stat.Damage,
        Ability.Stat.AoERadius,
        Ability.Stat.ShoveStrength,
        Ability.Stat.AbilityRange,
        Ability.Stat.AoERadiusMode,
        Ability.Stat.AnimClip,
        Ability.Stat.AltAnimClip,
        Ability.Stat.TargettingAnim,
        Ability.Stat.StatusChance,
        Ability.Stat.ProjectileSpeed,
        Ability.Stat.ActionCamPercent
      };
    }
  }

  public override bool IsSelfDamaging => true;

  protected override bool TryCalculateAltStep(bool onSameTeam, out ActionStep altStep)
  {
    // Starts at 0 and always returns true, so a missing stat yields a zero change rather than no
    // step. With Heal 5 against another team the value is 5; with AltHeal 3 on the same team it is
    // -3.
    altStep = ActionStep.CreateInt(this.Owner, IntStep.ModifyHP, 0, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), DamageSource.None, (Ability) null, global::TargetType.All);
    int outVal;
    if (this.TryGetStat(onSameTeam ? Ability.Stat.AltHeal : Ability.Stat.Heal, out outVal))
      altStep.intValue = onSameTeam ? -outVal : outVal;
    return true;
  }
}
