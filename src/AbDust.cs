/*
 * A temporary dust cloud on one tile that disarms Transformers-team actors standing in it and
 * always blocks fire. Placement registers it in the global list, restores its turn counter, starts
 * a looping particle effect and records the current team. After each action, OnActionEnd adds the
 * disarm ability to new qualifying actors on the tile and stops tracking anyone who has left.
 * PostActionStep adds a removal step as soon as a tracked actor moves off the tile. On the placing
 * team's turn starts it counts down and re-applies disarm to tracked actors, and at zero it
 * injects its own removal. Removal stops the effect and strips disarm directly.
 */
using UnityEngine;

using System.Collections.Generic;

[CreateAssetMenu(fileName = "Dust", menuName = "RID/Abilities/Environmental/Dust", order = 1)]
public class AbDust : TemporaryAbility
{
    [SerializeField]
    protected TemporaryAbility disarm = null;

    private ParticlePrefab dust = null;

    /// <summary>
    /// Actors this cloud has disarmed. On removal from the grid, disarm is stripped from each of
    /// them and the list is cleared.
    /// </summary>
    private List<Actor> disarmedActors = new List<Actor>(8);

    /// <summary>
    /// TurnCounter captured at Initialize and restored on every placement.
    /// </summary>
    int initialTurnCount = 0;

    public override void Initialize(Actor owner)
    {
        base.Initialize(owner);

        initialTurnCount = TurnCounter;
    }

    /// <summary>
    /// Copies the counter and the tracked actor references. The base class copy is not called.
    /// </summary>
    public override void CopyAbility(Ability abil)
    {
        turnCounter = (abil as AbDust).turnCounter;

        disarmedActors.Clear();
        disarmedActors.AddRange((abil as AbDust).disarmedActors);
        
    }

    /// <summary>
    /// startAction is ignored. The cloud injects its own action containing a single removal step.
    /// </summary>
    protected override void TurnCounterExpired(ActionData startAction)
    {
        ActionData action = ActionData.Create(Owner, Vector3Int.zero, Vector3Int.zero);
        ActionStep diedStep = ActionStep.CreateActor(Owner, ActorStep.RemoveFromGrid);
        if (action.TryAddNextStep(null, diedStep) == StepAddResult.Success)
        {
            GM.Inst.InjectAction(action);
        }
    }

    public override void OnTurnStart(Team team)
    {
        if (team == appliedTeam)
        {
            // Only the placing team's turn start counts down and refreshes disarms.
            ActionData action = GetAction(Owner.ActiveState.coord, Owner.ActiveState.coord);

            if (turnCounter > 0)
            {
                turnCounter -= 1;
                TurnCounterDecremented(action);

                //POSSIBLY UNDISARM ACTORS THAT ARE NOT ON THE SMOKE

                ActionStep movementStep = null;
                // For each tracked actor a remove step is followed by an add step, all chained in
                // order across actors. A failed add leaves the chain on the last step that
                // succeeded.
                foreach (var actor in disarmedActors)
                {
                    if (RemoveDisarm(action, movementStep, actor, out ActionStep removeDisarm) == StepAddResult.Success)
                    {
                        movementStep = removeDisarm;
                    }

                    if (ApplyDisarm(action, movementStep, actor, out ActionStep applyBlind) == StepAddResult.Success)
                    {
                        movementStep = applyBlind;
                    }
                }
            }

            if (action.steps.Count > 0)
            {
                GM.Inst.InjectAction(action);
            }
        }

        // Separate from the countdown above, so a counter that reaches zero there can also trigger
        // expiry in this same call when this check passes.
        if (appliedTeam != Team.Unknown && Util.Is(appliedTeam, team))
        {
            if (turnCounter == 0)
            {
                TurnCounterExpired(null);
            }
        }
    }

    public override void OnOwnerAddedToGrid(State state)
    {
        if (GM.Inst.TryGetActorAbilityData(Owner, state, out var actorData))
        {
            actorData.TryAddAbilityToGlobalList(state, this);
        }

        turnCounter = initialTurnCount;

        dust = PSM.Inst.PlayAt(ParticleType.VFXHandler_Dustcloudloop, Owner.GetState(state).coord);

        if (GM.Inst.TryGetCurrentTeam(out var team))
        {
            appliedTeam = team.team;
        }
        else
        {
            // Falls back to Player_1 when no current team is available.
            appliedTeam = Team.Player_1;
        }
    }

    public override void OnOwnerRemovedFromGrid(State state)
    {
        if (GM.Inst.TryGetActorAbilityData(Owner, state, out var actorData))
        {
            actorData.TryRemoveAbilityFromGlobalList(state, this);
        }

        if(dust)
        {
            dust.StopParticles();
            dust = null;
        }

        foreach(var actor in disarmedActors)
        {
            // Disarm is removed directly through the ability data rather than through action
            // steps. The cloud's own owner is skipped.
            if(actor != Owner && GM.Inst.TryGetActorAbilityData(actor, state, out var abData))
            {
                abData.TryRemoveAbility(state, disarm.AbilityIdentifier);
            }
        }
        disarmedActors.Clear();
    }

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        // A tracked actor whose step leaves them off the cloud's tile gets a disarm removal
        // chained after that step. They remain in the list until OnActionEnd drops them.
        if (step.actorValue != null
            && disarmedActors.Contains(step.actorValue)
            && step.GetV3ICount(V3IStep.None) == 2
            && step.actorValue.CalcState.coord != Owner.CalcState.coord)
        {
            RemoveDisarm(action, step, step.actorValue, out ActionStep removeAbility);
        }

        return true;
    }

    public override void OnActionEnd(ActionData action)
    {
        ActionData dustAction = ActionData.Create(Owner, Owner.CalcState.coord, Owner.CalcState.coord);
        // Actors in the active state standing on the cloud's calc coord.
        var nodeActors = GM.Inst.Grid.GetActorsAtCoord(State.Active, Owner.CalcState.coord);

        //Apply Disarms 
        foreach (var node in nodeActors)
        {
            // Candidates must not be the cloud itself, must be on the Transformers team, must not
            // already have AbDisarmed and must not already be tracked.
            if(node != Owner && 
                Util.Is(node.Team, Team.Transformers) && 
                node.TryGetAbilityOfType<AbDisarmed>(out var _, State.Active) == false &&
                disarmedActors.Contains(node) == false)
            {
                // An actor is only tracked if its disarm step was added.
                if(ApplyDisarm(dustAction, null, node, out var _) == StepAddResult.Success)
                {
                    disarmedActors.Add(node);
                }
            }
        }

        //Undisarm
        for (int i = disarmedActors.Count - 1; i >= 0; --i)
        {
            if (nodeActors.Contains(disarmedActors[i]) == false)
            {
                disarmedActors.RemoveAt(i);
            }
        }

        if(dustAction.steps.Count > 0)
        {
            GM.Inst.InjectAction(dustAction);
        }
    }

    public override bool OnGetBlocksFire(Team team)
    {
        return true;
    }

    public override bool OnCheckCoordForCover(Vector3Int startPos, Vector3Int targetPos, State stateContext, Team teamInCover)
    {
        // Grants cover only when the target coord is the cloud's own tile in the given state.
        return targetPos == Owner.GetState(stateContext).coord;
    }

    StepAddResult ApplyDisarm(ActionData action, ActionStep step, Actor actor, out ActionStep addStep)
    {
        addStep = ActionStep.CreateAbility(actor, AbilityStep.AddAnInstanceToActor, disarm);
        return action.TryAddNextStep(step, addStep);

    }

    StepAddResult RemoveDisarm(ActionData action, ActionStep step, Actor actor, out ActionStep removeStep)
    {
        removeStep = ActionStep.CreateAbility(actor, AbilityStep.RemoveAnInstanceFromActor, disarm);
        return action.TryAddNextStep(step, removeStep);

    }
}
