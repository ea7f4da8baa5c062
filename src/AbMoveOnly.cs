/*
 * Strips the owner's attack and ultimate at the start of each of its own team's turns by injecting
 * an action, leaving the owner only able to move.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "MoveOnly", menuName = "RID/Abilities/Passives/MoveOnly", order = 1)]
public class AbMoveOnly : Ability
{
    protected override Stat[] RequiredStats => new Stat[]
    {
    };
    public override void CopyAbility(Ability abil)
    {
    }

    public override void OnTurnStart(Team team)
    {
        if (team != Owner.Team)
            return;

        // Ultimate removal is chained after attack removal and is skipped when that first step is
        // stopped before being added.
        var action = ActionData.Create(Owner, default(Vector3Int), default(Vector3Int));
        var removeAttackStep = ActionStep.CreateActor(Owner, ActorStep.RemoveAttack, null, AAnim.None, new AAnims.AArgs());

        if (action.TryAddNextStep(null, removeAttackStep, false, false) != StepAddResult.StoppedPreAdd)
        {
            ActionStep removeUltimateStep = ActionStep.CreateActor(Owner, ActorStep.RemoveUltimate, null, AAnim.None, new AAnims.AArgs());
            action.TryAddNextStep(removeAttackStep, removeUltimateStep, false, false);
        }

        GM.Inst.InjectAction(action);
    }
}
