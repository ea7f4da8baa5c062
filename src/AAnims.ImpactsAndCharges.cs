/*
 * Plays action animations for knockdown impacts, orbital target marking, model damage, melee
 * strikes, projectile bounces and charging moves. Each public coroutine is tagged [ActionAnim] and
 * takes an ActionStep, reading its actor, path and animArgs. Most of them follow one pattern: set
 * the step's AnimInstance.timeout, register animation-event callbacks on the avatar's current
 * controller, and wait on clips or grid movement. They then call step.Apply and start every
 * follow-up step that is neither applied nor already animating. Animation events such as
 * AttackFrame, or path nodes reached during movement, can start follow-up steps early, so the
 * closing loop only picks up the steps still pending. HitInBack and TargetAcquisitionBeam are
 * helpers for Impact and TargetAcquisition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Syvebex.Common;

public partial class AAnims : MonoBehaviour
{
    [ActionAnim]
    public static IEnumerator Impact(ActionStep step)
    {
        // Five seconds covers the knockdown chain below. The wait on the idle state further down
        // has no limit of its own.
        step.AnimInstance.timeout = 5f;

        // An actor whose active state can't be interrupted plays no knockdown at all. The step is
        // still applied and its follow-up steps are still started after this block.
        if ( step.actorValue.ActiveState.canBeInterrupted )
        {
            bool deadImpact = false;
            // HP is read from the Calc state rather than the Active state. This lets the animation
            // know the hit is lethal before the step is applied. An actor without an AtHP
            // attribute is treated as surviving.
            if (step.actorValue.TryGetAttribute(out AtHP hp, State.Calc) 
                && hp.HP <= 0)
            {
                deadImpact = true;
            }
            
            // The attacker position in vector3Arg0 is rounded to a grid coordinate before the
            // facing test. Blowback variants of every clip are picked when the blow comes from
            // behind.
            bool hitInBack = HitInBack(Vector3Int.RoundToInt(step.animArgs.vector3Arg0), step.actorValue);
            AnimClip impactAnimClip = hitInBack ? AnimClip.Injured_Knockdown_Blowback : AnimClip.Injured_Knockdown;
            AnimClip impactExtendedAnimClip = hitInBack ? AnimClip.Injured_KnockdownExtendedStart_Blowback : AnimClip.Injured_KnockdownExtendedStart;
            Vector3 actorPos = step.actorValue.ActiveState.coord;
            Vector3 directionToAttacker = step.animArgs.vector3Arg0 - actorPos;
            // When hit from behind, the actor turns to face directly away from the attacker. This
            // keeps its back toward the blow so the blowback clips line up. Otherwise it turns to
            // face the attacker.
            Vector3 lookDir = hitInBack ? -directionToAttacker : directionToAttacker;
            step.actorValue.Avatar.LookAt(actorPos + lookDir);

            // This flag lives outside the callback so the hit burst plays at most once, even if
            // the clip fires several AttackFrame events.
            bool playedHitPFX = false;
            Action<AnimationEventType> impactCallback = delegate (AnimationEventType eventType)
            {
                // A VFXTrigger event releases pending follow-up steps. It also spawns the looping
                // knockdown effect, but only when that effect is configured for this same event
                // type.
                if (eventType == AnimationEventType.VFXTrigger)
                {
                    foreach (ActionStep nextStep in step.nextSteps)
                    {
                        if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                        {
                            nextStep.PlayAnim();
                        }
                    }

                    Ability.PFXData knockdownLoopPFX = CommonGraphics.Inst.knockdownPFX;
                    if (knockdownLoopPFX.eventType == eventType)
                    {
                        PSM.Inst.PlayAt(knockdownLoopPFX.particleType, step.actorValue.ActiveState.coord, true, knockdownLoopPFX.postEventDelay);
                    }
                }
                else if (eventType == AnimationEventType.AttackFrame)
                {
                    if (!playedHitPFX)
                    {
                        // Player-team actors and all other teams use different knockdown-start
                        // effects.
                        Ability.PFXData impactPFX = step.actorValue.Team.Is(Team.Player) ? CommonGraphics.Inst.knockdownStartAutoPFX : CommonGraphics.Inst.knockdownStartDecPFX;
                        step.actorValue.Avatar.TryGetAnchorPoint(impactPFX.anchorPoint, out Transform hitAnchor);
                        Vector3 offset = CommonGraphics.Inst.knockdownImpactOffset;
                        // The z part of the offset is mirrored for hits from behind, so the burst
                        // appears on the side that was struck. It is then rotated into the
                        // anchor's orientation before being added to the anchor position.
                        offset.z = hitInBack ? -offset.z : offset.z;
                        offset = hitAnchor.rotation * offset;
                        PSM.Inst.PlayAt(impactPFX.particleType, hitAnchor.position + offset, true, impactPFX.postEventDelay);
                        playedHitPFX = true;
                    }

                    foreach (ActionStep nextStep in step.nextSteps)
                    {
                        if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                        {
                            nextStep.PlayAnim();
                        }
                    }
                }
            };

            // The optional pfxData0 effect is placed at the action's target coordinate raised by
            // Util.V3_UP_3_QUARTERS, not at the actor's own coordinate.
            if (step.animArgs.pfxData0.particleType != ParticleType.None)
            {
                step.animArgs.pfxData0.TryPlay(step.actorValue, out var _, step.Action.targetCoord + Util.V3_UP_3_QUARTERS, true, false, null, false);
            }

            if (step.actorValue.Avatar.TryPlay(impactAnimClip, out var animationHandle))
            {
                step.actorValue.Avatar.AddCallbackToCurrentController(impactCallback);
                
                // When the extended knockdown start can't be queued, the plain fall-to-idle clip
                // is queued in its place.
                if (!step.actorValue.Avatar.TryQueue(impactExtendedAnimClip))
                {
                    AnimClip impactFinishToIdleClip = hitInBack ? AnimClip.Injured_KnockdownFallToIdle_Blowback : AnimClip.Injured_KnockdownFallToIdle;
                    step.actorValue.Avatar.TryQueue(impactFinishToIdleClip);
                }
                
                // A lethal hit switches the idle to the knockdown idle so the actor stays down. A
                // surviving actor queues the stand-up clip instead, and the idle wait below then
                // ends once it is back on its normal idle.
                if (deadImpact)
                {
                    AnimClip idleClip = hitInBack ? AnimClip.Injured_KnockdownIdle_Blowback : AnimClip.Injured_KnockdownIdle;
                    step.actorValue.Avatar.TrySetIdle(idleClip);
                }
                else
                {
                    AnimClip impactToStandClip = hitInBack ? AnimClip.Injured_KnockdownFallToStand_Blowback : AnimClip.Injured_KnockdownFallToStand;
                    step.actorValue.Avatar.TryQueue(impactToStandClip);
                }

                while (!step.actorValue.Avatar.IsLayerPlayingIdle())
                {
                    yield return null;
                }
            }
                
            // The callback is removed whether or not the impact clip could be played.
            step.actorValue.Avatar.RemoveCallbackFromCurrentController(impactCallback);
        }

        step.Apply(State.Active);

        // This catches any follow-up steps that the VFXTrigger or AttackFrame callbacks didn't
        // start, including every follow-up step when the animation was skipped.
        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
            {
                nextStep.PlayAnim();
            }
        }
    }

    [ActionAnim]
    public static IEnumerator TargetAcquisition(ActionStep step)
    {
        AArgs args = step.animArgs;
        
        step.AnimInstance.timeout = 5f;
        
        // auto camera
        if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out GameCam gameCam))
        {
            // The game camera is switched to and pointed at the acting unit. Any pan it starts
            // must finish before sound and particles begin.
            CamM.Inst.SetCamMode(CamM.CamMode.Game);

            gameCam.SetTrackingMode(GameCam.Tracking.LookAtNodeFar, step.actorValue.ActiveState.coord);

            if (gameCam.IsPanningCamera)
            {
                yield return gameCam.WhilePanningCamera;
            }

        }
        
        // audio
        args.sfxEventArg0.TryPlay(args.vector3Arg0);
        // The loop runs until the timer drops below zero, which gives a pause of roughly two
        // seconds, counted in frames, between the sound and the beams.
        float wait = 2f;
        while (wait >= 0f)
        {
            wait -= Time.deltaTime;
            yield return null;
        }
        
        // Particles
        if (args.particleArg0 != ParticleType.None)
        {
            Vector3 start = args.vector3Arg0;
            // The beams begin 15 units above the target, shifted 5 units along Dir.Down. All three
            // start from this same point.
            start.y += 15f;

            start += Util.ToVector3Int(Dir.Down)*5;

            Vector3 targetEnd = args.vector3Arg0;

            // The three end points form a small triangle around the target. One is a quarter unit
            // along Dir.Up, and two are a quarter unit along Dir.Down and a quarter unit to either
            // side.
            Vector3 end1 = targetEnd + Util.ToVector3(Dir.Up) * .25f;
            Vector3 end2 = targetEnd + Util.ToVector3(Dir.Down) * .25f + Util.ToVector3(Dir.Left) * 0.25f;
            Vector3 end3 = targetEnd + Util.ToVector3(Dir.Down) * .25f + Util.ToVector3(Dir.Right) * 0.25f;
        
            // The beams run in parallel on generic routines. The second starts floatArg1 seconds
            // late and the third 2 × floatArg1 seconds late. With floatArg1 = 0.2, they launch at
            // 0, 0.2 and 0.4 seconds.
            WaitWhile beam1Routine = Routine.GetFreeGenericRoutine().Start(TargetAcquisitionBeam(start, end1, step));
            WaitWhile beam2Routine = Routine.GetFreeGenericRoutine()
                .Start(TargetAcquisitionBeam(start, end2, step, args.floatArg1));
            WaitWhile beam3Routine = Routine.GetFreeGenericRoutine()
                .Start(TargetAcquisitionBeam(start, end3, step, args.floatArg1 * 2f));
            // The step is applied and its follow-up steps are released as soon as the first beam
            // lands. The coroutine then keeps running until the third beam's routine ends.
            yield return beam1Routine;

            step.Apply(State.Active);
            
            foreach (ActionStep nextStep in step.nextSteps)
            {
                if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                {
                    nextStep.PlayAnim();
                }
            }

            yield return beam3Routine;
        }
        else
        {
            // With no particle configured, the step is applied and its follow-up steps are started
            // straight away, without any beam.
            step.Apply(State.Active);

            foreach (ActionStep nextStep in step.nextSteps)
            {
                if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                {
                    nextStep.PlayAnim();
                }
            }
        }
    }

    static IEnumerator TargetAcquisitionBeam(Vector3 startPos, Vector3 endPos, ActionStep step, float delay = 0f)
    {
        AArgs args = step.animArgs;
        
        // The optional delay staggers this beam behind the others that TargetAcquisition launches.
        yield return new WaitForSeconds(delay);
        
        if (args.particleArg0 != ParticleType.None)
        {
            ParticlePrefab projectilePfx = PSM.Inst.PlayAt(args.particleArg0, startPos);
            projectilePfx.transform.rotation = Quaternion.LookRotation(endPos - startPos);
            
            float t = 0f;
            // Travel time is distance divided by floatArg0, used as a speed. A 20-unit path at
            // speed 10 takes 2 s. A speed of 0 gives 0 s, so the loop is skipped and the effect
            // stops where it spawned.
            float animTime = args.floatArg0 == 0f ? 0f : (endPos - startPos).magnitude / args.floatArg0;

            // The step timeout is rewritten from each beam's own travel time plus three seconds.
            // With several beams, the last one to reach this line sets the value.
            step.AnimInstance.timeout = animTime + 3f;

            Vector3 targetPos = endPos;
            args.sfxEventArg1.TryPlay(attachedGO: projectilePfx.gameObject);
            
            while (t < animTime)
            {
                t += Time.deltaTime;
                // The position is interpolated by elapsed time over travel time. The final frame
                // can push t / animTime slightly past 1, and Vector3.Lerp clamps that to the end
                // point.
                projectilePfx.transform.position = Vector3.Lerp(startPos, targetPos, t / animTime);
                yield return null;
            }
            
            CamM.Inst.SetShakeTrauma(step.animArgs.cameraShakeArg0);
            projectilePfx.StopParticles();
        }

        // The impact effect and its sound play at the end point. They also play when no travelling
        // particle is configured.
        if (args.particleArg1 != ParticleType.None)
        {
            PSM.Inst.PlayAt(args.particleArg1, endPos);
            args.sfxEventArg2.TryPlay(endPos);
        }
    }


    static bool HitInBack(Vector3Int sourceCoord, Actor actor)
    {
        // An attacker on the actor's own coordinate never counts as hitting from behind. This also
        // avoids normalizing a zero vector below.
        if (actor.ActiveState.coord == sourceCoord)
            return false;

        // The vector runs from the attacker to the actor. If it lies within 90 degrees of the
        // avatar's forward direction, the attacker is behind. For example, an actor at (0,0,0)
        // facing +z, hit from (0,0,-1), gets (0,0,1): angle 0, so the hit is in the back.
        Vector3 attackerDir = actor.ActiveState.coord - sourceCoord;
        float angle = Vector3.SignedAngle(actor.Avatar.Forward, attackerDir.normalized, Vector3.up);
        return angle is <= 90f and >= -90f;
    }
    
    [ActionAnim]
    public static IEnumerator DamageModel(ActionStep step)
    {
        // When the step has no actor, nothing happens here. The step is not applied and no
        // follow-up step is started.
        if (step.actorValue != null)
        {
            AArgs args = step.animArgs;

            // The first effect has its local rotation reset, so it keeps the orientation of
            // whatever it is attached to.
            if (args.pfxData0.TryPlay(step.actorValue, out var pPrefab, false))
            {
                pPrefab.transform.localRotation = Quaternion.identity;
            }

            args.sfxEventArg0.TryPlay(step.actorValue.ActiveState.coord);

            // floatArg0 is the delay in seconds between the opening effect and sound and the
            // actual model damage.
            float timer = 0f;
            while (timer < args.floatArg0)
            {
                timer += Time.deltaTime;
                yield return null;
            }

            step.actorValue.Avatar.DamageModel();
                
            step.Apply();
                
            foreach (ActionStep nextStep in step.nextSteps)
            {
                if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                {
                    nextStep.PlayAnim();
                }
            }
            
            // The second effect plays after the follow-up steps are released. Its world rotation
            // is reset so it stays upright whatever way the actor faces.
            if (args.pfxData1.TryPlay(step.actorValue, out var pPrefab2))
            {
                pPrefab2.transform.rotation = Quaternion.identity;
            }
        }
    }
 
    [ActionAnim]
    public static IEnumerator TimeMissile(ActionStep step)
    {
        // Ten seconds covers the camera shot, the turn, the strike clip and the wait back to idle.
        step.AnimInstance.timeout = 10f;

        AArgs args = step.animArgs;

        yield return PlayActionCamIfBoolArg0(ActionCameraShot.Melee, step);

        // Only follow-up steps triggered by AttackFired are started on the strike frame. All
        // others wait for the loop after Apply.
        Action<AnimationEventType> attackFrameCallback = delegate (AnimationEventType type)
        {
            if (type == AnimationEventType.AttackFrame)
            {
                foreach (ActionStep nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired 
                        && !nextStep.IsApplied && !nextStep.HasAnimStarted)
                    {
                        nextStep.PlayAnim();
                    }
                }
            }
        };
        step.actorValue.Avatar.AddCallbackToCurrentController(attackFrameCallback);

        // A target counts as diagonal when the squared offset is exactly 2, which is a one-tile
        // step on two axes. Actor (2,0,3) and target (3,0,4) give (1,0,1), so the squared offset
        // is 2 and the target is diagonal.
        bool diagonal = (step.animArgs.vector3Arg0 - step.actorValue.ActiveState.coord).sqrMagnitude == 2f;
        
        // Each of the three effects plays on the event type it is configured for. pfxData1
        // switches to its alternate particle only when the target is diagonal and its alternate
        // rule is Diagonal.
        Action<AnimationEventType> pfxCallback = delegate (AnimationEventType type)
        {
            if (args.pfxData0.eventType == type)
            {
                args.pfxData0.TryPlay(step.actorValue, out _);
            }
            
            if (args.pfxData1.eventType == type)
            {
                args.pfxData1.TryPlay(step.actorValue, out _, Vector3.zero, false, false, null, diagonal && args.pfxData1.altParticleRule == Ability.AltParticleRule.Diagonal);
            }
            
            if (args.pfxData2.eventType == type)
            {
                args.pfxData2.TryPlay(step.actorValue, out _);
            }
        };

        step.actorValue.Avatar.AddCallbackToCurrentController(pfxCallback);

        TransformerAvatar tAvatar = step.actorValue.Avatar as TransformerAvatar;

        #region Turn Towards

        yield return tAvatar.TurnToFaceCoordWait(step.animArgs.vector3Arg0);

        #endregion

        #region Attack

        // When args.animClipArg0 can't be played, the punch clip is passed as the alternative.
        // Camera shake, the node-hit reaction and the idle wait all depend on a clip starting.
        if (step.actorValue.Avatar.TryPlay(args.animClipArg0, out AnimationHandle attackAnimHandle, AnimClip.MeleeAbility_Punch))
        {
            // This waits until the first AttackFrame event fires or the clip ends, whichever comes
            // first.
            while (attackAnimHandle.IsWaitingForEventOrEnd(AnimationEventType.AttackFrame, 1))
            {
                yield return null;
            }

            if (step.animArgs.cameraShakeArg0 != CameraShakeStrength.None)
            {
                CamM.Inst.SetShakeTrauma(step.animArgs.cameraShakeArg0);
            }
            
            // The environment at the target tile reacts to the hit after the camera shake.
            GM.Inst.EM.TriggerEnvironmentReaction(step.animArgs.vector3Arg0.ToVector3Int(), EM.ReactionType.NodeHit);

            while (!step.actorValue.Avatar.IsLayerPlayingIdle())
            {
                yield return null;
            }
        }

        #endregion

        step.Apply(State.Active);
        
        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
            {
                nextStep.PlayAnim();
            }
        }

        // Both callbacks are removed only after the step is applied and its follow-up steps are
        // started, so they stay active through the return to idle.
        step.actorValue.Avatar.RemoveCallbackFromCurrentController(attackFrameCallback);
        
        step.actorValue.Avatar.RemoveCallbackFromCurrentController(pfxCallback);
    }

    [ActionAnim]
    public static IEnumerator ProjectileBounce(ActionStep step)
    {
        AArgs args = step.animArgs;
        // actorArg1 supplies the actor whose chest the projectile leaves from. actorArg0 is only
        // used for the optional time-scale change.
        Actor ta = args.actorArg1;
        Actor sa = args.actorArg0;

        Transform startChest = null;
        // An avatar without a chest anchor uses its root transform as the origin.
        if (!ta.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.Chest, out startChest))
        {
            startChest = ta.Avatar.transform;
        }

        Action<AnimationEventType> startSFXCallback = null;
        if (step.animArgs.sfxEventArg0.IsValid)
        {
            // The start sound is tied to the StartFrame event of the firing actor's current clip
            // and plays at the origin point.
            startSFXCallback = delegate (AnimationEventType type)
            {
                if (type == AnimationEventType.StartFrame)
                {
                    step.animArgs.sfxEventArg0.TryPlay(startChest.position);
                }
            };
            ta.Avatar.AddCallbackToCurrentController(startSFXCallback);
        }


        TransformerAvatar source = ta.Avatar as TransformerAvatar;
        TransformerAvatar target = sa?.Avatar as TransformerAvatar;
        // The extra sound, the time-scale change and the wait for a camera pause happen only when
        // both avatars are TransformerAvatar. A floatArg1 of 0 leaves the time scale unchanged.
        if (source != null && target != null)
        {
            args.sfxEventArg2.TryPlay();
            if (args.floatArg1 != 0f)
            {
                target.TimeScale = args.floatArg1;
            }

            while (CamM.Inst.IsCameraRequestingPause)
            {
                yield return null;
            }
        }

        step.animArgs.sfxEventArg1.TryPlay(startChest.position);

        Routine mainGunPFXRoutine = Routine.GetFreeGenericRoutine();
        mainGunPFXRoutine.Start(SingleProjectilePFX(step, startChest, args.vector3Arg0 + Util.V3_UP_3_QUARTERS, startChest));

        // The projectile effect runs on its own routine, and this coroutine polls it until it
        // finishes before applying the step.
        while (mainGunPFXRoutine.IsRunning)
        {
            yield return null;
        }

        step.Apply(State.Active);

        // Follow-up steps triggered by AttackFired are started right after the hit, without
        // checking whether they already started or were applied.
        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired)
            {
                nextStep.PlayAnim();
            }
        }

        if (startSFXCallback != null)
        {
            step.actorValue.Avatar.RemoveCallbackFromCurrentController(startSFXCallback);
        }

        // Follow-up steps are then awaited one at a time, in list order. A step that hasn't
        // started is started and waited on, and one already running is waited on through its
        // routine.
        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.HasAnimStarted)
            {
                yield return nextStep.PlayAnim();
            }
            else
            {
                yield return nextStep.AnimInstance.animRoutine.WaitWhileRunning;
            }
        }

        // The closing Apply runs only if the step still reports that it is not applied after the
        // earlier Apply(State.Active).
        if (!step.IsApplied)
        {
            step.Apply();
        }
    }

    [ActionAnim]
    public static IEnumerator ChargeNLeap(ActionStep step)
    {
        if (step.v3iValue == null)
        {
            Debug.LogError("move has no path");
            yield break;
        }

        AArgs args = step.animArgs;

        Transform vehicleRoot;
        step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRoot, out vehicleRoot);

        // The timeout grows with path length: node count × movement time per tile × 5, plus 10 s.
        // Six nodes at 0.5 s per tile give 25 s.
        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 5 + 10f;

        List<WaitWhile> waitWhiles = new List<WaitWhile>(8);

        // nodesBeforeEnd marks the node where the drive effect ends on the long route, counted
        // from the path's end. It also decides which route is taken. With intArg0 = 2, it is 3, so
        // a path of four or more nodes uses the vehicle route.
        int nodesBeforeEnd = args.intArg0 + 1;
        TransformerAvatar.TransformData transformOutClips = new TransformerAvatar.TransformData(AnimClip.TransformAbility_ChargeNLeap_LongRange, AnimClip.TransformAbility_ChargeNLeap_LongRange);
        
        yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step, false);

        int triggerCount = 0;
        // Each AttackFrame event increments triggerCount. It then starts the AttackFired follow-up
        // steps whose triggerIndex equals the new count, so the first event starts index 1, the
        // second index 2, and so on.
        Action<AnimationEventType> eventsCallback = delegate (AnimationEventType eventType)
        {
            if (eventType == AnimationEventType.AttackFrame)
            {
                triggerCount++;
                
                foreach (ActionStep nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired && nextStep.startTrigger.triggerIndex == triggerCount)
                    {
                        nextStep.PlayAnim();
                    }
                }
            }
            
            // The hit effect follows the avatar's anchor for pfxData0, and plays on whatever event
            // type pfxData0 names.
            if (eventType == step.animArgs.pfxData0.eventType)
            {
                Ability.PFXData pfxData = step.animArgs.pfxData0;
                step.actorValue.Avatar.TryGetAnchorPoint(pfxData.anchorPoint, out Transform hitPFXAnchor);
                PSM.Inst.Play(pfxData.particleType, hitPFXAnchor, pfxData.postEventDelay);
            }
        };
        
        step.actorValue.Avatar.AddCallbackToCurrentController(eventsCallback);

        if (step.v3iValue.Count > nodesBeforeEnd)
        {
            float pfxWaitTime = 1.2f;
            
            float remainingTransformTime = 0f;
            
            float preMovementDelay = 0.1f;
            
            TransformerAvatar tAvatar = step.actorValue.Avatar as TransformerAvatar;
            
            if (tAvatar)
            {
                // Looks at index 2, or at the last node when the path holds fewer than three
                // nodes.
                yield return tAvatar.LookAt(step.v3iValue[Mathf.Min(2, step.v3iValue.Count - 1)], 0.35f);
                
                tAvatar.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out _, out remainingTransformTime);
              
                // The fixed 1.2 s effect wait is taken off the transform time, clamped at zero. A
                // 2 s transform leaves 0.8 s, so the actor waits 1.2 s, then another 0.8 + 0.1 s,
                // before it drives.
                remainingTransformTime = Mathf.Max(remainingTransformTime - pfxWaitTime, 0f);
            }

            yield return new WaitForSeconds(pfxWaitTime);

            ParticlePrefab drivePFX = null;

            args.pfxData1.TryPlay(step.actorValue, out drivePFX);
            
            yield return new WaitForSeconds(remainingTransformTime + preMovementDelay);
            
            yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, V3IStep.Vehicle, delegate (Vector3Int coord)
            {
                // The same list is reused at every node. It is cleared before collecting the
                // PlayAnim handles of follow-up steps whose triggers fire at this coordinate, and
                // then handed back to MoveOverGrid.
                waitWhiles.Clear();

                Actor actor = step.actorValue;

                // The drive effect fades out when the vehicle reaches the node nodesBeforeEnd
                // positions from the end. With nodesBeforeEnd = 3 on a six-node path, that is
                // index 3.
                if (coord == step.v3iValue[^nodesBeforeEnd] && drivePFX != null && drivePFX.isPlaying)
                {
                    drivePFX.StopParticles(step.animArgs.pfxData1.fadeOutTime);
                }
                // The actor's active node is updated at each tile before triggers are checked, so
                // triggers see the new position.
                actor.SetNode(State.Active, coord);

                foreach (ActionStep nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.IsTriggered())
                    {
                        waitWhiles.Add(nextStep.PlayAnim());
                    }
                }

                return waitWhiles;
            }, transformOutClips);
        }
        else
        {
            path.Clear();
            path2.Clear();

            int count = step.v3iValue.Count;
            int nodesBeforeStart = 2;
        
            // The short route is split into a run part and a leap part that share node count − 2.
            // With three nodes, path is [0,1] and path2 is [1,2]. With two nodes, path is [0], too
            // short to run, and path2 is [0,1].
            for (int i = 0; i < count; i++)
            {
                if (i <= count - nodesBeforeStart)
                {
                    path.Add(step.v3iValue[i]);
                }
            
                if (i >= count - nodesBeforeStart)
                {
                    path2.Add(step.v3iValue[i]);
                }
            }

            if (path.Count > 1)
            {
                // int0 carries nodesBeforeStart into the run's movement data, next to the run loop
                // and stop clips.
                Avatar.MovementData md = new Avatar.MovementData(AnimClip.Navigation_Run_Loop, AnimClip.Navigation_Run_Turn_Left_Stop, AnimClip.Navigation_Run_Turn_Left_Stop)
                {
                    int0 = nodesBeforeStart
                };
            
                yield return step.actorValue.Avatar.MoveOverGrid(path, V3IStep.Run, delegate (Vector3Int coord)
                {
                    waitWhiles.Clear();

                    step.actorValue.SetNode(State.Active, coord);

                    foreach (ActionStep nextStep in step.nextSteps)
                    {
                        if (nextStep.startTrigger.IsTriggered())
                        {
                            waitWhiles.Add(nextStep.PlayAnim());
                        }
                    }

                    return waitWhiles;
                }, default(TransformerAvatar.TransformData), false, float.MaxValue, md);
            }
  
            // The leap clip starts and plays until its StartMove event, or its end, before the
            // grid movement for the leap begins.
            if (step.actorValue.Avatar.TryPlay(AnimClip.TransformAbility_ChargeNLeap_ShortRange, out AnimationHandle attackHandle))
            {
                while (attackHandle.IsWaitingForEventOrEnd(AnimationEventType.StartMove, 1))
                {
                    yield return null;
                }
            }

            // Time per leap node defaults to 2 s spread over path2. When the clip has both
            // StartMove and EndMove events, their gap is used instead, and without them the full
            // clip length. Events at 0.4 s and 1.2 s over two nodes give 0.4 s per node.
            float moveTime = 2f / path2.Count;
            if (step.actorValue.Avatar.TryGetAnimationInfo(AnimClip.TransformAbility_ChargeNLeap_ShortRange, out AnimationInfo animInfo))
            {
                float clipTime = animInfo.clip.length;

                if (animInfo.TryGetAnimationEvent(AnimationEventType.StartMove, out AnimationEvent start) && animInfo.TryGetAnimationEvent(AnimationEventType.EndMove, out AnimationEvent end))
                {
                    clipTime = end.eventTime - start.eventTime;
                }

                moveTime = clipTime / path2.Count;
            }

            // The true argument and moveTime are passed to MoveOverGrid for the leap, where the
            // run above passed false and float.MaxValue.
            yield return step.actorValue.Avatar.MoveOverGrid(path2, V3IStep.None, delegate (Vector3Int coord)
            {
                waitWhiles.Clear();

                step.actorValue.SetNode(State.Active, coord);

                foreach (ActionStep nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.IsTriggered())
                    {
                        waitWhiles.Add(nextStep.PlayAnim());
                    }
                }

                return waitWhiles;
            }, default(TransformerAvatar.TransformData), true, moveTime);
            
            // Leap movement and clip run at the same time, so the step waits for the clip to
            // finish as well.
            while (!attackHandle.IsDone())
            {
                yield return null;
            }
        }
        
        
        // The event callback is removed before Apply, so trigger counting stops once movement and
        // clips are done.
        step.actorValue.Avatar.RemoveCallbackFromCurrentController(eventsCallback);
        
        step.Apply();

        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
            {
                nextStep.PlayAnim();
            }
        }
    }

    [ActionAnim]
    public static IEnumerator FuryCharge(ActionStep step)
    {
        if (step.v3iValue == null)
        {
            Debug.LogError("move has no path");
            yield break;
        }

        AArgs args = step.animArgs;

        // The timeout is node count × movement time per tile × 10, with no fixed extra. Four nodes
        // at 0.5 s per tile give 20 s.
        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 10f;

        List<WaitWhile> waitWhiles = new List<WaitWhile>(8);

        yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step, false);

        // During the run, follow-up steps start at each node whose trigger fires. Their handles
        // are returned to MoveOverGrid through the shared list, which is cleared at each node.
        yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, V3IStep.Run, delegate (Vector3Int coord)
        {
            waitWhiles.Clear();

            step.actorValue.SetNode(State.Active, coord);

            foreach (ActionStep nextStep in step.nextSteps)
            {
                if (nextStep.startTrigger.IsTriggered())
                {
                    waitWhiles.Add(nextStep.PlayAnim());
                }
            }

            return waitWhiles;
        });

        if (step.actorValue.Avatar.TryPlay(AnimClip.TransformAbility_FuryCharge, out AnimationHandle attackHandle))
        {
            // At least one hit is awaited even when intArg1 is 0 or negative. With intArg1 = 3,
            // the loop waits for AttackFrame events 1, 2 and 3 in turn.
            int numHitTriggers = Mathf.Max(1, step.animArgs.intArg1);

            for (int i = 1; i <= numHitTriggers; i++)
            {
                while (attackHandle.IsWaitingForEventOrEnd(AnimationEventType.AttackFrame, i))
                {
                    yield return null;
                }

                // After the i-th AttackFrame, or once the clip ends, the AttackFired follow-up
                // steps with triggerIndex i are started.
                foreach (ActionStep nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired && nextStep.startTrigger.triggerIndex == i)
                    {
                        nextStep.PlayAnim();
                    }
                }
            }
        }
        
        // Steps with a higher triggerIndex than the hits awaited, or with other trigger types, are
        // started by the closing loop after Apply.
        step.Apply(State.Active);

        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
            {
                nextStep.PlayAnim();
            }
        }
    }
}
