/*
 * Teleports an actor: a hologram-out effect hides the avatar, the transform jumps to the step's
 * last coordinate, a hologram-in effect reveals it, and then the step is applied and any unstarted
 * next steps are played.
 */
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using UnityEngine;
using static Syvebex.Common.VectorX;

public partial class AAnims : MonoBehaviour
{
    [ActionAnim]
    public static IEnumerator Teleport(ActionStep step)
    {
        // A floatArg0 of 0 means one second per hologram phase. The timeout is four times that
        // plus 0.5, so 1s gives 4.5s.
        float holoTime = step.animArgs.floatArg0 == 0 ? 1f : step.animArgs.floatArg0;
        step.AnimInstance.timeout = holoTime * 4 + 0.5f;

        var tAvatar = step.actorValue.Avatar as TransformerAvatar;
        if (tAvatar)
        {
            CommonBase<CommonSounds>.Inst.defaultHologramSFX.TryPlay(step.actorValue.ActiveState.coord, float.NegativeInfinity);
            yield return tAvatar.HologramOut(holoTime);
            yield return null;
            // The jump happens while the avatar is hidden, between the out and in effects.
            step.actorValue.transform.position = step.GetLastV3I();
            CommonBase<CommonSounds>.Inst.defaultHologramSFX.TryPlay(step.actorValue.ActiveState.coord, float.NegativeInfinity);
            yield return tAvatar.HologramIn(holoTime);
        }
        else
        {
            step.actorValue.transform.position = step.GetLastV3I();
        }

        step.Apply(State.Active);

        foreach (var nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                nextStep.PlayAnim();
        }
    }
}
