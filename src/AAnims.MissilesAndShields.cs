/*
 * Coroutine animations for combat actions. Each [ActionAnim] routine takes an ActionStep and sets
 * its AnimInstance timeout, then drives avatar clips, particles, sound, camera shake and UI fades.
 * It calls step.Apply at a fixed point and afterwards plays the animations of any next steps that
 * are neither applied nor started. Next steps with AttackStarted or AttackFired triggers are
 * played at the matching clip event or hit moment, not at the end. TurbineThrash flies two
 * particle effects through a chain of hit targets and back along the recorded path.
 * StarseekerMissile starts StarseekerMissile_MissileHandler on a separate routine, so the missile
 * flight runs at the same time as the avatar's grid movement.
 */
using System.Collections;
using System.Collections.Generic;
using Syvebex.Common;
using UnityEngine;
using Debug = UnityEngine.Debug;

public partial class AAnims : MonoBehaviour {
        /// <summary>
        /// Flies a particle effect from each turbine anchor through the chest anchor of every
        /// distinct damaged target in turn. On each hit it fires the next steps whose AttackFired
        /// trigger index matches that hit. It then flies both effects back along the stored curves
        /// in reverse and plays the return clip near the end of that trip.
        /// </summary>
        [ActionAnim]
    public static IEnumerator TurbineThrash(ActionStep step) {

        var actor = step.actorValue.Avatar;
        // Targets are the actors of next steps that lower HP (ModifyHP mod below zero), kept in
        // first-seen order without duplicates. That order sets both the flight path and the
        // trigger index of each hit, so an actor listed twice is visited once.
        var hitActors = new List<Actor>();

        for(int i = 0; i < step.nextSteps.Count; i++) {
            var nextStep = step.nextSteps[i];
            if(nextStep.GetMod(IntStep.ModifyHP) < 0) {
                if(!hitActors.Contains(nextStep.actorValue)) {
                    hitActors.Add(nextStep.actorValue);
                }
            }
        }

        // Eight seconds per target, and never less than eight: three targets give 24, no targets
        // still give 8.
        step.AnimInstance.timeout = 8 * Mathf.Max(hitActors.Count, 1);
        // Handle orientation
        var tAvatar = step.actorValue.Avatar as TransformerAvatar;
        // turn to face the target first
        if(tAvatar) {
            // Transformer avatars turn in place with TurnToFaceCoordWait; any other avatar uses
            // LookAt over 0.35 seconds.
            yield return tAvatar.TurnToFaceCoordWait(step.Action.targetCoord, AnimClip.ActiveIdle_Loop, 0, 40f);
        }
        else {
            yield return step.actorValue.Avatar.LookAt(step.Action.targetCoord, 0.35f);
        }

        // Falls back to the avatar's own transform when it has no chest anchor; this value only
        // seeds targetXform before each target lookup.
        if(!step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.Chest, out var chestXformStart)) {
            chestXformStart = step.actorValue.Avatar.transform;
        }

        // Set by the callback so the cleanup at the end knows whether EndAttack already arrived
        // and the sound parameter was set.
        bool sfxCallbackCalled = false;
        System.Action<AnimationEventType> startSFXCallback = null;
        // The callback is registered only when sfxEventArg3 names an event; on EndAttack it sets
        // the TurbineThrashDisk parameter to 1 on the actor's running instance of that event.
        if(!string.IsNullOrEmpty(step.animArgs.sfxEventArg3.eventPath)) {
            startSFXCallback = (AnimationEventType type) => {
                if(type == AnimationEventType.EndAttack) {
                    if(GM.Inst.SM.TryGetEventInstance(step.actorValue.Avatar, step.animArgs.sfxEventArg3.EventGuid, out var sfxInstance)) {
                        sfxInstance.setParameterByName(EventParameter.TurbineThrashDisk.ToString(), 1);
                    }

                    sfxCallbackCalled = true;
                }
            };
            step.actorValue.Avatar.AddCallbackToCurrentController(startSFXCallback);
        }

        // Slows or speeds the first actor argument until the first target is hit, or the flight
        // ends, where its time scale is set back to 1.
        step.animArgs.actorArg0.Avatar.TimeScale = step.animArgs.floatArg1;

        // Play throw
        if(actor.TryPlay(step.animArgs.animClipArg0, out var throwHandle)) {
            // Queues the second clip as idle so the avatar holds it while the disks are out,
            // instead of dropping to the default idle.
            actor.TrySetIdle(step.animArgs.animClipArg1);
            // Spawn particles at start frame
            while(throwHandle.IsWaitingForEventOrEnd(AnimationEventType.AttackFrame)) {
                yield return null;
            }

            // Particle Control Points
            var upVector = Vector3.up * 0.5f;
            // All offsets are lifted half a unit. Full tangents sit 0.9 to the side, half tangents
            // 0.4 and control-point offsets 0.2, mirrored for left and right. They feed
            // MakeArcCurve and MakeOffsetArcCurve.
            var leftTangentFullOffset = upVector + Vector3.left * 0.9f;
            var leftTangentHalfOffset = upVector + Vector3.left * 0.4f;
            var leftCPOffset = upVector + Vector3.left * 0.2f;

            var rightTangentFullOffset = upVector + Vector3.right * 0.9f;
            var rightTangentHalfOffset = upVector + Vector3.right * 0.4f;
            var rightCPOffset = upVector + Vector3.right * 0.2f;

            // Both turbine anchors must exist and both effects must play; if any of the four
            // fails, the whole flight and return are skipped, but the step is still applied below.
            if(step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.TurbineLeft, out var leftStartXform) && step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.TurbineRight, out var rightStartXform) &&
                step.animArgs.pfxData1.TryPlay(leftStartXform.transform.position, out var leftPP, true) && step.animArgs.pfxData1.TryPlay(rightStartXform.transform.position, out var rightPP, true)) {
                var leftBezier = new BezierCurve();
                var rightBezier = new BezierCurve();

                // Each forward leg is appended here after it is flown, so the return trip can
                // replay the whole chain backwards.
                var leftReturnSpline = new BezierSpline(actor.transform);
                var rightReturnSpline = new BezierSpline(actor.transform);

                var time = 0f;
                var animTime = 1f;
                // Only the left curves' lengths are summed; the return trip uses this total for
                // both sides.
                var splineDist = 0f;

                for(int i = 0; i < hitActors.Count; i++) {
                    var targetXform = chestXformStart;

                    // A missing chest anchor is only logged; the leg is still built and flown.
                    if(!hitActors[i].Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.Chest, out targetXform)) {
                        Util.ConditionalDebugLog($"No chest anchor found on target {hitActors[i]}", targetXform);
                    }
                    // Each leg starts where the previous one ended, because the start transforms
                    // are moved to the target at the end of the loop body.
                    leftBezier = MakeArcCurve(leftStartXform, targetXform, leftTangentFullOffset);
                    rightBezier = MakeArcCurve(rightStartXform, targetXform, rightTangentFullOffset);

                    time = 0;
                    splineDist += leftBezier.CalculateApproximateDistance();
                    // floatArg0 acts as a speed: a 6-unit leg at 3 gives a 2-second flight. The
                    // right curve reuses the left curve's duration, so both disks reach the target
                    // together.
                    animTime = leftBezier.CalculateApproximateDistance() / step.animArgs.floatArg0;

                    while(time < animTime) {
                        var t = Mathf.Clamp01(time / animTime);
                        leftPP.transform.position = leftBezier.GetPoint(t);
                        rightPP.transform.position = rightBezier.GetPoint(t);
                        time += Time.deltaTime;
                        yield return null;
                    }

                    #region Compute control points for the next spline
                    // The reshaping below happens after the leg was already flown, so it only
                    // changes the curve stored for the return trip. It runs only when there are
                    // two or more targets.
                    if(hitActors.Count > 1) {
                        var angle = 0f;
                        if(i == hitActors.Count - 1) //Last target
                        {
                            // For the last target, the angle is between the leg into the previous
                            // target and the final leg, measured around the vertical axis.
                            var forward = hitActors[ ^1].Avatar.transform.position - hitActors[i - 1].Avatar.transform.position;//Angle around the middle target
                            Vector3 prevPos;
                            // When the previous target is the first one, the leg into it started
                            // at the actor.
                            if(i - 1 == 0) {
                                prevPos = actor.transform.position;
                            }
                            else {
                                prevPos = hitActors[i - 2].Avatar.transform.position;
                            }
                            var prevForward = hitActors[i - 1].Avatar.transform.position - prevPos;

                            angle = Vector3.SignedAngle(prevForward.normalized, forward.normalized, Vector3.up);
                        }
                        else {
                            // For the first and middle targets, the angle is between the leg
                            // arriving at this target and the leg leaving toward the next one.
                            var nextForward = hitActors[i + 1].Avatar.transform.position - hitActors[i].Avatar.transform.position;
                            Vector3 prevPos;
                            if(i == 0) //First target
                            {
                                prevPos = actor.transform.position;
                            }
                            else {
                                prevPos = hitActors[i - 1].Avatar.transform.position;
                            }
                            var currForward = (hitActors[i].Avatar.transform.position - prevPos).normalized;

                            angle = Vector3.SignedAngle(currForward, nextForward.normalized, Vector3.up);
                        }

                        // A turn under 20 degrees either way counts as straight and only lifts the
                        // curve end by 0.25. A turn to negative angles uses the right-side tangent
                        // offsets for both disks, and a positive turn the left-side ones. On this
                        // first leg the third argument is zero and the fifth carries the
                        // control-point offset.
                        if(i == 0) {
                            if(-20 < angle && angle < 20) {
                                leftBezier.points[3] += Vector3.up * 0.25f;
                                rightBezier.points[3] += Vector3.up * 0.25f;
                            }
                            else if(angle < 0) {
                                leftBezier = MakeOffsetArcCurve(leftStartXform, targetXform, Vector3.zero, rightTangentHalfOffset, leftCPOffset);
                                rightBezier = MakeOffsetArcCurve(rightStartXform, targetXform, Vector3.zero, rightTangentFullOffset, rightCPOffset);
                            }
                            else {
                                leftBezier = MakeOffsetArcCurve(leftStartXform, targetXform, Vector3.zero, leftTangentFullOffset, leftCPOffset);
                                rightBezier = MakeOffsetArcCurve(rightStartXform, targetXform, Vector3.zero, leftTangentHalfOffset, rightCPOffset);
                            }
                        }
                        else if(i == hitActors.Count - 1) {
                            // prev and next angles is the same
                            if(-20 < angle && angle < 20) {
                                // Last leg: a straight path lifts the curve start, and the zero
                                // offset moves to the fifth argument.
                                leftBezier.points[0] += Vector3.up * 0.25f;
                                rightBezier.points[0] += Vector3.up * 0.25f;
                            }
                            else if(angle < 0) {
                                leftBezier = MakeOffsetArcCurve(leftStartXform, targetXform, leftCPOffset, rightTangentHalfOffset, Vector3.zero);
                                rightBezier = MakeOffsetArcCurve(rightStartXform, targetXform, rightCPOffset, rightTangentFullOffset, Vector3.zero);
                            }
                            else {
                                leftBezier = MakeOffsetArcCurve(leftStartXform, targetXform, leftCPOffset, leftTangentFullOffset, Vector3.zero);
                                rightBezier = MakeOffsetArcCurve(rightStartXform, targetXform, rightCPOffset, leftTangentHalfOffset, Vector3.zero);
                            }
                        }
                        else {
                            // Middle legs lift both ends when straight, and pass control-point
                            // offsets in both offset arguments when turning.
                            if(-20 < angle && angle < 20) {
                                leftBezier.points[0] += Vector3.up * 0.25f;
                                leftBezier.points[3] += Vector3.up * 0.25f;
                                rightBezier.points[0] += Vector3.up * 0.25f;
                                rightBezier.points[3] += Vector3.up * 0.25f;
                            }
                            else if(angle < 0) {
                                leftBezier = MakeOffsetArcCurve(leftStartXform, targetXform, leftCPOffset, rightTangentHalfOffset, leftCPOffset);
                                rightBezier = MakeOffsetArcCurve(rightStartXform, targetXform, rightCPOffset, rightTangentFullOffset, rightCPOffset);
                            }
                            else {
                                leftBezier = MakeOffsetArcCurve(leftStartXform, targetXform, leftCPOffset, leftTangentFullOffset, leftCPOffset);
                                rightBezier = MakeOffsetArcCurve(rightStartXform, targetXform, rightCPOffset, leftTangentHalfOffset, rightCPOffset);
                            }
                        }
                    }
                    #endregion

                    leftReturnSpline.AddCurve(leftBezier);
                    rightReturnSpline.AddCurve(rightBezier);
                    // From the second leg on, both disks start from the same chest transform of
                    // the target just hit.
                    leftStartXform = rightStartXform = targetXform;


                    // Target Hit
                    foreach(var nextStep in step.nextSteps) {
                        // Trigger indices are one-based: the hit on hitActors[0] fires steps with
                        // triggerIndex 1.
                        if(nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired && nextStep.startTrigger.triggerIndex == i + 1) {
                            nextStep.PlayAnim();
                        }
                    }

                    // The impact effect is optional and plays on the hit actor only when pfxData2
                    // names a particle type.
                    if(step.animArgs.pfxData2.particleType != ParticleType.None) {
                        step.animArgs.pfxData2.TryPlay(hitActors[i], out var pp);
                    }

                    if(i == 0) {
                        step.animArgs.actorArg0.Avatar.TimeScale = 1f;
                    }
                }

                // Return to target
                time = 0f;
                // Same speed as the outbound legs: total left length 9 at speed 3 gives a 3-second
                // return.
                animTime = splineDist / step.animArgs.floatArg0;
                var animStarted = false;
                while(time < animTime) {
                    // t runs from 1 down to 0, so each spline is traversed backwards from the last
                    // target to the turbines.
                    var t = Mathf.Lerp(1f, 0f, Mathf.Clamp01(time / animTime));
                    leftPP.transform.position = leftReturnSpline.GetPoint(t);
                    rightPP.transform.position = rightReturnSpline.GetPoint(t);
                    time += Time.deltaTime;
                    yield return null;

                    // Start the return animation at about the end of the loop, so it doesn't flicker back and fourth.
                    if(!animStarted && t < 0.1f) {
                        // Reassigning throwHandle makes the wait further down cover the return
                        // clip rather than the throw clip.
                        actor.TryPlay(step.animArgs.animClipArg2, out throwHandle);
                        actor.TrySetIdle(AnimClip.ActiveIdle_Loop);
                        animStarted = true;
                    }
                }

                leftPP.StopParticles();
                rightPP.StopParticles();
            }
        }

        // Restores the time scale also when no target was hit or the flight was skipped, since the
        // reset inside the loop then never ran.
        step.animArgs.actorArg0.Avatar.TimeScale = 1f;

        step.Apply();

        // Remaining next steps are played one at a time, each awaited before the next starts.
        foreach(var nextStep in step.nextSteps) {
            if(!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                yield return nextStep.PlayAnim();
            }
        }

        if(throwHandle.IsValid) {
            yield return throwHandle.waitUntilDone;
        }

        if(startSFXCallback != null) {
            // If the event was not fired, end out the sfx now.
            if(!sfxCallbackCalled) {
                // Calls the callback by hand so the sound parameter is still set when the clip
                // never sent EndAttack; it is then unregistered from the current controller.
                startSFXCallback(AnimationEventType.EndAttack);
            }
            step.actorValue.Avatar.RemoveCallbackFromCurrentController(startSFXCallback);
        }
        }

        /// <summary>
        /// Fades to the loading screen with the loading indicator hidden, waits until the fade
        /// finishes, then shows the cube half-time display. The timeout comes from the mission's
        /// cube fade time.
        /// </summary>
        [ActionAnim]
    public static IEnumerator CubeStartFade(ActionStep step) {
        step.AnimInstance.timeout = CommonBase<CommonMission>.Inst.CubeFadeTime;
        UIM.Inst.UICameraFade.ShowLoading(false);
        UIM.Inst.UICameraFade.FadeToLoadingScreen();
        while(UIM.Inst.UICameraFade.IsFading) {
            yield return null;
        }
        UIM.Inst.UICameraFade.ShowCubeHalfTime();
    }

    /// <summary>
    /// Undoes CubeStartFade: it resets bot positions when the current step is a CubeStep, refreshes
    /// the Transformers team, hides the inspection panel and the half-time display, then fades back
    /// in.
    /// </summary>
    [ActionAnim]
    public static IEnumerator CubeEndFade(ActionStep step) {
        step.AnimInstance.timeout = CommonBase<CommonMission>.Inst.CubeFadeTime;
        var startStep = (GM.Inst.CurrentStep as CubeStep);
        if(startStep != null) {
            startStep.ResetBotPositions();
        }
        GM.Inst.RefreshTeam(Team.Transformers);
        UIM.Inst.UIInspectionPanel.Show(false);
        UIM.Inst.UICameraFade.ShowCubeHalfTime(false);
        UIM.Inst.UICameraFade.FadeFromLoadingScreen();
        while(UIM.Inst.UICameraFade.IsFading) {
            yield return null;
        }
    }

    /// <summary>
    /// Builds camera shake along an ease-in curve over floatArg0 seconds, then spawns pfxData0 at
    /// every active ArtStub, offset by vector3Arg0. It then fades to white, holding full shake
    /// until the fade ends, and applies the step.
    /// </summary>
    [ActionAnim]
    public static IEnumerator Detonator(ActionStep step) {
        step.AnimInstance.timeout = 15;
        var cameraFade = UIM.Inst.UICameraFade;
        var t = 0f;
        var totalT = step.animArgs.floatArg0;
        step.animArgs.sfxEventArg0.TryPlay(step.actorValue.ActiveState.coord);
        while(t < totalT) {
            t += Time.deltaTime;
            // t divided by totalT runs from near 0 up to 1 or slightly past it; when floatArg0 is
            // zero or less the loop never runs.
            CamM.Inst.SetShakeTrauma(MathfX.EaseInCurve(t / totalT));
            yield return null;
        }
        if(GM.Inst.Grid.TryGetStubList(typeof(ArtStub), out List<ArtStub> artStubs)) {
            foreach(var stub in artStubs) {
                // Null stubs and stubs inactive in the hierarchy get no effect.
                if(stub != null && stub.gameObject.activeInHierarchy) {
                    step.animArgs.pfxData0.TryPlay(stub.transform.position + step.animArgs.vector3Arg0, out _, false);
                }
            }
        }
        cameraFade.SetBackgroundColor(Color.white);
        cameraFade.FadeToColor();
        while(UIM.Inst.UICameraFade.IsFading) {
            CamM.Inst.SetShakeTrauma(1f);
            yield return null;
        }
        step.Apply();
    }

    /// <summary>
    /// Transforms to jet, launches the missile handler in parallel and moves the avatar along the
    /// grid path in v3iValue. Next steps whose triggers are met at each node are played during the
    /// move. A null path logs an error and exits without applying the step.
    /// </summary>
    [ActionAnim]
    public static IEnumerator StarseekerMissile(ActionStep step) {
        if(step.v3iValue == null) {
            Debug.LogError("move has no path");
            yield break;
        }

        // Ten seconds of timeout per path node.
        step.AnimInstance.timeout = step.v3iValue.Count * 10;

        var waitWhiles = new List<WaitWhile>(8);

        var tAvatar = step.actorValue.Avatar as TransformerAvatar;
        if(tAvatar != null) {
            // The jet faces the second path node when there is one, otherwise the only node.
            yield return tAvatar.TransformToJet(step.v3iValue.Count > 1 ? step.v3iValue[1] : step.v3iValue[0]);
        }

        // Passed to the handler to flatten the last curve points, and also used here: paths of
        // three nodes or fewer wait two seconds so the missile gets ahead before the avatar moves.
        var startDroppingXBeforeEnd = 3;
        // Not awaited; the missile handler runs alongside the movement below.
        Routine.GetFreeGenericRoutine().Start(StarseekerMissile_MissileHandler(step, startDroppingXBeforeEnd));
        // Start the animation after the missile is far enough away
        if(step.v3iValue.Count <= startDroppingXBeforeEnd) {
            yield return new WaitForSeconds(2);
        }
        if(step.v3iValue.Count > 1) {
            // Called once per reached coord. It moves the actor's active node there and plays
            // every next step whose trigger is now met. The returned list holds their waits, and
            // it is cleared on each call because the same list is reused.
            yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep, (coord) => {
                waitWhiles.Clear();
                step.actorValue.SetNode(State.Active, coord);

                foreach(var nextStep in step.nextSteps) {
                    if(nextStep.startTrigger.IsTriggered()) {
                        waitWhiles.Add(nextStep.PlayAnim());
                    }
                }

                return waitWhiles;
            });
        }
        else {
            // Return to bot
            if(tAvatar != null) {
                // A single-node path has no move, so the avatar only transforms from vehicle back
                // to bot and waits the reported delay.
                tAvatar.TryAnimateToForm(TransformerAvatar.Form.Vehicle, TransformerAvatar.Form.Bot, out var handle, out var fallbackDelay);
                yield return new WaitForSeconds(fallbackDelay);
            }
        }

        step.Apply();

        // Leftover next steps are started without waiting for them.
        foreach(var nextStep in step.nextSteps) {
            if(!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim();
            }
        }
    }

    /// <summary>
    /// Plays animClipArg0 and waits for its attack frame, then plays pfxData0 on the actor. It then
    /// fires one projectile from the pfxData1 anchor to a point 10 units ahead and waits for it.
    /// After one more second it plays the AttackFired next steps one after another. When the clip
    /// cannot play, the routine goes straight to Apply.
    /// </summary>
    [ActionAnim]
    public static IEnumerator DroneCall(ActionStep step) {
        step.AnimInstance.timeout = 15;
        var actor = step.actorValue.Avatar;
        var args = step.animArgs;
        if(actor.TryPlay(args.animClipArg0, out var clipHandle)) {
            while(clipHandle.IsWaitingForEventOrEnd(AnimationEventType.AttackFrame)) {
                yield return null;
            }

            args.pfxData0.TryPlay(step.actorValue, out _);
            if(actor.TryGetAnchorPoint(args.pfxData1.anchorPoint, out var anchorXform)) {
                var targetPos = anchorXform.position + anchorXform.forward * 10f;
                yield return Routine.GetFreeGenericRoutine().Start(SingleProjectilePFX(step, anchorXform, targetPos));
            }
            yield return new WaitForSeconds(1f);

            foreach(var nextStep in step.nextSteps) {
                if(nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired) {
                    yield return nextStep.PlayAnim();
                }
            }
        }

        step.Apply();

        foreach(var nextStep in step.nextSteps) {
            if(!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim();
            }
        }
    }

    /// <summary>
    /// Transforms bot to vehicle, waits the reported transform time and turns toward vector3Arg0. A
    /// non-transformer avatar or a failed transform skips straight to Apply.
    /// </summary>
    [ActionAnim]
    public static IEnumerator FusionMegaShotSetup(ActionStep step) {
        step.AnimInstance.timeout = 10;

        var tAvatar = step.actorValue.Avatar as TransformerAvatar;
        if(tAvatar && tAvatar.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out var transformHandle, out var transformTime)) {
            yield return new WaitForSeconds(transformTime);
            yield return tAvatar.LookAt(step.animArgs.vector3Arg0, 0.7f);
        }

        step.Apply();

        foreach(var nextStep in step.nextSteps) {
            if(!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim();
            }
        }
    }

    /// <summary>
    /// Plays the FusionMegaShot clip. AttackStarted next steps start on the StartAttack event, and
    /// on AttackFrame the step is applied and AttackFired next steps start. It then waits for the
    /// clip to end plus two seconds, transforms vehicle back to bot, and plays any remaining next
    /// steps.
    /// </summary>
    [ActionAnim]
    public static IEnumerator FusionMegaShotAttack(ActionStep step) {
        step.AnimInstance.timeout = 15;
        yield return PlayActionCamIfBoolArg0(ActionCameraShot.Ranged, step);

        if(step.actorValue.Avatar.TryPlay(AnimClip.TransformAbility_FusionMegaShot, out var handle)) {
            // The waits here check IsEventFired only, so they rely on the clip actually sending
            // StartAttack and AttackFrame.
            while(!handle.IsEventFired(AnimationEventType.StartAttack)) {
                yield return null;
            }
            foreach(var nextStep in step.nextSteps) {
                if(nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackStarted && !nextStep.HasAnimStarted && !nextStep.IsApplied) {
                    nextStep.PlayAnim();
                }
            }

            while(!handle.IsEventFired(AnimationEventType.AttackFrame)) {
                yield return null;
            }

            step.Apply();

            foreach(var nextStep in step.nextSteps) {
                if(nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired && !nextStep.HasAnimStarted && !nextStep.IsApplied) {
                    nextStep.PlayAnim();
                }
            }

            yield return handle.waitUntilDone;
            yield return new WaitForSeconds(2); // Delay explosion of turbines
        }

        var tAvatar = step.actorValue.Avatar as TransformerAvatar;
        // Reuses handle so the wait covers the transform back to bot rather than the finished
        // attack clip.
        if(tAvatar && tAvatar.TryAnimateToForm(TransformerAvatar.Form.Vehicle, TransformerAvatar.Form.Bot, out handle, out var transformTime)) {
            yield return handle.waitUntilDone;
        }
        // Apply has already run at the attack frame when the clip played; this covers the case
        // where the clip did not play.
        if(!step.IsApplied) {
            step.Apply();
        }

        foreach(var nextStep in step.nextSteps) {
            if(!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim();
            }
        }
    }

    /// <summary>
    /// Points the game camera at the action while in game mode, plays Transform_Into on the actor,
    /// and finds the pooled actor of actorTypeArg0 at vector3IntArg0. That actor is made visible
    /// and plays the same clip, and the routine waits most of its length before showing its
    /// overhead panel. Without a pooled actor it applies at once.
    /// </summary>
    [ActionAnim]
    public static IEnumerator ShockwaveSwap(ActionStep step) {
        step.AnimInstance.timeout = 10;
        if(CamM.Inst.CameraMode == CamM.CamMode.Game && CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam)) {
            gameCam.SetPlayerAction(step.Action);
        }

        step.actorValue.Avatar.TryPlay(AnimClip.Transform_Into, out var swapInto);
        var args = step.animArgs;
        if(GM.Inst.Grid.TryGetPooledActorFromGrid(args.vector3IntArg0, args.actorTypeArg0, State.Active, out var swappedActor)) {
            swappedActor.actor.Avatar.MakeVisible();
            swappedActor.actor.Avatar.TryPlay(AnimClip.Transform_Into, out var swappedInto);
            // Waits 90% of the swapped actor's clip: a 2-second clip gives 1.8 seconds.
            yield return new WaitForSeconds(swappedInto.GetClipLength() * 0.9f);
            if(swappedActor.actor.TryGetOverheadUI<UIActorOverheadPanel>(out var panel)) {
                panel.Show(true);
            }
        }

        step.Apply();

        foreach(var nextStep in step.nextSteps) {
            if(!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim();
            }
        }
    }

    /// <summary>
    /// Builds a spline from the path, walked from its last node back to the first. Each run of four
    /// nodes, lifted 1.8 up, forms one cubic curve, so spline t = 1 is above the start node and t =
    /// 0 above the target end. An initial effect drops from the actor to that start point while
    /// spinning. The main missile then flies the spline to the end, explodes at the last node and
    /// plays the AttackFired next steps.
    /// </summary>
    public static IEnumerator StarseekerMissile_MissileHandler(ActionStep step, int startDroppingXBeforeEnd) {
        var path = step.v3iValue;
        var bezier = new BezierCurve(step.actorValue.transform);
        var spline = new BezierSpline(step.actorValue.transform);
        var minOffset = Vector3X.up * 1.8f;
        var currCPIndex = 0;
        
        for(int i = path.Count - 1; i >= 0; i--) {
            var cpOffset = minOffset;
            // Squish control points to make nice curves
            if(i > path.Count - startDroppingXBeforeEnd && path.Count > 1) {
                cpOffset *= 1f - (float)i / (path.Count - 1) + 0.05f;
            }

            bezier.points[currCPIndex] = path[i] + cpOffset;
            currCPIndex++;

            // Every fourth point completes a curve and restarts filling at index 0.
            if(currCPIndex == bezier.points.Length) {
                currCPIndex = 0;
                spline.AddCurve(bezier);
            }
        }
        // A partial last group is padded with the start node: 6 nodes give one full curve, then 2
        // nodes plus 2 padded copies of path[0].
        if(currCPIndex > 0) {
            for(int i = currCPIndex; i < 4; i++) {
                bezier.points[i] = path[0] + minOffset;
            }
            spline.AddCurve(bezier);
        }

        // Spawn initial drop
        float initialDropTimer = 0f, initialDropTime = 0.75f;
        // Spline t = 1 is the start of the flight, above path[0].
        var missileEndPos = spline.GetPoint(1);
        FMOD.Studio.EventInstance missileSFX;
        if(step.animArgs.pfxData0.TryPlay(step.actorValue, out var initialMissle)) {
            step.animArgs.sfxEventArg0.TryPlay(out missileSFX, initialMissle.transform.position, float.NegativeInfinity, initialMissle.gameObject);
            var initialMissileXForm = initialMissle.transform;
            var missileStartPos = initialMissileXForm.position;
            // Faces from the flight start toward a point just along the spline, which is the
            // direction of travel.
            initialMissileXForm.rotation = Quaternion.LookRotation(spline.GetPoint(1 - Time.deltaTime) - missileEndPos);
            var missileStartRot = initialMissileXForm.rotation;
            var rotationVector = Vector3X.left + Vector3X.up;

            while(initialDropTimer < initialDropTime) {
                initialDropTimer += Time.deltaTime;
                initialMissileXForm.position = Vector3.Lerp(missileStartPos, missileEndPos, initialDropTimer / initialDropTime);
                // One full turn about the left-plus-up axis spread over the 0.75-second drop.
                initialMissileXForm.Rotate(rotationVector, 360 * Time.deltaTime / initialDropTime);
                yield return null;
            }
            // Drops the spin so the main missile starts from the travel heading.
            initialMissileXForm.rotation = missileStartRot;
        }
        else {
            Debug.LogError("Failed to play initial PFX in StarseekerMissile");
            // Exits before the main missile, explosion and AttackFired next steps.
            yield break;
        }
        initialMissle.StopParticles();// Let it ease out

        // Spawn first missile at the first node
        // Spawn missile to travel the spline
        if(step.animArgs.pfxData1.TryPlay(missileEndPos, out var mainMissile)) {
            if(missileSFX.isValid()) {
                // Moves the launch sound onto the main missile so it follows the flight.
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(missileSFX, mainMissile.transform);
            }
            var missileXForm = mainMissile.transform;
            missileXForm.rotation = Quaternion.LookRotation(spline.GetPoint(1 - Time.deltaTime) - missileEndPos);
            var flightTimer = 0f;
            // Half the avatar's per-tile move time for each node: 0.4 seconds per tile and 6 nodes
            // give 1.2 seconds.
            var flightTime = step.actorValue.Avatar.MovementTimePerTile * 0.5f * path.Count;
            while(flightTimer < flightTime) {
                flightTimer += Time.deltaTime;
                // Runs t from 1 to 0, along the spline from start to target, and turns the missile
                // toward its own movement since the last frame.
                var pos = spline.GetPoint(1 - flightTimer / flightTime);
                missileXForm.rotation = Quaternion.LookRotation(pos - missileXForm.position);
                missileXForm.position = pos;
                yield return null;
            }
        }
        else {
            Debug.LogError("Failed to play the main missile PFX in StarseekerMissile");
        }
        if(missileSFX.isValid()) {
            // The sound fades out, and its instance is released once the flight is over.
            missileSFX.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            missileSFX.release();
        }

        // Blow up missile
        step.animArgs.pfxData2.TryPlay(path[path.Count - 1], out _, false);
        step.animArgs.sfxEventArg1.TryPlay(path[path.Count - 1]);
        mainMissile.StopParticles(0.1f);

        // Fired after the explosion and not awaited.
        foreach(var nextStep in step.nextSteps) {
            if(nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired) {
                nextStep.PlayAnim();
            }
        }
    }

        /// <summary>
        /// Plays pfxData0 at vector3Arg0 when a particle type is set, waits one frame, then
        /// applies.
        /// </summary>
        [ActionAnim]
    public static IEnumerator PFXOnCoord(ActionStep step) {
        var args = step.animArgs;
        if(args.pfxData0.particleType != ParticleType.None) {
            PSM.Inst.PlayAt(args.pfxData0.particleType, args.vector3Arg0);
        }

        yield return null;
        step.Apply();
    }

    /// <summary>
    /// Optionally turns toward vector3IntArg0 when boolArg0 is set. It then starts all pending next
    /// steps before attaching pfxData0 to its anchor on the actor, and applies one frame later.
    /// </summary>
    [ActionAnim]
    public static IEnumerator TurnAndShield(ActionStep step) {
        var args = step.animArgs;
        var tAvatar = step.actorValue.Avatar as TransformerAvatar;
        if(args.boolArg0) {
            // The null-conditional means a non-transformer avatar does not turn, and the yield
            // then only waits one frame.
            yield return tAvatar?.TurnToFaceCoordWait(args.vector3IntArg0, AnimClip.ActiveIdle_Loop, 0, 5f);
        }

        foreach(var nextStep in step.nextSteps) {
            if(!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim();
            }
        }

        if(args.pfxData0.particleType != ParticleType.None) {
            step.actorValue.Avatar.TryGetAnchorPoint(args.pfxData0.anchorPoint, out var xformParent);
            PSM.Inst.Play(args.pfxData0.particleType, xformParent);
        }

        yield return null;
        step.Apply();
    }
}
