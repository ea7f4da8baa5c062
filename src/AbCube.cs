using UnityEngine;

[CreateAssetMenu(fileName = "Cube", menuName = "RID/Abilities/Passives/Cube", order = 1)]
public class AbCube : Ability
{
    /// <summary>
    /// Ability instance that is given to a caster who steps onto this cube's tile, and carried by
    /// that caster.
    /// </summary>
    [SerializeField] private Ability holdCube = default;

    public override void CopyAbility(Ability abil)
    {
        AbCube abCube = (AbCube)abil;
        
        holdCube = abCube.holdCube;
    }

    /// <summary>
    /// When another actor's movement ends on this cube's tile, it gives that actor the holding
    /// ability and then takes the cube off the grid. Always returns true.
    /// </summary>
    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        // have to do this check so to prevent infinite loops, loop is caused by when a unit swaps position and is placed back down on the map for a calc
        // making the unit swap again (so no next step gets called and loop starts over)
        // there  are two lines being checked:
        //- check the number of steps so that it will only go through when movement is over
        //- check to see if any other steps has been placed (so an enemy/ally was swapped with)
        if (step.GetV3ICount(V3IStep.None) > 1)
        {
            // The owner's calc position is compared with the last coord of the step. A unit that
            // ends on this cube's tile gives a match.
            if (Owner.CalcState.coord == step.GetLastV3I())
            {
                Vector3Int endCoord = step.GetLastV3I();

                if (action.TryGetCaster(out Actor caster))
                {
                    // The cube never picks itself up. Only a different actor can become the
                    // holder.
                    if (caster != Owner)
                    {
                        if (GM.Inst.TryGetActorAbilityData(caster, State.Calc, out ActorAbilityData casterData))
                        {
                            // A caster that already holds a cube gets no second holding step. That
                            // keeps one cube per holder.
                            if (!Util.HasAbilityInList(casterData.nonGlobalAbilities[State.Calc], out AbHoldingCube abHolding))
                            {
                                // The trigger is tied to the caster entering the end coord, with a
                                // value of 1. The added ability is then linked to that pickup.
                                ActionTrigger trigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, caster, endCoord, 1);
                                ActionStep addHoldingCubeStep = ActionStep.CreateAbility(step.actorValue,
                                                                                AbilityStep.AddAnInstanceToActor,
                                                                                holdCube,
                                                                                trigger,
                                                                                AAnim.None,
                                                                                default,
                                                                                this,
                                                                                TargetType.Caster);
                                // The cube is only removed from the grid after the holding step
                                // has been accepted. If that add fails, the cube stays on the map
                                // and no one holds it.
                                if (action.TryAddNextStep(step, addHoldingCubeStep) == StepAddResult.Success)
                                {
                                    ActionStep removeFromGridStep = ActionStep.CreateActor(Owner,
                                                                                        ActorStep.RemoveFromGrid,
                                                                                        null,
                                                                                        AAnim.None,
                                                                                        default,
                                                                                        null,
                                                                                        TargetType.All);
                                    action.TryAddNextStep(addHoldingCubeStep, removeFromGridStep);
                                }
                            }
                        }
                    }
                }
            }
        }
        return true;
    }
}
