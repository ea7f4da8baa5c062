/*
 * Removes every actor of teamToRemove except those matching an actorsToSave entry by both pooled
 * type and spawn tag; non-blocking. StartInternal builds one action: an empty root step, then one
 * RemoveFromGrid step per actor, optionally with the hologram-out animation and default hologram
 * sound. It injects that action, and EvaluateInternal completes the step only once GM.Inst reports
 * no injected actions being processed. SkipInternal does nothing.
 */
using Syvebex.Common;
using NaughtyAttributes;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Simple mission step used to remove team's of actors from the scene. 
/// </summary>
public class RemoveTeamStep : MissionStep {

    [SerializeField]
    private Team teamToRemove;
    [SerializeField]
    private ActorSearchData[] actorsToSave;    
    [SerializeField]
    [ShowIf("playHologramEffect")]
    private float hologramTime = 1f;
    [SerializeField]
    private bool playHologramEffect;

    #region Base Attribute Settings

    /// <summary>
    /// Tweaks to UI elements for gameplay/menus.
    /// </summary>
    public override bool IsGameplay() { return false; }

    #endregion

    public override bool IsBlocking() { return false; }

    protected override void SkipInternal() { }

    protected override void StartInternal() {
        RemoveActors();
    }

	protected override void EvaluateInternal() {
		if (!GM.Inst.IsProcessingInjectedActions) {
            OnComplete();
        }
    }

    void RemoveActors(bool skipping = false)
    {
        if (GM.Inst.TryGetTeamData(teamToRemove, out TeamData teamData))
        {
            // Works on a copy, so dropping saved actors does not change the team's own list.
            List<Actor> actors = new List<Actor>(teamData.Actors);
            // Iterates backwards so RemoveAt does not shift entries still to be checked; this
            // removes from a copy of the team's list.
            for(int i = actors.Count - 1; i >= 0; i--)
            {
                Actor actor = actors[i];
                // An actor is kept only if its type matches and it has a poolable prefab whose
                // spawn tag also matches.
                foreach(ActorSearchData searchData in actorsToSave)
                    if (actor.PoolableActorType == searchData.actorType && actor.TryGetPoolableActorPrefab(out PoolableActorPrefab prefab) && prefab.spawnTag == searchData.spawnTag)
                        actors.RemoveAt(i);
            }

            ActionData actionData = ActionData.Create(null, default, default);
            // Empty root step; each removal is attached to this root instead of to the previous
            // removal.
            ActionStep step0 = new ActionStep(null, null, AAnim.None, default, null);
            // Removal steps are added only when adding the root returns default; the action is
            // injected either way.
            if (actionData.TryAddNextStep(null, step0) == default)
            {
                foreach (Actor actor in actors)
                {
                    ActionStep step1 = null;
                    // When skipping, or when the effect is off, actors are removed with no
                    // animation.
                    if (playHologramEffect && !skipping)
                    {
                        AAnims.AArgs arg = default;
                        arg.floatArg0 = hologramTime;
                        arg.sfxEventArg0 = CommonBase<CommonSounds>.Inst.defaultHologramSFX;
                        step1 = ActionStep.CreateActor(actor, ActorStep.RemoveFromGrid, null, AAnim.HologramActorOut, arg);
                    }
                    else
                        step1 = ActionStep.CreateActor(actor, ActorStep.RemoveFromGrid, null, AAnim.None);
                    actionData.TryAddNextStep(step0, step1);
                }
            }
            GM.Inst.InjectAction(actionData, true);
        }
    }

    public override string ToString() {
        string s = $"Remove Team {teamToRemove}";
        // The note gives only how many save entries there are, not which actors they match.
        if (actorsToSave.Length > 0)
            s += $" (except {actorsToSave.Length} Actors)";
        return s;
    }

}
