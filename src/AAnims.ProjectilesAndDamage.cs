/*
 * Drives the visual side of attack and damage steps as coroutines, each advancing its effects
 * frame by frame and yielding until done. SingleProjectilePFX and MultiProjectilePFX move
 * projectile particles from the attacker's anchors to a target, while TryCalculateLeanClip picks a
 * cover lean clip that GrenadeAttack also uses. The [ActionAnim] routines end the same way: they
 * call step.Apply(State.Active) and then start every next step that is neither applied nor already
 * animating. Damaged, BounceDamage and KnockedDown wait on the avatar's reaction only after the
 * next steps have been started, so those steps play alongside it.
 */
using Syvebex.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Debug = UnityEngine.Debug;

public partial class AAnims : MonoBehaviour {
    // Single projectile particle system effects
    static IEnumerator SingleProjectilePFX(ActionStep step, Transform primaryMuzzle, Vector3 target, Transform overrideTransform = null) {
        // Each of the three PFX slots is handled in turn: pfxData0 is the muzzle flash, pfxData1
        // the travelling projectile, and pfxData2 an effect at the target. The projectile block
        // yields until it arrives, so the target effect plays only after impact.
        AArgs args = step.animArgs;
        if (args.pfxData0.particleType != ParticleType.None || args.pfxData2.altParticleType != ParticleType.None) {
            // The anchor falls back to primaryMuzzle when the avatar has no matching anchor point,
            // and a non-null overrideTransform replaces both.
            if (!step.actorValue.Avatar.TryGetAnchorPoint(args.pfxData0.anchorPoint, out Transform currAnchorTransform)) {
                currAnchorTransform = primaryMuzzle;
            }
            if (overrideTransform != null) {
                currAnchorTransform = overrideTransform;
            }

            bool friendly = false;
            // The friendly variant is used only when the slot's rule asks for it and Util.Is
            // reports the actor's team and the target actor's team as matching.
            if (args.pfxData0.altParticleRule == Ability.AltParticleRule.Friendly && Util.Is(step.actorValue.Team, args.actorArg0.Team)) {
                friendly = true;
            }

            // Muzzle particle
            if (args.pfxData0.TryPlay(step.actorValue, out ParticlePrefab muzzlePrefab, Vector3X.zero, false, false, currAnchorTransform, friendly)) {
                if (args.actorArg0 != null) {
                    // When there is a target actor, the flash is turned toward its position raised
                    // by Util.V3_UP_3_QUARTERS.
                    muzzlePrefab.transform.LookAt(args.actorArg0.transform.position + Util.V3_UP_3_QUARTERS);
                }
            }
        }
        if (args.pfxData1.particleType != ParticleType.None || args.pfxData2.altParticleType != ParticleType.None) {
            if (!step.actorValue.Avatar.TryGetAnchorPoint(args.pfxData1.anchorPoint, out Transform currAnchorTransform)) {
                currAnchorTransform = primaryMuzzle;
            }
            if (overrideTransform != null) {
                currAnchorTransform = overrideTransform;
            }

            bool friendly = false;
            if (args.pfxData1.altParticleRule == Ability.AltParticleRule.Friendly && Util.Is(step.actorValue.Team, args.actorArg0.Team)) {
                friendly = true;
            }
            // Unlike the muzzle call, this call passes true for the fifth argument.
            if (args.pfxData1.TryPlay(step.actorValue, out ParticlePrefab projectilePfx, Vector3.zero, false, true, currAnchorTransform, friendly)) {
                Vector3 startPos = projectilePfx.transform.position;
                Vector3 endPos = target;
                projectilePfx.transform.rotation = Quaternion.LookRotation(endPos - startPos);

                float t = 0;
                // floatArg0 acts as a speed in units per second, so the flight time is distance
                // over speed; for example, 10 units at 20 gives 0.5 s. A speed of zero gives a
                // flight time of zero, the loop below never runs, and the projectile stays where
                // it spawned.
                float animTime = step.animArgs.floatArg0 == 0 ? 0 : (endPos - startPos).magnitude / step.animArgs.floatArg0;
                // The step timeout is given three seconds beyond the flight time, so 0.5 s of
                // flight allows 3.5 s.
                step.AnimInstance.timeout = animTime + 3;

                Vector3 currentEndPos = endPos;

                bool hasActor = args.actorArg0 != null;
                Transform cachedTransform = hasActor ? args.actorArg0.transform : null;
                // The chest anchor replaces the actor transform assigned above. It is aimed at
                // only when the lookup succeeds and the chest object is active in the hierarchy.
                Transform chestTransform = null;
                bool actorTargetHasActiveChest = hasActor && args.actorArg0.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.Chest, out chestTransform) && chestTransform.gameObject.activeInHierarchy;
                if (actorTargetHasActiveChest) {
                    cachedTransform = chestTransform;
                }
                // The end point is re-read every frame, so the projectile follows a target actor
                // that moves during the flight.
                while (t < animTime) {
                    t += Time.deltaTime;
                    
                    if (hasActor) {
                        if (actorTargetHasActiveChest) {
                            currentEndPos = cachedTransform.position;
                        }
                        else {
                            currentEndPos = cachedTransform.position + Util.V3_UP_3_QUARTERS;
                        }
                    }
                    else {
                        currentEndPos = endPos;
                    }

                    // On the last frame t can pass animTime, and Vector3.Lerp clamps t / animTime
                    // to 1, so the projectile lands exactly on the current end point.
                    projectilePfx.transform.position = Vector3.Lerp(startPos, currentEndPos, t / animTime);
                    yield return null;
                }
                // do impact effect
                CamM.Inst.SetShakeTrauma(step.animArgs.cameraShakeArg0);
                projectilePfx.StopParticles(args.pfxData1.fadeOutTime);
            } else {
                Debug.LogError("Projectile PFX is missing");
            }
        }
        if (args.pfxData2.particleType != ParticleType.None || args.pfxData2.altParticleType != ParticleType.None) {
            if (step.actorValue != null) {  
                if (args.pfxData2.altParticleRule == Ability.AltParticleRule.Diagonal) {
                    // The offset from the actor's coordinate to vector3Arg0 is rounded to whole
                    // cells before it is compared with the four directions that Dir values 0 to 3
                    // give.
                    Vector3Int difference = Vector3Int.RoundToInt(args.vector3Arg0 - (Vector3)step.actorValue.ActiveState.coord);
                    float closestTrajectoryAngle = float.MaxValue;
                    for (int i = 0; i < 4; i++) {
                        float angle = Vector3.Angle(difference, ((Dir)i).ToVector3());
                        // This keeps the smallest angle between the target offset and any of those
                        // four directions.
                        closestTrajectoryAngle = angle < closestTrajectoryAngle ? angle : closestTrajectoryAngle;
                    }
                    // The last argument is true only when the target is more than 15 degrees away
                    // from all four directions. The effect is then turned to the forward of the
                    // actor's TrajectoryAnchor, and only if both the play and the anchor lookup
                    // succeed.
                    if (args.pfxData2.TryPlay(args.vector3Arg0, out ParticlePrefab trajectoryPfx, false, -1, closestTrajectoryAngle > 15) &&
                        step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.TrajectoryAnchor, out Transform anchor)) {
                        trajectoryPfx.transform.rotation = Quaternion.LookRotation(anchor.forward);
                    }
                }
                else {
                    if (args.actorArg0 != null) {
                        bool friendly = false;
                        if (args.pfxData2.altParticleRule == Ability.AltParticleRule.Friendly && Util.Is(step.actorValue.Team, args.actorArg0.Team)) {
                            friendly = true;
                        }
                        // With a target actor, the effect is placed at its grid coordinate raised
                        // by Util.V3_UP_3_QUARTERS. Without one, it is placed at vector3Arg0
                        // raised by the same amount.
                        Vector3 targetPos = (Vector3)args.actorArg0.ActiveState.coord + Util.V3_UP_3_QUARTERS;
                        args.pfxData2.TryPlay(args.actorArg0, out ParticlePrefab prefab, targetPos, true, false, null, friendly);
                    }
                    else {
                        Vector3 targetPos = args.vector3Arg0 + Util.V3_UP_3_QUARTERS;
                        args.pfxData2.TryPlay(targetPos, out ParticlePrefab prefab);
                    }
                }
            }
            else {
                // Without an actor on the step, the pfxData2 effect is skipped and only this error
                // is logged.
                Debug.LogError("Ability animArgs has no actor value PFX will not fire correctly");
            }
        }
    }

    /// <summary>
    /// Returns true only when the acting actor is in cover, boolArg2 is set, and one cover
    /// direction yields a lean. In that case shootClip holds the lean clip, or the ability's
    /// override clip when that stat is set and nonzero.
    /// </summary>
    static bool TryCalculateLeanClip(ActionStep step, out AnimClip shootClip, out bool leanLeft, out bool leanRight) {
        leanLeft = false;
        leanRight = false;

        Actor targetActor = step.actorValue;
        // A target actor's coordinate takes priority over vector3Arg0.
        Vector3 targetCoord = step.animArgs.actorArg0 ? step.animArgs.actorArg0.ActiveState.coord : step.animArgs.vector3Arg0;
        shootClip = AnimClip.None;
        Ability ability = step.animArgs.abilityArg0;

        // checkDirs is a static list shared by every call, so it is cleared before it is refilled.
        if (targetActor.InAnyCover(State.Active) && step.animArgs.boolArg2) {
            // check all dirs for every cover avaliable to the actor
            checkDirs.Clear();
            // At most one direction is picked on each axis, based on which side of the actor the
            // target lies. For example, an actor at (3,0,5) and a target at (6,0,2) give Down and
            // Right, while a target straight ahead on one axis gives a single direction. These
            // checks read CalcState, while the neighbour lookup below uses ActiveState.
            if (targetActor.CalcState.coord.z > targetCoord.z) {
                checkDirs.Add(Dir.Down);
            }
            if (targetActor.CalcState.coord.z < targetCoord.z) {
                checkDirs.Add(Dir.Up);
            }
            if (targetActor.CalcState.coord.x < targetCoord.x) {
                checkDirs.Add(Dir.Right);
            }
            if (targetActor.CalcState.coord.x > targetCoord.x) {
                checkDirs.Add(Dir.Left);
            }
            for (int i = 0; i < checkDirs.Count; i++) {
                Dir dir = checkDirs[i];
                // Only a neighbour that provides cover qualifies, and the first actor on it must
                // have an AbCover that cannot be vaulted. A vaultable cover is passed over, and
                // the next direction is checked.
                if (GM.Inst.Grid.TryGetNodeAtCoord(targetActor.ActiveState.coord.Plus(dir), out Node lookUpNode) &&
                        lookUpNode.CanProvideCover(State.Active, targetActor.Team, targetActor)) {
                    if (GM.Inst.TryGetActorAbilityData(lookUpNode.GetActors(State.Active)[0], State.Active, out ActorAbilityData abilityData) &&
                        Util.HasAbilityInList(abilityData.allAbilities[State.Active], out AbCover cover) && !cover.canBeVaulted) {
                        // The signed angle around the up axis measures how far the target lies
                        // from straight over the cover. A negative angle means one side and a
                        // positive angle the other, and this sign decides the lean.
                        Vector3 toTarget = targetCoord - (Vector3)targetActor.ActiveState.coord;
                        float covertonodeAngle = Vector3.SignedAngle(dir.ToVector3(), toTarget.normalized, Vector3.up);
                        bool antiClockwiseFriendly = GM.Inst.Grid.TryGetNodeAtCoord(lookUpNode.Coord.Plus(dir.GetAntiClockwise()), out Node antiClockwiseNode) && antiClockwiseNode.CanProvideCover(State.Active, targetActor.Team);
                        bool clockwiseFriendly = GM.Inst.Grid.TryGetNodeAtCoord(lookUpNode.Coord.Plus(dir.GetClockwise()), out Node clockwiseNode) && clockwiseNode.CanProvideCover(State.Active, targetActor.Team);
                        // When the target is dead ahead, the actor leans toward the side where the
                        // cover continues. If the cover continues on neither side, Random.value
                        // rounded to 0 or 1 picks a side about half the time.
                        if (covertonodeAngle == 0) { 
                            if (antiClockwiseFriendly) {
                                leanRight = true;
                                break;
                            }
                            if (clockwiseFriendly) {
                                leanLeft = true;
                                break;
                            }
                            leanLeft = Mathf.RoundToInt(UnityEngine.Random.value) == 1;
                            leanRight = !leanLeft;
                            break;
                        }
                        bool negative = covertonodeAngle < 0;
                        // Beyond 45 degrees the target is around a corner. A lean is chosen only
                        // if cover continues on the side that matches the angle's sign, and
                        // otherwise no lean is set.
                        if (Mathf.Abs(covertonodeAngle) > 45) {
                            // corner route
                            if (antiClockwiseFriendly && negative) {
                                leanLeft = true;
                                break;
                            }
                            if (clockwiseFriendly && !negative) {
                                leanRight = true;
                                break;
                            }
                            break;
                        }
                        // Every branch breaks, so the first qualifying cover direction alone
                        // decides the lean. Within 45 degrees, a negative angle leans left and a
                        // positive one leans right.
                        leanLeft = negative;
                        leanRight = !leanLeft;
                        break;
                    }
                }
            }
            if (leanLeft) {
                shootClip = AnimClip.Combat_LeanLeft_Shoot;
                // A nonzero LeftLeanOverrideAnim or RightLeanOverrideAnim stat is cast straight to
                // an AnimClip and replaces the default lean clip.
                if (ability.TryGetStat(Ability.Stat.LeftLeanOverrideAnim, out int leftOverride) && leftOverride != 0) {
                    shootClip = (AnimClip)leftOverride;
                }
            }
            else if (leanRight) {
                shootClip = AnimClip.Combat_LeanRight_Shoot;
                if (ability.TryGetStat(Ability.Stat.RightLeanOverrideAnim, out int rightOverride) && rightOverride != 0) {
                    shootClip = (AnimClip)rightOverride;
                }
            }
        }
        return shootClip != AnimClip.None;
    }
    /// <summary>
    /// Fires intArg0 projectiles in a volley, with floatArg2 seconds between launches. Each
    /// projectile follows a wobbling arc to vector3Arg0, and nothing happens unless pfxData1 has a
    /// particle type.
    /// </summary>
    static IEnumerator MultiProjectilePFX(ActionStep step, Transform primaryMuzzle, Transform overrideTransform = null) {
        AArgs args = step.animArgs;
        ParticlePrefab impactParticle = null;
        if (args.pfxData1.particleType != ParticleType.None) {
            if (!step.actorValue.Avatar.TryGetAnchorPoint(args.pfxData1.anchorPoint, out Transform leftAnchorTransform)) {
                leftAnchorTransform = primaryMuzzle;
            }

            if (!step.actorValue.Avatar.TryGetAnchorPoint(args.pfxData2.anchorPoint, out Transform rightAnchorTransform)) {
                rightAnchorTransform = primaryMuzzle;
            }

            // Even indices launch from the pfxData1 anchor and odd indices from the pfxData2
            // anchor. Both anchors fall back to primaryMuzzle.
            ParticlePrefab[] projectiles = new ParticlePrefab[step.animArgs.intArg0];
            Vector3 startPosLeft = leftAnchorTransform.position;
            Vector3 startPosRight = rightAnchorTransform.position;

            Vector3 endParticlePos = args.vector3Arg0;
            // Projectiles aim one unit past the target along the line from the left anchor. The
            // impact effect still uses the unextended endParticlePos.
            Vector3 endPos = endParticlePos + 1 * (args.vector3Arg0 - startPosLeft).normalized;
            float t = 0;
            float distance = (endPos - startPosLeft).magnitude;
            // Flight time is distance over the floatArg0 speed, capped at one second, and it is
            // zero when the speed is zero.
            float animTime = Mathf.Min(1, args.floatArg0 == 0 ? 0 : distance / args.floatArg0);
            step.AnimInstance.timeout = animTime + 3;

            AnimationCurve offsetCurve = CommonBase<CommonGraphics>.Inst.randomProjectileCurve;
            AnimationCurve scaleCurve = CommonBase<CommonGraphics>.Inst.projectileScaleCurve;

            Vector3 offset = Vector3.zero;
            // A random phase, from floatArg2 up to 1, is drawn once per volley and spread across
            // the projectiles in proportion to their index.
            float baseOffset = UnityEngine.Random.Range(args.floatArg2, 1);

            // The loop runs until the last projectile finishes. For example, 4 projectiles, a 0.1
            // s gap and a 0.8 s flight give 0.8 + 3 × 0.1 = 1.1 s.
            while (t < animTime + (projectiles.Length - 1) * args.floatArg2) {
                float absoluteTime = animTime + (projectiles.Length - 1) * args.floatArg2;
                float remainingTime = absoluteTime - t;
                float remainingTimeAfterFrame = absoluteTime - (t + step.actorValue.Avatar.ScaledDeltaTime);

                // The impact effect fires on the one frame where the remaining time crosses 0.2 s,
                // judged by the avatar's ScaledDeltaTime for that frame. It plays only if pfxData3
                // has a particle type.
                if (remainingTime > 0.2f && remainingTimeAfterFrame <= 0.2f && args.pfxData3.particleType != ParticleType.None) {
                    // trigger impact effect
                    if (args.pfxData3.TryPlay(endParticlePos, out impactParticle, true)) {
                        // Only the yaw is kept, turning the impact from world forward toward the
                        // attacker's position.
                        float angle = Vector3.SignedAngle(Vector3.forward, step.actorValue.transform.position - args.vector3Arg0, Vector3.up);
                        impactParticle.transform.rotation = Quaternion.Euler(0, angle, 0);
                    }
                }

                for (int i = 0; i < projectiles.Length; i++) {
                    Vector3 currStartPos = i % 2 == 0 ? startPosLeft : startPosRight;
                    float offsetTime = args.floatArg2 * i;
                    float timeAhead = t - offsetTime;
                    // A projectile whose launch time matches t exactly gets Mathf.Epsilon instead
                    // of zero.
                    if (timeAhead == 0) timeAhead = Mathf.Epsilon;
                    float animTimeAheadOfOffset = animTime + offsetTime;   
                    float height = CommonBase<CommonGraphics>.Inst.heightCurve.Evaluate(timeAhead / animTime);              

                    // A projectile is spawned on the first frame where t reaches its stagger time.
                    // The muzzle flash plays only when that spawn succeeds.
                    if (t >= offsetTime) {
                        if (projectiles[i] == null) {
                            if (args.pfxData1.TryPlay(currStartPos, out ParticlePrefab currentPrefab, false, 2)) {
                                currentPrefab.transform.rotation = Quaternion.LookRotation(endPos - currStartPos);
                                // Each projectile is given a random roll around its flight
                                // direction.
                                currentPrefab.transform.Rotate(new Vector3(0, 0, UnityEngine.Random.Range(0, 360)), Space.Self);
                                projectiles[i] = currentPrefab;
                                
                                if (args.pfxData0.particleType != ParticleType.None) {
                                    if (args.pfxData0.TryPlay(currStartPos, out ParticlePrefab particle)) {
                                        particle.transform.LookAt(args.vector3Arg0 + Util.V3_UP_3_QUARTERS);
                                    }
                                    else {
                                        Debug.LogError("MultiProjectilePFX failed to play muzzle effect (PFXData0)");
                                    }
                                }
                            }
                            else {
                                Debug.LogError("MultiProjectilePFX missing projectile type");
                            }
                        }
                        else {
                            // Once a projectile's own flight time has passed, it is skipped and
                            // stays where it was on its last update until the cleanup below.
                            if (t >= animTimeAheadOfOffset) {
                                continue;
                            }
                        }

                        // speedCurve is evaluated at elapsed seconds rather than at normalised
                        // time, and the result is then scaled by progress. Values above 1
                        // therefore carry the horizontal position beyond endPos, because of the
                        // unclamped lerp below.
                        float speed = CommonBase<CommonGraphics>.Inst.speedCurve.Evaluate(timeAhead) * timeAhead / animTime;
                        float xOffsetTime = (baseOffset * i / projectiles.Length) + speed * 0.9f;
                        // The x and y wobble read offsetCurve at mirrored phases, both wrapped
                        // into 0 to 1 by Mathf.Repeat.
                        offset.x = offsetCurve.Evaluate(Mathf.Repeat(xOffsetTime, 1));
                        offset.y = offsetCurve.Evaluate(Mathf.Repeat(1 - xOffsetTime, 1));
                        offset.z = 0;
                        // The wobble grows with the square root of the distance, so a distance of
                        // 9 scales it by 0.5.
                        offset *= Mathf.Sqrt(distance)/6;

                        float posY = Mathf.Lerp(currStartPos.y, endPos.y, speed);
                        // The vertical lerp is clamped, but the horizontal lerp is not.
                        Vector2 xz = Vector2.LerpUnclamped(currStartPos.xz(), endPos.xz(), speed);
                        Vector3 newPos = new Vector3(xz.x, posY, xz.y);

                        // The height curve both scales the wobble and lifts the projectile by
                        // twice its value, which makes the arc.
                        Vector3 projectileOffset = offset * height;
                        projectileOffset.y += 2 * height;
                        newPos += projectileOffset;
                        

                        // Turning toward the new position before moving there points the
                        // projectile along its direction of travel.
                        projectiles[i].transform.LookAt(newPos);
                        projectiles[i].transform.position = newPos;
                        projectiles[i].MultiplyParticleScales(scaleCurve.Evaluate(timeAhead / animTime));
                    }
                }

                t += step.actorValue.Avatar.ScaledDeltaTime;
                yield return null;
            }

            // got to the end, destroy projectiles
            for (int i = 0; i < projectiles.Length; i++) {
                // Every spawned projectile is stopped with no fade.
                if (projectiles[i] != null) {
                    projectiles[i].StopParticles(0);
                }
            }

            // The camera shake plays once, after the whole volley ends.
            CamM.Inst.SetShakeTrauma(step.animArgs.cameraShakeArg0);

            // after impact SFX
            if (step.animArgs.sfxEventArg3.IsValid && impactParticle != null) {
                step.animArgs.sfxEventArg3.TryPlay(float.NegativeInfinity, impactParticle.gameObject);
            }
            
            // waiting for impact animation
            t = 0;
            // The hold for the impact animation, floatArg3 seconds, uses Time.deltaTime rather
            // than the avatar's scaled delta used during flight.
            float waitTime = args.floatArg3;
            while (t < waitTime) {
                t += Time.deltaTime;
                yield return null;
            }
        }
    }

    [ActionAnim]
    public static IEnumerator GrenadeAttack(ActionStep step) {
        // A fixed 10 s timeout covers the throw, every bounce and the explosion.
        step.AnimInstance.timeout = 10;
        Avatar avatar = step.actorValue.Avatar;
        AnimClip clip = step.animArgs.animClipArg0;
        if (TryCalculateLeanClip(step, out AnimClip shootClip, out bool leanLeft, out bool leanRight)) {
            clip = shootClip;
        }

        if (avatar.TryPlay(clip, out AnimationHandle animationHandle)) {

            // The wait for VFXTrigger happens only if the clip defines that event, so a clip
            // without it does not wait here at all.
            if (avatar.TryGetAnimationInfo(clip, out AnimationInfo animInfo) &&
                animInfo.GetNumberOfEventType(AnimationEventType.VFXTrigger) > 0) {
                while (!animationHandle.IsEventFired(AnimationEventType.VFXTrigger)) {
                    yield return null;
                }
            }

            // The grenade effect is detached from the thrower only at AttackFrame, so it follows
            // the throwing animation until then.
            if (step.animArgs.pfxData0.TryPlay(step.actorValue, out ParticlePrefab grenadePFX, true)) {
                while (!animationHandle.IsEventFired(AnimationEventType.AttackFrame)) {
                    yield return null;
                }
                grenadePFX.transform.SetParent(null);

                float bounceFactor = CommonBase<CommonAbility>.Inst.bounceFactor;
                Vector3 startPos = grenadePFX.transform.position;
                Vector3 targetBasePos = step.animArgs.vector3Arg0;
                Vector3 posDiff = targetBasePos - (Vector3)step.actorValue.ActiveState.coord;
                float distance = posDiff.magnitude;
                // The bounce count, duration and height come from the distance between the actor's
                // coordinate and the target, rounded up to whole units.
                CommonAbility.BounceData bounceData = CommonBase<CommonAbility>.Inst.GetBounceDataForRange(Mathf.CeilToInt(distance));

                // Each bounce covers bounceFactor of the distance still left, and the last point
                // is the target itself. For example, with a factor of 0.5, a thrower at 0, a
                // target at 8 and two bounces, the grenade lands at 4, then 6, then 8, giving
                // three arcs.
                Vector3[] bouncePoints = new Vector3[bounceData.bounceNumber + 1];
                bouncePoints[0] = startPos.RepY(0) + posDiff * bounceFactor;
                for (int i = 1; i < bounceData.bounceNumber; i++) {
                    posDiff = targetBasePos - bouncePoints[i - 1];
                    bouncePoints[i] = bouncePoints[i - 1] + posDiff * bounceFactor;
                }
                bouncePoints[bounceData.bounceNumber] = targetBasePos;

                Vector3 bounceStart = startPos.RepY(0);
                float throwTime = bounceData.bounceTime;
                bool hasPeaked = false;
                float prevX = -1;
                for (int i = 0; i < bouncePoints.Length; i++) {
                    float time = 0;
                    while (time < throwTime) {
                        time += Time.deltaTime;
                        float normalisedTime = Mathf.Clamp01(time / throwTime);
                        // Each arc rises and falls with sin(πt) raised to 0.66, and the i-th arc
                        // is divided by i + 1, so the arcs are full, then half, then a third as
                        // high.
                        float timeHeightMod = Mathf.Pow(Mathf.Sin(normalisedTime * Mathf.PI), 0.66f);
                        timeHeightMod = timeHeightMod > 0 ? timeHeightMod / (1 + i) : 0;
                        Vector3 currentPos = Vector3.Lerp(bounceStart, bouncePoints[i], normalisedTime);
                        // The first arc starts at the grenade's release height. hasPeaked turns
                        // true once the arc value starts to fall and then stays true, so from
                        // there on every arc is measured from the ground.
                        float currentHeight = Mathf.Lerp(hasPeaked ? 0 : startPos.y, bounceData.bounceHeight, timeHeightMod);
                        hasPeaked = hasPeaked || timeHeightMod < prevX;
                        prevX = timeHeightMod;

                        grenadePFX.transform.position = currentPos.RepY(currentHeight);
                        yield return null;
                    }

                    // Every bounce is shorter in time by bounceFactor. The bounce sound plays at
                    // each landing, the final one included.
                    throwTime = throwTime * bounceFactor;
                    bounceStart = bouncePoints[i];

                    if (step.animArgs.sfxEventArg0.IsValid) {
                        step.animArgs.sfxEventArg0.TryPlay(float.NegativeInfinity, grenadePFX.gameObject);
                    }
                }
            }

            // grenadePFX is null when the throw effect failed to play. In that case there is no
            // explosion, but the step is still applied below.
            if (grenadePFX != null) {
                grenadePFX.StopParticles();
                step.animArgs.pfxData2.TryPlay(grenadePFX.transform.position, out ParticlePrefab explode);
                if (step.animArgs.sfxEventArg1.IsValid) {
                    step.animArgs.sfxEventArg1.TryPlay(grenadePFX.transform.position);
                }
            }
        }

        step.Apply(State.Active);
        foreach (ActionStep nextStep in step.nextSteps) {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim(false);
            }
        }
    }

    [ActionAnim]
    public static IEnumerator Resurrect(ActionStep step) {
        // The step is applied first. Each SameTime next step is then started and waited on in
        // turn, before the actor's resurrection plays.
        step.Apply(State.Active);
        foreach (ActionStep nextStep in step.nextSteps) {
            if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.SameTime) {
                yield return nextStep.PlayAnim(false);
            }
        }

        yield return step.actorValue.Avatar.Resurrect();
    }

    [ActionAnim]
    public static IEnumerator Damaged(ActionStep step) {

        // if the actor could potentially be damaged, this value remains
        WaitWhile waitForAnimation = Routine.WaitNone;

        // An actor that cannot be interrupted shows no hit effects or reaction, but its step is
        // still applied below.
        if (step.actorValue.ActiveState.canBeInterrupted) {
            AArgs args = step.animArgs;

            
            if (step.intValue != 0) {
                // is lethal?
                bool isLethal = false;
                // Damage arrives as a negative intValue, so the hit is lethal when HP + intValue
                // is zero or below. For example, 5 HP and -5 is lethal, while 5 HP and -4 is not.
                if (step.actorValue.TryGetAttribute<AtHP>(out AtHP hp, State.Active) && hp.HP + step.intValue <= 0) {
                    isLethal = true;
                }

                // storm camera handling
                bool stormCameraPan = false;
                // A lethal storm hit first moves the game camera to the actor and waits for any
                // pan to finish plus half a second. Another half second is added after the
                // reaction starts.
                if (isLethal && step.damageSource == DamageSource.Storm && CamM.TryGetCamera(CamM.CamMode.Game, out GameCam cam)) {
                    CamM.Inst.SetCamMode(CamM.CamMode.Game, true, true, true);
                    cam.SetTrackingMode(GameCam.Tracking.LookAtNodeFar, step.actorValue.ActiveState.coord);
                    if (cam.IsPanningCamera) {
                        stormCameraPan = true;
                        yield return cam.WhilePanningCamera;
                        yield return new WaitForSeconds(0.5f);
                    }
                }

                // HitInBack compares the action's source coordinate with the actor, and the result
                // picks the front or back reaction.
                bool hitInFront = !HitInBack(step.Action.sourceCoord, step.actorValue);

                // pfxData0 takes priority, and the plain particleArg0 effect plays only when
                // pfxData0 has no particle type.
                if (args.pfxData0.particleType != ParticleType.None) {
                    Vector3 targetPos = (Vector3)step.actorValue.ActiveState.coord + Util.V3_UP_3_QUARTERS;
                    args.pfxData0.TryPlay(step.actorValue, out ParticlePrefab _, targetPos, true);
                }
                else if (args.particleArg0 != ParticleType.None) {
                    Vector3 targetPos = (Vector3)step.actorValue.ActiveState.coord + Util.V3_UP_3_QUARTERS;
                    PSM.Inst.PlayAt(args.particleArg0, targetPos, true, 0);
                }

                if (args.pfxData1.particleType != ParticleType.None) {
                    Vector3 targetPos = (Vector3)step.actorValue.ActiveState.coord + Util.V3_UP_3_QUARTERS;
                    args.pfxData1.TryPlay(step.actorValue, out ParticlePrefab _, targetPos, true);
                }

                // The returned wait is kept and yielded only at the end, after the step is applied
                // and the next steps are started.
                waitForAnimation = step.actorValue.Avatar.Damaged(isLethal, hitInFront);

                if (stormCameraPan) {
                    yield return new WaitForSeconds(0.5f);
                }
            }
            else {
                // A zero value still plays the pfxData0 effect but no damage reaction.
                if (args.pfxData0.particleType != ParticleType.None) {
                    Vector3 targetPos = (Vector3)step.actorValue.ActiveState.coord + Util.V3_UP_3_QUARTERS;
                    args.pfxData0.TryPlay(step.actorValue, out ParticlePrefab _, targetPos, true);
                }
            }
        }

        step.Apply(State.Active);
        foreach (ActionStep nextStep in step.nextSteps) {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim(false);
            }
        }

        yield return waitForAnimation;
    }

    [ActionAnim]
    public static IEnumerator BounceDamage(ActionStep step) {
        WaitWhile waitForAnimation = Routine.WaitNone;
        AArgs args = step.animArgs;
        Actor currentActor = step.actorValue;
        // actorArg0 is the previous link in the bounce chain. When it is set, the floatArg1 delay
        // and the pfxData1 effect happen at that actor.
        Actor previousActor = args.actorArg0;
        if (step.intValue != 0) {
            if (previousActor != null) {
                yield return new WaitForSeconds(args.floatArg1);
                if (args.pfxData1.particleType != ParticleType.None) {
                    Vector3 offset = (Vector3)previousActor.ActiveState.coord + Util.V3_UP_3_QUARTERS;
                    args.pfxData1.TryPlay(previousActor, out ParticlePrefab prefab, offset, true);

                    // With boolArg1, the effect is turned to face the current actor and stretched
                    // along its local z to the gap between the two. A gap of (3,0,4) gives a z
                    // scale of 5, and gaps of one cell or less are not stretched.
                    if (args.boolArg1 && prefab != null) {
                        Vector3 posDiff = (Vector3)(currentActor.ActiveState.coord - previousActor.ActiveState.coord);
                        prefab.transform.rotation = Quaternion.LookRotation(posDiff.normalized);

                        if (posDiff.sqrMagnitude > 1) {
                            Vector3 scale = prefab.transform.localScale.RepZ(posDiff.magnitude);
                            prefab.transform.localScale = scale;
                        }
                    }
                }
            }

            if (args.pfxData2.particleType != ParticleType.None && previousActor != null) {
                Vector3 startPos = (Vector3)previousActor.ActiveState.coord + Util.V3_UP_3_QUARTERS;
                Vector3 targetPos = (Vector3)currentActor.ActiveState.coord + Util.V3_UP_3_QUARTERS;
                bool travelPlayed = args.pfxData2.TryPlay(startPos, out ParticlePrefab pp);
                if (travelPlayed) {
                    Quaternion rot = pp.transform.rotation;
                    // The travel rotation is combined with the prefab's own starting rotation
                    // rather than replacing it.
                    Quaternion dirRot = Quaternion.FromToRotation(Vector3X.forward, (targetPos - startPos).normalized);
                    rot *= dirRot;
                    pp.transform.rotation = rot;
                }

                float t = 0;
                // floatArg0 is the travel time. The same wait applies when there is no travel
                // effect or no previous actor, so the hit keeps its timing either way.
                while (t < args.floatArg0) {
                    if (travelPlayed) {
                        pp.transform.position = Vector3.Lerp(startPos, targetPos, t / args.floatArg0);
                    }
                    t += Time.deltaTime;
                    yield return null;
                }
            }
            else {
                yield return new WaitForSeconds(args.floatArg0);
            }

            CamM.Inst.SetShakeTrauma(CameraShakeStrength.Half);

            bool isLethal = false;
            // This uses the same lethal test as Damaged, with intValue taken as a negative change
            // to HP.
            if (currentActor.TryGetAttribute<AtHP>(out AtHP hp, State.Active) && hp.HP + step.intValue <= 0) {
                isLethal = true;
            }

            bool hitInFront = !HitInBack(step.Action.sourceCoord, currentActor);

            if (args.pfxData0.particleType != ParticleType.None) {
                Vector3 targetPos = (Vector3)currentActor.ActiveState.coord + Util.V3_UP_3_QUARTERS;
                args.pfxData0.TryPlay(currentActor, out ParticlePrefab pp, targetPos, true);
            }
            waitForAnimation = currentActor.Avatar.Damaged(isLethal, hitInFront);
        }
        else if (args.pfxData0.particleType != ParticleType.None) {
            Vector3 targetPos = (Vector3)currentActor.ActiveState.coord + Util.V3_UP_3_QUARTERS;
            args.pfxData0.TryPlay(currentActor, out ParticlePrefab pp, targetPos, true);
        }

        step.Apply(State.Active);
        foreach (ActionStep nextStep in step.nextSteps) {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim(false);
            }
        }

        yield return waitForAnimation;
    }

    [ActionAnim]
    public static IEnumerator KnockedDown(ActionStep step) {
        if (step.actorValue.ActiveState.canBeInterrupted) {
            // The death loop is queued at its clip length divided by 0.5, so a 1.2 s loop is held
            // for 2.4 s.
            float loopMod = 0.5f;

            bool isLethal = false;
            AArgs args = step.animArgs;
            if (step.actorValue.TryGetAttribute<AtHP>(out AtHP hp, State.Active) && hp.HP + step.intValue <= 0) {
                isLethal = true;
            }
            AnimClip fallClip = AnimClip.Knockdown_FrontHit;
            AnimClip deathLoopClip = AnimClip.Death_Back_Loop;
            AnimClip deathRessurectClip = AnimClip.Death_Back_Ressurect;

            step.AnimInstance.timeout = 5;

            // Plays the shared knockdown particle whenever an animation event matches its
            // configured event type. It stays registered until the actor is back in idle.
            Action<AnimationEventType> impactCallback = (eventType) => {
                Ability.PFXData pfxData = CommonBase<CommonGraphics>.Inst.knockdownPFX;
                if (pfxData.eventType == eventType) {
                    PSM.Inst.PlayAt(pfxData.particleType, step.actorValue.ActiveState.coord, true, pfxData.postEventDelay);
                }
            };

            // The callback is declared before it is assigned so the lambda can remove itself,
            // which plays the hit effect only on the first matching event.
            Action<AnimationEventType> defaultHitPFXCallback = null;
            defaultHitPFXCallback = (eventType) => {
                // When pfxData0 is set, it replaces the team-based default, and the default hit
                // offset applies only to that default.
                bool playerPFXOverride = step.animArgs.pfxData0.particleType == ParticleType.None;
                Ability.PFXData pfxData = Util.Is(step.actorValue.Team, Team.Player) ? CommonBase<CommonGraphics>.Inst.knockdownStartAutoPFX : CommonBase<CommonGraphics>.Inst.knockdownStartDecPFX;
                if (!playerPFXOverride) {
                    pfxData = step.animArgs.pfxData0;
                }
                if (pfxData.eventType == eventType) {
                    Vector3 offset = playerPFXOverride ? CommonBase<CommonGraphics>.Inst.knockdownHitOffset : Vector3X.zero;
                    pfxData.TryPlay(step.actorValue, out ParticlePrefab pfx, offset, false);
                    step.actorValue.Avatar.RemoveCallbackFromCurrentController(defaultHitPFXCallback);
                }
            };

            step.actorValue.Avatar.AddCallbackToCurrentController(defaultHitPFXCallback);
            if (step.actorValue.Avatar.TryPlay(fallClip, out AnimationHandle animationHandle)) {
                step.actorValue.Avatar.AddCallbackToCurrentController(impactCallback);
                step.actorValue.Avatar.TryQueue(AnimClip.Knockdown_FrontHit_Land);
                // A survivor lands, lies in the death loop and then gets up. A lethal hit instead
                // makes the death loop the idle clip, so the actor stays down.
                if (!isLethal) {
                    float loopDuration = step.actorValue.Avatar.GetAnimDuration(deathLoopClip);
                    step.actorValue.Avatar.TryQueue(deathLoopClip, float.MaxValue, 0, loopDuration / loopMod);
                    step.actorValue.Avatar.TryQueue(deathRessurectClip);
                }
                else {
                    step.actorValue.Avatar.TrySetIdle(deathLoopClip);
                }
            }

            step.Apply(State.Active);
            foreach (ActionStep nextStep in step.nextSteps) {
                if (!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                    nextStep.PlayAnim(false);
                }
            }

            // The callbacks are removed only once the layer returns to idle, after the step has
            // been applied and its next steps started.
            while (!step.actorValue.Avatar.IsLayerPlayingIdle()) {
                yield return null;
            }

            step.actorValue.Avatar.RemoveCallbackFromCurrentController(impactCallback);
            step.actorValue.Avatar.RemoveCallbackFromCurrentController(defaultHitPFXCallback);
        }

        // The step is already applied when the actor could be interrupted, and this check applies
        // it only on the other path. Next steps already started fail the guard below, so they are
        // not started twice.
        if (!step.IsApplied) {
            step.Apply(State.Active);
        }
        foreach (ActionStep nextStep in step.nextSteps) {
            if (!nextStep.IsApplied && !nextStep.HasAnimStarted) {
                nextStep.PlayAnim(false);
            }
        }

        yield return Routine.WaitNone;
    }
}
