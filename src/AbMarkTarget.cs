/*
 * Marks targets by giving each targetable non-owner actor in the area an instance of
 * abilityToApply, then applying buffs after that mark step. CanTargetActor refuses actors that
 * already hold the applied ability, so marks do not stack.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "MarkTheTarget", menuName = "RID/Abilities/Commander/MarkTheTarget")]
public class AbMarkTarget : AbAttack
{
  [Header("Custom")]
  [SerializeField]
  private Ability abilityToApply;

  protected override Ability.Stat[] RequiredStats
  {
    get
    {
      return new Ability.Stat[8]
      {
        Ability.Stat.ApCost,
        Ability.Stat.ActionType,
        Ability.Stat.AbilityRange,
        Ability.Stat.AnimClip,
        Ability.Stat.TargettingAnim,
        Ability.Stat.AoERadius,
        Ability.Stat.AoERadiusMode,
        Ability.Stat.StatusChance
      };
    }
  }

  public Ability AbilityToApply => this.abilityToApply;

  public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
  {
    ActionData action = new ActionData(sourceCoord, targetCoord, this.Owner);
    // The stat value is unused; its presence only gates the area computation.
    if (this.TryGetStat(Ability.Stat.AoERadius, out int _))
      action.areaOfEffect = this.GetAreaOfEffect(sourceCoord, targetCoord);
    else
      Debug.LogError((object) "Failed to find area of effect for AbMarkTarget");
    action.LogString = this.LogString();
    ActionStep initialStep;
    if (this.AddInitialAttackStep(action, out initialStep, (ActionStep) null, false, true) == StepAddResult.Success)
    {
      this.Owner.Avatar.SetAimTarget(targetCoord);
      foreach (KeyValuePair<Vector3Int, CoordTargetInfo> keyValuePair in action.areaOfEffect)
      {
        foreach (Actor actor in GM.Inst.Grid.GetActorsAtCoord(State.Calc, keyValuePair.Key))
        {
          if (actor != this.Owner && actor.IsTargetable(State.Calc))
          {
            // Every mark step hangs off the initial step; buffs are chained only when the mark was
            // added.
            ActionStep markStep = ActionStep.CreateAbility(actor, AbilityStep.AddAnInstanceToActor, this.abilityToApply, (ActionTrigger) null);
            if (action.TryAddNextStep(initialStep, markStep) == StepAddResult.Success)
              this.ApplyBuffs(action, markStep, actor, (ActionTrigger) null);
          }
        }
      }
    }
    return action;
  }

  /// <summary>
  /// apLimit is not read. Returns false when no ability data exists for the actor in that state, or
  /// when the actor already has an ability with the applied ability's identifier.
  /// </summary>
  public override bool CanTargetActor(Actor target, State state, int apLimit = 3)
  {
    ActorAbilityData targetAbilityData;
    return GM.Inst.TryGetActorAbilityData(target, state, out targetAbilityData) && !Util.HasAbilityInList(targetAbilityData.allAbilities[state], this.abilityToApply.AbilityIdentifier);
  }

  protected override void OnSetupCustomDescription(DisplayString displayString)
  {
    // Borrows the applied ability's description; nothing is added if none is assigned.
    this.abilityToApply?.SetupCustomDescription(displayString);
  }
}
