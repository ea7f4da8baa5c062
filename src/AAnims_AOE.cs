/*
 * Plays shield and area ability animations as coroutines. Each coroutine reads particle and sound
 * data from the step's animArgs, drives effects and clips on the actor's avatar, and then calls
 * step.Apply(State.Active). Coroutines that set AnimInstance.timeout give themselves longer for
 * the slower transform and shield sequences. DaggerTornado and the step-chaining loops only start
 * next steps that are neither applied nor already started, so a step is not started twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using UnityEngine;
using Rewired;
using Random = UnityEngine.Random;
using static PSM;
using static Syvebex.Common.VectorX;

public partial class AAnims : MonoBehaviour
{
    [ActionAnim]
    public static IEnumerator ShieldDamage(ActionStep step)
    {
        var aArgs = step.animArgs;

        // The anchor lookup and the sound only run when pfxData0 names a particle type, and the
        // sound plays at the same anchor position as the particles.
        if (aArgs.pfxData0.particleType != ParticleType.None)
        {
            step.actorValue.Avatar.TryGetAnchorPoint(aArgs.pfxData0.anchorPoint, out Transform anchorXform);
            PSM.Inst.Play(aArgs.pfxData0.particleType, anchorXform);
            aArgs.sfxEventArg0.TryPlay(anchorXform.position);
        }

        // Waiting one frame means Apply runs on the frame after the effect is started, not in the
        // same call.
        yield return null;
        step.Apply(State.Active);
    }

    [ActionAnim]
    public static IEnumerator DaggerTornado(ActionStep step)
    {
        var aArgs = step.animArgs;
        step.AnimInstance.timeout = 15f;

        var tAvatar = step.actorValue.Avatar as TransformerAvatar;
        if (tAvatar != null)
        {
            // The callback is added to the Bot controller before the transform starts, so VFX and
            // transform events raised during the clip are caught. It is removed once the transform
            // duration has passed.
            tAvatar.AddCallbackToController(TransformerAvatar.Form.Bot, AnimationEventsCb);
            // The wait only happens when the Bot-to-Vehicle transform actually starts; otherwise
            // the step applies at once.
            if (tAvatar.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out _, out float transDur,
                AnimClip.TransformAbility_DaggerTornado, AnimClip.TransformAbilityVEH_DaggerTornado))
            {
                yield return new WaitForSeconds(transDur);
            }
            tAvatar.RemoveCallbackFromController(TransformerAvatar.Form.Bot, AnimationEventsCb);
        }

        step.Apply(State.Active);

        // This catches any next step that the TransformTrigger event did not start, including
        // every next step when the avatar is not a TransformerAvatar.
        foreach (var nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                nextStep.PlayAnim();
        }

        void AnimationEventsCb(AnimationEventType animEvent)
        {
            if (animEvent == AnimationEventType.VFXTrigger)
            {
                aArgs.pfxData0.TryPlay(step.actorValue, out _);
                return;
            }

            // A TransformTrigger starts only AttackFired next steps early, so hits line up with
            // the transform instead of waiting for Apply.
            if (animEvent == AnimationEventType.TransformTrigger)
            {
                foreach (var nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired
                        && !nextStep.IsApplied && !nextStep.HasAnimStarted)
                    {
                        nextStep.PlayAnim();
                    }
                }
            }
        }
    }

    [ActionAnim]
    public static IEnumerator MatrixOfLeadershipSetup(ActionStep step)
    {
        step.AnimInstance.timeout = 10f;

        var tAvatar = step.actorValue.Avatar as TransformerAvatar;
        if (tAvatar)
        {
            var aArgs = step.animArgs;
            // The actor turns to face vector3Arg0 before the shield sound and effects start.
            yield return tAvatar.TurnToFaceCoordWait(aArgs.vector3Arg0, AnimClip.ActiveIdle_Loop, 1, 10f);

            if (aArgs.sfxEventArg0.TryPlay(out EventInstance sfxInstance, tAvatar.transform.position))
            {
                // The sound instance is linked to the avatar, and its barrier parameter starts at
                // 0.6 and is raised to 1.6 once the shield loop has run.
                GM.Inst.SM.LinkSFXEventInstance(tAvatar, aArgs.sfxEventArg0.EventGuid, sfxInstance);
                sfxInstance.setParameterByName(EventParameter.MatrixOfLeadershipBarriers.ToString(), 0.6f);
            }
            aArgs.pfxData0.TryPlay(step.actorValue, out ParticlePrefab shieldPFX);
            tAvatar.TryPlay(AnimClip.InjuredAbility_MatrixShield_Into, out _);
            tAvatar.TrySetIdle(AnimClip.InjuredAbility_MatrixShield_Loop);

            // Time is counted by adding each frame's deltaTime, so a loopDuration of 0 or less
            // skips the wait entirely.
            float time = 0f;
            float duration = aArgs.pfxData0.loopDuration;
            while (time < duration)
            {
                time += Time.deltaTime;
                yield return null;
            }

            tAvatar.PlayAuraEffect(aArgs.pfxData1);
            if (sfxInstance.getPlaybackState(out PLAYBACK_STATE playbackState) == FMOD.RESULT.OK && playbackState == PLAYBACK_STATE.STARTING || playbackState == PLAYBACK_STATE.PLAYING)
            {
                sfxInstance.setParameterByName(EventParameter.MatrixOfLeadershipBarriers.ToString(), 1.6f);
            }
            // shieldPFX is null when TryPlay did not spawn the shield, so there is nothing to fade
            // out.
            if (shieldPFX != null)
                shieldPFX.StopParticles(-1f, true, aArgs.pfxData0.fadeOutTime, false);
        }

        step.Apply(State.Active);
    }

    /// <summary>
    /// The shield absorbs a hit and breaks: hit effect, break effect, then back to the active idle
    /// (the shield loop's exit clip plays on the way). The removal step that follows ends the sound.
    /// </summary>
    [ActionAnim]
    public static IEnumerator MatrixOfLeadershipEnd(ActionStep step)
    {
        // When the avatar is not a TransformerAvatar, no effects play and the step applies on the
        // first run.
        step.AnimInstance.timeout = 5f;

        var tAvatar = step.actorValue.Avatar as TransformerAvatar;
        if (tAvatar)
        {
            step.animArgs.pfxData0.TryPlay(step.actorValue, out _);
            // pfxData0's loopDuration sets the gap between the hit effect and the break effect.
            yield return new WaitForSeconds(step.animArgs.pfxData0.loopDuration);
            step.animArgs.pfxData1.TryPlay(step.actorValue, out _);
            tAvatar.TrySetIdle(AnimClip.ActiveIdle_Loop);
        }

        step.Apply(State.Active);
    }
}
