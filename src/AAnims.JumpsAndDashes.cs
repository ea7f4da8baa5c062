/*
 * Coroutines tagged ActionAnim, each animating one ActionStep. Each one sets a timeout on
 * step.AnimInstance, plays clips, particles and FMOD sounds configured in step.animArgs, and then
 * calls step.Apply(State.Active). The grid movers (TeamCheck, StingerDrive, RageCircuit,
 * MagnetDash, PropellerCharge, Tracking) share one shape. They call Avatar.MoveOverGrid with a
 * per-coordinate callback that updates the actor's node, stops effects near the path end and
 * starts next steps whose start trigger fires, returning those steps' WaitWhiles. After the move
 * they apply the step, start any next step not yet applied or started, and wait on
 * CamM.Inst.WaitForPause.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FMOD.Studio;

public partial class AAnims : MonoBehaviour
{
    [ActionAnim]
    public static IEnumerator HologramActorOut(ActionStep step)
    {
        // A floatArg0 of 0 selects a one-second default, so 0 gives 1f and 2.5 gives 2.5f. The
        // extra 0.1s of timeout lets the wait loop below finish before the timeout can fire.
        float holoTime = step.animArgs.floatArg0 == 0 ? 1f : step.animArgs.floatArg0;
        step.AnimInstance.timeout = holoTime + 0.1f;

        // GetType() equality matches TransformerAvatar exactly, not subclasses. Any other avatar,
        // or a missing actor, skips the effect and goes straight to Apply.
        if (step.actorValue != null && step.actorValue.Avatar != null && step.actorValue.Avatar.GetType() == typeof(TransformerAvatar))
        {
            step.animArgs.sfxEventArg0.TryPlay(step.actorValue.ActiveState.coord);

            ((TransformerAvatar)step.actorValue.Avatar).HologramOut(holoTime);

            // Sums frame deltas until holoTime is reached, so the loop ends on the first frame
            // whose accumulated time is at least holoTime.
            float holotimer = 0f;
            while (holotimer < holoTime)
            {
                holotimer += Time.deltaTime;
                yield return null;
            }
        }

        // Reached whether or not the hologram played, so the step is applied in every case.
        step.Apply(State.Active);
    }

    [ActionAnim]
    public static IEnumerator Jump(ActionStep step)
    {
        // A fixed 6s budget covers the jump clip, the hidden delay and the fall-and-land sequence
        // below.
        step.AnimInstance.timeout = 6f;
        Actor actor = step.actorValue;
        // If the jump clip can't play, the else branch just teleports the actor with no hiding or
        // falling.
        if (actor.Avatar.TryPlay(AnimClip.Ability_Jump, out var animationHandle, AnimClip.None, float.MaxValue, 1f, 0))
        {
            //wait for the jump clip to land
            yield return new WaitForSeconds(animationHandle.GetClipLength() * 0.9f);
            // The avatar is hidden at 90% of the jump clip (a 1.2s clip hides it at 1.08s). It
            // then stays hidden for floatArg0 seconds while its transform is moved.
            actor.Avatar.gameObject.SetActive(false);

            //short delay
            yield return new WaitForSeconds(step.animArgs.floatArg0);

            //move actor to the destination
            step.actorValue.transform.position = step.GetLastV3I();


            // The fall clip is started and the land clip queued behind it while the avatar is
            // still inactive.
            if (actor.Avatar.TryPlay(AnimClip.Spawn_Fall, out var fallHandle, AnimClip.None, 0f))
            {
                actor.Avatar.TryQueue(AnimClip.Spawn_Land);
                // The avatar is only re-enabled after the end of the frame, once the fall has been
                // requested.
                yield return new WaitForEndOfFrame();
                actor.Avatar.gameObject.SetActive(true);
                // Polls each frame until layer 0 reports idle, which covers the queued land clip
                // finishing.
                while (!actor.Avatar.IsLayerPlayingIdle(0))
                    yield return null;
            }
            else
            {
                // Without a fall clip the avatar reappears at once at the destination.
                actor.Avatar.gameObject.SetActive(true);
            }
        }
        else
        {
            //no animation, just put to node
            step.actorValue.transform.position = step.GetLastV3I();
        }

        // The actor's logical node changes only if the grid has a node at the final coordinate;
        // otherwise only its transform has moved.
        if (GM.Inst.Grid.TryGetNodeAtCoord(step.GetLastV3I(), out Node node))
        {
            actor.SetNode(State.Active, node);
        }

        step.Apply(State.Active);

        // Skips next steps already applied or already started elsewhere, so none is played twice.
        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                nextStep.PlayAnim();
        }
    }

    [ActionAnim]
    public static IEnumerator PlayPFX(ActionStep step)
    {
        // The step is applied and every next step started before any particles spawn. Dependent
        // steps therefore never wait on these effects, and no IsApplied or HasAnimStarted check is
        // made here.
        step.AnimInstance.timeout = 5f;
        step.Apply(State.Active);
        DM.Inst.DisplayAnimStepInfo(step);

        foreach (ActionStep nextStep in step.nextSteps)
        {
            nextStep.PlayAnim();
        }

        AArgs args = step.animArgs;

        if (args.pfxData0.particleType != ParticleType.None)
        {
            // The alternate particle is chosen only under the Friendly rule when the actor's team
            // and actorArg0's team are friends.
            bool useAltParticle = false;
            if (args.pfxData0.altParticleRule == Ability.AltParticleRule.Friendly
                && Util.IsFriend(step.actorValue.Team, args.actorArg0.Team))
                useAltParticle = true;

            // Both particle slots receive the same vector3Arg0, boolArg1 and boolArg0 arguments;
            // only the alternate choice is worked out per slot.
            args.pfxData0.TryPlay(step.actorValue, out ParticlePrefab _, args.vector3Arg0,
                args.boolArg1, args.boolArg0, null, useAltParticle);
        }

        // The second slot runs its own alternate-particle check against its own altParticleRule.
        if (args.pfxData1.particleType != ParticleType.None)
        {
            bool useAltParticle = false;
            if (args.pfxData1.altParticleRule == Ability.AltParticleRule.Friendly
                && Util.IsFriend(step.actorValue.Team, args.actorArg0.Team))
                useAltParticle = true;

            args.pfxData1.TryPlay(step.actorValue, out ParticlePrefab _, args.vector3Arg0,
                args.boolArg1, args.boolArg0, null, useAltParticle);
        }

        // Ends after yielding Routine.WaitNone once; the particles keep running without this
        // coroutine.
        yield return Routine.WaitNone;
    }

    [ActionAnim]
    public static IEnumerator CapturePoint(ActionStep step)
    {
        // Ten seconds covers camera panning plus the 0.35s and 0.5s waits.
        step.AnimInstance.timeout = 10f;

        // Everything below, Apply included, runs only when a game camera is found.
        if (CamM.TryGetCamera(CamM.CamMode.Game, out GameCam gameCam))
        {
            CamM.Inst.SetCamMode(CamM.CamMode.Game, true, true, true);
            // Points the game camera at the node at vector3Arg0 before the capture is applied.
            gameCam.SetTrackingMode(GameCam.Tracking.LookAtNode, step.animArgs.vector3Arg0);

            if (gameCam.IsPanningCamera)
                yield return gameCam.WhilePanningCamera;

            // A 0.35s settle after panning, then Apply, then a 0.5s hold, so the change takes
            // effect while the camera is on the node.
            float preTime = 0.35f;
            while (preTime > 0)
            {
                preTime -= Time.deltaTime;
                yield return null;
            }

            step.Apply(State.Active);

            float holdTime = 0.5f;
            while (holdTime > 0)
            {
                holdTime -= Time.deltaTime;
                yield return null;
            }
        }
    }

    [ActionAnim]
    public static IEnumerator TeamCheck(ActionStep step)
    {
        // Without a path the coroutine logs and stops without applying the step.
        if (step.v3iValue == null)
        {
            Debug.LogError($"move has no path");
            yield break;
        }

        Transform root;
        step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRoot, out root);

        // The timeout scales with path length, e.g. 6 coordinates at 0.3s per tile give 6 × 0.3 ×
        // 5 = 9s.
        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 5f;

        // One list is reused by every callback call and cleared at its start, so each returned
        // list holds only the waits started on that coordinate.
        List<WaitWhile> waitWhiles = new List<WaitWhile>(8);
        // Starts as an empty EventInstance; it is stopped and released only when playingSFX shows
        // TryPlay succeeded.
        EventInstance sfxInst = new EventInstance();
        bool playingSFX = false;
        ParticlePrefab drivePFX = null;

        yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step);

        playingSFX = step.animArgs.sfxEventArg0.TryPlay(out sfxInst);

        // MoveOverGrid calls the lambda once per reached coordinate and receives the WaitWhiles of
        // the next steps started there.
        yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep,
            (Vector3Int coord) =>
            {
                waitWhiles.Clear();
                Actor actor = step.actorValue;

                // The drive particles begin on the path's first coordinate.
                if (step.v3iValue[0] == coord)
                {
                    if (!step.animArgs.pfxData0.TryPlay(step.actorValue, out drivePFX))
                        Debug.LogError($"Failed to find drive PFX for TeamCheck");
                }

                // Effects end on the third-to-last coordinate: for 6 coordinates that is
                // v3iValue[3]. With fewer than 3 coordinates the condition holds on every
                // coordinate.
                if (step.v3iValue.Count < 3 || coord == step.v3iValue[step.v3iValue.Count - 3])
                {
                    if (drivePFX != null && drivePFX.isPlaying)
                        drivePFX.StopParticles(step.animArgs.pfxData0.fadeOutTime);

                    if (playingSFX)
                    {
                        sfxInst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                        sfxInst.release();
                    }
                }

                // Updating the node per coordinate keeps the actor's logical position in step with
                // the avatar during the move.
                actor.SetNode(State.Active, coord);

                foreach (ActionStep nextStep in step.nextSteps)
                {
                    // A next step starts mid-move once its startTrigger reports triggered. Its
                    // wait is handed back to MoveOverGrid.
                    if (nextStep.startTrigger.IsTriggered())
                        waitWhiles.Add(nextStep.PlayAnim());
                }

                return waitWhiles;
            },
            default);

        // Applied only after the whole path has been walked.
        step.Apply(State.Active);

        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                nextStep.PlayAnim();
        }

        // The coroutine finishes only after CamM's pause wait.
        yield return CamM.Inst.WaitForPause;
    }

    [ActionAnim]
    public static IEnumerator StingerDrive(ActionStep step)
    {
        if (step.v3iValue == null)
        {
            Debug.LogError($"move has no path");
            yield break;
        }

        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 5f;

        List<WaitWhile> waitWhiles = new List<WaitWhile>(8);
        EventInstance sfxInst = new EventInstance();
        bool playingSFX = false;
        ParticlePrefab drivePFX = null;
        ParticlePrefab trailPFX = null;
        ParticlePrefab endPFX = null;

        yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step);

        // The 0.4s post-transform delay is taken out of the transform duration so that wait isn't
        // counted twice.
        float postPreDriveTransformDelay = 0.4f;
        float remainingTransformTime = 0f;
        float preMovementDelay = 0.5f;

        //transform into vehicle
        if (step.actorValue.Avatar is TransformerAvatar tAvatar)
        {
            tAvatar.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out var _, out remainingTransformTime, AnimClip.None, AnimClip.None, float.MaxValue, false);
            // Example: a 1.2s transform leaves 0.8s, so movement starts 0.4 + 0.8 + 0.5 = 1.7s in,
            // which is the transform plus 0.5s. A 0.3s transform clamps to 0, leaving 0.9s;
            // non-transformer avatars also get 0.9s.
            remainingTransformTime = Mathf.Max(remainingTransformTime - postPreDriveTransformDelay, 0f);
        }

        yield return new WaitForSeconds(postPreDriveTransformDelay);

        if (!step.animArgs.pfxData0.TryPlay(step.actorValue, out drivePFX))
            Debug.LogError($"Failed to find drive PFX for Stinger Drive");
        if (!step.animArgs.pfxData1.TryPlay(step.actorValue, out trailPFX))
            Debug.LogError($"Failed to find trail PFX for Stinger Drive");

        // The sound is started on the actor's GameObject before the wait, so it plays during the
        // rest of the transform.
        playingSFX = step.animArgs.sfxEventArg0.TryPlay(out sfxInst, float.NegativeInfinity, step.actorValue.gameObject);

        //wait for transformation if enough time takes longer than the pre movement delay
        yield return new WaitForSeconds(remainingTransformTime + preMovementDelay);

        yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep,
            (Vector3Int coord) =>
            {
                waitWhiles.Clear();
                Actor actor = step.actorValue;

                // Effects end on the second-to-last coordinate, or on every coordinate for paths
                // shorter than 2.
                if (step.v3iValue.Count < 2 || coord == step.v3iValue[step.v3iValue.Count - 2])
                {
                    // endPFX doubles as a guard, so the drive stop, trail fade and end particle
                    // happen only once.
                    if (endPFX == null)
                    {
                        if (drivePFX != null && drivePFX.isPlaying)
                            drivePFX.StopParticles(step.animArgs.pfxData0.fadeOutTime);
                        if (trailPFX != null)
                            Routine.GetFreeGenericRoutine().Start(FadeTrailPFX(trailPFX, Color.black, ShaderPID._Color0, 0.25f, true));
                        if (!step.animArgs.pfxData2.TryPlay(step.actorValue, out endPFX, false))
                            Debug.LogError($"Failed to find end PFX for Stinger Drive");
                    }

                    if (playingSFX)
                    {
                        sfxInst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                        sfxInst.release();
                    }
                }

                actor.SetNode(State.Active, coord);

                foreach (ActionStep nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.IsTriggered())
                        waitWhiles.Add(nextStep.PlayAnim());
                }

                return waitWhiles;
            },
            default);

        step.Apply(State.Active);

        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                nextStep.PlayAnim();
        }

        yield return CamM.Inst.WaitForPause;
    }

    [ActionAnim]
    public static IEnumerator RageCircuit(ActionStep step)
    {
        if (step.v3iValue == null)
        {
            Debug.LogError($"move has no path");
            yield break;
        }

        // The extra 10s covers the turn and transform that happen before movement starts.
        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 5f + 10f;

        List<WaitWhile> waitWhiles = new List<WaitWhile>(8);
        EventInstance sfxInst = new EventInstance();
        bool playingSFX = false;
        ParticlePrefab drivePFX = null;

        yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step);

        if (step.actorValue.Avatar is TransformerAvatar tAvatar)
        {
            // Faces the second path coordinate before transforming, so the path needs at least two
            // entries here.
            yield return tAvatar.TurnToFaceCoordWait(step.v3iValue[1], AnimClip.ActiveIdle_Loop, 0, 5f, true, 0f);

            // Waits for the transform only when TryAnimateToForm reports success.
            if (tAvatar.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out var _, out float transformDuation, AnimClip.None, AnimClip.None, float.MaxValue, false))
                yield return new WaitForSeconds(transformDuation);
        }

        if (!step.animArgs.pfxData0.TryPlay(step.actorValue, out drivePFX))
            Debug.LogError($"Failed to find drive PFX for Rage Circuit");

        playingSFX = step.animArgs.sfxEventArg0.TryPlay(out sfxInst, float.NegativeInfinity, step.actorValue.gameObject);

        //setup pfx end
        int endPFXTilesBeforeEnd = 3;

        //avoid stop playing vfx mid way through cycling of the movement
        int instancesOfPFXEndCoordInPath = 0;
        // Example: for the circuit A,B,C,A,B,C the end coordinate is v3iValue[3] = A. A appears
        // twice, so the effects stop on the second visit, not the first. Paths counted shorter
        // than 3 use the first coordinate instead.
        Vector3Int pfxEndCoord = step.GetV3ICount(V3IStep.None) < endPFXTilesBeforeEnd ? step.v3iValue[0] : step.v3iValue[step.v3iValue.Count - endPFXTilesBeforeEnd];
        foreach (Vector3Int coordInPath in step.v3iValue)
        {
            if (coordInPath == pfxEndCoord)
                instancesOfPFXEndCoordInPath++;
        }
        int instancesOfPFXEndCoordHit = 0;

        yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep,
            (Vector3Int coord) =>
            {
                waitWhiles.Clear();
                Actor actor = step.actorValue;

                if (coord == pfxEndCoord)
                {
                    // Counts each arrival at the end coordinate so only the last arrival in the
                    // path stops the effects.
                    instancesOfPFXEndCoordHit++;

                    if (instancesOfPFXEndCoordHit == instancesOfPFXEndCoordInPath)
                    {
                        if (drivePFX != null && drivePFX.isPlaying)
                            drivePFX.StopParticles(-1f, true, step.animArgs.pfxData0.fadeOutTime);

                        if (playingSFX)
                        {
                            sfxInst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                            sfxInst.release();
                        }
                    }
                }

                actor.SetNode(State.Active, coord);

                foreach (ActionStep nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.IsTriggered())
                        waitWhiles.Add(nextStep.PlayAnim());
                }

                return waitWhiles;
            },
            default);

        // After the move the drive particles are stopped again if the in-move stop left them
        // playing.
        if (drivePFX != null && drivePFX.isPlaying)
            drivePFX.StopParticles(-1f, true, step.animArgs.pfxData0.fadeOutTime);

        if (playingSFX)
        {
            sfxInst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            sfxInst.release();
        }

        step.Apply(State.Active);

        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                nextStep.PlayAnim();
        }

        yield return CamM.Inst.WaitForPause;
    }

    [ActionAnim]
    public static IEnumerator MagnetDash(ActionStep step)
    {
        if (step.v3iValue == null)
        {
            Debug.LogError($"move has no path");
            yield break;
        }

        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 5f;

        List<WaitWhile> waitWhiles = new List<WaitWhile>(8);
        EventInstance sfxInst = new EventInstance();
        bool playingSFX = false;
        ParticlePrefab drivePFX = null;
        ParticlePrefab trailPFX = null;

        yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step);

        // The turn and transform calls below use this cast result directly, with no null check.
        TransformerAvatar tAvatar = step.actorValue.Avatar as TransformerAvatar;
        // Faces the final coordinate rather than the next one before transforming.
        yield return tAvatar.TurnToFaceCoordWait(step.GetLastV3I(), AnimClip.ActiveIdle_Loop, 0, 0f, true, 0f);

        tAvatar.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out var _, out float transformDuration, AnimClip.None, AnimClip.None, float.MaxValue, false);
        yield return new WaitForSeconds(transformDuration);

        // With worldPositionStays false the particles keep their local offset and then follow the
        // avatar's transform.
        if (step.animArgs.pfxData0.TryPlay(step.actorValue, out drivePFX, true))
            drivePFX.transform.SetParent(tAvatar.transform, false);
        else
            Debug.LogError($"Failed to find drive PFX for Magnet Dash");
        if (!step.animArgs.pfxData1.TryPlay(step.actorValue, out trailPFX, true))
            Debug.LogError($"Failed to find trail PFX for Magnet Dash");

        playingSFX = step.animArgs.sfxEventArg0.TryPlay(out sfxInst, float.NegativeInfinity, step.actorValue.gameObject);

        // These out clips and trigger value are passed to MoveOverGrid in place of the default
        // used by TeamCheck and StingerDrive.
        TransformerAvatar.TransformData outData = new TransformerAvatar.TransformData()
        {
            botClip = AnimClip.Transform_Out,
            vehClip = AnimClip.Transform_Out,
            triggerXNodesBeforeEnd = -1
        };

        yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep,
            (Vector3Int coord) =>
            {
                waitWhiles.Clear();
                Actor actor = step.actorValue;

                // The same third-to-last coordinate rule as in TeamCheck.
                if (step.v3iValue.Count < 3 || coord == step.v3iValue[step.v3iValue.Count - 3])
                {
                    // The null-conditional treats a missing drive particle as not playing.
                    if (drivePFX?.isPlaying ?? false)
                        drivePFX.StopParticles(-1f, true, -1f, true);
                    if (trailPFX != null)
                        Routine.GetFreeGenericRoutine().Start(FadeTrailPFX(trailPFX, Color.black, ShaderPID._Color0, 0.25f, true));

                    if (playingSFX)
                    {
                        sfxInst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                        sfxInst.release();
                    }
                }

                actor.SetNode(State.Active, coord);

                foreach (ActionStep nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.IsTriggered())
                        waitWhiles.Add(nextStep.PlayAnim());
                }

                return waitWhiles;
            },
            outData);

        step.Apply(State.Active);

        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                nextStep.PlayAnim();
        }

        yield return CamM.Inst.WaitForPause;
    }

    [ActionAnim]
    public static IEnumerator PropellerCharge(ActionStep step)
    {
        if (step.v3iValue == null)
        {
            Debug.LogError($"move has no path");
            yield break;
        }

        EventInstance sfxInst = new EventInstance();
        bool playingSFX = false;

        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 5f;

        // Non-transformer avatars skip the whole move and go straight to Apply and the next steps.
        TransformerAvatar tAvatar = step.actorValue.Avatar as TransformerAvatar;

        if (tAvatar != null)
        {
            List<WaitWhile> waitWhiles = new List<WaitWhile>(8);

            yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step);

            tAvatar.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out var transformHandle, out float transformDuation,
                AnimClip.TransformAbility_PropellerCharge_Into, AnimClip.TransformAbility_PropellerCharge_Into, float.MaxValue, false);

            // The turn to the second coordinate runs over the transform duration, so turning and
            // transforming overlap.
            tAvatar.LookAt(step.v3iValue[1], transformDuation, true);

            yield return new WaitForSeconds(transformDuation);

            // Shared by the TransformData and the particle-stop index in the callback, so changing
            // it moves both.
            int endPFXTilesBeforeEnd = 1;

            TransformerAvatar.TransformData outData = new TransformerAvatar.TransformData(AnimClip.TransformAbility_PropellerCharge_Out, AnimClip.TransformAbility_PropellerCharge_Out, endPFXTilesBeforeEnd);
            // Replaces the default drive loop and turn clips with this ability's own loop and roll
            // clips.
            Avatar.MovementData movementData = new Avatar.MovementData(AnimClip.TransformAbility_PropellerCharge_Drive_Loop, AnimClip.TransformAbility_PropellerCharge_RollLeft, AnimClip.TransformAbility_PropellerCharge_RollRight);

            var pargs = step.animArgs;
            pargs.pfxData0.TryPlay(step.actorValue, out var driverAreaPFX, true);
            pargs.pfxData1.TryPlay(step.actorValue, out var driverTrailPFX, true);

            playingSFX = pargs.sfxEventArg0.TryPlay(out sfxInst, float.NegativeInfinity, step.actorValue.gameObject);
            yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep,
                (Vector3Int coord) =>
                {
                    waitWhiles.Clear();
                    Actor actor = step.actorValue;

                    // With endPFXTilesBeforeEnd of 1 the index is Count - 2; for 5 coordinates the
                    // particles stop at v3iValue[3].
                    if (step.v3iValue.Count < endPFXTilesBeforeEnd || coord == step.v3iValue[step.v3iValue.Count - (1 + endPFXTilesBeforeEnd)])
                    {
                        if (driverAreaPFX != null)
                        {
                            // Detached before stopping so the fading particles don't move with
                            // their former parent.
                            driverAreaPFX.transform.parent = null;
                            driverAreaPFX.StopParticles(-1f, true, pargs.pfxData0.fadeOutTime);
                        }

                        if (driverTrailPFX != null)
                        {
                            driverTrailPFX.transform.parent = null;
                            driverTrailPFX.StopParticles(-1f, true, pargs.pfxData1.fadeOutTime);
                        }
                    }
                    
                    // The sound also stops at Count - 2, which here is the same coordinate as the
                    // particle stop.
                    if (step.v3iValue.Count < 2 || coord == step.v3iValue[step.v3iValue.Count - 2])
                    {
                        if (playingSFX)
                        {
                            sfxInst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                            sfxInst.release();
                        }
                    }

                    actor.SetNode(State.Active, coord);

                    foreach (ActionStep nextStep in step.nextSteps)
                    {
                        if (nextStep.startTrigger.IsTriggered())
                            waitWhiles.Add(nextStep.PlayAnim());
                    }

                    return waitWhiles;
                },
                outData, movementData: movementData);
        }

        step.Apply(State.Active);

        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                nextStep.PlayAnim();
        }

        yield return CamM.Inst.WaitForPause;
    }


    [ActionAnim]
    public static IEnumerator Tracking(ActionStep step)
    {
        if (step.v3iValue == null)
        {
            Debug.LogError($"move has no path");
            yield break;
        }

        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 5f;


        TransformerAvatar tAvatar = step.actorValue.Avatar as TransformerAvatar;

        if (tAvatar != null)
        {
            List<WaitWhile> waitWhiles = new List<WaitWhile>(8);

            // The bot form plays the generic Transform_Into clip while the vehicle form plays the
            // tracking-specific one.
            tAvatar.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out var transformHandle, out float transformDuation,
                AnimClip.Transform_Into, AnimClip.TransformAbility_Tracking_Into, float.MaxValue, false);

            tAvatar.LookAt(step.v3iValue[1], transformDuation, true);

            yield return new WaitForSeconds(transformDuation);

            // The beam is attached to the actor's transform with a zero offset.
            step.animArgs.pfxData0.TryPlay(step.actorValue, out ParticlePrefab beamParticle, Vector3.zero, false, true, step.actorValue.transform);
            step.animArgs.sfxEventArg0.TryPlay(out EventInstance sfxInst, float.NegativeInfinity, step.actorValue.gameObject);

            // The third argument sets triggerXNodesBeforeEnd to 1, which the callback's stop index
            // reads back.
            TransformerAvatar.TransformData outData = new TransformerAvatar.TransformData(AnimClip.TransformAbility_Tracking_Out, AnimClip.TransformAbility_Tracking_Out, 1);
            Avatar.MovementData movementData = new Avatar.MovementData(AnimClip.TransformAbility_Tracking_Drive_Loop, AnimClip.TransformAbility_Tracking_TurnLeft, AnimClip.TransformAbility_Tracking_TurnRight);


            // Unlike the other movers, the camera shot starts only after the transform and the
            // effects.
            yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step);

            yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep,
                (Vector3Int coord) =>
                {
                    waitWhiles.Clear();
                    Actor actor = step.actorValue;

                    // Here the node update and next-step starts come before the end check, unlike
                    // in the other movers.
                    actor.SetNode(State.Active, coord);

                    foreach (ActionStep nextStep in step.nextSteps)
                    {
                        if (nextStep.startTrigger.IsTriggered())
                            waitWhiles.Add(nextStep.PlayAnim());
                    }

                    // The index is Count - 1 - triggerXNodesBeforeEnd; with 1 and 5 coordinates
                    // the beam and sound stop at v3iValue[3].
                    if (coord == step.v3iValue[step.v3iValue.Count - 1 - outData.triggerXNodesBeforeEnd])
                    {
                        if (beamParticle != null)
                            beamParticle.StopParticles();
                        // Validity of the instance decides the stop, since this method keeps no
                        // playingSFX flag.
                        if (sfxInst.isValid())
                        {
                            sfxInst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                            sfxInst.release();
                        }
                    }

                    return waitWhiles;
                },
                outData, true, step.animArgs.floatArg0, movementData);
        }

        step.Apply(State.Active);

        foreach (ActionStep nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
                nextStep.PlayAnim();
        }

        yield return CamM.Inst.WaitForPause;
    }
}
