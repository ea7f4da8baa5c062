/*
 * Plays back each ActionStep on screen and decides when its game effect is applied. It is a
 * singleton MonoBehaviour with a reusable pool of ActionAnim objects and a set of [ActionAnim]
 * coroutines: a no-animation step, grid movement, a generic attack, a melee attack, a multi-hit
 * attack and a ranged attack. Most routines set a timeout on the step's AnimInstance and wait on
 * avatar animation events. At the chosen moment they call step.Apply(State.Active) and start
 * chained nextSteps through PlayAnim. Animation-event callbacks are added to the avatar's current
 * controller before playback and removed afterwards. OnLMAwake must run before RequestAnim,
 * because it sets Inst, builds the method map and fills the pool.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Syvebex.Common;

using static Syvebex.Common.VectorX;



public partial class AAnims : MonoBehaviour
{
	//note: use [ActionAnimAttribute] on action animation routines to have the action steps map to them.

	public static AAnims Inst { get; private set; }



    /// <summary>
    /// Plays every PFX entry of the ability whose trigger is AutoFrameEvent and whose target actor
    /// matches targetType, on the target's current animation controller; it does nothing if either
    /// the ability or the target is null.
    /// </summary>
    private static void PlayAutoFrameEvents(Ability ability, Actor target, TargetType targetType)
    {
        if (ability != null && target != null)
        {
			foreach (var pfx in ability.AbilityPFX)
			{
				if (pfx.triggerType == VFXType.AutoFrameEvent && Util.Is(pfx.targetActor, targetType))
				{
					target.Avatar.PlayPFXOnCurrentController(pfx);
				}
			}
        }
    }

	/// <summary>
	/// Starts the action camera when boolArg0 is set, the debug disable flag is off and, if
	/// onlyIfActorsKilled is true, the action killed at least one actor; ForceActionCam overrides
	/// all of these conditions. It returns CamM.Inst.WaitForPause in every case so callers can
	/// yield on it. For example, with boolArg0 true, onlyIfActorsKilled true and 0 kills (not
	/// forced), no shot plays but the wait is still returned.
	/// </summary>
	private static WaitWhile PlayActionCamIfBoolArg0(ActionCameraShot shot, ActionStep step, bool onlyIfActorsKilled = false)
	{
		if((step.animArgs.boolArg0 && (!onlyIfActorsKilled || step.Action.ActorsKilledByAction > 0) && !DM.Inst.DisableActionCam) || DM.Inst.ForceActionCam)
		{
			CamM.Inst.SetCamMode(CamM.CamMode.Action);

			// The camera mode is switched even if no ActionCam is found; in that case no shot
			// routine starts.
			if(CamM.TryGetCamera(CamM.CamMode.Action, out ActionCam action))
			{
				action.StartActionCamRoutine(shot, step);
			}
		}
		return CamM.Inst.WaitForPause;
	}





	#region BaseSteps



	/// <summary>
	/// Registers the singleton, builds the action-step-to-routine map and pre-fills the pool with
	/// 256 inactive ActionAnims so RequestAnim does not normally allocate.
	/// </summary>
	public void OnLMAwake()
	{
		Inst = this;

		AAnimRef.PopulateActionAnimMethods();
		int iter = 0;
		while (iter < 256)
		{
			actionAnimPool.Add(new ActionAnim());
			iter++;
		}
	}

	/// <summary>
	/// Scans the pool in order and reuses the first inactive entry, configured for the given id. If
	/// every entry is active, it logs an error, allocates a new one and adds it to the pool for
	/// good, so the pool only grows.
	/// </summary>
	public ActionAnim RequestAnim(AAnim aanimId)
	{
		foreach(var animRef in actionAnimPool)
		{
			if(!animRef.IsActive())
			{
				animRef.SetupActionAnim(AAnimRef.GetAnimRef(aanimId));
				return animRef;
			}
		}

		Debug.LogError("Ran out of cached " + aanimId + " Anims, newing one up", gameObject);
		var outAnim = new ActionAnim();
		outAnim.SetupActionAnim(AAnimRef.GetAnimRef(aanimId));
		actionAnimPool.Add(outAnim);
		return outAnim;
	}

	/// <summary>
	/// Handles steps with no body animation: a fixed 5 second timeout, and an extra 0.25 second
	/// pause only on AI turns with a live AI action. It applies the step and starts every nextStep
	/// at once, before any of its own sounds or particles play.
	/// </summary>
	[ActionAnim]
	public static IEnumerator None(ActionStep step)
	{
		step.AnimInstance.timeout = 5f;
		if(GM.Inst.IsAITurn && GM.Inst.AIM.AIAction != null)
		{
			yield return new WaitForSeconds(0.25f);
		}
		step.Apply(State.Active);
		DM.Inst.DisplayAnimStepInfo(step);

		foreach (var nextStep in step.nextSteps)
		{
			nextStep.PlayAnim();
		}

		var args = step.animArgs;
		// Without an actor this is null, so the sounds play unattached.
		var actorRef = step.actorValue != null ? step.actorValue.gameObject : null;

		args.sfxEventArg0.TryPlay(attachedGO: actorRef);
		args.sfxEventArg1.TryPlay(attachedGO: actorRef);

		// The particle needs an actor; with boolArg0 set it is parented to the actor at zero local
		// offset and rotation so it follows the actor.
		if (args.particleArg0 != ParticleType.None && step.actorValue != null)
		{
			var particlePrefab = PSM.Inst.PlayAt(args.particleArg0, step.actorValue.ActiveState.coord);
			if(args.boolArg0)
			{
				particlePrefab.transform.SetParent(step.actorValue.transform);
				particlePrefab.transform.localRotation = Quaternion.identity;
				particlePrefab.transform.localPosition = Vector3X.zero;
			}
		}

		// The effect spawns at the actor's coord plus the vector3Arg0 offset. The alternate
		// particle is used only when the rule is Friendly and both teams are friends; because of
		// && short-circuiting, actorArg0 is read only in that Friendly case.
		if (args.pfxData0.particleType != ParticleType.None)
		{
			var worldPos = (Vector3)step.actorValue.ActiveState.coord + args.vector3Arg0;
			var playFriendlyOverride = false;
			if (args.pfxData0.altParticleRule == Ability.AltParticleRule.Friendly && Util.IsFriend(step.actorValue.Team, args.actorArg0.Team))
			{
				playFriendlyOverride = true;
			}

			args.pfxData0.TryPlay(step.actorValue, out _, worldPos, useAlt: playFriendlyOverride);
		}

		if (args.pfxData1.particleType != ParticleType.None)
		{
			var worldPos = (Vector3)step.actorValue.ActiveState.coord + args.vector3Arg0;
			var playFriendlyOverride = false;
			if (args.pfxData1.altParticleRule == Ability.AltParticleRule.Friendly && Util.IsFriend(step.actorValue.Team, args.actorArg0.Team))
			{
				playFriendlyOverride = true;
			}

			args.pfxData1.TryPlay(step.actorValue, out _, worldPos, useAlt: playFriendlyOverride);
		}

		yield return Routine.WaitNone;
	}

	/// <summary>
	/// Moves the actor along the v3iValue path and gives it a timeout of 2 seconds per node (a
	/// 5-node path gets 10 seconds). Involuntary moves get extra knockdown animation-event hooks.
	/// </summary>
	[ActionAnim]
	public static IEnumerator Move(ActionStep step)
	{
		if (step.v3iValue == null)
		{
			Debug.LogError("move has no path");
			yield break;
		}
		step.AnimInstance.timeout = step.v3iValue.Count * 2f;
		var waitWhiles = new List<WaitWhile>(8);

		System.Action<AnimationEventType> impactCallback = null;
		System.Action<AnimationEventType> landCallback = null;

		//Install knockdown animation event hooks if this is a knockdown step
		if (step.v3iStep.Is(V3IStep.InvoluntaryMovement))
		{
			// The actor's coord is read when the VFXTrigger event fires, so the knockdown effect
			// appears where the actor has landed.
			landCallback = (AnimationEventType eventType) =>
			{
				if(eventType == AnimationEventType.VFXTrigger)
				{
					var pfx = CommonBase<CommonGraphics>.Inst.knockdownPFX;
					PSM.Inst.PlayAt(pfx.particleType, step.actorValue.ActiveState.coord, delay: pfx.postEventDelay);
				}
			};

			if(step.v3iStep.Is(V3IStep.ShoveWithImpact) || step.v3iStep.Is(V3IStep.ThrowWithImpact))
			{
				// Compares the push direction (current coord to final node) with the avatar's
				// facing. A dot product of 0 or more counts as being hit from behind; for example,
				// facing +z and pushed toward +z gives a dot of 1, so hitInBack is true.
				var toGoalWithoutImpactNode = (Vector3)(step.GetLastV3I() - step.actorValue.ActiveState.coord);
				var dotDir = Vector3.Dot(toGoalWithoutImpactNode.normalized, step.actorValue.Avatar.Forward);
				var hitInBack = dotDir >= 0f;
				impactCallback = (AnimationEventType eventType) =>
				{
					if (eventType == AnimationEventType.AttackFrame)
					{
						var pfx = step.actorValue.Team.Is(Team.Player) ? CommonBase<CommonGraphics>.Inst.knockdownStartAutoPFX : CommonBase<CommonGraphics>.Inst.knockdownStartDecPFX;
						step.actorValue.Avatar.TryGetAnchorPoint(pfx.anchorPoint, out var spawnPoint);

						var offset = CommonBase<CommonGraphics>.Inst.knockdownImpactOffset;
						// The configured offset's z is mirrored when the hit comes from behind,
						// then rotated into the anchor's orientation before it is added to the
						// anchor position.
						offset.z = hitInBack ? -offset.z : offset.z;
						offset = spawnPoint.transform.rotation * offset;
						PSM.Inst.PlayAt(pfx.particleType, spawnPoint.position + offset, delay: pfx.postEventDelay);

						foreach (var nextStep in step.nextSteps)
						{
							// Steps already applied or already started are skipped, so the later
							// per-node trigger check cannot start them a second time from here.
							if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
							{
								nextStep.PlayAnim();
							}
						}
					}
				};
			}

			//If a pfx is hooked up
			if (step.animArgs.pfxData0.particleType != ParticleType.None)
			{
				// Plays at the action's target coord, raised by V3_UP_3_QUARTERS; this happens
				// only for involuntary moves.
				var worldPos = (Vector3)step.Action.targetCoord + Util.V3_UP_3_QUARTERS;
				step.animArgs.pfxData0.TryPlay(step.actorValue, out _, worldPos);
			}
		}

		//if this is a knockdown, install the anim callbacks
		if (step.v3iValue.Count == 2)
		{
			if (impactCallback != null)
			{
				step.actorValue.Avatar.AddCallbackToCurrentController(impactCallback);
			}
			if (landCallback != null)
			{
				step.actorValue.Avatar.AddCallbackToCurrentController(landCallback);
			}
		}

		//wait until the full movement "should have" started before applying
		while (step.actorValue.ActiveState.coord != step.v3iValue[0])
		{
			yield return null;
		}

		// Counts how often the final node appears in the path. For the path A,B,A,B the count is
		// 2, so the first arrival at B only decrements it and the step is applied on the second
		// arrival.
		int endNodeCount = 0;
		foreach (var node in step.v3iValue)
		{
			if (node == step.GetLastV3I())
			{
				endNodeCount++;
			}
		}
		yield return PlayActionCamIfBoolArg0(ActionCameraShot.Movement, step);

		// MoveOverGrid calls this lambda for each node entered. The lambda moves the actor's
		// logical node, starts nextSteps whose start trigger is now met and returns their waits.
		// The same list is returned each time, which is why it is cleared first.
		yield return step.actorValue.Avatar.MoveOverGrid(step.v3iValue, step.v3iStep,
			(coord) =>
			{
				waitWhiles.Clear();

				step.actorValue.SetNode(State.Active, coord);

				foreach (var nextStep in step.nextSteps)
				{
					if (nextStep.startTrigger.IsTriggered())
					{
						waitWhiles.Add(nextStep.PlayAnim());
					}
				}

				if (coord == step.GetLastV3I())
				{
					if(endNodeCount == 1)
					{
						if(step.v3iStep == V3IStep.ShoveWithImpact || step.v3iStep == V3IStep.ThrowWithImpact)
						{
							CamM.Inst.SetShakeTrauma(CameraShakeStrength.Quarter);
						}
						step.Apply(State.Active);
					}
					else
					{
						endNodeCount--;
					}
				}

				//install knockdown anim event hooks 1 node before we get there
				if (coord == step.v3iValue[Mathf.Max(step.v3iValue.Count - 2, 0)])
				{
					if (impactCallback != null)
					{
						step.actorValue.Avatar.AddCallbackToCurrentController(impactCallback);
					}
					if (landCallback != null)
					{
						step.actorValue.Avatar.AddCallbackToCurrentController(landCallback);
					}
				}

				return waitWhiles;
			});

		//clean up anim cbs
		if (impactCallback != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(impactCallback);
		}
		if (landCallback != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(landCallback);
		}

		//if no node has been entered after the move, then the end node has not been applied. 
		if (!step.IsApplied)
		{
			step.Apply(State.Active);
		}

		//If we end up in cover, play the related sfx
		if (step.actorValue.InAnyCover(State.Active))
		{
			CommonBase<CommonSounds>.Inst.enterCover.TryPlay();
		}
	}

	/// <summary>
	/// Plays a generic attack clip with a 10 second timeout. A single callback checks all four
	/// pfxData slots against each event, so several slots can fire on the same event; all of them
	/// spawn at the target coord raised by V3_UP_3_QUARTERS.
	/// </summary>
	[ActionAnim]
	public static IEnumerator Attack(ActionStep step)
	{
		var args = step.animArgs;
		var attackClip = args.animClipArg0;
		var attackFrameTrigger = new Trigger();

		step.AnimInstance.timeout = 10f;

		System.Action<AnimationEventType> pfxCallback = (AnimationEventType eventType) =>
		{
			if(eventType == args.pfxData0.eventType && args.pfxData0.particleType != ParticleType.None)
			{
				args.pfxData0.TryPlay(step.actorValue, out _, (Vector3)step.Action.targetCoord + Util.V3_UP_3_QUARTERS);
			}
			if (eventType == args.pfxData1.eventType && args.pfxData1.particleType != ParticleType.None)
			{
				args.pfxData1.TryPlay(step.actorValue, out _, (Vector3)step.Action.targetCoord + Util.V3_UP_3_QUARTERS);
			}
			if (eventType == args.pfxData2.eventType && args.pfxData2.particleType != ParticleType.None)
			{
				args.pfxData2.TryPlay(step.actorValue, out _, (Vector3)step.Action.targetCoord + Util.V3_UP_3_QUARTERS);
			}
			if (eventType == args.pfxData3.eventType && args.pfxData3.particleType != ParticleType.None)
			{
				args.pfxData3.TryPlay(step.actorValue, out _, (Vector3)step.Action.targetCoord + Util.V3_UP_3_QUARTERS);
			}
		};

		var waitForAnimation = step.actorValue.Avatar.Attack(args.vector3Arg0, step.Action.sourceCoord, attackClip, attackFrameTrigger, pfxCallback);

		// Waits for the trigger passed to Avatar.Attack, which marks the clip's attack frame.
		while (!attackFrameTrigger.IsTriggered)
		{
			yield return null;
		}

		//attack sound should "actually" play just before hit is resolved
		args.sfxEventArg0.TryPlay();

		// Applying at the attack frame lines the result up with the visible hit. Steps that wait
		// for AnimComplete are not started here, and the routine then waits for the whole
		// animation to finish.
		step.Apply(State.Active);

		foreach(var nextStep in step.nextSteps)
		{
			if (!nextStep.IsApplied && !nextStep.HasAnimStarted && nextStep.startTrigger.triggerType != ActionTrigger.TriggerType.AnimComplete)
			{
				nextStep.PlayAnim();
			}
		}

		yield return waitForAnimation;
	}

	/// <summary>
	/// Melee attack: the action camera plays only if the action kills, and the avatar turns toward
	/// actorArg0 first. Each effect callback is registered only if its slot has a particle (slots 0
	/// and 3 also accept an alternate particle), and each one is removed at the end.
	/// </summary>
	[ActionAnim]
	public static IEnumerator MeleeAttack(ActionStep step)
	{
		step.AnimInstance.timeout = 10f;
		var args = step.animArgs;

		yield return PlayActionCamIfBoolArg0(ActionCameraShot.Melee, step, true);

		if (step.animArgs.actorArg0 != null)
		{
			yield return step.actorValue.Avatar.LookAt(step.animArgs.actorArg0.ActiveState.coord);
		}
		// The fist anchor is captured by the sound callbacks and used for the impact sound
		// position.
		step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.MeleeAnchor, out var fist);

		System.Action<AnimationEventType> startSFXCallback = null;
		if(step.animArgs.sfxEventArg0.IsValid)
        {
			startSFXCallback = (AnimationEventType type) =>
			{
				if (type == AnimationEventType.StartFrame)
				{
					step.animArgs.sfxEventArg0.TryPlay(fist.position);
				}
			};
			step.actorValue.Avatar.AddCallbackToCurrentController(startSFXCallback);
		}

		System.Action<AnimationEventType> pfxCallback0 = null;
		if(args.pfxData0.particleType != ParticleType.None || args.pfxData0.altParticleType != ParticleType.None)
        {
			pfxCallback0 = (AnimationEventType type) =>
			{
				if (type == args.pfxData0.eventType)
				{
					args.pfxData0.TryPlay(step.actorValue, out _, Vector3X.zero, false, false, null, args.boolArg2);
				}
			};
			step.actorValue.Avatar.AddCallbackToCurrentController(pfxCallback0);
		}

		System.Action<AnimationEventType> pfxCallback1 = null;
		if (args.pfxData1.particleType != ParticleType.None)
		{
			pfxCallback1 = (AnimationEventType type) =>
			{
				if (type == args.pfxData1.eventType)
				{
					args.pfxData1.TryPlay(step.actorValue, out _, false);
				}
			};
			step.actorValue.Avatar.AddCallbackToCurrentController(pfxCallback1);
		}

		System.Action<AnimationEventType> pfxCallback2 = null;
		if (args.pfxData2.particleType != ParticleType.None)
		{
			pfxCallback2 = (AnimationEventType type) =>
			{
				if (type == args.pfxData2.eventType)
				{
					args.pfxData2.TryPlay(step.actorValue, out _, false);
				}
			};
			step.actorValue.Avatar.AddCallbackToCurrentController(pfxCallback2);
		}

		System.Action<AnimationEventType> pfxCallback3 = null;
		if (args.pfxData3.particleType != ParticleType.None || args.pfxData3.altParticleType != ParticleType.None)
		{
			pfxCallback3 = (AnimationEventType type) =>
			{
				if (type == args.pfxData3.eventType)
				{
					args.pfxData3.TryPlay(step.actorValue, out _, Vector3X.zero, false, false, null, args.boolArg2);
				}
			};
			step.actorValue.Avatar.AddCallbackToCurrentController(pfxCallback3);
		}



		// Falls back to MeleeAbility_Punch if the configured clip cannot play. It waits for the
		// attack frame, then plays the impact sound at the fist, shakes the camera and triggers an
		// environment reaction at vector3Arg0 converted to an integer coord.
		if (step.actorValue.Avatar.TryPlay(args.animClipArg0, out var attackAnimHandle, AnimClip.MeleeAbility_Punch))
		{
			while (attackAnimHandle.IsWaitingForEventOrEnd(AnimationEventType.AttackFrame))
			{
				yield return null;
			}
			step.animArgs.sfxEventArg1.TryPlay(fist.position);
			if (step.animArgs.cameraShakeArg0 != CameraShakeStrength.None)
			{
				CamM.Inst.SetShakeTrauma(step.animArgs.cameraShakeArg0);
			}
			GM.Inst.EM.TriggerEnvironmentReaction(step.animArgs.vector3Arg0.ToVector3Int(), EM.ReactionType.NodeHit, 0f);
		}

		// The step is applied even when no clip played; in that case the apply happens
		// immediately.
		step.Apply(State.Active);

		foreach(var nextStep in step.nextSteps)
		{
			if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
			{
				nextStep.PlayAnim();
			}
		}

		// The wait for the clip to finish happens only when a clip actually started.
		if(attackAnimHandle.IsValid)
        {
			yield return attackAnimHandle.IsDone();
		}

		//clean up anim cbs
		if (startSFXCallback != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(startSFXCallback);
		}
		if (pfxCallback0 != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(pfxCallback0);
		}
		if (pfxCallback1 != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(pfxCallback1);
		}
		if (pfxCallback2 != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(pfxCallback2);
		}
		if (pfxCallback3 != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(pfxCallback3);
		}
	}
	/// <summary>
	/// Multi-hit melee with a 5 second timeout. The step is applied only after the whole clip ends
	/// (or at once if no clip plays), unlike MeleeAttack, which applies at the first attack frame.
	/// </summary>
	[ActionAnim]
	public static IEnumerator MultiHitAttack(ActionStep step)
	{
		var args = step.animArgs;
		step.AnimInstance.timeout = 5f;
		step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.MeleeAnchor, out var fist);

		System.Action<AnimationEventType> startSFXCallback = null;
		if (step.animArgs.sfxEventArg0.IsValid)
        {
			startSFXCallback = (AnimationEventType type) =>
			{
				if (type == AnimationEventType.StartFrame)
				{
					args.sfxEventArg0.TryPlay(fist.position);
				}
			};
			step.actorValue.Avatar.AddCallbackToCurrentController(startSFXCallback);
		}

		bool hitPFXCalled = false;

		System.Action<AnimationEventType> pfx0Callback = null;
		if (args.pfxData0.particleType != ParticleType.None)
		{
			pfx0Callback = (AnimationEventType type) =>
			{
				if (type == args.pfxData0.eventType)
				{
					args.pfxData0.TryPlay(step.actorValue, out _, false);
				}
			};
			step.actorValue.Avatar.AddCallbackToCurrentController(pfx0Callback);
		}

		if (step.actorValue.Avatar.TryPlay(args.animClipArg0, out var attackAnimHandle, AnimClip.MeleeAbility_Punch))
		{
			// Uses at least one hit, so an intArg0 of 0 or less still waits for one attack frame.
			// With intArg0 = 3 it waits for AttackFrame events 1, 2 and 3.
			int numHitTriggers = Mathf.Max(1, step.animArgs.intArg0);

			// pfxData1 plays once, before the hits, half a unit above the avatar.
			if (args.pfxData1.particleType != ParticleType.None && !hitPFXCalled)
			{
				var worldPos = step.actorValue.Avatar.transform.position + Vector3.up * 0.5f;
				args.pfxData1.TryPlay(step.actorValue, out _, worldPos);
				hitPFXCalled = true;
			}

			for (var i = 1; i <= numHitTriggers; ++i)
			{
				while (attackAnimHandle.IsWaitingForEventOrEnd(AnimationEventType.AttackFrame, i))
				{
					yield return null;
				}
				foreach (var nextStep in step.nextSteps)
				{
					// Only steps triggered by AttackFired with this exact hit index start here;
					// the others are started after the step is applied.
					if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired && nextStep.startTrigger.triggerIndex == i)
					{
						nextStep.PlayAnim();
					}
				}
				args.sfxEventArg1.TryPlay(fist.position);
				CamM.Inst.SetShakeTrauma(args.cameraShakeArg0);
			}
			yield return attackAnimHandle.waitUntilDone;
		}

		step.Apply(State.Active);

		//clean up anim cbs
		if (startSFXCallback != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(startSFXCallback);
		}
		if (pfx0Callback != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(pfx0Callback);
		}

		foreach (var nextStep in step.nextSteps)
		{
			if (!nextStep.IsApplied && !nextStep.HasAnimStarted)
			{
				nextStep.PlayAnim();
			}
		}
	}
    /// <summary>
    /// Ranged attack: it picks a muzzle (falling back to the avatar's own transform), optionally
    /// swaps in a lean clip, then aims, fires the projectile effects, applies the step and waits
    /// for all chained steps to finish.
    /// </summary>
    [ActionAnim]
    public static IEnumerator RangedAttack(ActionStep step)
    {
		var args = step.animArgs;
		step.AnimInstance.timeout = 10f;
		Transform gunMuzzle = null;
		if(!step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.PrimaryGunMuzzleA, out gunMuzzle))
        {
			gunMuzzle = step.actorValue.Avatar.transform;
        }

		System.Action<AnimationEventType> startSFXCallback = null;
		if (step.animArgs.sfxEventArg0.IsValid)
        {
			startSFXCallback = (AnimationEventType type) =>
			{
				if (type == AnimationEventType.StartFrame)
				{
					step.animArgs.sfxEventArg0.TryPlay(gunMuzzle.position);
				}
			};
			step.actorValue.Avatar.AddCallbackToCurrentController(startSFXCallback);
		}

		// The as casts give null for avatars that are not TransformerAvatar; the turn-and-aim
		// block below then does not run.
		var transformerAvatar = step.actorValue.Avatar as TransformerAvatar;
		var targetAvatar = args.actorArg0?.Avatar as TransformerAvatar;

		var shootClip = args.animClipArg0;

		if(TryCalculateLeanClip(step, out var leanClip, out var leanLeft, out var leanCorner))
        {
			shootClip = leanClip;
        }

		if (transformerAvatar != null && args.actorArg0 != null)
		{
			args.sfxEventArg2.TryPlay();
			// A non-zero floatArg1 changes the target's animation speed; it is reset to 1 near the
			// end of the routine.
			if(args.floatArg1 != 0f && targetAvatar != null)
            {
				targetAvatar.TimeScale = args.floatArg1;
            }
			yield return PlayActionCamIfBoolArg0(ActionCameraShot.Ranged, step, true);

            // On AI turns the avatar turns using the active idle with a 5 second cap, refreshes
            // its idle for the ability, then waits the configured post-aim delay. Otherwise it
            // turns into the aim idle, or into the active idle if the ability's targeting
            // animation is not AimGun.
            if (GM.Inst.IsAITurn && step.actorValue.TryGetAttribute<AtAIBehaviour>(out var ai, State.Active) && step.animArgs.abilityArg0 != null)
            {
				yield return transformerAvatar.TurnToFaceCoordWait(args.actorArg0.transform.position, AnimClip.ActiveIdle_Loop, 0, timeOverride : 5f);
				step.actorValue.Avatar.RefreshIdle(0f, step.animArgs.abilityArg0, false, false);
				yield return new WaitForSeconds(CommonBase<CommonAI>.Inst.postAimDelay);

			}
            else
            {
				var turnIdleClip = AnimClip.AimIdle_Loop;
				if(step.Action.abilitySource != null && step.Action.abilitySource.TryGetStat(Ability.Stat.TargettingAnim, out TargettingAnim turnTargettingAnim) && turnTargettingAnim != TargettingAnim.AimGun)
				{
					turnIdleClip = AnimClip.ActiveIdle_Loop;
				}
				yield return transformerAvatar.TurnToFaceCoordWait(args.actorArg0.transform.position, turnIdleClip, 1, timeOverride : 10f);
			}
			while(CamM.Inst.IsCameraRequestingPause)
            {
				yield return null;
            }
		}

		if (step.actorValue.Avatar.TryPlay(shootClip, out var rangeShotHandle))
		{
			//Aim Gun at target
			float transitionTime = rangeShotHandle.GetClipLength();
			// The aim IK blends in over the time to the attack frame when the clip defines one,
			// and over the full clip length otherwise.
			if (step.actorValue.Avatar.TryGetAnimationEvent(shootClip, AnimationEventType.AttackFrame, out var unused))
			{
				transitionTime = unused.eventTime;
			}

			var attackPosition = args.vector3Arg0 + Util.V3_UP_3_QUARTERS;
			step.actorValue.Avatar.StartIK(Avatar.IKType.Aim, attackPosition, transitionTime);

			while (rangeShotHandle.IsWaitingForEventOrEnd(AnimationEventType.AttackFrame))
            {
				if (args.actorArg0 != null)
				{
					// The aim target is updated every frame so the aim follows a target that is
					// moving before the shot.
					step.actorValue.Avatar.UpdateIKTarget(Avatar.IKType.Aim, args.actorArg0.transform.position + Util.V3_UP_3_QUARTERS);
				}
				yield return null;
			}
			step.actorValue.Avatar.StopIK(Avatar.IKType.Aim, transitionTime);

			//Mainhand gun pfx (/projectile)
			step.animArgs.sfxEventArg1.TryPlay(gunMuzzle.position);
			Routine mainGunPFXRoutine = Routine.GetFreeGenericRoutine();
			Routine[] pfxRoutines = null;

			// boolArg1 runs a single multi-projectile effect routine. Otherwise one
			// single-projectile routine starts at each AttackFrame event in the clip.
			if (step.animArgs.boolArg1)
			{
				mainGunPFXRoutine.Start(MultiProjectilePFX(step, gunMuzzle));
			}
            else
            {
				if(step.actorValue.Avatar.TryGetAnimationInfo(shootClip, out var animInfo))
				{
					var maxAttackFrames = animInfo.GetNumberOfEventType(AnimationEventType.AttackFrame);
					pfxRoutines = new Routine[maxAttackFrames];

					var hasSecondMuzzle = step.actorValue.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.PrimaryGunMuzzleB, out var secondMuzzleXForm);

					for (var i = 0; i < maxAttackFrames; ++i)
					{
						//wait for projectile attack frame from anim clip,,
						while (rangeShotHandle.IsWaitingForEventOrEnd(AnimationEventType.AttackFrame, i + 1))
						{
							yield return null;
						}

						pfxRoutines[i] = Routine.GetFreeGenericRoutine();

						Transform overrideMuzzle = null;
						// With a second muzzle and no left lean, the odd-numbered shots use muzzle
						// B; for example, with 4 frames, shots 1 and 3 come from B and shots 2 and
						// 4 from the default muzzle.
						if(hasSecondMuzzle && (i + 1) % 2 != 0 && !leanLeft)
                        {
							overrideMuzzle = secondMuzzleXForm;
                        }

						var attackLocation = args.vector3Arg0 + Util.V3_UP_3_QUARTERS;

						pfxRoutines[i].Start(SingleProjectilePFX(step, gunMuzzle, attackLocation, overrideMuzzle));
					}
				}
            }

            // && binds tighter than ||, so the loop waits while the multi-projectile routine runs
            // or while the last per-shot routine runs; only the last per-shot routine is checked.
            while ((mainGunPFXRoutine?.IsRunning ?? false) || (pfxRoutines?.Length ?? 0) > 0 && pfxRoutines[pfxRoutines.Length - 1].IsRunning)
            {
				yield return null;
            }

			// The step is applied only after the projectile effects have finished.
			step.Apply(State.Active);

			foreach (var nextStep in step.nextSteps)
			{
				if (nextStep.startTrigger.triggerType == ActionTrigger.TriggerType.AttackFired)
				{
					nextStep.PlayAnim();
				}
			}
			// The idle after shooting follows the same AimGun rule used for the turn.
			var idleClip = AnimClip.AimIdle_Loop;
			if(step.Action.abilitySource != null && step.Action.abilitySource.TryGetStat(Ability.Stat.TargettingAnim, out TargettingAnim targettingAnim) && targettingAnim != TargettingAnim.AimGun)
            {
				idleClip = AnimClip.ActiveIdle_Loop;
			}
			transformerAvatar?.TrySetIdle(idleClip);
			yield return rangeShotHandle.waitUntilDone;
		}

		//clean up anim cbs
		if (startSFXCallback != null)
		{
			step.actorValue.Avatar.RemoveCallbackFromCurrentController(startSFXCallback);
		}

		if(targetAvatar != null)
		{
			targetAvatar.TimeScale = 1f;
		}

		// Unlike the other routines, this one waits for each nextStep in order, starting any that
		// have not started yet, so it does not finish until all chained steps have finished.
		foreach (var nextStep in step.nextSteps)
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

		// This applies the step when the shoot clip failed to play and the apply inside that
		// branch never ran.
		if (!step.IsApplied)
		{
			step.Apply(State.Active);
		}
	}
    #endregion
}
