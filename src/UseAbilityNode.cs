/*
 * Makes one actor use an ability on another actor as a cutscene step. TryGetAbilityAction builds
 * the action. RunNode waits on it through ForceAction, and Skip queues it through InjectAction
 * instead.
 */
using System.Collections;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

public class UseAbilityNode : CutsceneNode
{
    [Header("User")] [SearchableEnum] public PoolableActorType actorType;
    public SpawnTag spawnTag;
    public Ability ability;

    [Header("Target")] [SearchableEnum] public PoolableActorType targetActorType;
    public SpawnTag targetSpawnTag;

    /// <summary>
    /// Skipping queues the action; GM runs it to its end before it goes on.
    /// </summary>
    public override void Skip()
    {
        if (TryGetAbilityAction(out var action)) GM.Inst.InjectAction(action);
    }

    /// <summary>
    /// Ends without doing anything when no action could be built.
    /// </summary>
    protected override IEnumerator RunNode()
    {
        if (TryGetAbilityAction(out var action))
            yield return GM.Inst.ForceAction(action);
    }

    /// <summary>
    /// Both the user and the target must be active pooled actors with the given tags, or false
    /// comes back silently. Invisibility of either actor, or an ability missing on the user, logs
    /// an error and also returns false. Otherwise the action runs from the user's coord to the
    /// target's coord.
    /// </summary>
    private bool TryGetAbilityAction(out ActionData action)
    {
        action = null;
        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out var actor, spawnTag) &&
            GM.Inst.Grid.TryFindPooledActor(targetActorType, State.Active, out var target, targetSpawnTag))
        {
            if (actor.Avatar.Invisible)
            {
                Debug.LogError(
                    $"Cannot use ability actor {actorType}, {spawnTag} as they are invisible, make visible first!");
                return false;
            }

            if (target.Avatar.Invisible)
            {
                Debug.LogError(
                    $"Cannot use ability target {targetActorType}, {targetSpawnTag} as they are invisible, make visible first!");
                return false;
            }

            if (!actor.TryGetInstanceOfAbility(ability, out var instantiatedAbility))
            {
                Debug.LogError(
                    $"Cannot use ability {ability} as it can't be found on actor {actorType}, {spawnTag}!");
                return false;
            }

            action = instantiatedAbility.GetAction(actor.ActiveState.coord, target.ActiveState.coord);
            return true;
        }

        return false;
    }

    public override string LocalToString()
    {
        return $"{actorType} uses  {ability} on {targetActorType}";
    }
}
