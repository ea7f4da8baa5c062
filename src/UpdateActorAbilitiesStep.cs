/*
 * Changes one actor's abilities mid-mission by injecting a single action built from remove and add
 * steps. On the first evaluation while a level is playing, EvaluateInternal builds that action.
 * Later evaluations complete the step once the game has finished processing injected actions. The
 * target is the first active actor whose pooled prefab type matches targetActorType. If no such
 * actor exists or its ability data is missing, the step logs an error and completes at once.
 */
using RoboRyanTron.SearchableEnum;
using System.Collections.Generic;
using UnityEngine;

public class UpdateActorAbilitiesStep : MissionStep
{
    [SerializeField]
    [SearchableEnum]
    private PoolableActorType targetActorType;
    [SerializeField]
    private bool removeAllAttacksAndUlts;
    [SerializeField]
    private bool addAbilities = true;
    [SerializeField]
    private Ability[] abilities;

    /// <summary>
    /// Set once the action is injected; it switches EvaluateInternal from building the action to
    /// waiting for it.
    /// </summary>
    private bool actionCreated = false;

    private Actor targetActor;

    public override bool IsGameplay()
    {
        return false;
    }

    public override bool IsBlocking()
    {
        return false;
    }

    protected override void StartInternal()
    {
        actionCreated = false;
        targetActor = null;
    }

    protected override void EvaluateInternal()
    {
        if (!GM.Inst.IsPlayingLevel)
            return;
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
        // Skipping still applies the ability changes if they have not been applied yet.
        if (!actionCreated)
            UpdateAbilities();
    }

    private void UpdateAbilities()
    {
        foreach (var actor in GM.Inst.Grid.GetActors(State.Active))
        {
            if(actor.TryGetPoolableActorPrefab(out var prefab) && prefab.pooledActorType == targetActorType)
            {
                targetActor = actor;
                break;
            }
        }

        if(targetActor != null && GM.Inst.TryGetActorAbilityData(targetActor, State.Active, out var abilityData))
        {
            var injectAction = ActionData.Create(null, default(Vector3Int), default(Vector3Int));
            ActionStep lastStep = null;

            // Removes every attack and ultimate the actor has before the configured list is
            // applied, so that list can replace them.
            if (removeAllAttacksAndUlts)
            {
                foreach (var ab in abilityData.attackAbilities[State.Active])
                {
                    var newAb = ActionStep.CreateAbility(targetActor, AbilityStep.RemoveAnInstanceFromActor, ab);
                    if (injectAction.TryAddNextStep(lastStep, newAb) == StepAddResult.Success)
                    {
                        lastStep = newAb;
                    }
                }

                foreach (var ab in abilityData.ultimateAbilities[State.Active])
                {
                    var newAb = ActionStep.CreateAbility(targetActor, AbilityStep.RemoveAnInstanceFromActor, ab);
                    if (injectAction.TryAddNextStep(lastStep, newAb) == StepAddResult.Success)
                    {
                        lastStep = newAb;
                    }
                }
            }

            // addAbilities decides whether each configured ability is added or removed.
            AbilityStep step = addAbilities ? AbilityStep.AddAnInstanceToActor : AbilityStep.RemoveAnInstanceFromActor;
            for (int i = 0; i < abilities.Length; ++i)
            {
                var newAb = ActionStep.CreateAbility(targetActor, step, abilities[i]);
                // Each step is chained after the last step that was accepted.
                if (injectAction.TryAddNextStep(lastStep, newAb) == StepAddResult.Success)
                {
                    lastStep = newAb;
                }
            }

            GM.Inst.InjectAction(injectAction);
            actionCreated = true;
        }
        else
        {
            Debug.LogError($"Failed to find actor or abilitydata for type {targetActorType}");
            OnComplete();
        }
    }

    protected override void OnComplete()
    {
        base.OnComplete();
        // Refreshes the action bar when the changed actor is the current one, so that it shows the
        // new abilities.
        if(targetActor != null && GM.Inst.TryGetCurrentActor(out var newCurrent))
        {
            if(newCurrent == targetActor)
                UIM.Inst.UIActionBar.SetActor(targetActor);
        }

        // Cleared so that a restart searches for the actor again.
        actionCreated = false;
        targetActor = null;
    }

    public override string ToString()
    {
        return $"Update Ability List ({(addAbilities ? "adding to " : "removing from ")}{targetActorType})";
    }
}
