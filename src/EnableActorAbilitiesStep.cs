/*
 * Enables or disables a list of abilities on the first active actor of a chosen pooled type by
 * injecting one chained action. The action is built on the first evaluation during level play. The
 * step completes on a later evaluation once injected actions are no longer processing, and
 * OnComplete then points the action bar at that actor. A failed lookup logs an error and completes
 * the step immediately.
 */
using UnityEngine;

public class EnableActorAbilitiesStep : MissionStep
{
    [SerializeField]
    private bool enableAbilities = true;

    [SerializeField, RoboRyanTron.SearchableEnum.SearchableEnum]
    private PoolableActorType targetActorType;

    [SerializeField]
    private Ability[] abilities;
    
    private bool actionCreated = false;
    private Actor targetActor = null;

    public override bool IsGameplay() { return false; }

    public override bool IsBlocking() { return false; }

    protected override void StartInternal()
    {
        actionCreated = false;
        targetActor = null;
    }

    protected override void EvaluateInternal()
    {
        // Nothing happens until the level is playing.
        if(!GM.Inst.IsPlayingLevel)
        {
            return;
        }

        if (!actionCreated)
        {
            UpdateAbilities();
        }
        else if(!GM.Inst.IsProcessingInjectedActions)
        {
            OnComplete();
        }
    }

    protected override void SkipInternal()
    {
        // Skipping builds and injects the action but does not itself complete the step.
        UpdateAbilities();
    }

	private void UpdateAbilities()
	{
        ActorAbilityData actorAbilityData;
        // Takes the first active actor whose prefab type matches; the order is whatever the grid's
        // set yields.
        foreach(Actor actor in GM.Inst.Grid.GetActors(State.Active))
		{
            PoolableActorPrefab poolableActor;
            if (actor.TryGetPoolableActorPrefab(out poolableActor) && poolableActor.pooledActorType == targetActorType)
			{
                targetActor = actor;
                break;
			}
        }

        if (targetActor == null) 
        {
            Debug.LogError(string.Format("Failed to find Actor for type {0}", targetActorType));
            OnComplete();
            return;
        }

        if (targetActor != null && GM.Inst.TryGetActorAbilityData(targetActor, State.Active, out actorAbilityData))
        {
            ActionData enableDisableAction = ActionData.Create(null, default, default);

            ActionStep appliedStep = null;
            AbilityStep abilityStep = enableAbilities ? AbilityStep.EnableAbility : AbilityStep.DisableAbility;
            // Each ability becomes one enable or disable step, chained after the last step that
            // was added successfully.
            for (int i = 0; i < abilities.Length; i++)
			{
                ActionStep addPreviewer = ActionStep.CreateAbility(targetActor, abilityStep, abilities[i]);
                if (enableDisableAction.TryAddNextStep(appliedStep, addPreviewer) == StepAddResult.Success)
                {
                    appliedStep = addPreviewer;
                }
            }

            GM.Inst.InjectAction(enableDisableAction);
            actionCreated = true;
        }
        else 
        {
            Debug.LogError(string.Format("Failed to find AbilityData for type {0}", targetActorType));
            OnComplete();
        }
    }

    protected override void OnComplete()
    {
        base.OnComplete();
        if(targetActor != null)
        {
            UIM.Inst.UIActionBar.SetActor(targetActor);
        }
    }

    public override string ToString()
    {
        return string.Format("Update Enabled Abilities ({0}{1})", enableAbilities ? "enabling " : "disabling ", targetActorType);
    }
}
