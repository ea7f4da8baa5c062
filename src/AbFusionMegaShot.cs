/*
 * Runs a two-turn charged area shot. GetAction only prepares the shot: it stores the source and
 * target coords and the area in aoeList, and chains these steps: a setup animation, adding this
 * ability to the global list, blocking the owner's movement, granting the invulnerable ability,
 * and drawing a danger area over the coords. OnActionEnd turns on isCharging when it sees that add
 * step. After that, each finished action redraws crosshairs over the enemies standing in the area.
 * At the start of the owner's team turn, OnTurnStart injects the real attack built from the stored
 * coords. That attack removes the ability from the global list, and OnRemovedFromGlobal then
 * clears all the shared state.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "FusionMegaShot", menuName = "RID/Abilities/Commander/FusionMegaShot", order = 1)]
public class AbFusionMegaShot : AbOverlapAttack
{
  /// <summary>
  /// Set by OnActionEnd and cleared by OnRemovedFromGlobal; while true, GetAction refuses a new
  /// cast and OnTurnStart fires the shot.
  /// </summary>
  private bool isCharging;
  /// <summary>
  /// Captured in GetAction so the shot can be rebuilt a turn later in OnTurnStart.
  /// </summary>
  private Vector3Int sourceCoord;
  private Vector3Int targetCoord;
  [SerializeField]
  private TemporaryAbility invulnerable;
  /// <summary>
  /// Area coords from setup; the same list goes to the danger-area draw step, the clear step in
  /// GetAttackAction, and DrawIcons.
  /// </summary>
  private List<Vector3Int> aoeList = new List<Vector3Int>(32);
  /// <summary>
  /// Maps each enemy currently marked to its crosshair renderer; previouslyInAoE and nowInAoE are
  /// diffed in DrawIcons to add and hide entries.
  /// </summary>
  private Dictionary<Actor, UIGridIcons.IconRenderer> icons = new Dictionary<Actor, UIGridIcons.IconRenderer>(32);
  private HashSet<Actor> previouslyInAoE = new HashSet<Actor>();
  private HashSet<Actor> nowInAoE = new HashSet<Actor>();
  [SerializeField]
  protected Icon crosshairIcon = global::Icon.Crosshair;

  /// <summary>
  /// Copies only the charge flag and stored coords; the area list and icon bookkeeping stay with
  /// this instance.
  /// </summary>
  public override void CopyAbility(Ability abil)
  {
    AbFusionMegaShot abFusionMegaShot = (AbFusionMegaShot) abil;
    this.isCharging = abFusionMegaShot.isCharging;
    this.sourceCoord = abFusionMegaShot.sourceCoord;
    this.targetCoord = abFusionMegaShot.targetCoord;
  }

  public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
  {
    // While charging, an empty action with a null actor is returned, so the charge cannot be
    // restarted.
    if (this.isCharging)
      return ActionData.Create((Actor) null, new Vector3Int(), new Vector3Int());
    this.sourceCoord = sourceCoord;
    this.targetCoord = targetCoord;
    ActionData action = new ActionData(sourceCoord, targetCoord, this.Owner);
    // The stat value is discarded; only its presence decides whether the area is computed.
    if (this.TryGetStat(Ability.Stat.AoERadius, out int _))
      action.areaOfEffect = this.GetAreaOfEffect(sourceCoord, targetCoord);
    else
      Debug.LogError((object) "Failed to find area of effect for AbFusionMegaShot");
    ActionStep setupStep;
    // Each step hangs off the previous one only if that one was added, so a failed add cuts the
    // rest of the chain.
    if (this.AddInitialAttackStep(action, out setupStep, (ActionStep) null, true, true) == StepAddResult.Success)
    {
      setupStep.SetAAnim(AAnim.FusionMegaShotSetup);
      setupStep.animArgs.vector3Arg0 = (Vector3) targetCoord;
      BM.Inst.TryGetBarkForActor(this.Owner, BarkType.Attack, 72, out setupStep.onAnimStartBarkKey);
      ActionStep addStep = ActionStep.CreateAbility(this.Owner, AbilityStep.AddToGlobalList, (Ability) this, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), (Ability) null, global::TargetType.All);
      if (action.TryAddNextStep(setupStep, addStep) == StepAddResult.Success)
      {
        ActionStep blockMovementStep = ActionStep.CreateActor(this.Owner, ActorStep.BlockMovement, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), (Ability) null, global::TargetType.All);
        if (action.TryAddNextStep(addStep, blockMovementStep) == StepAddResult.Success)
        {
          ActionStep invulnerableStep = ActionStep.CreateAbility(this.Owner, AbilityStep.AddAnInstanceToActor, (Ability) this.invulnerable, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), (Ability) null, global::TargetType.All);
          if (action.TryAddNextStep(blockMovementStep, invulnerableStep) == StepAddResult.Success)
          {
            // Refilled on every successful setup, so the draw step, the later clear step and
            // DrawIcons all use this cast's area.
            this.aoeList.Clear();
            this.aoeList.AddRange((IEnumerable<Vector3Int>) action.areaOfEffect.Keys);
            // Infinite lifespan keeps the danger area on screen until the ClearActiveIcon step in
            // GetAttackAction.
            ActionStep nextStep = ActionStep.CreateVisualStep(this.Owner, VisualStep.DrawActiveIcon, this.aoeList, global::Icon.AccessibleArea, CommonGraphic.Danger, UIGridIcons.LifeSpan.Infinite, 0.15f, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), (Ability) null, global::TargetType.All, IconEffect.ScrollStripes);
            action.TryAddNextStep(invulnerableStep, nextStep);
          }
        }
      }
    }
    return action;
  }

  /// <summary>
  /// Builds the released shot from the stored coords, recomputing the area at firing time.
  /// </summary>
  private ActionData GetAttackAction(Vector3Int sourceCoord, Vector3Int targetCoord)
  {
    ActionData attackAction = new ActionData(sourceCoord, targetCoord, this.Owner);
    if (this.TryGetStat(Ability.Stat.AoERadius, out int _))
      attackAction.areaOfEffect = this.GetAreaOfEffect(sourceCoord, targetCoord);
    else
      Debug.LogError((object) "Failed to find area of effect for AbFusionMegaShot");
    ActionStep shotStep = new ActionStep(this.Owner, ActionTrigger.Create(ActionTrigger.TriggerType.InLine), AAnim.FusionMegaShotAttack, new AAnims.AArgs(), (Ability) this, global::TargetType.Caster);
    int actionCamPercent;
    // Random.Range with ints is 0..100 inclusive; with ActionCamPercent 30, rolls 0–30 (31 of 101
    // values) set boolArg0.
    if (this.TryGetStat(Ability.Stat.ActionCamPercent, out actionCamPercent) && (double) UnityEngine.Random.Range(0, 101) <= (double) actionCamPercent)
      shotStep.animArgs.boolArg0 = true;
    if (attackAction.TryAddNextStep((ActionStep) null, shotStep) == StepAddResult.Success)
    {
      BM.Inst.TryGetBarkForActor(this.Owner, BarkType.Attack, 73, out shotStep.onAnimStartBarkKey);
      ActionStep nextStep = ActionStep.CreateVisualStep(this.Owner, VisualStep.ClearActiveIcon, this.aoeList, global::Icon.AccessibleArea, CommonGraphic.Danger, UIGridIcons.LifeSpan.Infinite, 1f, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), (Ability) null, global::TargetType.All, IconEffect.None);
      attackAction.TryAddNextStep(shotStep, nextStep);
      this.Owner.Avatar.SetAimTarget(targetCoord);
      // Targets are read from the Calc state, walking each coord's actor list backwards.
      using (Dictionary<Vector3Int, CoordTargetInfo>.KeyCollection.Enumerator enumerator = attackAction.areaOfEffect.Keys.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          Vector3Int coord = enumerator.Current;
          List<Actor> actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Calc, coord);
          for (int index = actorsAtCoord.Count - 1; index >= 0; --index)
          {
            Actor actor = actorsAtCoord[index];
            if (actor != this.Owner && actor.IsTargetable(State.Calc))
            {
              // Each target's chain starts at shotStep; enemies get a damage step, and their buffs
              // follow it, or follow shotStep if that add failed. Non-owner allies only get buffs.
              ActionStep lastBuffStep = shotStep;
              if (this.Owner.Team != actor.Team)
              {
                ActionStep step = this.CalculateDamageStep(actor);
                if (attackAction.TryAddNextStep(lastBuffStep, step) == StepAddResult.Success)
                  lastBuffStep = step;
              }
              this.ApplyBuffs(attackAction, lastBuffStep, actor, (ActionTrigger) null);
            }
          }
        }
      }
      // Global removal and spending the attack hang off shotStep, not off the per-target damage
      // chains.
      ActionStep prevStep = shotStep;
      ActionStep removeStep = ActionStep.CreateAbility(this.Owner, AbilityStep.RemoveFromGlobal, (Ability) this, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), (Ability) null, global::TargetType.All);
      if (attackAction.TryAddNextStep(prevStep, removeStep) == StepAddResult.Success)
        prevStep = removeStep;
      ActionStep spendAttackStep = ActionStep.CreateActor(this.Owner, ActorStep.SpendAttack, (ActionTrigger) null, AAnim.None, new AAnims.AArgs(), (Ability) null, global::TargetType.All);
      attackAction.TryAddNextStep(prevStep, spendAttackStep);
    }
    return attackAction;
  }

  /// <summary>
  /// Before charging, looks for this ability's AddToGlobalList step by the owner; once charging,
  /// every finished action refreshes the crosshairs.
  /// </summary>
  public override void OnActionEnd(ActionData action)
  {
    if (!this.isCharging)
    {
      foreach (ActionStep step in action.steps)
      {
        if (this.Owner == step.actorValue)
        {
          int abilityIdentifier = this.AbilityIdentifier;
          int? stepAbilityId = step.abilityValue?.AbilityIdentifier;
          int stepAbilityIdOrDefault = stepAbilityId.GetValueOrDefault();
          // The HasValue test keeps a step with no ability (id defaulting to 0) from matching.
          if (abilityIdentifier == stepAbilityIdOrDefault & stepAbilityId.HasValue && step.abilityStep == AbilityStep.AddToGlobalList)
          {
            this.isCharging = true;
            this.DrawIcons();
            break;
          }
        }
      }
    }
    else
      this.DrawIcons();
  }

  /// <summary>
  /// Collects targetable enemies on the area coords in the Active state, adds crosshairs for
  /// newcomers, and hides those that left since the last call.
  /// </summary>
  private void DrawIcons()
  {
    foreach (Vector3Int coord in this.aoeList)
    {
      List<Actor> actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Active, coord);
      for (int index = actorsAtCoord.Count - 1; index >= 0; --index)
      {
        Actor actor = actorsAtCoord[index];
        if (actor != this.Owner && actor.IsTargetable(State.Active) && actor.Team != this.Owner.Team)
          this.nowInAoE.Add(actor);
      }
    }
    foreach (Actor enemy in this.nowInAoE)
    {
      // Enemies that already have a renderer are skipped, so repeated calls draw no duplicates.
      if (!this.icons.ContainsKey(enemy))
      {
        UIGridIcons.IconAnimData animData = new UIGridIcons.IconAnimData()
        {
          isLooping = true,
          floatArg0 = 3f,
          floatArg1 = 1f,
          floatArg2 = 0.2f,
          iconAnim = UIGridIcons.IconAnim.FadePulse,
          billboard = UIGridIcons.Billboard.ToCamera
        };
        UIGridIcons.IconRenderer iconRenderer = UIM.Inst.UIGridIcons.DrawOverheadIcon(enemy.ActiveState.coord, (Icon) this.crosshairIcon, enemy.Avatar.transform, 2.1f, 0.5f, 90f, 15, false, new Vector3?(), CommonGraphic.Danger, 1f, 0.15f, UIGridIcons.LifeSpan.Infinite, animData, IconEffect.None);
        this.icons.Add(enemy, iconRenderer);
      }
    }
    foreach (Actor previouslyIn in this.previouslyInAoE)
    {
      UIGridIcons.IconRenderer iconRenderer;
      if (!this.nowInAoE.Contains(previouslyIn) && this.icons.TryGetValue(previouslyIn, out iconRenderer))
      {
        iconRenderer.flaggedForRemoval = true;
        iconRenderer.Hide(0.15f);
        this.icons.Remove(previouslyIn);
      }
    }
    // This pass's set becomes the baseline for the next diff.
    this.previouslyInAoE.Clear();
    this.previouslyInAoE.UnionWith((IEnumerable<Actor>) this.nowInAoE);
    this.nowInAoE.Clear();
  }

  public override void OnTurnStart(Team team)
  {
    // Fires only while charging and only on the owner's own team turn.
    if (!this.isCharging || !(this.Owner.Team == team))
      return;
    GM.Inst.InjectAction(this.GetAttackAction(this.sourceCoord, this.targetCoord));
  }

  public override void OnRemovedFromGlobal()
  {
    // Hides every remaining crosshair, then resets all state so the ability can be charged again.
    foreach (Actor previouslyIn in this.previouslyInAoE)
    {
      UIGridIcons.IconRenderer iconRenderer;
      if (this.icons.TryGetValue(previouslyIn, out iconRenderer))
      {
        iconRenderer.flaggedForRemoval = true;
        iconRenderer.Hide(0.15f);
        this.icons.Remove(previouslyIn);
      }
    }
    this.isCharging = false;
    this.previouslyInAoE.Clear();
    this.nowInAoE.Clear();
    this.icons.Clear();
    this.aoeList.Clear();
  }

  protected override void OnSetupCustomDescription(DisplayString displayString)
  {
    // Formats the description with a value of 1 tagged as turns.
    CommonUI.Inst.ApplyFormattingManual(1, displayString, CommonUI.FormatTag.Turns);
  }
}
