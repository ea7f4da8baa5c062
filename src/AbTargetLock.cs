/*
 * Commander attack that locks onto an actor instead of hitting at once. GetAction builds the lock:
 * initial attack, adding this ability to the global list with the target, and blocking movement.
 * OnActionEnd spots that step in the owner's own action, stores the target, arms the lock and
 * draws a pulsing crosshair. While armed, each owner turn start either keeps the owner pinned or,
 * at 0, injects a free attack that then removes the lock. Damage or involuntary movement ends it
 * early and grants the attack back.
 */
using System.Collections.Generic;
using UnityEngine;

/*
 *
AbTargetLock - Commander locks onto a target for a number of turns. If the commander takes damage or is moved involuntarily,
the lock is interrupted and the spent attack is granted back.
When the turn counter runs out, the commander does a free attack on the targeted unit.
*/

[CreateAssetMenu (fileName = "TargetLock", menuName = "RID/Abilities/Commander/TargetLock")]
public class AbTargetLock : AbAttack
{
    /// <summary>
    /// Value the counter is reset to both when a lock is armed and when it is removed.
    /// </summary>
    [SerializeField] int baseTurnCounter = 2;
    [SerializeField] protected Icon crosshairIcon = Icon.Crosshair;

    /// <summary>
    /// Armed flag: set in OnActionEnd when a lock starts, cleared in OnRemovedFromGlobal, and it
    /// gates the countdown, the interruption and the aiming idle.
    /// </summary>
    private bool interruptable = false;
    private int turnCounter = 2;
    /// <summary>
    /// Read from animArgs.actorArg0 of the AddToGlobalList step; null while no lock is armed.
    /// </summary>
    private Actor targetActor = null;
    /// <summary>
    /// Handle for the crosshair over the target; its coord, icon and lifespan are used to build and
    /// match ClearActiveIcon steps.
    /// </summary>
    private UIGridIcons.IconRenderer activeIcon;

    protected override Stat[] RequiredStats
    {
        get
        {
            return new Stat[] { Stat.ApCost, Stat.ActionType, Stat.TargettingMode, Stat.Damage,
                    Stat.AbilityRange, Stat.AnimClip, Stat.TargettingAnim, Stat.ActionCamPercent, Stat.CameraShakeStrength, Stat.ProjectileSpeed };
        }
    }

    /// <summary>
    /// Copies the lock state too, so the copy keeps the same target, count, armed flag and icon
    /// handle.
    /// </summary>
    public override void CopyAbility(Ability abil)
    {
        base.CopyAbility(abil);
        AbTargetLock other = abil as AbTargetLock;
        interruptable = other.interruptable;
        targetActor = other.targetActor;
        turnCounter = other.turnCounter;
        activeIcon = other.activeIcon;
    }

    public override void OnTurnStart(Team team)
    {
        if (team == Owner.Team && interruptable)
        {
            // With baseTurnCounter 2, the first owner turn start after arming leaves 1 and keeps
            // the owner pinned; the second reaches 0 and fires.
            turnCounter--;
            if (turnCounter == 0)
            {
                //do an attack!!!!
                ActionData counterAttack = ActionData.Create(Owner, Owner.ActiveState.coord, targetActor.ActiveState.coord);
                ActionStep initialAnim;
                // Each later step is only chained when the one before it was added, so a refused
                // animation also drops the damage, lock removal and icon clearing.
                if (SetupInitialAnimStep(counterAttack, out initialAnim) == StepAddResult.Success)
                {
                    ActionStep calcDamangeStep = CalculateDamageStep(targetActor);
                    if (counterAttack.TryAddNextStep(initialAnim, calcDamangeStep) == StepAddResult.Success)
                    {
                        ActionStep removeCounterNormal = ActionStep.CreateAbility(Owner, AbilityStep.RemoveFromGlobal, this, null, AAnim.None);
                        if (counterAttack.TryAddNextStep(calcDamangeStep, removeCounterNormal) == StepAddResult.Success)
                        {
                            ActionStep clearActiveIconStep = ActionStep.CreateVisualStep(Owner, VisualStep.ClearActiveIcon, activeIcon.Coord, crosshairIcon, CommonGraphic.Default, UIGridIcons.LifeSpan.Infinite);
                            counterAttack.TryAddNextStep(removeCounterNormal, clearActiveIconStep);
                        }
                    }
                }
                // The action is injected with whichever steps made it in.
                GM.Inst.InjectAction(counterAttack, true);
            }
            else
            {
                //keep the commander locked in place
                ActionData counterCancel = ActionData.Create(Owner, Owner.ActiveState.coord, Owner.ActiveState.coord);
                ActionStep blockMovementStep = ActionStep.CreateActor(Owner, ActorStep.BlockMovement);
                // Here the remove-attack step is skipped only on StoppedPreAdd, a looser check
                // than the Success tests used elsewhere.
                if (counterCancel.TryAddNextStep(null, blockMovementStep) != StepAddResult.StoppedPreAdd)
                {
                    ActionStep removeSpentAPStep = ActionStep.CreateActor(Owner, ActorStep.RemoveAttack);
                    counterCancel.TryAddNextStep(blockMovementStep, removeSpentAPStep);
                }
                GM.Inst.InjectAction(counterCancel, true);
            }
        }
    }

    /// <summary>
    /// Builds the lock action; no damage is dealt here, because the step after the initial attack
    /// only registers this ability in the global list.
    /// </summary>
    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData defendAction = new ActionData(sourceCoord, targetCoord, Owner);
        ActorState state = Owner.CalcState;
        defendAction.LogString = LogString();
        ActionStep initialAttackStep;
        if (AddInitialAttackStep(defendAction, out initialAttackStep, null, true, true) == StepAddResult.Success)
        {
            Owner.Avatar.SetAimTarget(targetCoord);
            Node node;
            if(GM.Inst.Grid.TryGetNodeAtCoord(targetCoord, out node))
            {
                ActionStep calculateDamageStep = initialAttackStep;
                List<Actor> actors = node.GetActors(State.Calc);
                ActionStep addToGlobalAndIconStep = ActionStep.CreateAbility(Owner, AbilityStep.AddToGlobalList, this, null, AAnim.None);
                // The first actor on the target node in the calc state becomes the lock target,
                // read back in OnActionEnd.
                addToGlobalAndIconStep.animArgs.actorArg0 = actors[0];
                addToGlobalAndIconStep.animArgs.sfxEventArg0 = (abilityAAnimSFX.TryGetValue(AnimationEventType.StartAttack, out var sfx)) ? sfx : new FMODSoundAsset();
                if (defendAction.TryAddNextStep(calculateDamageStep, addToGlobalAndIconStep) == StepAddResult.Success)
                {

                    ActionStep blockMovementStep = ActionStep.CreateActor(Owner, ActorStep.BlockMovement);
                    defendAction.TryAddNextStep(addToGlobalAndIconStep, blockMovementStep);
                }
            }

        }
        return defendAction;
    }

    /// <summary>
    /// While armed, a negative ModifyHP or a step whose v3iStep equals InvoluntaryMovement on the
    /// owner cancels the lock; the result is true only when all three follow-up steps were added.
    /// </summary>
    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        if(interruptable && step.actorValue == Owner)
        {
            if ((step.intStep == IntStep.ModifyHP && step.intValue < 0) || step.v3iStep == V3IStep.InvoluntaryMovement)
            {
                //cancel the attack
                ActionStep removeFromGlobalAndIconStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveFromGlobal, this, null, AAnim.None);
                StepAddResult addStepResult = action.TryAddNextStep(step, removeFromGlobalAndIconStep);
                if(addStepResult == StepAddResult.Success)
                {
                    ActionStep clearActiveIconStep = ActionStep.CreateVisualStep(Owner, VisualStep.ClearActiveIcon, activeIcon.Coord, crosshairIcon, CommonGraphic.Default, UIGridIcons.LifeSpan.Infinite);
                    addStepResult = action.TryAddNextStep(removeFromGlobalAndIconStep, clearActiveIconStep);
                    if (addStepResult == StepAddResult.Success)
                    {
                        ActionStep addSpentAPBackStep = ActionStep.CreateActor(Owner, ActorStep.GrantAttack);
                        addStepResult = action.TryAddNextStep(clearActiveIconStep, addSpentAPBackStep);
                    }
                }
                return addStepResult == StepAddResult.Success;
            }
            else if (step.abilityStep == AbilityStep.RemoveFromGlobal && step.abilityValue == this)
            {
                //remove the restrictions
                ActionStep removeRestrictionStep = ActionStep.CreateActor(Owner, ActorStep.UnblockMovement);
                // Once this ability's RemoveFromGlobal step passes while still armed, unblock
                // movement follows it, both after an interruption and after the timed attack.
                return action.TryAddNextStep(step, removeRestrictionStep) == StepAddResult.Success;
            }
        }
        return base.PostActionStep(action, step);
    }

    /// <summary>
    /// Acts only while not armed and only for actions cast by the owner; the first AddToGlobalList
    /// step for this ability arms the lock and returns at once.
    /// </summary>
    public override void OnActionEnd(ActionData action)
    {
        if (!interruptable)
        {
            Actor caster;
            if (action.TryGetCaster(out caster) && caster == Owner)
            {
                foreach (ActionStep step in action.steps)
                {
                    if(step.abilityValue == this && step.abilityStep == AbilityStep.AddToGlobalList)
                    {
                        interruptable = true;
                        turnCounter = baseTurnCounter;
                        targetActor = step.animArgs.actorArg0;
                        UIGridIcons.IconAnimData animData = new UIGridIcons.IconAnimData()
                        {
                            isLooping = true,
                            floatArg0 = 3f,
                            floatArg1 = 1f,
                            floatArg2 = 0.2f,
                            iconAnim = UIGridIcons.IconAnim.FadePulse,
                            billboard = UIGridIcons.Billboard.ToCamera
                        };
                        // The crosshair follows the target's avatar with an infinite lifespan and
                        // a looping fade pulse, so it stays until a ClearActiveIcon step.
                        activeIcon = UIM.Inst.UIGridIcons.DrawOverheadIcon(targetActor.ActiveState.coord, crosshairIcon, targetActor.Avatar.transform, 2.1f, 0.5f, 90f, 10, false, null, CommonGraphic.Danger, 1f, 0.15f, UIGridIcons.LifeSpan.Infinite, animData);
                        return;
                    }
                    else if(step.visualStep == VisualStep.ClearActiveIcon && step.iconValue == activeIcon.Icon && step.iconLifespanValue == activeIcon.LifeSpan)
                    {
                        activeIcon = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Swaps in the aiming idle loop and returns true only while armed.
    /// </summary>
    public override bool OnGetIdleAnim(ref AnimClip targetIdle)
    {
        if(interruptable)
        {
            targetIdle = AnimClip.AimIdle_Loop;
            return true;
        }
        return false;
    }

    public override void OnRemovedFromGlobal()
    {
        turnCounter = baseTurnCounter;
        targetActor = null;
        interruptable = false;
    }

    /// <summary>
    /// Any actor except the current target passes; with no lock the target is null, so every
    /// non-null actor passes.
    /// </summary>
    public override bool CanTargetActor(Actor target, State state, int apLimit = 3)
    {
        return target != targetActor;
    }
}
