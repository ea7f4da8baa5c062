/*
 * Grants a buff that lets its owner block tackles. When an action is about to apply a step to the
 * owner, the step is refused if the action came from an AbTackle, or from an AbDualAbility cast by
 * an actor not on a friendly team. The action is then rewritten to use up one instance of this
 * buff and to play shield visuals instead.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Buff_BlockTackle", menuName = "RID/Abilities/Buffs/BlockTackle", order = 1)]
public class AbBlockTackle : TemporaryAbility
{
    public override bool IsBuff => true;
    public override void CopyAbility(Ability abil)
    {
        turnCounter = ((AbBlockTackle)abil).turnCounter;
    }

    /// <summary>
    /// Returning false stops the pending step on the owner; every other step returns true and
    /// passes through unchanged.
    /// </summary>
    public override bool PreActionStep(ActionData action, ActionStep step)
    {
        if(step.actorValue == Owner && action.abilitySource != null 
            && (action.abilitySource is AbTackle || 
            (action.abilitySource is AbDualAbility aDA && action.TryGetCaster(out var caster) && !Util.IsFriend(caster.Team, Owner.Team))))
        {
            // firstStep stays null when the action has no steps yet, and the removal and shield
            // animation are then chained from null.
            ActionStep firstStep = null;
            if (action.steps.Count > 0)
                firstStep = action.steps[0];
            ActionStep removeBlockEffectStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, this);
            // The removal is added after the action's first step with insert set, so the buff is
            // used up within the blocked action itself.
            action.TryAddNextStep(firstStep, removeBlockEffectStep, true, insert: true);



            // This turn-and-shield visual faces the owner toward action.sourceCoord; a default
            // PFXData is used when no Hit1 effect is configured.
            ActionStep showFriendAni = ActionStep.CreateVisualStep(Owner, VisualStep.PlayPFX, Owner.CalcState.coord, Icon.AccessibleArea, CommonGraphic.Default, UIGridIcons.LifeSpan.PreSelectionPhase, 1, null, AAnim.TurnAndShield, source: this);
            showFriendAni.animArgs.vector3IntArg0 = action.sourceCoord;
            showFriendAni.animArgs.boolArg0 = true;
            showFriendAni.animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Hit1, out var pfxData) ? pfxData : new PFXData();
            action.TryAddNextStep(null, showFriendAni);

            // The shield-damage visual waits on an AttackFired trigger, so it plays when the
            // attack fires rather than at once.
            ActionTrigger tigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, null, Vector3Int.zero, 1);
            ActionStep playFriendBlockAni = ActionStep.CreateVisualStep(Owner, VisualStep.PlayPFXTriggered, Owner.CalcState.coord, Icon.Shield, CommonGraphic.Default, UIGridIcons.LifeSpan.Infinite, 1, tigger, AAnim.ShieldDamage, source: this);
            playFriendBlockAni.animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Hit2, out pfxData) ? pfxData : new PFXData();
            playFriendBlockAni.animArgs.sfxEventArg0 = (abilityAAnimSFX.TryGetValue(AnimationEventType.Hit2, out var fmod)) ? fmod : new FMODSoundAsset();
            action.TryAddNextStep(firstStep, playFriendBlockAni);
            
            return false;
        }
        return true;
    }
}
