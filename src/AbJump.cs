/*
 * Moves the owner by a jump from its coord to a chosen node in range. GetRange fills a reused node
 * map from the AbilityRange stat's range data. GetAction checks that the owner can move and that
 * the target is a valid, non-blocking ground node. It then chains an AP charge, BlockMovement, a
 * Jump step over the two-coord path, and UnblockMovement.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Jump", menuName = "RID/Abilities/Commander/Jump")]
public class AbJump : Ability
{
  [Header("Misc")]
  [SerializeField]
  private float jumpTime = 1f;
  /// <summary>
  /// Reused by GetRange; cleared and refilled on each call and returned directly, so a later call
  /// replaces what an earlier caller received.
  /// </summary>
  private Dictionary<Vector3Int, CoordTargetInfo> nodesInRange = new Dictionary<Vector3Int, CoordTargetInfo>((IEqualityComparer<Vector3Int>) Util.V3ICOMPARER);

  protected override Ability.Stat[] RequiredStats
  {
    get
    {
      return new Ability.Stat[3]
      {
        Ability.Stat.ApCost,
        Ability.Stat.ActionType,
        Ability.Stat.AbilityRange
      };
    }
  }

  /// <summary>
  /// Nothing to copy; the node map is rebuilt on each GetRange.
  /// </summary>
  public override void CopyAbility(Ability abil)
  {
  }

  public override Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
  {
    int outVal;
    if (this.TryGetStat(Ability.Stat.AbilityRange, out outVal))
    {
      Ability.RangeData rangeData = CommonBase<CommonAbility>.Inst.GetRangeData(outVal);
      this.nodesInRange.Clear();
      this.nodesInRange = GM.Inst.Grid.GetNodesInRange(sourceCoord, this.nodesInRange, rangeData.distance, float.MaxValue, State.Active, default(OccupySpace), V3IStep.VoluntaryMovement, rangeData.mode, 1, this.Owner);
      return this.nodesInRange;
    }
    // Without an AbilityRange stat, logs and falls back to the base range.
    Debug.LogError((object) "Failed to find ability range in AbAttack");
    return base.GetRange(sourceCoord);
  }

  public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
  {
    ActionData actionData = ActionData.Create(this.Owner, sourceCoord, targetCoord);
    // If any check fails, the returned action holds no steps.
    if (this.Owner.CanMove && GM.Inst.Grid.IsCoordValidNode(targetCoord) && !GM.Inst.Grid.IsCoordBlocking(targetCoord, OccupySpace.Ground, State.Active, V3IStep.VoluntaryMovement))
    {
      // Tracks the last step that was added; if the AP step fails, BlockMovement becomes the
      // chain's first step.
      ActionStep nextStep = (ActionStep) null;
      int outVal;
      if (this.TryGetStat(Ability.Stat.ApCost, out outVal))
      {
        // AP is charged as a negative ModifyAP delta, e.g. a cost of 2 is sent as -2.
        ActionStep actionStep = ActionStep.CreateInt(this.Owner, IntStep.ModifyAP, -outVal, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), DamageSource.None, (Ability) null, global::TargetType.All);
        if (actionData.TryAddNextStep((ActionStep) null, actionStep) == StepAddResult.Success)
          nextStep = actionStep;
      }
      ActionStep actionStep1 = ActionStep.CreateActor(this.Owner, ActorStep.BlockMovement, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), (Ability) null, global::TargetType.All);
      if (actionData.TryAddNextStep(nextStep, actionStep1) == StepAddResult.Success)
        nextStep = actionStep1;
      // The jump path is exactly two coords, start and landing.
      List<Vector3Int> vector3IntList = new List<Vector3Int>(2);
      vector3IntList.Add(sourceCoord);
      vector3IntList.Add(targetCoord);
      AAnims.AArgs args = new AAnims.AArgs()
      {
        floatArg0 = this.jumpTime
      };
      Ability.PFXData pfxData;
      // Missing start or end effects fall back to a default PFXData.
      args.pfxData0 = this.manualPFXData.TryGetValue(VFXType.Start1, out pfxData) ? pfxData : new Ability.PFXData();
      args.pfxData1 = this.manualPFXData.TryGetValue(VFXType.End, out pfxData) ? pfxData : new Ability.PFXData();
      ActionStep actionStep2 = ActionStep.CreateV3I(this.Owner, V3IStep.Jump, vector3IntList, (ActionTrigger) null, AAnim.Jump, args, (Ability) this, global::TargetType.Caster);
      if (actionData.TryAddNextStep(nextStep, actionStep2) == StepAddResult.Success)
        nextStep = actionStep2;
      // Ends with UnblockMovement, following the BlockMovement step queued before the jump.
      ActionStep actionStep3 = ActionStep.CreateActor(this.Owner, ActorStep.UnblockMovement, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), (Ability) null, global::TargetType.All);
      actionData.TryAddNextStep(nextStep, actionStep3);
    }
    return actionData;
  }
}
