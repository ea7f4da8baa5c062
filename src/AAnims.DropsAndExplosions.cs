/*
 * Coroutine animations for action steps: path moves with transformations, an explosion, and
 * spawning an actor onto the grid. Most routines follow the same order: check the path, set
 * AnimInstance.timeout, register animation-event callbacks on the avatar's current controller, and
 * move over the grid. A per-node callback sets the actor's active node and collects WaitWhile
 * objects from next steps whose triggers fired. Afterwards each routine removes its callbacks,
 * applies the step, and plays any next step that is neither applied nor started. The waitWhiles
 * list is shared by the node callback and the event callbacks through closure capture, and is
 * cleared at every node.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;

public partial class AAnims : MonoBehaviour
{
        /// <summary>
        /// Moves the actor along v3iValue while looping the PathOfDestruction clip. It plays the
        /// start clip on the first node and the end clip plus pfxData2 on the last node, and
        /// releases triggered next steps on attack frames.
        /// </summary>
        [ActionAnim]
        public static IEnumerator PathOfDestruction(ActionStep step) {
            // A null path logs an error and ends the coroutine before any callback is registered
            // or the step is applied.
            if (step.v3iValue == null) {
                Debug.LogError("move has no path");
                yield break;
            }

            step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRoot, out var followTransform);

            // The timeout scales with path length: for example, 6 nodes at a MovementTimePerTile
            // of 0.5 gives 6 * 0.5 * 5 = 15 seconds.
            step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 5f;

            var waitWhiles = new List<WaitWhile>(8);
            // The same loop clip is passed in all three clip slots, so the movement plays the loop
            // clip whichever slot is used.
            var movementData = new Avatar.MovementData(AnimClip.TransformAbility_PathOfDestruction_Loop,
                AnimClip.TransformAbility_PathOfDestruction_Loop, AnimClip.TransformAbility_PathOfDestruction_Loop,
                1, true);

            // Declared as null first so the lambda can refer to itself and unregister after its
            // first AttackFrame; the node callback re-adds it at every node.
            Action<AnimationEventType> attackCallback = null;
            attackCallback = eventType =>
            {
                if (eventType == AnimationEventType.AttackFrame) {
                    // PlayAnim results go into the same list instance the node callback returned,
                    // so waits added after that return are still in the list the mover holds.
                    foreach (var actionStep in step.nextSteps) {
                        if (actionStep.startTrigger.IsTriggered()) {
                            waitWhiles.Add(actionStep.PlayAnim());
                        }
                    }

                    step.actorValue.Avatar.RemoveCallbackFromCurrentController(attackCallback);
                }
            };
            
            // Captured by pfxCallback and read at the last node, so the eye effect started by
            // pfxData0 can be faded out with pfxData0.fadeOutTime.
            ParticlePrefab eyeParticle = null;
            Action<AnimationEventType> pfxCallback = eventType =>
            {
                if (eventType == step.animArgs.pfxData0.eventType) {
                    step.animArgs.pfxData0.TryPlay(step.actorValue, out eyeParticle);
                }

                if (eventType == step.animArgs.pfxData1.eventType) {
                    if (step.animArgs.pfxData1.TryPlay(step.actorValue, out var particlePrefab)) {
                        // The second effect is turned to face along the avatar's current forward
                        // direction when it spawns.
                        particlePrefab.transform.rotation = Quaternion.LookRotation(step.actorValue.Avatar.Forward);
                    }
                    else {
                        Debug.LogError($"missing {step.animArgs.pfxData0} for path of destuction");
                    }
                }
            };
            
            // Registered once for the whole move and removed only after MoveOverGrid finishes,
            // unlike attackCallback, which is re-added per node.
            step.actorValue.Avatar.AddCallbackToCurrentController(pfxCallback);

            yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step, false);

            yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep, coord =>
            {
                // Cleared at the start of each node so that waits from the previous node are not
                // returned again.
                waitWhiles.Clear();

                var actor = step.actorValue;

                // On the first node the start clip plays. If that clip has a StartMove event, a
                // WaitWhile counts its eventTime down by Time.deltaTime. For example, eventTime
                // 0.4 at 60 fps holds the move for about 24 frames.
                if (coord == step.v3iValue[0]) {
                    if (step.actorValue.Avatar.TryPlay(AnimClip.TransformAbility_PathOfDestruction_Start,
                            out _)) {
                        if (step.actorValue.Avatar.TryGetAnimationEvent(
                                AnimClip.TransformAbility_PathOfDestruction_Start, AnimationEventType.StartMove,
                                out var animEvent)) {
                            var animTime = animEvent.eventTime;
                            waitWhiles.Add(new WaitWhile(() => {
                                animTime -= Time.deltaTime;
                                return animTime > 0f;
                            }));
                        }
                    }
                }

                // On the last node the end clip plays, any eye effect is stopped, and pfxData2 is
                // played. A one-node path enters both this branch and the first-node branch.
                if (coord == step.GetLastV3I()) {
                    step.actorValue.Avatar.TryPlay(AnimClip.TransformAbility_PathOfDestruction_End, out _);

                    if (eyeParticle != null) {
                        eyeParticle.StopParticles(step.animArgs.pfxData0.fadeOutTime);
                    }
                    
                    step.animArgs.pfxData2.TryPlay(actor, out _);
                }

                // The actor's active node is set to the node just reached before the attack
                // callback is re-armed for it.
                actor.SetNode(State.Active, coord);
                actor.Avatar.AddCallbackToCurrentController(attackCallback);

                return waitWhiles;
            }, default, false, movementData: movementData);
            
            step.actorValue.Avatar.RemoveCallbackFromCurrentController(pfxCallback);

            // The step is applied only after movement ends, so the actor's node updates during the
            // move come from SetNode alone.
            step.Apply();
            
            // Next steps whose triggers never fired during the move still play here; the checks
            // keep steps that already started or applied from playing twice.
            foreach (var actionStep in step.nextSteps) {
                if (!actionStep.IsApplied && !actionStep.HasAnimStarted) {
                    actionStep.PlayAnim();
                }
            }
            
            yield return CamM.Inst.WaitForPause;
        }

        /// <summary>
        /// Blends a color property on the sharedMaterial of the first TrailRenderer under the
        /// effect from its current value to targetColor over time seconds. For example, with time
        /// 0.5, progress is 0.5 after 0.25 seconds. A time of zero or less skips the loop entirely.
        /// Because sharedMaterial is the material asset, every renderer using it changes color;
        /// restoreToStart puts the start color back at the end.
        /// </summary>
        private static IEnumerator FadeTrailPFX(ParticlePrefab particlePrefab, Color targetColor, int propertyID, float time, bool restoreToStart = true) {
            var trail = particlePrefab.GetComponentInChildren<TrailRenderer>();
            var startColor = trail.sharedMaterial.GetColor(propertyID);

            var currTime = 0f;
            while (currTime < time) {
                currTime += Time.deltaTime;
                // Clamp01 keeps the last frame from overshooting when currTime passes time.
                var progress = Mathf.Clamp01(currTime / time);
                trail.sharedMaterial.SetColor(propertyID, Color.Lerp(startColor, targetColor, progress));

                yield return null;
            }

            if (restoreToStart) {
                trail.sharedMaterial.SetColor(propertyID, startColor);
            }

            // The effect is stopped and then its game object deactivated once the fade ends.
            particlePrefab.StopParticles();
            particlePrefab.gameObject.SetActive(false);
        }

        /// <summary>
        /// Optionally frames the explosion, applies the step, starts every next step at once, plays
        /// sounds, particles and an environment reaction at the actor's coord, then waits floatArg1
        /// seconds and hides the actor's avatar.
        /// </summary>
        [ActionAnim]
        public static IEnumerator Explode(ActionStep step) {
            // With boolArg0 set, the game camera tracks vector3Arg0 and the routine waits for any
            // pan to finish before the explosion.
            if (step.animArgs.boolArg0) {
                if (CamM.TryGetCamera(CamM.CamMode.Game, out GameCam gameCam)) {
                    CamM.Inst.SetCamMode(CamM.CamMode.Game);
                    gameCam.SetTrackingMode(GameCam.Tracking.LookAtNodeFar, step.animArgs.vector3Arg0);
                    if (gameCam.IsPanningCamera) {
                        yield return gameCam.WhilePanningCamera;
                    }
                }
            }
            
            step.Apply();
            DM.Inst.DisplayAnimStepInfo(step);

            // Every next step is played here without a trigger check, so follow-up anims run
            // alongside the explosion.
            foreach (var delayStep in step.nextSteps) {
                delayStep.PlayAnim();
            }

            // The actor's active coord places both sounds, the particle and the environment
            // reaction.
            var coord = step.actorValue.ActiveState.coord;
            step.animArgs.sfxEventArg0.TryPlay(coord, float.NegativeInfinity);
            step.animArgs.sfxEventArg1.TryPlay(coord, float.NegativeInfinity);
            if (step.animArgs.particleArg0 != ParticleType.None) {
                if (step.actorValue != null) {
                    PSM.Inst.PlayAt(step.animArgs.particleArg0, coord);
                }
            }
            
            if (step.actorValue != null) {
                if (step.animArgs.pfxData0.TryPlay(step.actorValue, out var particlePrefab)) {
                    var forward = step.actorValue.Avatar.Forward;
                    // If the pfx anchor point exists, its forward replaces the avatar's forward
                    // for the effect's rotation, with world up kept as up.
                    if (step.actorValue.Avatar.TryGetAnchorPoint(step.animArgs.pfxData0.anchorPoint, out var anchorT)) {
                        forward = anchorT.forward;
                    }
                    particlePrefab.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
                }
                else {
                    Debug.LogError("Missing Pfx data for Explode");
                }
            }
            
            // floatArg0 is passed as the reaction's value at the explosion coord.
            GM.Inst.EM.TriggerEnvironmentReaction(coord, EM.ReactionType.Explosion, step.animArgs.floatArg0);

            // floatArg1 is the delay before the avatar is hidden; the step was already applied
            // above.
            yield return new WaitForSeconds(step.animArgs.floatArg1);

            if (step.actorValue != null) {
                step.actorValue.Avatar.gameObject.SetActive(false);
            }
            yield return Routine.WaitNone;
        }

        /// <summary>
        /// Turns the thrown actor, moves it along the path while transforming, and for V3IStep.Run
        /// finishes with a root-motion clip onto the final node. The catching actor in actorArg0
        /// turns to face the landing area.
        /// </summary>
        [ActionAnim]
        public static IEnumerator Throwback(ActionStep step) {
            if (step.v3iValue == null) {
                Debug.LogError("move has no path");
                yield break;
            }
            
            var tAvatar = step.actorValue.Avatar as TransformerAvatar;

            // The Run step starts with the long-range diagonal clip; the trimming below may switch
            // it to the short-range clip.
            AnimClip clipOut = step.v3iStep == V3IStep.Run ? AnimClip.TransformAbility_ThrowBack_LongRange_Diagonal : AnimClip.Transform_ThrowBackHigh;
            
            yield return tAvatar.TurnToFaceCoordWait(step.actorValue.ActiveState.coord, AnimClip.ActiveIdle_Loop, 0, 40f, true, 0f);

            var pathNodes = step.v3iValue;
            // The timeout is 10 seconds plus one per node: a 5-node path gives 15 seconds.
            step.AnimInstance.timeout = 10f + pathNodes.Count * 1f;
            
            var waitWhiles = new List<WaitWhile>(8);
            // Unlike PathOfDestruction's attack callback, this one stays registered for the whole
            // routine and selects next steps by the AttackFired trigger type.
            Action<AnimationEventType> attackCallback = eventType =>
            {
                if (eventType == AnimationEventType.AttackFrame) {
                    step.animArgs.sfxEventArg1.TryPlay(float.NegativeInfinity, step.actorValue.gameObject);

                    foreach (var actionStep in step.nextSteps) {
                        if (actionStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired) {
                            waitWhiles.Add(actionStep.PlayAnim());
                        }
                    }
                }
            };
            
            Action<AnimationEventType> pfx0Callback = eventType =>
            {
                if (eventType == step.animArgs.pfxData0.eventType) {
                    var pfxData0 = step.animArgs.pfxData0;
                    if (pfxData0.particleType != ParticleType.None) {
                        step.actorValue.Avatar.TryGetAnchorPoint(pfxData0.anchorPoint, out var anchorT);
                        PSM.Inst.Play(pfxData0.particleType, anchorT, pfxData0.postEventDelay);
                    }
                }
            };
            
            tAvatar.AddCallbackToCurrentController(attackCallback);
            tAvatar.AddCallbackToCurrentController(pfx0Callback);
            
            // The last node is stored before the Run branch trims the list, so it can be appended
            // again for the final root-motion segment.
            var finalNode = pathNodes[pathNodes.Count - 1];

            var catchingActor = step.animArgs.actorArg0;
            var aavatar = catchingActor.Avatar as TransformerAvatar;
            // The catcher turns to face the node three from the end, or index 0 on paths shorter
            // than three. For a 6-node path that is index 3. The returned wait is yielded later,
            // in the Run branch.
            var targetTurnWait = aavatar.TurnToFaceCoordWait(step.v3iValue[Mathf.Max(step.v3iValue.Count - 3, 0)], AnimClip.ActiveIdle_Loop, 0, 40f, false);
            
            // pathNodes is the same list as step.v3iValue, so these removals change the step's
            // path. If the node third from the end lies within 1.5 of the last node and is not
            // blocking, the last two nodes are dropped and the short-range clip is used; otherwise
            // only the last node is dropped. Example: (0,0,0) to (1,0,1) is about 1.41, so a
            // diagonal neighbour qualifies, while a straight two-tile gap (distance 2) does not.
            if (step.v3iStep == V3IStep.Run) {
                if (pathNodes.Count > 2 &&
                    Vector3Int.Distance(pathNodes[pathNodes.Count - 3], pathNodes[pathNodes.Count - 1]) < 1.5f &&
                    !GM.Inst.Grid.IsCoordBlocking(pathNodes[pathNodes.Count - 3], OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement)) {
                    pathNodes.RemoveAt(pathNodes.Count - 1);
                    pathNodes.RemoveAt(pathNodes.Count - 1);

                    clipOut = AnimClip.TransformAbility_ThrowBack_ShortRange_Diagonal;
                }
                else {
                    pathNodes.RemoveAt(pathNodes.Count - 1);
                }
            }
            
            // Overhead UI is hidden for everyone except this avatar's owner during the throw and
            // shown again after the callbacks are removed.
            UIM.Inst.ShowOverheadUIOnAllExceptActor(tAvatar.Owner, false);
            
            // Grid movement needs at least two nodes left after trimming; botRot points from the
            // last node back toward the one before it.
            if (pathNodes.Count > 1) {
                var clipsOnPathCompleteMember = step.v3iStep == V3IStep.Run ? 1 : 1;
                const bool useRots = true;
                var botRot = Quaternion.LookRotation(pathNodes[pathNodes.Count - 2] - pathNodes[pathNodes.Count - 1]);
                var transformOutClips = new TransformerAvatar.TransformData(AnimClip.TransformAbility_ThrowBack, AnimClip.TransformAbility_ThrowBack, clipsOnPathCompleteMember, useRots, botRot);
                yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step, false);
                // At each node the actor's active node is updated and triggered next steps are
                // started, with their waits returned to the mover.
                yield return tAvatar.MoveOverGrid(pathNodes, step.v3iStep, coord =>
                {
                    waitWhiles.Clear();

                    step.actorValue.SetNode(State.Active, coord);

                    foreach (var actionStep in step.nextSteps) {
                        if (actionStep.startTrigger.IsTriggered()) {
                            waitWhiles.Add(actionStep.PlayAnim());
                        }
                    }

                    return waitWhiles;
                }, transformOutClips, true);
            }
            
            // For Run, the thrower faces the saved final node and the catcher's turn is awaited.
            // The final node is then appended again, and the last segment plays as root motion,
            // with the bot facing forward along it and the vehicle facing back.
            if (step.v3iStep == V3IStep.Run) {
                yield return tAvatar.TurnToFaceCoordWait(finalNode, AnimClip.ActiveIdle_Loop, 0, 40f, true, 0f);
                yield return targetTurnWait;
                
                pathNodes.Add(finalNode);
                var botLookRot = Quaternion.LookRotation(pathNodes[pathNodes.Count - 1] - pathNodes[pathNodes.Count- 2]);
                var vehLookRot = Quaternion.LookRotation(pathNodes[pathNodes.Count - 2] - pathNodes[pathNodes.Count- 1]);
                yield return tAvatar.PlayRootMotionAnim(pathNodes, pathNodes.Count - 2, pathNodes.Count - 1, clipOut, botLookRot, vehLookRot);
            }
            
            tAvatar.RemoveCallbackFromCurrentController(attackCallback);
            tAvatar.RemoveCallbackFromCurrentController(pfx0Callback);
            
            UIM.Inst.ShowAllOverheadUI(true);
            
            // The step is applied only after both the grid move and any root-motion segment are
            // done.
            step.Apply();

            foreach (var actionStep in step.nextSteps) {
                if (!actionStep.IsApplied && !actionStep.HasAnimStarted) {
                    actionStep.PlayAnim();
                }
            }
            
            yield return CamM.Inst.WaitForPause;
        }

        /// <summary>
        /// Splits the path into an approach part and a final drop part. The approach is moved with
        /// Part1 transform clips, or replaced by a jet transform on paths of up to three nodes. The
        /// drop covers the remaining nodes while Part2 plays.
        /// </summary>
        [ActionAnim]
        public static IEnumerator DropDown(ActionStep step) {
            if (step.v3iValue == null) {
                Debug.LogError("move has no path");
                yield break;
            }

            var isShortDistance = step.v3iValue.Count <= 3;
            var transitionNodeIndex = 2;
            
            // Example: 8 nodes at 0.5 per tile gives a timeout of 8 * 0.5 + 10 = 14 seconds.
            step.AnimInstance.timeout = (step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile) + 10f;

            var waitWhiles = new List<WaitWhile>(8);
            var transformOutClips = new TransformerAvatar.TransformData(AnimClip.Transform_DropDownAttack_Part1, AnimClip.Transform_DropDownAttack_Part1, transitionNodeIndex, false);
            Action<AnimationEventType> eventCallback = eventType =>
            {
                if (eventType == AnimationEventType.AttackFrame) {
                    foreach (var actionStep in step.nextSteps) {
                        if (actionStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired) {
                            waitWhiles.Add(actionStep.PlayAnim());
                        }
                    }
                }

                if (eventType == step.animArgs.pfxData0.eventType) {
                    if (!step.animArgs.pfxData0.TryPlay(step.actorValue, out _)) {
                        Debug.LogError("Missing pfxData0 for DropDown");
                    }
                }

                if (eventType == step.animArgs.pfxData1.eventType) {
                    if (!step.animArgs.pfxData1.TryPlay(step.actorValue, out _)) {
                        Debug.LogError("Missing pfxData1 for DropDown");
                    }
                }

                if (eventType == step.animArgs.pfxData2.eventType) {
                    if (step.animArgs.pfxData2.TryPlay(step.actorValue, out var particlePrefab)) {
                        // The impact effect is placed on the path's last node, raised 0.1 units.
                        particlePrefab.transform.position = step.v3iValue[step.v3iValue.Count - 1] + Vector3.up * 0.1f;
                    }
                    else {
                        Debug.LogError("Missing pfxData2 for DropDown");
                    }
                }
            };
            
            step.actorValue.Avatar.AddCallbackToCurrentController(eventCallback);

            // The shared path lists are cleared first because they keep their contents between
            // calls.
            path.Clear();
            path2.Clear();
            
            var maxSplit = step.v3iValue.Count;
            // For a long path, the split sits transitionNodeIndex nodes before the last node, and
            // that node goes into both lists. With 6 nodes, splitIndex is 3, so path gets indices
            // 0 to 3 and path2 gets 3 to 5. Short paths split at 0, so path2 holds the whole path.
            var splitIndex = isShortDistance ? 0 : maxSplit - 1 - transitionNodeIndex;
            for (var i = 0; i < maxSplit; i++) {
                if (i <= splitIndex) {
                    path.Add(step.v3iValue[i]);
                }
                if (i >= splitIndex) {
                    path2.Add(step.v3iValue[i]);
                }
            }

            yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step, false);

            // On short paths a TransformerAvatar transforms to jet at node 1, then animates from
            // vehicle to bot with the Part1 clips and waits for that animation time. Any other
            // avatar goes straight to the drop.
            if (isShortDistance) {
                var tAvatar = step.actorValue.Avatar as TransformerAvatar;
                if (tAvatar != null) {
                    yield return tAvatar.TransformToJet(step.v3iValue[1]);
                    tAvatar.TryAnimateToForm(TransformerAvatar.Form.Vehicle, TransformerAvatar.Form.Bot, out _, out var animWaitTime,transformOutClips.botClip, transformOutClips.vehClip);
                    yield return new WaitForSeconds(animWaitTime);
                }
            }
            else {
                yield return step.actorValue.Avatar.MoveOverGrid(path, step.v3iStep, coord =>
                {
                    waitWhiles.Clear();

                    step.actorValue.SetNode(State.Active, coord);

                    foreach (var actionStep in step.nextSteps) {
                        if (actionStep.startTrigger.IsTriggered()) {
                            waitWhiles.Add(actionStep.PlayAnim());
                        }
                    }

                    return waitWhiles;
                }, transformOutClips, false);
            }
            
            // Before the drop the avatar faces the final node and queues Part2.
            step.actorValue.Avatar.LookAt(path2[path2.Count - 1]);
            step.actorValue.Avatar.TryQueue(AnimClip.Transform_DropDownAttack_Part2);
            
            // The drop's per-tile time defaults to 2 seconds spread over path2. When Part2's info
            // exists, the time to its EndMove event, or else its clip length, is spread instead.
            // For example, EndMove at 1.2 seconds over 3 nodes gives 0.4 seconds per tile.
            var dropMovementDuration = 2f / path2.Count;
            if (step.actorValue.Avatar.TryGetAnimationInfo(AnimClip.Transform_DropDownAttack_Part2,
                    out var animInfo)) {
                var endTime = animInfo.clip.length;
                if (animInfo.TryGetAnimationEvent(AnimationEventType.EndMove, out var endEvent)) {
                    endTime = endEvent.eventTime;
                }
                dropMovementDuration = endTime / path2.Count;
            }

            // The drop passes no node callback and no step type, so no next steps are triggered
            // per node here; they are started by the AttackFrame event or by the loop after Apply.
            yield return step.actorValue.Avatar.MoveOverGrid(path2, V3IStep.None, null, default, true,
                overrideMovementTime: dropMovementDuration);
            
            step.actorValue.Avatar.RemoveCallbackFromCurrentController(eventCallback);

            step.Apply();
            
            foreach (var actionStep in step.nextSteps) {
                if (!actionStep.IsApplied && !actionStep.HasAnimStarted) {
                    actionStep.PlayAnim();
                }
            }
            
            yield return CamM.Inst.WaitForPause;
        }
        
        /// <summary>
        /// Same flow as DropDown but without a split: the whole path is moved with the
        /// DropDownAttack transform clips, or a single-node path becomes a jet transform at that
        /// node.
        /// </summary>
        [ActionAnim]
        public static IEnumerator WindbladeDropDown(ActionStep step) {
            if (step.v3iValue == null) {
                Debug.LogError("move has no path");
                yield break;
            }
            
            // Orig doesn't do takeover on shortrange attack, transform out and/or back in
            var numTransitionNodes = step.v3iValue.Count > 2 ? 1 : 0;

            // The timeout multiplier is 7, so 4 nodes at 0.5 per tile give 4 * 0.5 * 7 + 10 = 24
            // seconds.
            step.AnimInstance.timeout = (step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 7f) + 10f;
            
            var waitWhiles = new List<WaitWhile>(8);
            var transformOutClips = new TransformerAvatar.TransformData(AnimClip.TransformAbility_DropDownAttack, AnimClip.TransformAbility_DropDownAttack, numTransitionNodes, false);

            Action<AnimationEventType> eventsCallback = eventType =>
            {
                if (eventType == AnimationEventType.AttackFrame) {
                    foreach (var actionStep in step.nextSteps) {
                        if (actionStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired) {
                            waitWhiles.Add(actionStep.PlayAnim());
                        }
                    }
                }

                // The pfxData0 effect plays at its anchor point with its postEventDelay whenever
                // its configured event fires.
                if (eventType == step.animArgs.pfxData0.eventType) {
                    var pfxData0 = step.animArgs.pfxData0;
                    step.actorValue.Avatar.TryGetAnchorPoint(pfxData0.anchorPoint, out var anchorT);
                    PSM.Inst.Play(pfxData0.particleType, anchorT, pfxData0.postEventDelay);
                }
            };
            step.actorValue.Avatar.AddCallbackToCurrentController(eventsCallback);
            
            yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step, false);
            
            // A single-node path has nothing to walk, so the avatar transforms at that node and
            // animates from vehicle to bot instead.
            if (step.v3iValue.Count == 1) {
                var tAvatar = step.actorValue.Avatar as TransformerAvatar;
                if (tAvatar != null) {
                    yield return tAvatar.TransformToJet(step.v3iValue[step.v3iValue.Count - 1]);
                    tAvatar.TryAnimateToForm(TransformerAvatar.Form.Vehicle, TransformerAvatar.Form.Bot, out _, out var animWaitTime,transformOutClips.botClip, transformOutClips.vehClip);
                    yield return new WaitForSeconds(animWaitTime);
                }
            }
            else {
                yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep, coord =>
                {
                    waitWhiles.Clear();
            
                    step.actorValue.SetNode(State.Active, coord);
            
                    foreach (var actionStep in step.nextSteps) {
                        if (actionStep.startTrigger.IsTriggered()) {
                            waitWhiles.Add(actionStep.PlayAnim());
                        }
                    }
            
                    return waitWhiles;
                }, transformOutClips, true);
            }
            
            step.actorValue.Avatar.RemoveCallbackFromCurrentController(eventsCallback);
            step.Apply();
            
            foreach (var actionStep in step.nextSteps) {
                if (!actionStep.IsApplied && !actionStep.HasAnimStarted) {
                    actionStep.PlayAnim();
                }
            }
            
            yield return CamM.Inst.WaitForPause;
        }

        /// <summary>
        /// Finds the pooled actor placed at vector3IntArg0 and hides it. It reads landing effects
        /// and camera shake from its spawn ability, optionally frames it and waits, then plays the
        /// fall and land clips before showing the avatar and its overhead UI.
        /// </summary>
        [ActionAnim]
        public static IEnumerator Spawn(ActionStep step) {
            // If no pooled actor of actorTypeArg0 is active at the coord, the routine logs and
            // ends without applying the step.
            if (!GM.Inst.Grid.TryGetPooledActorFromGrid(step.animArgs.vector3IntArg0, step.animArgs.actorTypeArg0, State.Active, out var po )) {
                Debug.LogError($"Failed to find actor to play spawn anim for! {step.animArgs.actorArg0}, coord: {step.animArgs.vector3IntArg0}");
                yield break;
            }
            var actor = po.actor;
            actor.Avatar.gameObject.SetActive(false);
            
            if (actor.TryGetOverheadUI<UIOverheadPanel>(out var overheadUI)) {
                overheadUI.Show(false);
            }
            
            var landingParticle = new Ability.PFXData();
            CameraShakeStrength cameraShakeStrength = CameraShakeStrength.None;

            // Every default ability is checked; when more than one matching AbAnimOnSpawn instance
            // is found, the last one sets the landing effect and shake strength.
            for (var j = 0; j < actor._DefaultAbilities.Count; j++) {
                var def = actor._DefaultAbilities[j];
                if (def is AbAnimOnSpawn defaultAnimAb && actor.TryGetInstanceOfAbility(defaultAnimAb, out var ability)) {
                    if (ability is AbAnimOnSpawn animAb) {
                        landingParticle = animAb.TryGetPFXData(VFXType.End, out var pfxData) ? pfxData : default;
                        // A landing VFX type set on the avatar overrides the particle type from
                        // the ability's End pfx data.
                        if (actor.Avatar.LandingVFXType != ParticleType.None) {
                            landingParticle.particleType = actor.Avatar.LandingVFXType;
                        }

                        if (!animAb.TryGetStat(Ability.Stat.CameraShakeStrength, out cameraShakeStrength)) {
                            cameraShakeStrength = CameraShakeStrength.None;
                        }
                    }
                }
            }

            step.AnimInstance.timeout = 10f;
            // boolArg0 skips the camera move and fall animation; boolArg1 marks a group spawn that
            // waits floatArg0 for effects and applies the step early.
            bool skipAnimation = step.animArgs.boolArg0;
            bool spawnAsGroup = step.animArgs.boolArg1;

            if (!skipAnimation) {
                var pos = spawnAsGroup ? step.animArgs.vector3Arg0 : actor.transform.position;
                if (CamM.TryGetCamera(CamM.CamMode.Game, out GameCam gameCam)) {
                    CamM.Inst.SetCamMode(CamM.CamMode.Game);
                    gameCam.SetTrackingMode(GameCam.Tracking.LookAtNodeFar, pos);
                    if (gameCam.IsPanningCamera) {
                        yield return gameCam.WhilePanningCamera;
                    }
                }

                if (spawnAsGroup) {
                    // wait for pfx
                    var t = 0f;
                    while (t < step.animArgs.floatArg0) {
                        // The group wait advances by the avatar's ScaledDeltaTime; the post-spawn
                        // delay below uses Time.deltaTime.
                        t += actor.Avatar.ScaledDeltaTime;
                        yield return null;
                    }
                
                    step.Apply();
                }
            }

            // postSpawnDelay is true for any floatArg1 other than zero, but the delay loop only
            // runs for positive values.
            var postSpawnDelay = !(step.animArgs.floatArg1 == 0f);

            // Plays the landing particle on its configured event and, on AttackFrame, applies the
            // camera shake taken from the spawn ability.
            Action<AnimationEventType> pfxCallback = eventType =>
            {
                if (eventType == landingParticle.eventType) {
                    if (landingParticle.particleType != ParticleType.None) {
                        landingParticle.TryPlay(actor, out _);
                    }
                }

                if (eventType == AnimationEventType.AttackFrame) {
                    CamM.Inst.SetShakeTrauma(cameraShakeStrength);
                }
            };
            actor.Avatar.AddCallbackToCurrentController(pfxCallback);
            
            // The fall clip starts with Spawn_Land queued after it, and the avatar is activated
            // only at the end of that frame. The routine then waits until layer 0 plays idle
            // before showing the overhead UI.
            if (!skipAnimation && actor.Avatar.TryPlay(AnimClip.Spawn_Fall, out var animHandle, AnimClip.None, 0f)) {
                actor.Avatar.TryQueue(AnimClip.Spawn_Land);

                yield return new WaitForEndOfFrame();
                actor.Avatar.gameObject.SetActive(true);
                while (!actor.Avatar.IsLayerPlayingIdle(0)) {
                    yield return null;
                }

                if (overheadUI != null) {
                    overheadUI.Show(true, false);
                }
            }
            else {
                // When the animation is skipped or the fall clip cannot play, the avatar and
                // overhead UI are shown at once.
                actor.Avatar.gameObject.SetActive(true);
                if (overheadUI != null) {
                    overheadUI.Show(true, true);
                }
            }
            
            if (postSpawnDelay) {
                var t = 0f;
                while (t < step.animArgs.floatArg1) {
                    t += Time.deltaTime;
                    yield return null;
                }
            }

            // Group spawns already applied the step after their wait, so this check keeps it from
            // being applied twice.
            if (!step.IsApplied) {
                step.Apply();
            }
            
            // The event callback stays registered through the post-spawn delay and is removed only
            // at the very end.
            actor.Avatar.RemoveCallbackFromCurrentController(pfxCallback);
        }
}
