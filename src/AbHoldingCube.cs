using UnityEngine;

[CreateAssetMenu(fileName = "HoldingCube", menuName = "RID/Abilities/Passives/HoldingCube", order = 1)]
public class AbHoldingCube : Ability
{
    /// <summary>
    /// This stores whether the holder could attack before pickup, so that dropping the item keeps
    /// that state.
    /// </summary>
    protected bool canHolderAttack = false;

    protected override Stat[] RequiredStats => new Stat[] { };

    public override void OnActionCalculationStart()
    {
        base.OnActionCalculationStart();
    }

    public override void CopyAbility(Ability abil)
    {
        AbHoldingCube abHolding = (AbHoldingCube)abil;

        canHolderAttack = abHolding.canHolderAttack;
    }

    public override void OnAbilityAdded()
    {
        // play pick up sfx
        CommonBase<CommonSounds>.Inst.pickUpItem.TryPlay(float.NegativeInfinity, null);

        // toggle other abilities off
        ToggleAbilities(true);
    }

    /// <summary>
    /// At turn start, a disabled Pass is re-enabled in case OnAbilityRemoved did not run.
    /// </summary>
    public override void OnTurnStart(Team team)
    {
        // this is mostly a backup for AI conditions, in event an AI uses the holdign cube in the same turn of another ability (like collectin gthe flag)
        // which will stop the OnAbilityRemoved from getting triggered (which is what normally re-enables the abs)
        if (Owner.TryGetAbilityOfType(out AbPass pass, State.Active) && (!pass.IsUsable))
        {
            ActionData revertData = ActionData.Create(Owner);
            ActionStep passStep = ActionStep.CreateAbility(Owner, AbilityStep.EnableAbility, pass);
            revertData.TryAddNextStep(null, passStep);
            GM.Inst.InjectAction(revertData, true);
        }
    }

    public override void OnAbilityRemoved()
    {
        ToggleAbilities(false);

        // play drop off item sfx
        CommonBase<CommonSounds>.Inst.dropItem.TryPlay(float.NegativeInfinity, null);
    }

    /// <summary>
    /// While holding, Tackle and Dual Ability are removed and Pass is added. Dropping the item
    /// reverses this. The steps run as one chained injected action.
    /// </summary>
    private void ToggleAbilities(bool isHolding)
    {
        if (GM.Inst.TryGetActorAbilityData(Owner, State.Active, out ActorAbilityData dataAbilities))
        {
            ActionData removeAbilities = ActionData.Create(Owner);
            ActionStep removeAbilityStep = null;

            // NOTE: we are ignoring the main secondary ability ("AttackAbility[1]") assuming all abilities follow new naming convention for CSV on non-secondary/ultimate actions

            // removes ability types if holder, adds back otherwise
            // toggles Tackle
            if (Util.HasAbilityInList(dataAbilities.attackAbilities[State.Active], out AbTackle abTackle))
            {
                ActionStep removeTackleStep = ActionStep.CreateAbility(Owner, (isHolding) ? AbilityStep.RemoveAnInstanceFromActor : AbilityStep.AddAnInstanceToActor, abTackle);
                if (removeAbilities.TryAddNextStep(removeAbilityStep, removeTackleStep) == StepAddResult.Success)
                {
                    removeAbilityStep = removeTackleStep;
                }
            }
            
            // toggles Dual Ability
            if (Util.HasAbilityInList(dataAbilities.attackAbilities[State.Active], out AbDualAbility abDualAbility))
            {
                ActionStep removeDualAbilityStep = ActionStep.CreateAbility(Owner, (isHolding) ? AbilityStep.RemoveAnInstanceFromActor : AbilityStep.AddAnInstanceToActor, abDualAbility);
                if (removeAbilities.TryAddNextStep(removeAbilityStep, removeDualAbilityStep) == StepAddResult.Success)
                {
                    removeAbilityStep = removeDualAbilityStep;
                }
            }

            // toggles Pass
            if (Util.HasAbilityInList(dataAbilities.attackAbilities[State.Active], out AbPass abPass))
            {
                ActionStep removePassStep = ActionStep.CreateAbility(Owner, (isHolding) ? AbilityStep.AddAnInstanceToActor : AbilityStep.RemoveAnInstanceFromActor, abPass);
                if (removeAbilities.TryAddNextStep(removeAbilityStep, removePassStep) == StepAddResult.Success)
                {
                    removeAbilityStep = removePassStep;
                }
            }

            // add back attack ability
            if (isHolding)
            {
                // This records attack state before granting an attack. After the drop, the attack
                // is removed again only if the holder could not attack before.
                canHolderAttack = Owner.CanAttack;

                ActionStep undoAttackStep = ActionStep.CreateActor(Owner, ActorStep.GrantAttack);
                if (removeAbilities.TryAddNextStep(removeAbilityStep, undoAttackStep) == StepAddResult.Success)
                {
                    removeAbilityStep = undoAttackStep;
                }
            }
            else if (!canHolderAttack)
            {
                ActionStep undoAttackStep = ActionStep.CreateActor(Owner, ActorStep.RemoveAttack);
                if (removeAbilities.TryAddNextStep(removeAbilityStep, undoAttackStep) == StepAddResult.Success)
                {
                    removeAbilityStep = undoAttackStep;
                }
            }

            GM.Inst.InjectAction(removeAbilities, true);

            // add pfx
            if (Owner.TryGetOverheadUI(out UIOverheadPanel uiOverhead))
            {
                if (isHolding)
                {
                    uiOverhead.PlayPFX(ParticleType.VFXHandler_OverheadCube_Cube);
                }
                else
                {
                    uiOverhead.StopPFX();
                }
            }
        }
    }
}
