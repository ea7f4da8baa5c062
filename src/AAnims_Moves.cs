/*
 * Plays two vehicle movement abilities in which a TransformerAvatar drives along step.v3iValue
 * through MoveOverGrid. A callback runs at each reached coordinate: it moves the actor's node
 * there, starts next steps whose triggers have fired, and returns their WaitWhiles to
 * MoveOverGrid. GrenadeWake also launches grenade arcs from the vehicle, runs them as pooled
 * Routines, and waits until every one finishes. Burnout spins the vehicle in place first and can
 * replay its burnout clip near the end as an attack. Both finish by applying the step, starting
 * any unstarted next steps, and waiting on the camera's pause.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static Syvebex.Common.VectorX;
using static AAnims;
using FMODUnity;
using FMOD.Studio;
using System;

public partial class AAnims : MonoBehaviour
{
    [ActionAnim]
    public static IEnumerator GrenadeWake(ActionStep step)
    {
        // Without a path the coroutine ends here, and the step is never applied.
        if (step.v3iValue == null)
        {
            Debug.LogError("move has no path");
            yield break;
        }
        // The timeout is five times the expected travel time, so 6 tiles at 0.4s per tile give
        // 12s.
        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 5f;
        // One list is reused for every coordinate; OnCoordReached clears it before filling it.
        var waitWhiles = new List<WaitWhile>(8);

        yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step);

        TransformerAvatar vehicle = step.actorValue.Avatar as TransformerAvatar;
        yield return vehicle.TurnToFaceCoordWait(step.GetLastV3I());
        if (vehicle.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out _, out float transDur))
            yield return new WaitForSeconds(transDur);

        TransformerAvatar.TransformData tranData = new TransformerAvatar.TransformData()
        {
            botClip = AnimClip.Transform_Out,
            vehClip = AnimClip.Transform_Out,
            triggerXNodesBeforeEnd = 0,
        };

        // hpModifyCount only sizes grenadeRoutines: one slot per path tile plus one per ModifyHP
        // step on another actor.
        int hpModifyCount = 0;
        foreach (ActionStep innerStep in step.Action.steps)
        {
            if (innerStep.intStep == IntStep.ModifyHP && innerStep.actorValue != step.actorValue)
            {
                hpModifyCount++;
            }
        }
        List<Routine> grenadeRoutines = new List<Routine>(step.v3iValue.Count + hpModifyCount);

        bool dropCaltrops = true;
        vehicle.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRoot, out var vehRootXform);
        vehicle.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRear, out var rearXform);

        List<WaitWhile> OnCoordReached(Vector3Int coord)
        {
            waitWhiles.Clear();

            var actor = step.actorValue;
            actor.SetNode(State.Active, coord);
            // With triggerXNodesBeforeEnd at 0, Max makes the index Count - 1, the final
            // coordinate. Caltrops therefore drop on every coordinate except the last; a path of 5
            // stops at index 4.
            if (coord == step.v3iValue[step.v3iValue.Count - Mathf.Max(1, tranData.triggerXNodesBeforeEnd)])
            {
                dropCaltrops = false; // stop spawning caltrops after car reaches trigger point.
            }

            if (dropCaltrops)
            {
                // Each drop runs on a pooled Routine and is recorded, so the wait after the move
                // can see whether it is still running.
                var iRoutine = Routine.GetFreeGenericRoutine();
                PSM.Inst.Play(ParticleType.VFXHandler_GrenadewakeFlash, vehRootXform);
                iRoutine.Start(FollowThroughGrenade(coord, true));
                grenadeRoutines.Add(iRoutine);
                if (step.animArgs.sfxEventArg0.IsValid)
                    step.animArgs.sfxEventArg0.TryPlay(vehRootXform.position);
            }

            // rather than write custom effect logic for this ability, nab the effects from the ActionStep that targets each tile and do this instead
            foreach (var nextStep in step.nextSteps)
            {
                if (nextStep.startTrigger.IsTriggered())
                {
                    waitWhiles.Add(nextStep.PlayAnim());
                }

                // An AttackFired step tied to this coordinate throws a grenade at its target
                // actor's current coordinate. The grenade does damage when that actor is not on
                // the mover's team and debuffs otherwise.
                if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired
                    && nextStep.startTrigger.coord == coord)
                {
                    var iRoutine = Routine.GetFreeGenericRoutine();

                    var dropCoord = nextStep.startTrigger.actor.ActiveState.coord; // the drop location /isn't/ the coord the grenade is dropping onto, since it's thrown
                    PSM.Inst.Play(ParticleType.VFXHandler_GrenadewakeFlashSides, vehRootXform);
                    var isDamage = !nextStep.startTrigger.actor.Team.Is(actor.Team);
                    iRoutine.Start(FollowThroughGrenade(dropCoord, isDamage, nextStep.startTrigger.actor));
                    grenadeRoutines.Add(iRoutine);
                    // The throw sound is skipped when a caltrop already played sfxEventArg0 at
                    // this coordinate.
                    if (!dropCaltrops && step.animArgs.sfxEventArg0.IsValid)
                        step.animArgs.sfxEventArg0.TryPlay(vehRootXform.position);
                }
            }

            // The grenade is detached from the rear anchor so it stays in place while the vehicle
            // drives on. Its landing points are fixed before any motion begins.
            IEnumerator FollowThroughGrenade(Vector3Int coord, bool isDamage, Actor hitActor = null)
            {
                var grenadePFX = PSM.Inst.Play(ParticleType.VFXHandler_FragGrenade, rearXform);
                grenadePFX.transform.SetParent(null);
                float bounceFactor = CommonAbility.Inst.bounceFactor;
                var grenadeStr = grenadePFX.transform.position;
                var bounce1 = coord - grenadeStr;

                var b1 = new CommonAbility.BounceData()
                {
                    bounceHeight = 0.3f,
                    bounceNumber = 1,
                    bounceTime = 0.5f
                };

                var bouncePoints = new Vector3[b1.bounceNumber + 1];
                // The first bounce lands bounceFactor of the way from the ground-level release
                // point toward the target. With bounceNumber 1, the loop below adds nothing and
                // the second point is the target itself.
                bouncePoints[0] = grenadeStr.RepY(0f) + (bounce1 * bounceFactor);
                for (int i = 1; i < b1.bounceNumber; i++)
                {
                    var bounceI = (coord - bouncePoints[i - 1]);
                    bouncePoints[i] = bouncePoints[i - 1] + (bounceI * bounceFactor);
                }
                bouncePoints[b1.bounceNumber] = coord; // this is the last bounce

                var bounceStart = grenadeStr.RepY(0f);
                float throwTime = b1.bounceTime;
                bool hasPeaked = false;
                float prevX = -1;
                // Each segment moves along the ground over throwTime. Height follows
                // sin(x*PI)^0.66, so at x = 0.5 the grenade reaches the full 0.3 bounceHeight.
                for (int i = 0; i < bouncePoints.Length; i++)
                {
                    var bounceDest = bouncePoints[i];
                    float time = 0;
                    while (time < throwTime)
                    {
                        time += Time.deltaTime;
                        var x = Mathf.Clamp01(time / throwTime);
                        var pos = Vector3.Lerp(bounceStart, bounceDest, x);
                        if (x == 1) x = 1;
                        else
                        {
                            x = Mathf.Sin(x * Mathf.PI);
                            x = Mathf.Pow(x, 0.66f);
                        }
                        var y = Mathf.Lerp(hasPeaked ? 0f : grenadeStr.y, b1.bounceHeight, x);
                        // hasPeaked turns true once the height curve starts falling. After that,
                        // lerps start from 0 instead of the release height, including on every
                        // later bounce.
                        hasPeaked = hasPeaked | x < prevX;
                        prevX = x;
                        grenadePFX.transform.position = pos.RepY(y);
                        yield return null;
                    }
                    // play the bounce SFX
                    if (step.animArgs.sfxEventArg1.IsValid)
                        step.animArgs.sfxEventArg1.TryPlay(attachedGO: grenadePFX.gameObject);

                    bounceStart = bounceDest;
                }

                // Landing swaps the grenade for a caltrop damage or debuff effect, with
                // sfxEventArg2 or sfxEventArg3 to match.
                grenadePFX.StopParticles(clear: true);
                var pfxType = isDamage ? ParticleType.AAbility_Caltropdamage : ParticleType.AAbility_Caltropdebuff;
                PSM.Inst.PlayAt(pfxType, grenadePFX.transform.position);
                var sfxEvent = isDamage ? step.animArgs.sfxEventArg2 : step.animArgs.sfxEventArg3;
                if (sfxEvent.IsValid)
                    sfxEvent.TryPlay(grenadePFX.transform.position);
                // A thrown grenade starts its target's AttackFired step when it lands. Its
                // WaitWhile joins the shared list, which may by then belong to a later
                // coordinate's callback.
                if (hitActor)
                {
                    foreach (var nextStep in step.nextSteps)
                    {
                        if (!nextStep.IsApplied && !nextStep.HasAnimStarted &&
                            nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired
                            && nextStep.startTrigger.actor == hitActor)
                        {
                            waitWhiles.Add(nextStep.PlayAnim());
                        }
                    }
                }
            }

            return waitWhiles;
        }

        yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep, OnCoordReached, tranData, true);

        // The loop polls once per frame until no grenade Routine reports IsRunning.
        bool anyRunning;
        do
        {
            anyRunning = false;
            foreach (var routine in grenadeRoutines)
                anyRunning |= routine.IsRunning;
            if (anyRunning)
                yield return null;
        } while (anyRunning);

        step.Apply(State.Active);

        foreach (var nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
            {
                nextStep.PlayAnim();
            }
        }

        yield return CamM.Inst.WaitForPause;
    }

    [ActionAnim]
    public static IEnumerator Burnout(ActionStep step)
    {
        if (step.v3iValue == null)
        {
            Debug.LogError("move has no path");
            yield break;
        }
        // Burnout's timeout allows twenty times the per-tile travel time.
        step.AnimInstance.timeout = step.v3iValue.Count * step.actorValue.Avatar.MovementTimePerTile * 20f;

        var actor = step.actorValue;
        var tAvatar = actor.Avatar as TransformerAvatar;
        var aArgs = step.animArgs;
        var hasEndAttack = aArgs.boolArg2;


        // Without a TransformerAvatar the actor is not moved; only Apply and the next-step loop
        // run.
        if (tAvatar != null)
        {
            var waitWhiles = new List<WaitWhile>(8);

            yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step);

            if (tAvatar.TryExitCover(out var wait_c))
            {
                yield return wait_c;
            }

            tAvatar.TryAnimateToForm(TransformerAvatar.Form.Bot, TransformerAvatar.Form.Vehicle, out _, out float transDur);
            yield return new WaitForSeconds(transDur);

            // The turn needs at least two path entries. The signed angle between the first path
            // direction and the current forward is folded into 0 to 360, so -90 becomes 270, and
            // it is passed negated to Rotate.
            float rotAng = Vector3.SignedAngle(step.v3iValue[1] - step.v3iValue[0], tAvatar.Forward, Vector3.up);
            if (rotAng < 0) rotAng = 360 + rotAng;
            // If the burnout clip fails to play, the turn still takes one second.
            float rotDur = 1;
            tAvatar.AddCallbackToCurrentController(AnimationEventsCbSingle);
            if (tAvatar.TryPlay(AnimClip.Transform_Burnout, out var wheelieHandle))
            {
                rotDur = wheelieHandle.GetClipLength();
                aArgs.sfxEventArg0.TryPlay(attachedGO: tAvatar.gameObject);
            }
            tAvatar.Rotate(-rotAng, rotDur);

            aArgs.pfxData0.TryPlay(step.actorValue, out _);
            aArgs.pfxData1.TryPlay(step.actorValue, out _);

            // Movement starts at 95% of the turn, for example after 1.9s of a 2s clip.
            yield return new WaitForSeconds(rotDur * 0.95f);

            var tranData2 = new TransformerAvatar.TransformData()
            {
                botClip = AnimClip.None,
                vehClip = AnimClip.None,
                triggerXNodesBeforeEnd = 2,
                forceNoEndXformTrigger = hasEndAttack,
            };

            // Without an end attack, the callback is removed before driving. With one, it stays
            // until the closing attack clip has finished.
            if (!hasEndAttack)
            {
                tAvatar.RemoveCallbackFromCurrentController(AnimationEventsCbSingle);
            }

            AnimationHandle attackDonutHandle = default;
            float attackDonutLength = 1;
            yield return tAvatar.MoveOverGrid(step.v3iValue, step.v3iStep, coord =>
            {
                waitWhiles.Clear();

                actor.SetNode(State.Active, coord);
                // The end attack fires at the second-to-last coordinate and only on paths longer
                // than two. It replays the burnout clip and places pfxData2 at the final
                // coordinate.
                if (hasEndAttack && step.v3iValue.Count > 2 && coord == step.v3iValue[step.v3iValue.Count - 2])
                {
                    if (tAvatar.TryPlay(AnimClip.Transform_Burnout, out attackDonutHandle))
                    {
                        attackDonutLength = attackDonutHandle.GetClipLength();
                        aArgs.sfxEventArg0.TryPlay(attachedGO: tAvatar.gameObject);
                    }
                    aArgs.pfxData2.TryPlay(step.GetLastV3I(), out var attackDonutPFX);
                }
                // rather than write custom effect logic for this ability, nab the effects from the ActionStep that targets each tile
                foreach (var nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.IsTriggered())
                    {
                        waitWhiles.Add(nextStep.PlayAnim());
                    }
                }
                return waitWhiles;
            }, tranData2, false);
            // After the attack clip's length the vehicle turns back into a Bot. tranData2 has no
            // clips and suppresses the end transform trigger when an end attack is used.
            if (hasEndAttack)
            {
                yield return new WaitForSeconds(attackDonutLength);
                tAvatar.RemoveCallbackFromCurrentController(AnimationEventsCbSingle);
                tAvatar.TryAnimateToForm(TransformerAvatar.Form.Vehicle, TransformerAvatar.Form.Bot, out _, out transDur);
                yield return new WaitForSeconds(transDur);
            }

            yield return CamM.Inst.WaitForPause;
        }

        step.Apply(State.Active);
        
        foreach (var nextStep in step.nextSteps)
        {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
            {
                nextStep.PlayAnim();
            }
        }

        // Burnout skips the usual transform, so a TransformTrigger from its clips starts the
        // AttackFired next steps whose trigger coordinate is the actor's current coordinate.
        void AnimationEventsCbSingle(AnimationEventType eventType)
        {
            // on trigger
            // the vehicle comes in and out of its transform usually, we skip that here so put the next trigger here
            if (eventType == AnimationEventType.TransformTrigger)
            {
                foreach (var nextStep in step.nextSteps)
                {
                    if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired
                        && nextStep.startTrigger.coord == actor.ActiveState.coord)
                    {
                        nextStep.PlayAnim();
                    }
                }
            }
        }
    }
}
