/*
 * Debuff that strips its owner's attack each time its turn counter is decremented, and also the
 * ultimate when the owner has an AtAIBehaviour attribute. When added, it drops any AbOverwatch or
 * AbShieldsUp in the owner's active global abilities. When removed, it grants attack and ultimate
 * back. OnActionEnd repeats the strip for the action that added the debuff, because that happens
 * mid-turn.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Debuff_Disarm", menuName = "RID/Abilities/Buffs/Disarm", order = 1)]
public class AbDisarmed : TemporaryAbility
{

    public override bool IsDebuff => true;

    protected override void TurnCounterDecremented(ActionData startAction)
    {
        ActionStep noDamageStep = ActionStep.CreateActor(Owner, ActorStep.RemoveAttack);
        // The ultimate is only removed when the attack step was added and the owner has an active
        // AtAIBehaviour.
        if(startAction.TryAddNextStep(null, noDamageStep) == StepAddResult.Success &&
            Owner.TryGetAttribute<AtAIBehaviour>(out var AI, State.Active))
        {
            ActionStep noUltStep = ActionStep.CreateActor(Owner, ActorStep.RemoveUltimate);
            startAction.TryAddNextStep(noDamageStep, noUltStep);
        }
    }

    public override void OnActionEnd(ActionData action)
    {
        base.OnActionEnd(action);
        // Each add-instance step for this ability on the owner in the ended action injects one
        // more strip action, so two such steps inject two.
        foreach (var step in action.steps)
        {
            if(Owner == step.actorValue && AbilityIdentifier == step.abilityValue?.AbilityIdentifier && step.abilityStep == AbilityStep.AddAnInstanceToActor)
            {
                //we subtract at the start of the turn but when we're spending ap due to a buff being added to us, that's technically the same turn
                //so we have to account for that here
                var data = GetAction(Owner.CalcState.coord, Owner.CalcState.coord);
                TurnCounterDecremented(data);
                GM.Inst.InjectAction(data);
            }
        }
    }

    public override void OnAbilityAdded()
    {
        base.OnAbilityAdded();
        var ad = GetAction(Owner.CalcState.coord, Owner.CalcState.coord);
        if(GM.Inst.TryGetActorAbilityData(Owner, State.Active, out var abilityData))
        {
            // firstStep stays null without overwatch, so the shield removal then starts the chain
            // instead of following the overwatch removal.
            ActionStep firstStep = null;
            if (Util.HasAbilityInList(abilityData.activeGlobalAbilities[State.Active], out AbOverwatch overwatch))
            {
                firstStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveFromGlobal, overwatch);
                ad.TryAddNextStep(null, firstStep);
            }
            if (Util.HasAbilityInList(abilityData.activeGlobalAbilities[State.Active], out AbShieldsUp shieldsUp))
            {
                ActionStep removeShield = ActionStep.CreateAbility(Owner, AbilityStep.RemoveFromGlobal, shieldsUp);
                ad.TryAddNextStep(firstStep, removeShield);
            }
        }
        GM.Inst.InjectAction(ad);
    }

    public override void OnAbilityRemoved()
    {
        base.OnAbilityRemoved();
        var ad = GetAction(Owner.CalcState.coord, Owner.CalcState.coord);
        var grantAttack = ActionStep.CreateActor(Owner, ActorStep.GrantAttack);
        var grantUltimate = ActionStep.CreateActor(Owner, ActorStep.GrantUltimate);
        if (ad.TryAddNextStep(null, grantAttack) == StepAddResult.Success)
            ad.TryAddNextStep(grantAttack, grantUltimate);
        GM.Inst.InjectAction(ad);
    }

    /// <summary>
    /// Attaches a buff bark to each RemoveAttack step when bark data exists for the owner; other
    /// steps are left as they are.
    /// </summary>
    protected override void AddBarkToAction(ActionData action)
    {
        foreach (var step in action.steps)
        {
            if(step.actorStep == ActorStep.RemoveAttack &&
                BM.Inst.TryGetBarkData(Owner, out var data))
            {
                step.onApplyBarkKey = data.RequestBark(BarkType.Buff, 11);
            }
        }
    }
}
