/*
 * Tracks the owner's death across an action. During calculation it counts the owner as killed at
 * most once per action. When the action ends with the owner at zero HP or below in the Active
 * state, it calls the OnDeath hook, which does nothing here, passing the damage source.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "OnDeath", menuName = "RID/Abilities/Passives/OnDeath", order = 5)]
public class AbOnDeath : Ability
{
    private bool diedThisAction = false;
    protected override Stat[] RequiredStats => new Stat[]
    {
    };
    public override void OnActionCalculationStart()
    {
        base.OnActionCalculationStart();
        // Resetting the flag here is what limits the kill increment to once per calculated action.
        diedThisAction = false;
        return;
    }

    public override void CopyAbility(Ability abil)
    {
        diedThisAction = ((AbOnDeath)abil).diedThisAction;
    }

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        if(!diedThisAction)
        {
            if(Owner.TryGetAttribute(out AtHP hp, State.Calc))
            {
                if(hp.HP <= 0)
                {
                    action.IncrementActorsKilled();
                    diedThisAction = true;
                }
            }
        }
        return true;
    }

    public override void OnActionEnd(ActionData action)
    {
        if(Owner.TryGetAttribute(out AtHP hp, State.Active))
        {
            if(hp.HP <= 0)
            {
                DamageSource source = DamageSource.None;
                
                // The last ModifyHP step in the action wins; with none, the source stays None.
                foreach(var step in action.steps)
                {
                    if(step.intStep == IntStep.ModifyHP)
                    {
                        source = step.damageSource;
                    }
                }
                OnDeath(source);
            }
        }
    }

    protected virtual void OnDeath(DamageSource source)
    {
    }
}
