using UnityEngine;

/// <summary>
/// The flag in capture the flag. A Transformers unit whose move ends on the flag picks it up
/// (gets holdFlag) and the flag leaves the grid, except that a flag resting at its spawn is not
/// picked up by its own side.
/// </summary>
[CreateAssetMenu(fileName = "Flag", menuName = "RID/Abilities/Passives/Flag", order = 1)]
public class AbFlag : Ability
{
    [SerializeField] private Team flagTeam = Team.Player;
    [SerializeField] private AbHoldingFlag holdFlag = default;

    /// <summary>
    /// Set by SetCurrentCoordAsSpawn; until then the flag has no spawn and anyone picks it up.
    /// </summary>
    private Vector3Int spawnCoord = Util.NULL_V3I;

    public Team FlagTeam => flagTeam;

    /// <summary>
    /// Only the spawn is copied; the team and the holding ability come from the asset.
    /// </summary>
    public override void CopyAbility(Ability abil)
    {
        spawnCoord = ((AbFlag)abil).spawnCoord;
    }

    public void SetCurrentCoordAsSpawn()
    {
        spawnCoord = Owner.ActiveState.coord;
    }

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        // Only the end of a move counts, as for the cube.
        if (holdFlag == null || step.GetV3ICount(V3IStep.None) <= 1 || Owner.CalcState.coord != step.GetLastV3I())
        {
            return true;
        }

        Actor mover = step.actorValue;
        if (mover == null || mover == Owner || !mover.Team.Is(Team.Transformers))
        {
            return true;
        }

        if (mover.Team.IsFriend(flagTeam) && Owner.CalcState.coord == spawnCoord)
        {
            return true;
        }

        // One flag per holder.
        if (!GM.Inst.TryGetActorAbilityData(mover, State.Calc, out ActorAbilityData moverData) ||
            Util.HasAbilityInList(moverData.nonGlobalAbilities[State.Calc], out AbHoldingFlag _))
        {
            return true;
        }

        ActionTrigger trigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, mover, Owner.CalcState.coord, 1);
        ActionStep pickUpStep = ActionStep.CreateAbility(mover, AbilityStep.AddAnInstanceToActor, holdFlag, trigger, AAnim.None, default, this);
        if (action.TryAddNextStep(step, pickUpStep) == StepAddResult.Success)
        {
            ActionStep removeFromGridStep = ActionStep.CreateActor(Owner, ActorStep.RemoveFromGrid);
            action.TryAddNextStep(pickUpStep, removeFromGridStep);
        }

        return true;
    }
}
