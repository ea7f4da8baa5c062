/*
 * Runs a cinematic camera for a single action step. StartActionCamRoutine chooses a coroutine for
 * a ranged attack, a melee attack or a long move. Each coroutine uses grid-occupancy checks to
 * place the camera, then eases its rotation, position and FOV while the action plays. The routines
 * set IsRequestingActionPause for short reading windows, and fall back to ReturnMode when no
 * usable spot exists. OnActionStepApplied may add a brief slowdown during movement shots. Exit
 * undoes the shared state: callbacks, the running routine, overhead UI and the subject's panel
 * height.
 */
using Syvebex.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
public class ActionCam : CameraBehaviour {
	/// <summary>
	/// World y given to ranged and melee shot positions; it is also the x of the first melee
	/// offset.
	/// </summary>
	public const float ACTION_CAMERA_HEIGHT = 1.5f;
	public const float ACTION_FOV = 75;
	public const float ACTION_CAMERA_FAR_HEIGHT = 5;
	public const float ACTION_CAMERA_TAIL_HEIGHT = 1.25f;

	/// <summary>
	/// Pairs an actor with a callback registered on its avatar's current controller, so Exit can
	/// unregister it; a null actor makes removal do nothing.
	/// </summary>
	struct AnimationCallback {
		public Actor actor;
		public Action<AnimationEventType> callback;
		public void RemoveCallback () {
			if (actor != null) {
				actor.Avatar.RemoveCallbackFromCurrentController (callback);
			}
		}
	}

	/// <summary>
	/// Shot kinds that path evaluation assigns to runs of a path; MAX means no kind has been chosen
	/// yet.
	/// </summary>
	enum AltModeCamShot {
		Straight,
		Turn,
		MAX,
	}

	private List<AnimationCallback> activeCallbacks = new List<AnimationCallback> ();
	/// <summary>
	/// Reused buffer that the attack routines clear and refill with the victim before asking UIM to
	/// show only that overhead UI.
	/// </summary>
	private List<Actor> showOverheadUIForActors = new List<Actor> (4);
	/// <summary>
	/// Shared by both attack routines, which refill it with their candidate offsets before drawing
	/// from it.
	/// </summary>
	private RandomBag<Vector3> vector3Bag = new RandomBag<Vector3> ();

	/// <summary>
	/// Set only for movement shots; OnActionStepApplied reads it to decide whether significant
	/// steps slow time.
	/// </summary>
	private bool willSlowTimeForSignificantSteps;
	private Routine actionCamRoutine = new Routine(false);
	public override bool IsRunning { get { return actionCamRoutine.IsRunning; } }
	/// <summary>
	/// Actor whose overhead panel height is overridden for the shot; Exit resets that panel and
	/// clears this field.
	/// </summary>
	private Actor subject;
	/// <summary>
	/// Offsets in a frame whose +z points from attacker to victim (IsRelativePosClear rotates them
	/// into world space): behind-right and behind-left of the attacker, about 1.41 units away.
	/// </summary>
	List<Vector3> rangedShotPositionsLS = new List<Vector3> {
		new Vector3(1,0,-1),
		new Vector3(-1,0,-1),
	};
	/// <summary>
	/// Ahead-right and ahead-left of the attacker in the same attacker-to-victim frame, about 1.8
	/// units away.
	/// </summary>
	List<Vector3> meleeShotPositionsLS = new List<Vector3> {
		new Vector3(ACTION_CAMERA_HEIGHT,0,1),
		new Vector3(-1.5f,0,1),
	};

	/// <summary>
	/// Entry point for each shot; stops any previous shot first so two coroutines never drive the
	/// camera at once. When the step lacks the actors or path a case needs, no routine starts and
	/// subject stays null, so no panel is raised.
	/// </summary>
	public void StartActionCamRoutine(ActionCameraShot shot, ActionStep step) {
		GM.Inst.SetRandomSeed();
		willSlowTimeForSignificantSteps = false;
		actionCamRoutine.Stop(true);
		// Counts involuntary moves through the whole tree of following steps; for example four
		// shoves anywhere below this step skip the cinematic and return to ReturnMode.
		if(GetShoveCountInNextSteps(step) > 3) {
			CamM.Inst.SetCamMode(ReturnMode, true, true, true);
			return;
		}
		subject = null;
		CamM.Inst.FOV = ACTION_FOV;
		switch(shot) {
		case ActionCameraShot.Ranged:
			// The victim (actorArg0) becomes the subject, not the attacker.
			if(step.actorValue != null && step.animArgs.actorArg0 != null) {
				subject = step.animArgs.actorArg0;
				actionCamRoutine.Start(RangedAttackRoutine(step.actorValue, step.animArgs.actorArg0));
			} else { break; }
			break;
		case ActionCameraShot.Melee:
			if(step.actorValue != null && step.animArgs.actorArg0 != null) {
				subject = step.animArgs.actorArg0;
				actionCamRoutine.Start(MeleeAttackRoutine(step.actorValue, step.animArgs.actorArg0, step));
			} else { break; }
			break;
		case ActionCameraShot.Movement:
			// Only paths with more than three coordinates get a movement shot.
			if(step.actorValue != null && step.v3iValue != null && step.v3iValue.Count > 3) {
				willSlowTimeForSignificantSteps = true;
				var truck = Util.Is(step.v3iStep, V3IStep.Vehicle);
				// isFlying needs both a vehicle step and an active AbFlying ability.
				var isFlying = truck && step.actorValue.TryGetAbilityOfType(out AbFlying ab, State.Active);
				subject = step.actorValue;
				// Non-flying movers get the tail shot half the time; flying movers always get the
				// side shot.
				if(!isFlying && UnityEngine.Random.value >= 0.5f) {
					actionCamRoutine.Start(TailMoveRoutine(step.actorValue, step.v3iValue, isFlying));
				} else {
					actionCamRoutine.Start(DefaultMoveRoutine(step.actorValue, step.v3iValue, isFlying));
				}
			} else { break; }
			break;
		}
		if(subject != null && subject.TryGetOverheadUI(out UIActorOverheadPanel panel)) {
			panel.OverrideHeight(UIOverheadPanel.UIHeight.Action);
		}
	}

	/// <summary>
	/// Finds a clear spot behind the attacker and holds the action pause for one second while it
	/// turns toward the fight. It then releases the pause and pans toward the victim with a slight
	/// zoom, waits for all actions to finish, and lingers if the victim died.
	/// </summary>
	IEnumerator RangedAttackRoutine(Actor attacker, Actor victim) {
		IsRequestingActionPause = true;

		showOverheadUIForActors.Clear();
		showOverheadUIForActors.Add(victim);
		UIM.Inst.ShowOverheadUIOnlyOnActors(showOverheadUIForActors, false);

		// NULL_V3 is the "no spot found" sentinel tested after the search.
		Vector3 rangedShotPosWS = Util.NULL_V3;
		var vectorToEnemy = victim.transform.position - attacker.transform.position;
		vector3Bag.SetContents(rangedShotPositionsLS);
		// Records how the two actors sit left/right on the current screen so the new angle can
		// keep the same ordering and not flip the scene.
		bool isVictimLeft = IsSubjectOnLeftSS(attacker, victim);
		// A candidate needs an empty cell and clear sight to both actors. The last such candidate
		// is kept even when its side differs, so a matching side is preferred but not required.
		while(vector3Bag.BagCount > 0) {
			Vector3 pos;
			var relative = vector3Bag.Grab();
			if(IsRelativePosClear(attacker.transform.position, relative, vectorToEnemy, out pos) && IsSightClear(pos, victim.transform.position) && IsSightClear(pos, attacker.transform.position)) {
				rangedShotPosWS = pos;
				if(IsSubjectOnLeftWS(attacker, victim, rangedShotPosWS) == isVictimLeft) {
					break;
				}
			}
		}
	
		if(rangedShotPosWS == Util.NULL_V3) {
			IsRequestingActionPause = false;
			CamM.Inst.SetCamMode(ReturnMode, true, true, true);
			yield break;
		}

		rangedShotPosWS.y = ACTION_CAMERA_HEIGHT;
		CameraPosition = rangedShotPosWS;
		// The look target is a point 30% of the way from attacker to victim; it then eases to 40%
		// over one second and to 85% over the next two seconds.
		var lookAt = Vector3.Lerp(attacker.transform.position, victim.transform.position, 0.3f);
		CameraRotation = Quaternion.LookRotation(lookAt - rangedShotPosWS);

		float t = 0;
		float animTime = 1;
		Quaternion startRot = CameraRotation;
		while(t < animTime) {
			t += Time.deltaTime;
			float p = Syvebex.Common.MathfX.EaseInOutCurve(t / animTime);
			lookAt = Vector3.Lerp(attacker.transform.position, victim.transform.position, 0.4f);
			CameraRotation = Quaternion.Lerp(startRot, Quaternion.LookRotation(lookAt - rangedShotPosWS), p);
			yield return null;
		}

		IsRequestingActionPause = false;

		t = 0;
		animTime = 2f;
		startRot = CameraRotation;
		float startFOV = ACTION_FOV;
		var endFOV = 70;

		while(t < animTime) {
			t += Time.deltaTime;
			float p = Syvebex.Common.MathfX.EaseInOutCurve(t / animTime);
			lookAt = Vector3.Lerp(attacker.transform.position, victim.transform.position, 0.85f);
			CameraRotation = Quaternion.Lerp(startRot, Quaternion.LookRotation(lookAt - rangedShotPosWS), p);
			// FOV narrows from 75 to 70 during the pan.
			CamM.Inst.FOV = Mathf.Lerp(startFOV, endFOV, p);
			yield return null;
		}

		// Holds the shot until the main action and any injected actions have finished.
		while(GM.Inst.IsRunningAction || GM.Inst.IsProcessingInjectedActions) {
			yield return null;
		}
		// If the victim ended at 0 HP, lingers up to one extra second, cutting short when the
		// victim is destroyed or deactivated.
		if(victim != null && victim.TryGetAttribute(out AtHP hp, State.Active) && hp.HP == 0) {
			t = 0;
			animTime = 1f;
			while(t < animTime && (victim != null && victim.gameObject.activeInHierarchy)) {
				t += Time.deltaTime;
				yield return null;
			}
		}
	}

	/// <summary>
	/// Like the ranged shot, but it uses a start spot and an end spot beside the attacker. It turns
	/// toward the fight until the attack frame, then dollies from start to end while following the
	/// victim.
	/// </summary>
	IEnumerator MeleeAttackRoutine(Actor attacker, Actor victim, ActionStep step) {
		IsRequestingActionPause = true;

		showOverheadUIForActors.Clear();
		showOverheadUIForActors.Add(victim);
		UIM.Inst.ShowOverheadUIOnlyOnActors(showOverheadUIForActors, false);

		Vector3 meleeShotStartPosWS = Util.NULL_V3;
		Vector3 meleeShotEndPosWS = Util.NULL_V3;
		var vectorToEnemy = victim.transform.position - attacker.transform.position;
		vector3Bag.SetContents(meleeShotPositionsLS);
		bool isVictimLeft = IsSubjectOnLeftSS(attacker, victim);
		while(vector3Bag.BagCount > 0) {
			Vector3 posStart;
			Vector3 posEnd;
			var relative = vector3Bag.Grab();
			// The end spot applies the same offset from a point one unit toward the victim, so the
			// dolly moves with the attack direction; both cells must be free of active actors.
			if(IsRelativePosClear(attacker.transform.position, relative, vectorToEnemy, out posStart) && IsRelativePosClear(attacker.transform.position + vectorToEnemy.normalized, relative, vectorToEnemy, out posEnd)) {
				meleeShotStartPosWS = posStart;
				meleeShotEndPosWS = posEnd;
				if(IsSubjectOnLeftWS(attacker, victim, posStart) == isVictimLeft) {
					break;
				}
			}
		}

		if(meleeShotStartPosWS == Util.NULL_V3 || meleeShotEndPosWS == Util.NULL_V3) {
			IsRequestingActionPause = false;
			CamM.Inst.SetCamMode(ReturnMode, true, true, true);
			yield break;
		}

		meleeShotStartPosWS.y = ACTION_CAMERA_HEIGHT;
		meleeShotEndPosWS.y = ACTION_CAMERA_HEIGHT;
		CameraPosition = meleeShotStartPosWS;
		var lookAt = Vector3.Lerp(attacker.transform.position, victim.transform.position, 0.3f);
		lookAt += Util.V3_UP_3_QUARTERS;
		CameraRotation = Quaternion.LookRotation(lookAt - meleeShotStartPosWS);
		
		float t = 0;
		// The pause lasts 0.5 s. The turn phase runs 0.5 s plus any attack-frame time past 0.5;
		// for example, an attack event at 0.8 gives animTime 0.8, so 0.3 s of the swing plays
		// before the dolly.
		float stopPauseTime = 0.5f;
		float animTime = stopPauseTime;

		Quaternion startRot = CameraRotation;
		if(step.actorValue.Avatar.TryGetAnimationInfo(step.animArgs.animClipArg0, out AnimationInfo info)) {
			if(info.TryGetAnimationEvent(AnimationEventType.AttackFrame, out AnimationEvent attackEvent)) {
				animTime += Mathf.Clamp(attackEvent.eventTime - 0.5f, 0, float.MaxValue);
			}
		}
		while(t < animTime) {
			t += Time.deltaTime;
			float p = Syvebex.Common.MathfX.EaseInOutCurve(t / animTime);
			lookAt = Vector3.Lerp(attacker.transform.position, victim.transform.position, 0.4f);
			lookAt += Util.V3_UP_3_QUARTERS;
			CameraRotation = Quaternion.Lerp(startRot, Quaternion.LookRotation(lookAt - meleeShotStartPosWS), p);
			// The pause is lifted partway through the turn so the attack animation starts before
			// the camera settles.
			if(IsRequestingActionPause && t >= stopPauseTime) {
				IsRequestingActionPause = false;
			}
			yield return null;
		}

		IsRequestingActionPause = false;

		t = 0;
		animTime = 1;
		startRot = CameraRotation;
		var lastTargetPos = victim.transform.position;
		// During the one-second dolly, the end spot shifts by however far the victim moved this
		// frame, for example one cell of knockback. The shift is skipped when that cell holds an
		// active actor.
		while(t < animTime) {
			t += Time.deltaTime;
			var newTargetPos = meleeShotEndPosWS + (victim.transform.position - lastTargetPos);
			if(GM.Inst.Grid.GetActorsAtCoord(State.Active, newTargetPos.ToVector3Int()).Count == 0) {
				meleeShotEndPosWS = newTargetPos;
			}
			lastTargetPos = victim.transform.position;
			CameraPosition = Vector3.Lerp(meleeShotStartPosWS, meleeShotEndPosWS, Syvebex.Common.MathfX.EaseInOutCurve(t / animTime));
			// The look target sits 75% of the way toward the victim, raised by V3_UP_3_QUARTERS
			// like the earlier targets.
			lookAt = Vector3.Lerp(attacker.transform.position, victim.transform.position, 0.75f);
			lookAt += Util.V3_UP_3_QUARTERS;
			CameraRotation = Quaternion.Lerp(startRot, Quaternion.LookRotation(lookAt - CameraPosition), Syvebex.Common.MathfX.EaseInOutCurve(t / animTime));
			yield return null;
		}

		while(GM.Inst.IsRunningAction || GM.Inst.IsProcessingInjectedActions) {
			yield return null;
		}
		if(victim != null && victim.TryGetAttribute(out AtHP hp, State.Active) && hp.HP == 0) {
			t = 0;
			animTime = 1f;
			while(t < animTime && (victim != null && victim.gameObject.activeInHierarchy)) {
				t += Time.deltaTime;
				yield return null;
			}
		}
	}

	/// <summary>
	/// Places the camera 1.45 units behind the mover along the first path step, looking slightly
	/// down, and pauses 0.5 s. It then chases the mover's anchor each frame while avoiding
	/// geometry, and finally settles for two seconds with the pause requested.
	/// </summary>
	IEnumerator TailMoveRoutine(Actor mover, List<Vector3Int> path, bool isFlying) {
		UIM.Inst.ShowOverheadUIOnAllExceptActor(mover, false);
		float lookDownMag = -0.25f;
		float cameraMoverDist = 1.45f;
		// Reads path[1], so it needs at least two coordinates; StartActionCamRoutine only starts
		// this routine for paths longer than three.
		var lookDir = (Vector3)path[1] - (Vector3)path[0];
		lookDir.y = lookDownMag;
		// Uses the vehicle root when it exists and is active, otherwise the actor's own transform.
		var moverAnchor = mover.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRoot, out Transform t) && t.gameObject.activeInHierarchy ? t : mover.transform;
		var baseCameraPos = (moverAnchor.position - lookDir.normalized * cameraMoverDist).RepY(ACTION_CAMERA_TAIL_HEIGHT);
		// If actors block the line behind the mover, the direction is flipped, so the camera sits
		// ahead of the mover and looks back at it.
		if(!IsSightClear(baseCameraPos, mover.transform.position)) {
			lookDir = (Vector3)path[0] - (Vector3)path[1];
			lookDir.y = lookDownMag;
			baseCameraPos = (moverAnchor.position - lookDir.normalized * cameraMoverDist).RepY(ACTION_CAMERA_TAIL_HEIGHT);
		}
		CameraPosition = baseCameraPos;
		CameraRotation = Quaternion.LookRotation(lookDir);
		IsRequestingActionPause = true;
		float readTime = 0.5f;
		while(readTime >= 0) {
			readTime -= Time.deltaTime;
			yield return null;
		}
		IsRequestingActionPause = false;
		// Hold here until the avatar actually starts moving, or the action ends, so the follow
		// loop below does not end at once.
		while(!mover.Avatar.IsMoving && GM.Inst.IsRunningAction) {
			yield return null;
		}

		// Distance the camera is pushed forward along lookDir to keep out of scenery; it grows on
		// collision and relaxes back toward 0.
		float collisionZoom = 0;
		while(mover.Avatar.IsMoving) {
			// 5 * deltaTime is the per-frame smoothing fraction, roughly 0.083 at 60 fps.
			float lerpWeight = 5 * Time.deltaTime;
			moverAnchor = mover.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRoot, out t) && t.gameObject.activeInHierarchy ? t : mover.transform;
			lookDir = moverAnchor.forward;
			lookDir.y = lookDownMag;
			baseCameraPos = (moverAnchor.position - lookDir.normalized * cameraMoverDist).RepY(ACTION_CAMERA_TAIL_HEIGHT);
			CameraPosition = Vector3.Lerp(CameraPosition, baseCameraPos + lookDir.normalized * collisionZoom, lerpWeight);
			CameraRotation = Quaternion.Slerp(CameraRotation, Quaternion.LookRotation(lookDir), lerpWeight);
			// While colliding, the zoom grows 0.01 at a time for up to 100 tries, at most one unit
			// per frame, until a 0.15-radius test passes.
			if(DM.Inst.IsCameraColliding && GameCam.WillCameraCollideWithEnvironment(CameraPosition, 0.15f)) {
				var maxLoop = 100;
				Vector3 cameraPos;
				do {
					--maxLoop;
					collisionZoom += 0.01f;
					cameraPos = baseCameraPos + lookDir.normalized * collisionZoom;
				} while(GameCam.WillCameraCollideWithEnvironment(cameraPos, 0.15f) && maxLoop > 0);
				CameraPosition = Vector3.Lerp(CameraPosition, cameraPos, 5 * Time.deltaTime);
			} else {
				// Lets the zoom relax toward 0, but keeps the previous value when the relaxed spot
				// would hit scenery under the wider 0.25 test.
				var ogZoom = collisionZoom;
				collisionZoom = Mathf.Lerp(collisionZoom, 0, 5 * Time.deltaTime);
				var testPos = Vector3.Lerp(CameraPosition, baseCameraPos + lookDir.normalized * collisionZoom, lerpWeight);
				if(GameCam.WillCameraCollideWithEnvironment(testPos, 0.25f)) {
					collisionZoom = ogZoom;
				}
			}
			yield return null;
		}

		// After the mover stops, eases back to the last unzoomed pose for two seconds with the
		// pause requested.
		readTime = 2;
		IsRequestingActionPause = true;
		while(readTime >= 0) {
			float lerpWeight = 5 * Time.deltaTime;
			readTime -= Time.deltaTime;
			CameraPosition = Vector3.Lerp(CameraPosition, baseCameraPos, lerpWeight);
			CameraRotation = Quaternion.Slerp(CameraRotation, Quaternion.LookRotation(lookDir), lerpWeight);
			yield return null;
		}
		IsRequestingActionPause = false;

	}

	/// <summary>
	/// Splits the path into shots of up to ten nodes. Each shot views the segment midpoint from one
	/// side, zooms in toward the mover at first and pulls back as it travels. After the path is
	/// finished the camera holds for two seconds.
	/// </summary>
	IEnumerator DefaultMoveRoutine(Actor mover, List<Vector3Int> path, bool isFlying) {
		UIM.Inst.ShowOverheadUIOnAllExceptActor(mover, false);
		float moverHeight = isFlying ? 2 : 0.25f;
		float startZoom = isFlying ? 0.35f : 0.5f;
		// Both branches give 0.1, used once a shot has to move to the far, high position.
		float farStartZoom = isFlying ? 0.1f : 0.1f;
		int shotIdxDist = 10;
		var shotCloseXZDistRange = isFlying ? new Vector2(1.5f, 2) : new Vector2(1.25f, 2);
		// The side is picked once, so every shot of this move views from the same side.
		var leftToRight = UnityEngine.Random.value >= 0.5f;
		var pausedForInitialRead = false;
		var baseCamPosWS = CameraPosition;
		Vector3 targetForward = default(Vector3);
		Vector3 targetPosWS = default(Vector3);
		var moverAnchor = mover.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRoot, out Transform anchor) && anchor.gameObject.activeInHierarchy ? anchor : mover.transform;
		while(mover.ActiveState.coord != path.Last() && GM.Inst.IsRunningAction) {
			{
				int shotStartIdx;
				var shotStartNode = mover.ActiveState.coord;
				if(!path.TryFindIndex(shotStartNode, out shotStartIdx)) {
					Debug.LogError(string.Format("ActionCam Failed to find {0} in path for Actor {1}", shotStartNode, mover.name));
				}
				// The end node is up to ten nodes ahead. When fewer than ten nodes would remain
				// after it, the shot runs to the path end instead; for example, on a 15-node path
				// starting at index 0, index 10 leaves 5, so the end becomes index 14.
				var shotEndNode = path[Math.Min(shotStartIdx + shotIdxDist, path.Count - 1)];
				int shotEndIdx;
				if(path.TryFindIndex(shotEndNode, out shotEndIdx) && path.Count - shotEndIdx < shotIdxDist) {
					shotEndNode = path.Last();
				}
				var shotTarget = Vector3.Lerp(shotStartNode, shotEndNode, 0.5f);
				var shotPosition = shotTarget;
				var vectorShot = (Vector3)shotEndNode - (Vector3)shotStartNode;
				// Turns the segment direction 90° about y to get the sideways direction the camera
				// is offset along.
				vectorShot = Quaternion.Euler(0, leftToRight ? 90 : -90, 0) * vectorShot;
				vectorShot.Normalize();
				shotPosition += vectorShot * UnityEngine.Random.Range(shotCloseXZDistRange.x, shotCloseXZDistRange.y);
				shotPosition.y = isFlying ? 5 : ACTION_CAMERA_HEIGHT;
				// If actors block sight to the start, middle or end, the camera steps out another
				// 1.25–2 units and rises to y 5. startZoom drops to farStartZoom for this shot and
				// every later shot of the move.
				if(
					!IsSightClear(shotPosition, shotStartNode) ||
					!IsSightClear(shotPosition, shotTarget) ||
					!IsSightClear(shotPosition, shotEndNode)
				) {
					shotPosition += vectorShot * UnityEngine.Random.Range(shotCloseXZDistRange.x, shotCloseXZDistRange.y);
					shotPosition.y = 5;
					startZoom = farStartZoom;
				}

				baseCamPosWS = CameraPosition = shotPosition;
				targetPosWS = moverAnchor.position;
				targetForward = targetPosWS - baseCamPosWS;
				// startZoom is a fraction of the camera-to-mover vector; with 0.5 and the mover 4
				// units away, the camera starts 2 units in from its base.
				CameraPosition = shotPosition + targetForward * startZoom;
				CameraRotation = Quaternion.LookRotation(targetForward);
				IsRequestingActionPause = true;
				while(mover.ActiveState.coord != shotEndNode && GM.Inst.IsRunningAction) {
					moverAnchor = mover.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRoot, out anchor) && anchor.gameObject.activeInHierarchy ? anchor : mover.transform;
					float targetZoom = 0;
					float d = Vector3.Distance(shotStartNode, moverAnchor.transform.position);
					{//zoom in
						// The zoom target shrinks from the full start zoom as Percent(0, 4, d)
						// rises with the mover's distance from the shot's start node.
						targetZoom = (1 - MathfX.Percent(0, 4, d)) * (targetForward.magnitude * startZoom);
					}
					targetPosWS = moverAnchor.position;
					LerpLookAtTarget(ref targetForward, targetPosWS.RepY(moverHeight), baseCamPosWS, targetZoom);
					yield return null;
					// The first time only, holds a 0.5 s pause so the shot can be read; after
					// that, it just tracks the mover until it moves.
					while((!mover.Avatar.IsMoving || !pausedForInitialRead) && GM.Inst.IsRunningAction) {
						if(!pausedForInitialRead) {
							IsRequestingActionPause = true;
							float initialPause = 0.5f;
							while(initialPause >= 0) {
								initialPause -= Time.deltaTime;
								LerpLookAtTarget(ref targetForward, targetPosWS.RepY(moverHeight), baseCamPosWS, targetZoom);
								yield return null;
							}
							IsRequestingActionPause = false;
							pausedForInitialRead = true;
						}
						moverAnchor = mover.Avatar.TryGetAnchorPoint(Avatar.AnchorPoint.VehicleRoot, out anchor) && anchor.gameObject.activeInHierarchy ? anchor : mover.transform;
						LerpLookAtTarget(ref targetForward, targetPosWS.RepY(moverHeight), baseCamPosWS, targetZoom);
						yield return null;
					}
				}
			}
		}
		// The final hang uses zoom 0, so the camera drifts back to its base spot.
		float hangTime = 2;

		IsRequestingActionPause = true;
		while(hangTime >= 0 && GM.Inst.IsRunningAction) {
			hangTime -= Time.deltaTime;
			LerpLookAtTarget(ref targetForward, targetPosWS.RepY(moverHeight), baseCamPosWS, 0);
			yield return null;
		}
		IsRequestingActionPause = false;
	}

	/// <summary>
	/// Smooths the look direction toward the target at 15 * deltaTime and moves the camera along
	/// it. Its distance from baseCamPosWS closes 5% of the gap to targetZoom per call. Callers keep
	/// targetForward between frames through the ref parameter.
	/// </summary>
	void LerpLookAtTarget(ref Vector3 targetForward, Vector3 targetPosWS, Vector3 baseCamPosWS, float targetZoom, float lerpWeight = 5) {
		var ogPos = CameraPosition;
		targetForward = Vector3.Lerp(targetForward, targetPosWS - CameraPosition, Time.deltaTime * 15);
		CameraRotation = Quaternion.LookRotation(targetForward);
		var camDist = Vector3.Distance(CameraPosition, baseCamPosWS);
		CameraPosition = baseCamPosWS + targetForward.normalized * (Mathf.Lerp(camDist, targetZoom, 0.05f));
		// On collision, the zoom is walked back 0.05 per try, up to 100 tries, until the spot
		// clears. The camera then moves toward that spot from the pre-call position.
		if(DM.Inst.IsCameraColliding && GameCam.WillCameraCollideWithEnvironment(CameraPosition, 0.05f)) {
			Vector3 camPos = CameraPosition;
			var maxLoop = 100;
			do {
				--maxLoop;
				camPos = baseCamPosWS + targetForward.normalized * targetZoom;
				targetZoom -= 0.05f;
			} while(GameCam.WillCameraCollideWithEnvironment(camPos, 0.05f) && maxLoop > 0);
			CameraPosition = Vector3.Lerp(ogPos, camPos, 15 * Time.deltaTime);
		}
	}

	/// <summary>
	/// Labels runs of the path as straight or turning, building a list of cut coordinates and shot
	/// kinds. It then places the camera beyond each cut coordinate, 5 units up, and turns toward
	/// the actor until the actor reaches it.
	/// </summary>
	IEnumerator AltModePathEvaluationRoutine(ActionStep step) {
		IsRequestingActionPause = true;
		var path = step.v3iValue;
		var actor = step.actorValue;
		List<Dir> dirs = new List<Dir>();
		List<Vector3Int> coordList = new List<Vector3Int>();
		List<AltModeCamShot> shotList = new List<AltModeCamShot>();

		// dirs gets one entry per step; dirs[i-1] is the turn taken on the step into path[i],
		// relative to the step before it. The first entry compares the first step with itself.
		var lastDir = path[1] - path[0];
		for(int i = 1 ; i < path.Count ; i++) {
			var dir = path[i] - path[i - 1];
			dirs.Add(Util.GetRelativeDir(lastDir, dir));
			lastDir = dir;
		}

		const float closeZoom = 4;
		const float farZoom = 2;
		var lastShotType = AltModeCamShot.MAX;
		// A cut is recorded only when the run kind changes, with the kind being left; the first
		// run only sets lastShotType. Zig-zags of Left/Right (with an optional trailing Up) are
		// skipped so they count as a single turning run.
		for(int i = 1 ; i < path.Count ; i++) {
			if(IsPatternComingUp(dirs, i - 1, int.MaxValue, Dir.Up, Dir.Left) || IsPatternComingUp(dirs, i - 1, int.MaxValue, Dir.Up, Dir.Right)) {
				if(lastShotType == AltModeCamShot.MAX) {
					lastShotType = AltModeCamShot.Turn;
				} else if(lastShotType != AltModeCamShot.Turn) {
					coordList.Add(path[i]);
					shotList.Add(AltModeCamShot.Straight);
					lastShotType = AltModeCamShot.Turn;
				}
				if(IsPatternComingUp(dirs, i - 1, int.MaxValue, Dir.Up, Dir.Left, Dir.Up) || IsPatternComingUp(dirs, i - 1, int.MaxValue, Dir.Up, Dir.Right, Dir.Up)) {
					i += 1;
				}
				i += 1;
				while(IsPatternComingUp(dirs, i - 1, int.MaxValue, Dir.Left, Dir.Right) || IsPatternComingUp(dirs, i - 1, int.MaxValue, Dir.Right, Dir.Left)) {
					if(IsPatternComingUp(dirs, i - 1, int.MaxValue, Dir.Left, Dir.Right, Dir.Up) || IsPatternComingUp(dirs, i - 1, int.MaxValue, Dir.Right, Dir.Left, Dir.Up)) {
						i += 1;
					}
					i += 1;
				}
			} else if(IsPatternComingUp(dirs, i - 1, int.MaxValue, Dir.Up)) {
				if(lastShotType == AltModeCamShot.MAX) {
					lastShotType = AltModeCamShot.Straight;
				} else if(lastShotType != AltModeCamShot.Straight) {
					coordList.Add(path[i]);
					shotList.Add(AltModeCamShot.Turn);
					lastShotType = AltModeCamShot.Straight;
				}
			}
		}
		coordList.Add(path[path.Count - 1]);
		shotList.Add(lastShotType);

		IsRequestingActionPause = false;

		var actorXForm = actor.transform;
		var initialActorPosition = actorXForm.position;
		for(int i = 0 ; i < coordList.Count ; i++) {
			var coord = coordList[i];
			var shotType = shotList[i];
			var actorGridCoord = actor.ActiveState.coord;
			var camOffsetDir = (Vector3)(coord - actorGridCoord);
			Vector3 camOffsetPos = coord;
			// Straight shots use zoom 4 and turn shots zoom 2. The offset points from the actor's
			// current cell through the cut coordinate, so the camera sits beyond it looking back.
			var zoom = shotType == AltModeCamShot.Straight ? closeZoom : farZoom;
			camOffsetPos += camOffsetDir.normalized * zoom + Vector3.up * 5;
			CameraPosition = camOffsetPos;
			CameraRotation = Quaternion.LookRotation(actorXForm.position - CameraPosition);
			// Compares with the routine's starting position, so only the first shot actually waits
			// here.
			while(actor.transform.position == initialActorPosition) {
				//wait until the actor is in position
				yield return null;
			}
			while(actor.ActiveState.coord != coord) {
				var targetForward = actorXForm.position - CameraPosition;
				// Turns at most 45° per second toward the actor.
				CameraRotation = Quaternion.RotateTowards(CameraRotation, Quaternion.LookRotation(targetForward), 45 * Time.deltaTime);
				yield return null;
			}
		}
	}

	/// <summary>
	/// True only when the whole dirs sequence matches pathDirs starting at pathIdx. It returns
	/// false on a negative index, on running off the end, or on reaching pathExitIdx. For example,
	/// [Up, Left, Up] matches (Up, Left) at index 0 but not at index 2. Callers pass int.MaxValue
	/// to mean no exit index.
	/// </summary>
	bool IsPatternComingUp(List<Dir> pathDirs, int pathIdx, int pathExitIdx, params Dir[] dirs) {
		int i = 0;
		for(; pathIdx >= 0 && pathIdx < pathDirs.Count && i < dirs.Length ; pathIdx++, i++) {
			if(pathDirs[pathIdx] != dirs[i] || pathExitIdx == pathIdx) {
				return false;
			}
		}
		if(i == dirs.Length) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Rotates relativeForward by the angle between +z and the local offset and scales it to the
	/// offset's length. For example, attacker at the origin, victim at (0,0,3) and offset (1,0,-1)
	/// give (1,0,-1). The spot counts as clear when no active actor occupies that cell.
	/// </summary>
	bool IsRelativePosClear(Vector3 originWS, Vector3 relativePosLS, Vector3 relativeForward, out Vector3 relativePosWS) {
		relativePosWS = originWS + ((Quaternion.FromToRotation(Vector3.forward, relativePosLS) * relativeForward).normalized * relativePosLS.magnitude);
		return GM.Inst.Grid.GetActorsAtCoord(State.Active, relativePosWS.ToVector3Int()).Count == 0;
	}

	//using screen space
	bool IsSubjectOnLeftSS(Actor subject, Actor relativeTo) {
		// Uses the camera as it is now, before the cut.
		var subWSP = CamM.Inst.WorldToScreenPoint(subject.transform.position);
		var relWSP = CamM.Inst.WorldToScreenPoint(relativeTo.transform.position);
		return subWSP.x < relWSP.x;
	}

	//using world space
	bool IsSubjectOnLeftWS(Actor subject, Actor relativeTo, Vector3 cameraPosWS) {
		var subWSP = subject.transform.position;
		var relWSP = relativeTo.transform.position;
		// Viewed from cameraPosWS, a negative signed angle about up means subject lies left of
		// relativeTo, the same relation the screen-space check tests.
		return Vector3.SignedAngle(relWSP - cameraPosWS, subWSP - cameraPosWS, Vector3.up) < 0;
	}

	/// <summary>
	/// Flattens both points and walks from start toward end in half-unit steps. It returns false as
	/// soon as a cell other than the end cell holds an active actor, and true when it reaches the
	/// end cell or runs out of steps.
	/// </summary>
	bool IsSightClear(Vector3 start, Vector3 end) {
		int maxLoopIterations = 200;//avoid infinite loops
		start.y = 0;
		end.y = 0;
		var t = start;
		var dir = end - start;
		dir.Normalize();
		dir *= 0.5f;
		var endCoord = end.ToVector3Int();
		var gridPos = start.ToVector3Int();
		do {
			gridPos = t.ToVector3Int();
			if(gridPos != endCoord && GM.Inst.Grid.GetActorsAtCoord(State.Active, gridPos).Count != 0) {
				return false;
			}
			t += dir;
			--maxLoopIterations;
		} while(gridPos != endCoord && maxLoopIterations > 0);
		return true;
	}

	/// <summary>
	/// Steps that change HP visibly, draw HP changes, move actors involuntarily or add an ability
	/// instance count as significant.
	/// </summary>
	bool IsStepSignificant(ActionStep step) {
		if(
			(step.intStep == IntStep.ModifyHP && step.visualStep != VisualStep.IgnoreVisualStep) ||
			step.visualStep == VisualStep.DrawModifyHP ||
			Util.Is(step.v3iStep, V3IStep.InvoluntaryMovement) ||
			step.abilityStep == AbilityStep.AddAnInstanceToActor
			) {
			return true;
		}

		return false;
	}

	/// <summary>
	/// Recurses depth-first through every following step, adding one for each involuntary movement
	/// found at any depth.
	/// </summary>
	int GetShoveCountInNextSteps(ActionStep step) {
		var shoveCount = 0;
		foreach(var s in step.nextSteps) {
			if(Util.Is(s.v3iStep, V3IStep.InvoluntaryMovement)) {
				++shoveCount;
			}
			if(s.nextSteps.Count > 0) {
				shoveCount += GetShoveCountInNextSteps(s);
			}
		}
		return shoveCount;
	}

	public override void OnLMAwake() {
	}

	public override void Enter() {
		UIM.Inst.RefreshUIForTeam(Team.None, false);
	}

	/// <summary>
	/// Undoes everything a shot may have changed: overhead UI, registered callbacks, the pause
	/// request, the running routine and the subject's panel height.
	/// </summary>
	public override void Exit() {
		UIM.Inst.ShowAllOverheadUI(true, false);
		foreach(var callback in activeCallbacks) {
			callback.RemoveCallback();
		}
		activeCallbacks.Clear();
		IsRequestingActionPause = false;
		actionCamRoutine.Stop(true);
		if(subject != null && subject.TryGetOverheadUI(out UIActorOverheadPanel panel)) {
			panel.ResetHeight();
		}
		subject = null;
	}

	public override void UpdateBehaviour() { }

	public override void OnActionStepApplied(ActionStep step) {
		if(IsRunning) {
			// Slowdown only applies while a shot is running and only for movement shots.
			if(willSlowTimeForSignificantSteps && IsStepSignificant(step)) {
				slowTimeRoutine.Start(SlowTimeAnim(1.0f));
			}
		}
	}

	Routine slowTimeRoutine = new Routine(false);
	/// <summary>
	/// Sets the camera-owned time scale to 0.5 and holds it for timer unscaled seconds, or until
	/// the shot ends. It then ramps back to 1 over 0.15 s. Unscaled time is used so the slowdown
	/// does not stretch its own timing.
	/// </summary>
	IEnumerator SlowTimeAnim(float timer) {
		var endTimeScale = 0.5f;
		var t = 0f;
		var animTime = 0.15f;
		TM.Inst.SetTimeScale(endTimeScale, TM.TimeScaleOwner.Camera);
		while(timer >= 0 && IsRunning) {
			timer -= Time.unscaledDeltaTime;
			yield return null;
		}
		t = 0;
		while(t < animTime) {
			t += Time.unscaledDeltaTime;
			TM.Inst.SetTimeScale(Mathf.Lerp(endTimeScale, 1, t / animTime), TM.TimeScaleOwner.Camera);
			yield return null;
		}
		TM.Inst.SetTimeScale(1, TM.TimeScaleOwner.Camera);
	}

}
