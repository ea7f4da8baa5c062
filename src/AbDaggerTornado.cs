/*
 * Spins the caster along a vehicle path to the target tile while damaging every targetable actor
 * around its starting tile. The opening attack step is given the tornado animation and followed by
 * a step that disables interrupts. Damage steps are chained one after another from the opening
 * step. The move path starts again from the opening step and ends with an enable-interrupt step,
 * and if no path exists the whole action is replaced by an empty one.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Dagger Tornado", menuName = "RID/Abilities/Commander/DaggerTornado")]
public class AbDaggerTornado : AbAttack
{
    /// <summary>
    /// path and aoeActors are instance lists reused by GetAction and cleared before each use, so
    /// each call overwrites the previous call's contents.
    /// </summary>
    private List<Vector3Int> path = new List<Vector3Int>();

    protected override Stat[] RequiredStats => new Stat[]
    {
        Stat.ApCost,
        Stat.EpCost,
        Stat.ActionType,
        Stat.TargettingMode,
        Stat.Damage,
        Stat.AoERadius,
        Stat.AbilityRange,
        Stat.AoERadiusMode,
        Stat.AnimClip,
        Stat.ActionCamPercent,
        Stat.StatusChance,
        Stat.CameraShakeStrength,
        Stat.HitReaction,
    };

    List<Actor> aoeActors = new List<Actor>(8);

    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData actionData = ActionData.Create(Owner, sourceCoord, targetCoord);

        if (AddInitialAttackStep(actionData, out ActionStep firstStep) != StepAddResult.Success) 
            return actionData;

        firstStep.SetAAnim(AAnim.DaggerTornado);

        // Interrupts stay disabled from here until the step added after the movement.
        ActionStep disableInterruptStep = ActionStep.CreateActor(Owner, ActorStep.DisableInterrupt, null, AAnim.None, new AAnims.AArgs(), this, global::TargetType.Caster);
        actionData.TryAddNextStep(firstStep, disableInterruptStep);

        //Setup the Area
        actionData.areaOfEffect = GetAreaOfEffect(sourceCoord, sourceCoord);


        //Setup the AoE Attacks

        aoeActors.Clear();

        // Each accepted damage step becomes the parent of the next, so hits play in sequence; a
        // rejected step leaves the chain where it was.
        ActionStep previousStep = firstStep;

        if(GM.Inst.Grid.GetActorsInRange(actionData.areaOfEffect, State.Calc, aoeActors))
        {
            foreach (Actor targetActor in aoeActors)
            {
                if (targetActor == Owner || !targetActor.IsTargetable(State.Calc))
                    continue;

                ActionStep damageStep = CalculateDamageStep(targetActor);

                //Add step onto target
                if (actionData.TryAddNextStep(previousStep, damageStep) == StepAddResult.Success)
                {
                    ApplyBuffs(actionData, damageStep, targetActor);

                    previousStep = damageStep;
                }
            }
        }

        // Movement branches from the opening step rather than following the damage chain.
        previousStep = firstStep;


        //Setup the move

        path.Clear();

        if (!GM.Inst.Grid.CalculatePath(
                sourceCoord,
                targetCoord,
                path,
                occupyingSpace: Owner.GetMoveSpace(State.Calc),
                stateContext: State.Calc,
                moveContext: V3IStep.Vehicle,
                ignoreActor: Owner))
        {
            // A failed path discards everything built so far, damage included, by returning an
            // action with no owner.
            return ActionData.Create(null, default, default);
        }

        ActionStep lastMove = null;

        if (ActionGenerator.TryAddMovePathToAction(
            Owner, 
            path, 
            actionData, 
            previousStep, 
            ref lastMove, 
            null, 
            null, 
            V3IStep.Vehicle,
            AAnim.Move, 
            this,
            global::TargetType.Caster) == StepAddResult.Success)
        {
            // If adding the path fails, the enable-interrupt step hangs off the opening step
            // instead.
            previousStep = lastMove;
        }

        AddEnableInterruptStep(actionData, previousStep);

        return actionData;
    }
}
