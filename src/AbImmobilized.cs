/*
 * Blocks its owner's movement for the duration of a temporary debuff. Each turn tick adds a
 * block-movement step to the tick's action. An action that attaches this ability to the owner at
 * once triggers an injected block action of its own, and removal injects an unblock action. Any
 * block-movement step in the ability's actions gets the Anchored start bark.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Debuff_Immobilize", menuName = "RID/Abilities/Buffs/Immobilize", order = 1)]
public class AbImmobilized : TemporaryAbility
{
    public override bool IsDebuff => true;

    protected override void TurnCounterDecremented( ActionData startAction )
    {
        // Only adds the block step; this override skips the base turn-counter handling.
        var s = ActionStep.CreateActor( Owner, ActorStep.BlockMovement );
        startAction.TryAddNextStep( null, s );
    }

    public override void OnActionEnd( ActionData action ) 
    {
        base.OnActionEnd( action );

        foreach( ActionStep step in action.steps )
        {
            // Matches steps that add an instance of this same ability to the owner, compared by
            // identifier, so the block applies right after the debuff lands instead of waiting for
            // the next tick.
            if( Owner == step.actorValue && AbilityIdentifier == step.abilityValue?.AbilityIdentifier && step.abilityStep == AbilityStep.AddAnInstanceToActor )
            {
                var buildAction = GetAction( Owner.CalcState.coord, Owner.CalcState.coord );
                // Reuses the tick logic to put the block step into a new action at the owner's
                // calculated tile.
                TurnCounterDecremented(buildAction);
                GM.Inst.InjectAction(buildAction);
            }
        }
    }

    public override void OnAbilityRemoved()
    {
        base.OnAbilityRemoved();

        var buildAction = GetAction( Owner.CalcState.coord, Owner.CalcState.coord );

        // Removal must undo the block explicitly with its own injected action.
        var s2 = ActionStep.CreateActor( Owner, ActorStep.UnblockMovement );
        buildAction.TryAddNextStep( null, s2 );

        GM.Inst.InjectAction(buildAction);
    }

    protected override void AddBarkToAction(ActionData action)
    {
        foreach (ActionStep s in action.steps)
        {
            if (s.actorStep == ActorStep.BlockMovement && BM.Inst.TryGetBarkData(Owner, out var barkData))
                s.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Anchored_Start);
        }
    }

}
