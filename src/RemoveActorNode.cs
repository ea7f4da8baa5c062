/*
 * Removes the configured actor types from the grid as one chained action, after an optional
 * hologram-out effect. RunNode first waits on the hologram effect, then on the forced removal.
 * Skip forces the same removal right away, without the effect and without waiting.
 */
using System.Collections;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

/// <summary>
///     Removes an actor from the battleground
///     **Must make the actor VISIBLE first**
/// </summary>
public class RemoveActorNode : CutsceneNode
{
    [SerializeField] private float hologramTime = 1f;
    [SerializeField] private bool playHologramEffect = true;


    [SearchableEnum] [SerializeField] private PoolableActorType[] actorType = new PoolableActorType[0];

    protected override void OnNodeEnter(CutsceneNode nodeEntered)
    {
        base.OnNodeEnter(nodeEntered);
    }

    protected override void OnNodeExit(CutsceneNode noteExited)
    {
        base.OnNodeExit(noteExited);
    }

    /// <summary>
    /// Starts HologramOut on each found untagged actor whose avatar is a TransformerAvatar. Only
    /// the last wait handle is returned, so RunNode waits on that effect alone. Returns null when
    /// the effect is off.
    /// </summary>
    private WaitWhile StartHolograms(bool skip = false)
    {
        if (skip || !playHologramEffect) return null;
        WaitWhile waitUntilMovedIn = null;
        for (var j = 0; j < actorType.Length; j++)
        {
            var actorTypeTransformed =
                GM.Inst.Grid.TryFindPooledActor(actorType[j], State.Active, out var actor, SpawnTag.Untagged);
            if (actorTypeTransformed && actor.Avatar is TransformerAvatar transfomedAvater)
                waitUntilMovedIn = transfomedAvater.HologramOut(hologramTime);
        }

        return waitUntilMovedIn;
    }

    protected override IEnumerator RunNode()
    {
        var wait = StartHolograms();
        if (wait != null)
            yield return wait;
        yield return GM.Inst.ForceAction(GetRemoveActorsAction());
    }

    public override void Skip()
    {
        // Starts the forced action but does not wait on it.
        GM.Inst.ForceAction(GetRemoveActorsAction());
    }

    private ActionData GetRemoveActorsAction()
    {
        // Group all actions that need to resolve at once into one action
        var removeActorsAction = ActionData.Create(default, default, default);
        ActionStep parent = null;
        // Each removal step is chained under the previous one that was accepted. A step that comes
        // back as StoppedPreAdd does not become the parent, so the next step attaches to the last
        // step that was added.
        for (var j = 0; j < actorType.Length; j++)
            if (GM.Inst.Grid.TryFindPooledActor(actorType[j], State.Active, out var actor, SpawnTag.Untagged))
            {
                var removeStep = ActionStep.CreateActor(actor, ActorStep.RemoveFromGrid, null);
                var errorCode = removeActorsAction.TryAddNextStep(parent, removeStep, false);
                if (errorCode != StepAddResult.StoppedPreAdd) parent = removeStep;
            }

        return removeActorsAction;
    }


    public override string LocalToString()
    {
        var actorsToRemove = "";
        foreach (var actor in actorType)
            actorsToRemove += actor.ToString() + ", ";

        return "Remove Actor(s) " + actorsToRemove + " from game";
    }
}
