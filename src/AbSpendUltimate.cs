/*
 * Keeps the owner from holding an ultimate while this ability is on it. At every turn start,
 * whichever team's turn it is, it injects a spend step, and any GrantUltimate step is followed at
 * once by a spend. Removing the ability injects a GrantUltimate for the owner.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Spend Ultimate", menuName = "RID/Abilities/Passives/Spend Ultimate", order = 1)]
public class AbSpendUltimate : Ability
{
    private bool removed = false;
    public override void CopyAbility(Ability abil)
    {
        return;
    }

    public override void OnAbilityRemoved()
    {
        base.OnAbilityRemoved();

        var action = ActionData.Create(Owner, default(Vector3Int), default(Vector3Int));
        var grantUltStep = ActionStep.CreateActor(Owner, ActorStep.GrantUltimate, null, AAnim.None, new AAnims.AArgs());

        action.TryAddNextStep(null, grantUltStep, false, false);
        GM.Inst.InjectAction(action);
    }

    public override void OnTurnStart(Team team)
    {
        var action = ActionData.Create(Owner, default(Vector3Int), default(Vector3Int));
        var spendUltStep = ActionStep.CreateActor(Owner, ActorStep.SpendUltimate, null, AAnim.None, new AAnims.AArgs());

        action.TryAddNextStep(null, spendUltStep, false, false);
        GM.Inst.InjectAction(action);
    }

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        // This matches a GrantUltimate step whatever actor it acts on, and the result reports
        // whether the chained spend was added.
        if(step.actorStep == ActorStep.GrantUltimate)
        {
            ActionStep spendUltStep = ActionStep.CreateActor(Owner, ActorStep.SpendUltimate, null, AAnim.None, new AAnims.AArgs());

            return action.TryAddNextStep(step, spendUltStep, false, false) == StepAddResult.Success;
        }
        return true;
    }
}
