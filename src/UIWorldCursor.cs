/*
 * Moves a grid cursor from mouse or joypad input and tracks the selected node and coordinate.
 * LateUpdate picks an input path by controller type. Each path then behaves according to
 * targetMode, set through SetTargetMode: free modes follow the nearest node, and Cardinal snaps
 * between a supplied list of coordinates. Writing CurrentCoordSelection plays a sound and trips
 * NewCoordSelected only when the value changes. The shake animation calls back into
 * SetCursorShakeOffset, which offsets the cursor and tints it. OnLMAwake must run first.
 */
using System;
using System.Collections.Generic;
using Syvebex.Common;
using UnityEngine;
using UnityEngine.UI;

public class UIWorldCursor : MonoBehaviour {
	public enum NodeSelectionState{
		Accessible,
		Attackable,
		SelectableAlly,
		Inaccessible
	}

	public enum CursorType{
		Standard,
		Crosshair
	}



	/// Serialize Setup
	///////////////////////////////////////////////////////////////////////////
	[SerializeField]
	private Material cursorMat;
	[SerializeField]
	private Material cursorBackgroundMat;
	/// <summary>
	/// Backing field; write it through CurrentCoordSelection so the sound and trigger fire.
	/// </summary>
	private Vector3Int currentCoordSelection;
	public GameObject cursorObject;
	public GameObject defaultCursor;
	public GameObject attackCursor;
	[SerializeField]
	private Transform nodeSelection;
	private SpriteRenderer nodeSelectionRenderer;
	[SerializeField]
	private Sprite spriteAccessibleNode;
	[SerializeField]
	private Sprite spriteAttackableNode;
	[SerializeField]
	private Sprite spriteAllyNode;
	private float transitionAnimTime = 0.15f;
	/// <summary>
	/// Runs from 0 to 1 during a shake. Its callback, registered in OnLMAwake, is
	/// SetCursorShakeOffset.
	/// </summary>
	private AnimValue<float> shakeCursorAnim = new AnimValue<float>(null);

	// Other
	///////////////////////////////////////////////////////////////////////////
	private TargetMode targetMode = new TargetMode();
	/// <summary>
	/// Index into targetCoords of the coordinate currently chosen in Cardinal mode.
	/// </summary>
	private int currentTargetIdx = 0;
	/// <summary>
	/// The horizontal plane at y = 0 that mouse rays are cast onto.
	/// </summary>
	private Plane zeroUpPlane;

	private bool movingJoystickCursor = false;
	private Vector3 startMovingPos;
	/// <summary>
	/// In free modes this is how long the stick has been held. In Cardinal mode it is the repeat
	/// delay between steps.
	/// </summary>
	private float moveCursorTimer = 0f;
	private List<Vector3Int> targetCoords = new List<Vector3Int>();
	/// <summary>
	/// The coordinate the cursor eases toward once the joystick is released.
	/// </summary>
	private Vector3Int joypadCursorTarget;
	private int loopDir = 1;
	/// <summary>
	/// True once the first direction-based pick in Cardinal mode has happened during the current
	/// stick push.
	/// </summary>
	private bool firstTargetChosen;
	private float enter;
	private Ray ray;

	// Color
	///////////////////////////////////////////////////////////////////////////
	private CommonGraphic currentMainColor;
	private CommonGraphic currentBackgroundColor;

	public bool IsNodeSelected {
		get => CurrentNodeSelection != null;
	}

	public Node CurrentNodeSelection {
		get; private set;
	}

	/// <summary>
	/// Setting the same coordinate again does nothing, so repeated writes each frame produce no
	/// sound or trigger.
	/// </summary>
	public Vector3Int CurrentCoordSelection {
		get => currentCoordSelection;
		set {
			if(currentCoordSelection != value) {
				currentCoordSelection = value;
				CommonBase<CommonSounds>.Inst.changeNode.TryPlay();
				NewCoordSelected.Trip();
			}
		}
	}

	public Trigger NewCoordSelected {
		get; private set;
	}

	/// <summary>
	/// The trigger is created before anything can write CurrentCoordSelection, whose setter trips
	/// it.
	/// </summary>
	public void OnLMAwake() {
		NewCoordSelected = new Trigger();
		nodeSelectionRenderer = nodeSelection.gameObject.GetComponentInChildren<SpriteRenderer>();
		nodeSelection.gameObject.SetActive(false);
		zeroUpPlane = new Plane(Vector3.up, Vector3.zero);
		joypadCursorTarget = this.transform.position.ToVector3Int();

		this.SetCursorColor(CommonGraphic.NetGain, CommonGraphic.UIBackground);
		Disable();

		this.shakeCursorAnim.SetOnCurrentValueChanged(this.SetCursorShakeOffset);
	}

	public void OnLevelStart() => this.Enable();
	public void OnLevelEnd() => this.Disable();

	/// <summary>
	/// Returns early until the game, grid and camera managers exist. Input is handled only during
	/// an unpaused level and outside the debug camera.
	/// </summary>
	void LateUpdate() {
		if(GM.Inst == null || GM.Inst.Grid is null || CamM.Inst == null) {
			return;
		}

		if(GM.Inst.IsPaused == false && GM.Inst.IsPlayingLevel && CamM.Inst.CameraMode != CamM.CamMode.Debug) {
			switch(IM.CurrentControllerType) {
				case InputControllerType.Joypad:
					JoypadCursorUpdate();
					break;
				case InputControllerType.KBM:
					KBMCursorUpdate();
					break;
				default:
					break;
			}

			if(nodeSelection.gameObject.activeSelf) {
				// Pulses the highlight scale between 0.9 and 1.0, with a period of 2π/3 ≈ 2.1 s.
				float pulseT = (Mathf.Sin(Time.time*3.0f) + 1.0f)*0.5f;
				nodeSelection.localScale = Vector3.one*Mathf.Lerp(0.9f, 1f, pulseT);
			}

			AnimValue<float>.Update(shakeCursorAnim, Time.deltaTime);
		}
	}

	/// <summary>
	/// While t &lt; 1, the cursor is pushed along the camera's right axis, expressed in cursor
	/// space, as −0.15·sin(4πt): two full swings over the shake, with a peak at t = 0.125. At t = 1
	/// the offset returns to zero and the normal colour comes back.
	/// </summary>
	private void SetCursorShakeOffset(float t) {
		Vector3 shakeCursorOffset = default;

		if(t < 1) {
			shakeCursorOffset = -cursorObject.transform.InverseTransformVector(CamM.Inst.GetCamTransform().right);
			shakeCursorOffset *= Mathf.Sin(t*Mathf.PI*4)*0.15f;

			this.SetCursorColor(CommonGraphic.Danger, CommonGraphic.UIBackground);
		}
		else {
			this.SetCursorColor(CommonGraphic.NetGain, CommonGraphic.UIBackground);
		}

		this.defaultCursor.transform.localPosition = this.attackCursor.transform.localPosition = shakeCursorOffset;
	}

	public void ShakeInvalidCursor() {
		CommonBase<CommonSounds>.Inst.endTurnCancel.TryPlay(UIM.Inst.Cursor.transform.position);
		// The shake runs from 0 to 1 over 0.35 s.
		this.shakeCursorAnim.Play(0f, 1f, 0.35f, AnimValue<float>.Curve.EaseInOut);
	}

	public void SetCursorColor(CommonGraphic newMainColor, CommonGraphic newBackgroundColor) {
		if(newMainColor != currentMainColor) {
			currentMainColor = newMainColor;
			cursorMat.SetColor(ShaderPID._BaseColor, newMainColor.ToColor());
		}

		if(newBackgroundColor != currentBackgroundColor) {
			currentBackgroundColor = newBackgroundColor;
			cursorBackgroundMat.SetColor(ShaderPID._BaseColor, newBackgroundColor.ToColor());
		}
	}

	/// <summary>
	/// Reads the attack cursor's state before toggling it, so the mode sound plays only on a real
	/// switch. Unknown types fall back to Standard.
	/// </summary>
	public void SetCursorType(CursorType type) {
		switch(type) {
			case CursorType.Standard:
				if(this.attackCursor.gameObject.activeSelf) {
					CommonBase<CommonSounds>.Inst.switchToMovementMode.TryPlay();
				}

				this.defaultCursor.gameObject.SetActive(true);
				this.attackCursor.gameObject.SetActive(false);
				break;
			case CursorType.Crosshair:
				if(this.attackCursor.gameObject.activeSelf == false) {
					CommonBase<CommonSounds>.Inst.switchToAttackMode.TryPlay();
				}

				this.defaultCursor.gameObject.SetActive(false);
				this.attackCursor.gameObject.SetActive(true);
				break;
			default:
				Debug.LogError($"cursor type {type} is not set up");
				this.SetCursorType(CursorType.Standard);
				break;
		}
	}

	public void SetNodeSelectionState(NodeSelectionState state) {
		// The colour is reset first because Inaccessible makes the highlight clear without
		// changing its sprite, and that must not carry over to the other states.
		nodeSelectionRenderer.color = Color.white;

		switch(state) {
			case NodeSelectionState.Accessible:
				 nodeSelectionRenderer.sprite = spriteAccessibleNode;
				 break;
			case NodeSelectionState.Attackable:
				 nodeSelectionRenderer.sprite = spriteAttackableNode;
				 break;
			case NodeSelectionState.SelectableAlly:
				nodeSelectionRenderer.sprite = spriteAllyNode;
				break;
			case NodeSelectionState.Inaccessible:
				 nodeSelectionRenderer.color = Color.clear;
				 break;
			default:
				 break;
		}
	}

	public void SetCursorPosition(Vector3Int pos) {
		cursorObject.transform.position = pos;
		// The ease target is read back from this object's transform, rounded to a grid coordinate.
		joypadCursorTarget = transform.position.ToVector3Int();
	}

	public Vector3 GetCursorPosition() {
		if(cursorObject == null) {
			// Returns zero when no cursor object is assigned.
			return new Vector3();
		}
		return cursorObject.transform.position;
	}

	private void JoypadCursorUpdate() {
		Vector2 joystickInput = IM.Inst.GetAxis2D(RewiredConsts.Action.SelectAxisX, RewiredConsts.Action.SelectAxisY);
		switch(targetMode) {
			case TargetMode.Free:
			case TargetMode.ActorsOnly:
				if(joystickInput.sqrMagnitude > 0f) {
					if(movingJoystickCursor == false) {
						this.startMovingPos = transform.position;
					}
					moveCursorTimer += Time.deltaTime;
					// The stick input is turned into camera space and flattened onto XZ. Unscaled
					// time is used, so movement ignores Time.timeScale.
					Vector3 d = new Vector3(joystickInput.x, 0, joystickInput.y);
					d = CamM.Inst.GetCamTransform().TransformVector(d);
					d.y = 0;
					Vector3 moveVector = d*SLM.SaveDataSettings.cursorScrollSpeed*Time.unscaledDeltaTime;
					cursorObject.transform.position = Util.ClampVelocityToNode(transform.position, moveVector);

					movingJoystickCursor = true;
				} else if(movingJoystickCursor == true) {
					// A flick shorter than 0.3 s steps one node from the start node in the
					// direction moved, if that node exists. For example, start (2,0,3) moved
					// toward +x gives (3,0,3).
					if(moveCursorTimer < 0.3f) {
						Vector3 overshootDir = this.startMovingPos.ToVector3Int();
						overshootDir += (this.transform.position - this.startMovingPos).normalized;
						if(GM.Inst.Grid.TryGetNodeAtCoord(overshootDir.ToVector3Int(), out Node n)) {
							this.transform.position = overshootDir.ToVector3Int();
						}
					}

					joypadCursorTarget = GM.Inst.Grid.GetNearestNode(this.transform.position).Coord;
					movingJoystickCursor = false;
					moveCursorTimer = 0f;
				} else {
					// Eases 20 % of the remaining distance per frame toward the snapped target.
					this.transform.position = Vector3.Lerp(this.transform.position, this.joypadCursorTarget, 0.2f);
				}

				// Selection changes only when a nearest node exists. The coordinate comes from a
				// Node ancestor, otherwise from an Actor's coordinate.
				Node oldNode = CurrentNodeSelection;
				Node newNode = GM.Inst.Grid.GetNearestNode(cursorObject.transform.position);
				if(newNode != null) {
					CurrentNodeSelection = newNode;
					if(oldNode != CurrentNodeSelection) {
						if(CurrentNodeSelection != null) {
							Node node = CurrentNodeSelection.GetComponentInAscendant<Node>();
							if(node != null) {
								CurrentCoordSelection = node.Coord;
							}
							else {
								Actor actor = CurrentNodeSelection.GetComponentInAscendant<Actor>();
								if(actor != null) {
									CurrentCoordSelection = actor.ActiveState.coord;
								}
							}
						} else {
							CurrentNodeSelection = oldNode;
						}
						nodeSelection.gameObject.SetActive(CurrentNodeSelection != null);
					}
				}
				break;
			case TargetMode.Cardinal:
				if(this.targetCoords.Count <= 0) {
					break;
				}

				// The timer is preset to 0.5 on release, so a new push steps at once and then
				// repeats every 0.5 s while held.
				float pressTime = 0.5f;
				if(joystickInput.normalized.sqrMagnitude > 0f) {
					if(this.moveCursorTimer >= pressTime) {
						moveCursorTimer = 0f;
						Vector3 d = new Vector3(joystickInput.x, 0, joystickInput.y);
						d = CamM.Inst.GetCamTransform().TransformVector(d);
						d.y = 0;

						List<int> indexOrder = new List<int>();
						int newTargetIdx = -1;
						float minDotVal = 2;
						// 1 − dot runs from 0 (same direction as the stick) to 2 (opposite), so
						// the best-aligned target wins. A target exactly opposite never beats the
						// starting value of 2.
						if(firstTargetChosen == false) {
							for(int i = 0; i < this.targetCoords.Count; i++) {
								Vector3 dir = targetCoords[i].ToVector3() - this.transform.position;
								float dotVal = 1 - Vector3.Dot(dir.normalized, d.normalized);
								if(dotVal < minDotVal) {
									minDotVal = dotVal;
									newTargetIdx = i;
								}
							}
						}

						if(newTargetIdx != -1) {
							currentTargetIdx = newTargetIdx;
						} else {
							// Check scroll back or scroll forth
							float lateralLeeway = 0f;
							if(joystickInput.x > lateralLeeway) {
								currentTargetIdx = (currentTargetIdx + this.loopDir) % targetCoords.Count;
							} else if(joystickInput.x < -lateralLeeway) {
								currentTargetIdx = (targetCoords.Count + currentTargetIdx - 1) % targetCoords.Count;
							}
						}

						firstTargetChosen = true;
						this.transform.position = targetCoords[currentTargetIdx];
						CurrentCoordSelection = targetCoords[currentTargetIdx];
					}

					moveCursorTimer += Time.deltaTime;
				} else {
					moveCursorTimer = pressTime;
					firstTargetChosen = false;
				}
				break;
			case TargetMode.None:// Do nothing!
				break;
			default:
				Debug.LogError("Target mode [" + targetMode + "] not set up for cursor");
				break;
		}
	}

	private void KBMCursorUpdate() {
		Vector2 factor = IM.Inst.GetAxis2D(RewiredConsts.Action.SelectAxisX, RewiredConsts.Action.SelectAxisY);
		ray = CamM.Inst.ScreenPointToRay(Input.mousePosition);

		// If the ray misses the plane, the cursor keeps its last position.
		if(zeroUpPlane.Raycast(ray, out enter)) {
			this.transform.position = ray.GetPoint(enter);
		}

		switch(targetMode) {
			case TargetMode.Free:
			case TargetMode.ActorsOnly:
			case TargetMode.None:
				// The rounded cursor position picks the node. Off the grid, the current actor's
				// coordinate is selected instead, and the highlight is hidden because the node
				// becomes null.
				if(GM.Inst.Grid.TryGetNodeAtCoord(cursorObject.transform.position.ToVector3Int(), out Node n)) {
					if(n != CurrentNodeSelection) {
						CurrentCoordSelection = n.Coord;
					}
				}
				else {
					if(GM.Inst.TryGetCurrentActor(out Actor actor)) {
						CurrentCoordSelection = actor.ActiveState.coord;
					}
				}

				CurrentNodeSelection = n;

				nodeSelection.gameObject.SetActive(CurrentNodeSelection != null);
				break;
			case TargetMode.Cardinal:
				if(targetCoords.Count > 0) {
					// Snaps to the target nearest the mouse point by squared distance.
					float minDist = float.MaxValue;
					for(int i = 0; i < this.targetCoords.Count; i++) {
						Vector3 dir = targetCoords[i].ToVector3() - this.transform.position;
						float dist = dir.sqrMagnitude;
						if(dist < minDist) {
							minDist = dist;
							currentTargetIdx = i;
						}
					}

					this.transform.position = targetCoords[currentTargetIdx];
					this.CurrentCoordSelection = targetCoords[currentTargetIdx];
				}
				break;
			default:
				Debug.LogError("Target mode [" + targetMode + "]not set up for cursor");
				break;
		}
	}

	public void SetNodeSelectionImageCoord(Vector3Int coord) {
		// The height comes from the shared icon offset, not from coord.y.
		nodeSelection.position = new Vector3(coord.x, CommonBase<CommonGraphics>.Inst.IconYOffset, coord.z);
	}

	/// <summary>
	/// Stores the caller's list itself, not a copy. The current selection is kept if it is among
	/// the targets, otherwise the first target is used. With no targets, free modes select the node
	/// under the cursor (or the actor's coordinate), and other modes jump to the current actor.
	/// </summary>
	public void SetTargetMode(TargetMode target, List<Vector3Int> targets) {
		this.targetMode = target;
		targetCoords = targets;

		currentTargetIdx = 0;
		for(int i = 0; i < targetCoords.Count; i++) {
			if(targetCoords[i] == CurrentCoordSelection) {
				currentTargetIdx = i;
				break;
			}
		}

		if(targetCoords.Count > 0) {
			Vector3Int targetCoord = targetCoords[currentTargetIdx];
			SetCursorPosition(targetCoord);
			transform.position = targetCoord;
			CurrentCoordSelection = targetCoord;
		} else if(target == TargetMode.Free || target == TargetMode.ActorsOnly) {
			if(GM.Inst.Grid.TryGetNodeAtCoord(cursorObject.transform.position.ToVector3Int(), out Node node)) {
				CurrentCoordSelection = node.Coord;
			}
			else {
				if(GM.Inst.TryGetCurrentActor(out Actor actor)) {
					CurrentCoordSelection = actor.ActiveState.coord;
				}
			}
		} else {
			if(GM.Inst.TryGetCurrentActor(out Actor actor)) {
				Vector3Int bestCoord = actor.ActiveState.coord;
				SetCursorPosition(bestCoord);
				transform.position = bestCoord;
				this.CurrentCoordSelection = bestCoord;
			}
		}
	}

	public void Disable() {
		gameObject.SetActive(false);
		nodeSelection.gameObject.SetActive(false);
	}

	public void Enable() {
		gameObject.SetActive(true);
		// The highlight is shown only if a node is still selected.
		nodeSelection.gameObject.SetActive(CurrentNodeSelection != null);
	}

	/// <summary>
	/// Orders coordinates by x after applying the camera's TransformVector, in the shape of a
	/// Comparison for List.Sort.
	/// </summary>
	private static int SortByScreenX(Vector3Int c1, Vector3Int c2) {
		var camT = CamM.Inst.GetCamTransform();
		Vector3 screen1 = camT.TransformVector(c1);
		Vector3 screen2 = camT.TransformVector(c2);
		return screen1.x.CompareTo(screen2.x);
	}

	/// <summary>
	/// Toggles only the renderer, leaving the highlight object's active state to Enable, Disable
	/// and the selection code.
	/// </summary>
	public void SetSelectedNodeActiveState(bool onOff) => this.nodeSelectionRenderer.enabled = onOff;
}
