/*
 * Buff that keeps its owner from moving, attacking or using its ultimate while it lasts, counting
 * down once per owner turn. A negative HP change or involuntary movement on the owner ends it
 * early. At each owner turn start, the countdown action is injected first and a separate spend
 * action after it. On removal, an action gives back movement, attack and ultimate, except where an
 * active AbImmobilized or AbDisarmed still holds them.
 */
using UnityEngine;

public class AbCharging : TemporaryAbility
{
    /// <summary>
    /// Set when the counter expires and reset after the first spend in OnAbilityAdded; nothing in
    /// this class reads it.
    /// </summary>
    protected bool spentCharge = false;
    public override bool IsBuff => true;

    /// <summary>
    /// Builds one action that chains block movement, remove attack and remove ultimate in that
    /// order, each after the previous one, and injects it on its own.
    /// </summary>
    private void SpendEverythingOnActor()
    {
        ActionStep blockMovementStep = ActionStep.CreateActor(Owner, ActorStep.BlockMovement);
        ActionStep removeSpentAPStep = ActionStep.CreateActor(Owner, ActorStep.RemoveAttack);
        ActionStep removeSpentUPStep = ActionStep.CreateActor(Owner, ActorStep.RemoveUltimate);
        ActionData spendStatAction = ActionData.Create(Owner, default, default);
        spendStatAction.TryAddNextStep(null, blockMovementStep, true, false);
        spendStatAction.TryAddNextStep(blockMovementStep, removeSpentAPStep, true, false);
        spendStatAction.TryAddNextStep(removeSpentAPStep, removeSpentUPStep, true, false);
        GM.Inst.InjectAction(spendStatAction);
        
    }

    public override void OnTurnStart(Team team)
    {
        if(Owner.Team == team)
        {
            ActionData ad = GetAction(Owner.ActiveState.coord, Owner.ActiveState.coord);

            // The counter is only decremented while positive: at 1 it drops to 0 and expiry runs
            // in this same call, and at 0 expiry runs again without a decrement.
            if (turnCounter > 0)
            {
                turnCounter--;
                TurnCounterDecremented(ad);
            }
            GM.Inst.InjectAction(ad);
            if (turnCounter == 0)
            {
                TurnCounterExpired(ad);
            }
            // The spend runs on every owner turn start, including the one on which the counter
            // expires.
            SpendEverythingOnActor();
        }
    }

    protected override void TurnCounterExpired(ActionData startAction)
    {
        spentCharge = true;
        base.TurnCounterExpired(startAction);
    }

    public override void OnActionEnd(ActionData action)
    {
        base.OnActionEnd(action);
    }

    public override void OnAbilityAdded()
    {
        //apply this first so the collapse animations show up after
        base.OnAbilityAdded();
        // A buff added with a counter of 0 or less goes straight through expiry instead of
        // spending.
        if (turnCounter <= 0)
        {
            //this way you can get rid of the buff and it removes everything like normal
            var data = GetAction(Owner.CalcState.coord, Owner.CalcState.coord);
            TurnCounterExpired(data);
        }
        else
        {
            SpendEverythingOnActor();
            spentCharge = false;
        }
    }

    public override void OnAbilityRemoved()
    {
        base.OnAbilityRemoved();
        ActionData ad = ActionData.Create(Owner, default, default);
        ActionStep lastStep = null;
        // lastStep starts null and only advances when a step is added, so grant attack follows
        // unblock movement when that was added and starts the chain otherwise; grant ultimate is
        // added only after grant attack succeeds.
        if(!Owner.TryGetAbilityOfType<AbImmobilized>(out var immobilized, State.Active))
        {
            var unblockMovement = ActionStep.CreateActor(Owner, ActorStep.UnblockMovement);
            if(ad.TryAddNextStep(lastStep, unblockMovement) == StepAddResult.Success)
                lastStep = unblockMovement;
        }
        if (!Owner.TryGetAbilityOfType<AbDisarmed>(out var disarmed, State.Active))
        {
            var grantAttack = ActionStep.CreateActor(Owner, ActorStep.GrantAttack);
            var grantUltimate = ActionStep.CreateActor(Owner, ActorStep.GrantUltimate);
            if(ad.TryAddNextStep(lastStep, grantAttack) == StepAddResult.Success)
                ad.TryAddNextStep(grantAttack, grantUltimate);
        }
        GM.Inst.InjectAction(ad);
    }

    /// <summary>
    /// Only steps on the owner are checked; a negative ModifyHP or any step with the
    /// InvoluntaryMovement flag set gets a removal of one buff instance right after it.
    /// </summary>
    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        if (step.actorValue != Owner)
            return base.PostActionStep(action, step);

        if ((step.v3iStep & V3IStep.InvoluntaryMovement) != 0 ||
            (step.intStep == IntStep.ModifyHP && step.intValue < 0))
        {
            //interrupt the charge
            ActionStep removeBlockingStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, this);
            action.TryAddNextStep(step, removeBlockingStep);
        }

        return base.PostActionStep(action, step);
    }

}
