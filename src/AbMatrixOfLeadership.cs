/*
 * Runs a shield stance that lasts until the owner's next team turn. GetAction plays a setup
 * animation aimed at an enemy and adds this ability to the global list, and OnActionEnd sets
 * isActive when that step has run. While active, PreActionStep refuses debuff instances on the
 * owner and zeroes negative HP changes. PostActionStep reacts to a zero HP change on the owner by
 * appending an end animation and a removal step, and OnTurnStart also injects a removal. When
 * OnActionEnd sees that removal, it stops the looping sound, removes the aura and clears isActive.
 */
using System.Collections.Generic;
using FMOD.Studio;
using UnityEngine;

[CreateAssetMenu(fileName = "Matrix of Leadership", menuName = "RID/Abilities/Attacks/Matrix of Leadership", order = 2)]
public class AbMatrixOfLeadership : AbAttack
{
  /// <summary>
  /// Set and cleared only in OnActionEnd, from this ability's AddToGlobalList and RemoveFromGlobal
  /// steps.
  /// </summary>
  protected bool isActive;

  protected override Ability.Stat[] RequiredStats
  {
    get
    {
      return new Ability.Stat[8]
      {
        Ability.Stat.ApCost,
        Ability.Stat.ActionType,
        Ability.Stat.TargettingMode,
        Ability.Stat.AbilityRange,
        Ability.Stat.AnimClip,
        Ability.Stat.ActionCamPercent,
        Ability.Stat.CameraShakeStrength,
        Ability.Stat.StatusChance
      };
    }
  }

  public override bool StatusIconWhenActivated => true;

  public override void CopyAbility(Ability abil)
  {
    this.isActive = ((AbMatrixOfLeadership) abil).isActive;
  }

  public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
  {
    ActionData action = new ActionData(sourceCoord, targetCoord, this.Owner);
    action.LogString = this.LogString();
    ActionStep setupStep;
    // The result is not checked, so setupStep is used even if the initial step was not added.
    this.AddInitialAttackStep(action, out setupStep, (ActionStep) null, true, true);
    setupStep.SetAAnim(AAnim.MatrixOfLeadershipSetup);
    Ability.PFXData pfxData;
    FMODSoundAsset soundAsset;
    setupStep.animArgs.pfxData0 = this.manualPFXData.TryGetValue(VFXType.Start1, out pfxData) ? pfxData : new Ability.PFXData();
    setupStep.animArgs.pfxData1 = this.manualPFXData.TryGetValue(VFXType.Mid, out pfxData) ? pfxData : new Ability.PFXData();
    setupStep.animArgs.sfxEventArg0 = this.abilityAAnimSFX.TryGetValue(AnimationEventType.None, out soundAsset) ? soundAsset : default(FMODSoundAsset);
    AtTeam ownerTeam;
    if (this.Owner.TryGetAttribute<AtTeam>(out ownerTeam, State.Active))
    {
      // The setup aim is the first living non-friend found in the grid's HashSet, so which enemy
      // is chosen depends on enumeration order; with none, vector3Arg0 stays unset.
      using (HashSet<Actor>.Enumerator enumerator = GM.Inst.Grid.GetActors(State.Active).GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          Actor otherActor = enumerator.Current;
          AtTeam atTeam;
          if (otherActor.TryGetAttribute<AtTeam>(out atTeam, State.Active) && !Util.IsFriend(ownerTeam.team, atTeam.team) && otherActor.IsAlive(State.Active))
          {
            setupStep.animArgs.vector3Arg0 = (Vector3) otherActor.ActiveState.coord;
            break;
          }
        }
      }
    }
    ActionStep addStep = ActionStep.CreateAbility(this.Owner, AbilityStep.AddToGlobalList, (Ability) this, (ActionTrigger) null);
    action.TryAddNextStep(setupStep, addStep);
    return action;
  }

  public override bool OnGetIdleAnim(ref AnimClip targetIdle)
  {
    if (!this.isActive)
      return false;
    // Swaps the idle for the shield loop while active.
    targetIdle = AnimClip.InjuredAbility_MatrixShield_Loop;
    return true;
  }

  public override void OnTurnStart(Team team)
  {
    // Ends the shield at the start of the owner's team turn by injecting a removal action.
    if (!this.isActive || !(this.Owner.Team == team))
      return;
    ActionData action = ActionData.Create(this.Owner, new Vector3Int(), new Vector3Int());
    ActionStep removeStep = ActionStep.CreateAbility(this.Owner, AbilityStep.RemoveFromGlobal, (Ability) this, (ActionTrigger) null);
    action.TryAddNextStep((ActionStep) null, removeStep);
    GM.Inst.InjectAction(action);
  }

  public override void OnActionEnd(ActionData action)
  {
    foreach (ActionStep step in action.steps)
    {
      if (this.Owner == step.actorValue)
      {
        int abilityIdentifier = this.AbilityIdentifier;
        int? stepAbilityId = step.abilityValue?.AbilityIdentifier;
        int stepAbilityIdOrDefault = stepAbilityId.GetValueOrDefault();
        // The HasValue test stops steps without an ability (id defaulting to 0) from matching.
        if (abilityIdentifier == stepAbilityIdOrDefault & stepAbilityId.HasValue)
        {
          // The break allows only one state change per finished action.
          if (!this.isActive && step.abilityStep == AbilityStep.AddToGlobalList)
          {
            this.isActive = true;
            break;
          }
          if (this.isActive && step.abilityStep == AbilityStep.RemoveFromGlobal)
          {
            FMODSoundAsset soundAsset;
            EventInstance eventInstance;
            // Stops the sound started by the setup step's sfxEventArg0, letting it fade out before
            // releasing the instance.
            if (this.abilityAAnimSFX.TryGetValue(AnimationEventType.None, out soundAsset) && GM.Inst.SM.TryGetEventInstance(this.Owner.Avatar, soundAsset.EventGuid, out eventInstance))
            {
              eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
              eventInstance.release();
            }
            this.Owner.Avatar.OnAuraRemoved();
            this.isActive = false;
            break;
          }
        }
      }
    }
  }

  public override bool PreActionStep(ActionData action, ActionStep step)
  {
    if (this.isActive && step.actorValue == this.Owner)
    {
      // Blocks debuff instances on the owner; a step whose ModifyHP mod is negative, such as -4,
      // gets intValue 0.
      if (step.abilityStep == AbilityStep.AddAnInstanceToActor && step.abilityValue.IsDebuff)
        return false;
      if (step.GetMod(IntStep.ModifyHP) < 0)
        step.intValue = 0;
    }
    return true;
  }

  public override bool PostActionStep(ActionData action, ActionStep step)
  {
    // Any owner HP step with mod 0, including one zeroed by PreActionStep, ends the shield.
    if (this.isActive && step.actorValue == this.Owner && step.intStep == IntStep.ModifyHP && step.GetMod(IntStep.ModifyHP) == 0)
    {
      ActionStep firstStep;
      // Walks PreviousStep links back to the first step of the chain.
      for (firstStep = step; firstStep.PreviousStep != null; firstStep = firstStep.PreviousStep)
        ;
      ActionStep nextStep = new ActionStep(this.Owner, ActionTrigger.Create(ActionTrigger.TriggerType.AttackStarted), AAnim.MatrixOfLeadershipEnd, new AAnims.AArgs());
      Ability.PFXData pfxData;
      FMODSoundAsset soundAsset;
      nextStep.animArgs.pfxData0 = this.manualPFXData.TryGetValue(VFXType.Hit1, out pfxData) ? pfxData : new Ability.PFXData();
      nextStep.animArgs.pfxData1 = this.manualPFXData.TryGetValue(VFXType.End, out pfxData) ? pfxData : new Ability.PFXData();
      nextStep.animArgs.sfxEventArg0 = this.abilityAAnimSFX.TryGetValue(AnimationEventType.None, out soundAsset) ? soundAsset : default(FMODSoundAsset);
      // RemoveFromGlobal is queued only if the end animation was added; OnActionEnd then sees it
      // and deactivates.
      if (action.TryAddNextStep(firstStep, nextStep) == StepAddResult.Success)
      {
        ActionStep removeStep = ActionStep.CreateAbility(this.Owner, AbilityStep.RemoveFromGlobal, (Ability) this, (ActionTrigger) null);
        action.TryAddNextStep(nextStep, removeStep);
      }
    }
    return true;
  }
}
