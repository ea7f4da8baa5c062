/*
 * Removes from the grid every actor found by pooled type in actorType and every actor found
 * through the actorSpecific search data; blocking by default. StartInternal starts
 * HologramOutRoutine, which first plays hologram-out effects and waits on one of them. It then
 * chains one RemoveFromGrid step per actor found into a single action and forces it through
 * GM.Inst. EvaluateInternal completes the step once the routine is no longer running. Skipping
 * runs the same routine with no effects.
 */
using UnityEngine;
using System.Collections;
using RoboRyanTron.SearchableEnum;

/// <summary>
/// Simple mission step used to remove actors from the scene. 
/// </summary>
public class RemoveActorStep : MissionStep {
    public bool isBlocking = true;

    [SearchableEnum]
    [SerializeField]
    private PoolableActorType[] actorType = new PoolableActorType[0];
    [SerializeField]
    private ActorSearchData[] actorSpecific = new ActorSearchData[0]; //finds the specific actor and removes them

    [SerializeField]
    private float hologramTime = 1f;
    [SerializeField]
    private bool playHologramEffect = true;
    Routine hologramOut = new Routine(false);

    #region Base Attribute Settings

    /// <summary>
    /// Tweaks to UI elements for gameplay/menus.
    /// </summary>
    public override bool IsGameplay() { return false; }

    #endregion

    /// <summary>
    /// Blocks progression only if isBlocking is set.
    /// </summary>
    public override bool IsBlocking() { return isBlocking; }


    protected override void StartInternal()
    {
        // With both lists empty, no routine starts, so the first evaluation completes the step at
        // once.
        if (!hologramOut.IsRunning && (actorType.Length > 0 || actorSpecific.Length > 0))
            hologramOut.Start(HologramOutRoutine());
    }

    protected override void SkipInternal() { 
        if(!hologramOut.IsRunning)
            hologramOut.Start(HologramOutRoutine(true)); 
    }

    protected override void EvaluateInternal()
    {
        if (!hologramOut.IsRunning)
            OnComplete();
    }

    WaitWhile StartHolograms(bool skip = false)
    {
        // A null waiter means the routine goes straight to removal.
        if (skip || !playHologramEffect)
            return null;

        // Only the waiter from the last transformer avatar found is returned; all avatars use the
        // same hologramTime.
        WaitWhile waiter = null;
        for (int i = 0; i < actorType.Length; i++)
            if (GM.Inst.Grid.TryFindPooledActor(actorType[i], State.Active, out Actor actor))
            {
                if (actor.Avatar is TransformerAvatar tAvatar)
                    waiter = tAvatar.HologramOut(hologramTime);
            }
        for (int i = 0; i < actorSpecific.Length; i++)
            if (actorSpecific[i].TryGetActor(out Actor actor, State.Active))
            {
                if (actor.Avatar is TransformerAvatar tAvatar)
                    waiter = tAvatar.HologramOut(hologramTime);
            }
        return waiter;
    }
    IEnumerator HologramOutRoutine(bool skip = false)
    {
        WaitWhile waiter = StartHolograms(skip);
        if (waiter != null)
            yield return waiter;

        ActionData actionData = ActionData.Create(null, default, default);
        ActionStep prev = null;
        // Actors are searched for again after the effects, and each actorType entry finds at most
        // one actor.
        for (int i = 0; i < actorType.Length; i++)
            if (GM.Inst.Grid.TryFindPooledActor(actorType[i], State.Active, out Actor actor))
            {
                //remove the actor from the grid
                ActionStep removal = ActionStep.CreateActor(actor, ActorStep.RemoveFromGrid, null, AAnim.None);
                // Each removal is chained after the previous one, starting from null, so the
                // removals form one sequence.
                actionData.TryAddNextStep(prev, removal, false, false);
                prev = removal;
            }
        for (int i = 0; i < actorSpecific.Length; i++)
            if (actorSpecific[i].TryGetActor(out Actor actor, State.Active))
            {
                //remove the actor from the grid
                ActionStep removal = ActionStep.CreateActor(actor, ActorStep.RemoveFromGrid, null, AAnim.None);
                actionData.TryAddNextStep(prev, removal, false, false);
                prev = removal;
            }

        // The routine stays running until the forced action's enumerator finishes, and only then
        // can EvaluateInternal complete the step.
        yield return GM.Inst.ForceAction(actionData, true);
    }

    /// <summary>
    /// Get the string description of the actors being removed.
    /// </summary>
    public override string ToString() {
        string actors = "";
        // Only the type entries are listed; actorSpecific entries are not described.
        foreach (PoolableActorType type in actorType)
            actors += type.ToString() + ", ";
        return "Remove Actor(s) " + actors + " from game";
    }
}
