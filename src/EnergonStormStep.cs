/// <summary>
/// Adds or removes the energon storm director by injecting an action, but only when the mission's
/// storm pattern is not None; otherwise the step completes at once. Adding tries the storm start
/// locations in order and keeps the first one whose add step is accepted, spawning the director in
/// the calc state; each rejected location logs an error. Removing looks up the active director and
/// queues its removal, and the action is injected even when no director was found.
/// </summary>
public class EnergonStormStep : MissionStep
{
    [UnityEngine.TooltipAttribute("True to add, False to remove.")]
    public bool add = true;
    private bool startedAction;

    public override bool IsGameplay() { return false; }

    public override bool IsBlocking() { return false; }

    protected override void SkipInternal() { }

    protected override void StartInternal()
    {
        bool shouldInjectStormActions = missionData.StormPattern != EnergonStormPattern.None;
        if (shouldInjectStormActions)
        {
            ActionData addStormDirectorAction = ActionData.Create(null, default, default);

            if (add)
            {
                foreach (MissionData.StormStartLocationData locationData in missionData.StormLocations)
                {
                    PooledActorData pad = new PooledActorData();
                    pad.coord = locationData.tile;
                    pad.actorType = PoolableActorType.EnergonStormDirector;
                    ActionStep createStormDirector = ActionStep.CreatePooledActor(null, PooledActorStep.AddToGrid, pad);

                    createStormDirector.spawnActorInCalcState = true;
                    if (addStormDirectorAction.TryAddNextStep(null, createStormDirector) == StepAddResult.Success)
                    {
                        break;
                    }
                    UnityEngine.Debug.LogError("Something went wrong trying to add EnergonStormDirector!");
                }
            }
            else
            {
                Actor energonStormDirector;
                if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.EnergonStormDirector, State.Active, out energonStormDirector))
                {
                    ActionStep removeStormDirector = ActionStep.CreateActor(energonStormDirector, ActorStep.RemoveFromGrid);
                    if (addStormDirectorAction.TryAddNextStep(null, removeStormDirector) != StepAddResult.Success)
                    {
                        UnityEngine.Debug.LogError("Something went wrong trying to remove EnergonStormDirector!");
                    }
                }
            }

            GM.Inst.InjectAction(addStormDirectorAction);
            startedAction = true;
        }
        else 
        {
            OnComplete();
        }
    }

    protected override void EvaluateInternal()
    {
        // startedAction is set only when an action was injected; with the pattern None,
        // StartInternal has already completed the step.
        if (startedAction && !GM.Inst.IsProcessingInjectedActions)
        {
            OnComplete();
        }
    }

    public override string ToString() 
    {
        return (add ? "Adding " : "Removing ") + "Energon Storm";
    }
}
