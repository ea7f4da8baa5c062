/*
 * Switches one active actor with a TransformerAvatar to a target form, either instantly or through
 * an animation that the node waits on. Invisible actors are refused with an error, and nothing
 * happens when the actor is not found.
 */
using System.Collections;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

// We want to transform a single actor
public class TransformNode : CutsceneNode
{
    [SearchableEnum] public PoolableActorType actorType;
    public SpawnTag spawnTag;
    public TransformerAvatar.Form targetForm;

    [SearchableEnum] public AnimClip overrideAnim;
    public bool immediate;

    /// <summary>
    /// Always sets the form instantly, with no animation.
    /// </summary>
    public override void Skip()
    {
        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out var actor, spawnTag))
        {
            if (actor.Avatar.Invisible)
            {
                Debug.LogError(
                    $"Cannot Transform actor {actor.PoolableActorType}, {actor.SpawnTag} as they are invisible, make visible first!");
                return;
            }

            ((TransformerAvatar) actor.Avatar).SetForm(targetForm);
        }
    }

    protected override IEnumerator RunNode()
    {
        if (GM.Inst.Grid.TryFindPooledActor(actorType, State.Active, out var actor, spawnTag))
        {
            if (actor.Avatar.Invisible)
            {
                Debug.LogError(
                    $"Cannot Transform actor {actor.PoolableActorType}, {actor.SpawnTag} as they are invisible, make visible first!");
                yield break;
            }

            // A plain Avatar gives null here, which logs an error and ends the node.
            var avatar = actor.Avatar as TransformerAvatar;
            if (!avatar)
            {
                Debug.LogError("Tried to transform a normal avatar! " + actorType);
                yield break;
            }

            // The source form is the opposite of the target: Vehicle comes from Bot, and any other
            // target comes from Vehicle.
            TransformerAvatar.Form sourceForm = targetForm == TransformerAvatar.Form.Vehicle
                ? TransformerAvatar.Form.Bot
                : TransformerAvatar.Form.Vehicle;
            if (immediate)
            {
                avatar.SetForm(targetForm);
            }
            else if (avatar.TryAnimateToForm(sourceForm, targetForm, out var animHandle, out var _, overrideAnim,
                overrideAnim))
            {
                yield return animHandle.waitUntilDone;
            }
            else
            {
                Util.ConditionalDebugLog($"Failed to transform {actorType} to {targetForm}");
            }
        }
    }


    public override string LocalToString()
    {
        return $"{actorType} transform to {targetForm}" + (immediate ? " immediately" : "");
    }
}
