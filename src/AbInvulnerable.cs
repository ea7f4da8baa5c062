/*
 * Shields its owner while active. PreActionStep zeroes any negative HP change on the owner and
 * returns false for involuntary movement of the owner, adding shield visuals in both cases. The
 * countdown expires only when the counter reaches 0.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Buff_Invulnerable", menuName = "RID/Abilities/Buffs/Invulnerable", order = 1)]
public class AbInvulnerable : TemporaryAbility
{
    public override bool IsBuff => true;

    public override bool IsDebuff => false;

    public override bool PreActionStep( ActionData action, ActionStep step ) 
    {
        if (step.actorValue == Owner)
        {
            if (step.intStep == IntStep.ModifyHP && step.intValue < 0)
            {
                step.intValue = 0;
                AddShieldEffects(action, step);
                // The damage step still proceeds, now with zero effect.
                return true;
            }
            else if(step.v3iStep.Is(V3IStep.InvoluntaryMovement))
            {
                AddShieldEffects(action, step);
                // Unlike the damage branch, this returns false for the movement step.
                return false;
            }
        }
        return true;

    }

    private void AddShieldEffects(ActionData action, ActionStep step)
    {
        // The action's first step is captured before the shield animation is added, so the block
        // effect is chained after that original step. If the action is empty, it stays null.
        ActionStep preStep = null;
        if (action.steps.Count > 0)
        {
            preStep = action.steps[0];
        }
        var pfxStep = ActionStep.CreateVisualStep(Owner, VisualStep.PlayPFX, Owner.CalcState.coord, Icon.AccessibleArea, CommonGraphic.Default, UIGridIcons.LifeSpan.PreSelectionPhase, 1f, null, AAnim.TurnAndShield, default, this);
        // If no Hit1 data is configured, a default PFXData is used instead.
        pfxStep.animArgs.pfxData0 = manualPFXData.GetValueOrDefault(VFXType.Hit1, new Ability.PFXData());

        action.TryAddNextStep(null, pfxStep);

        //Damageblock effect
        ActionTrigger trigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired);
        // This effect waits for the AttackFired trigger instead of playing at once.
        var visualStep = ActionStep.CreateVisualStep(Owner, VisualStep.PlayPFX, Owner.CalcState.coord, Icon.Shield, CommonGraphic.Default, UIGridIcons.LifeSpan.PreSelectionPhase, 1f, trigger, AAnim.None, default, this);
        visualStep.animArgs.pfxData0 = manualPFXData.GetValueOrDefault(VFXType.Hit2, new Ability.PFXData());

        action.TryAddNextStep(preStep, visualStep);
    }

    /// <summary>
    /// Expires at 0 without calling the base handler.
    /// </summary>
    protected override void TurnCounterDecremented( ActionData startAction )
    {
        if (turnCounter == 0)
            TurnCounterExpired( startAction );
    }

    public override void OnActionEnd( ActionData action )
    {
        foreach( ActionStep s in action.steps )
        {
            if (Owner == s.actorValue && s.intStep == IntStep.ModifyHP 
                && Owner.TryGetOverheadUI(out UIActorOverheadPanel ui))
            {

            }
        }
    }
}
