/*
 * Owns the main camera and hands control to one camera behaviour per mode. OnLMAwake finds the
 * behaviour components on the camera's parent rig, enters Game mode and sets up shake, and must
 * run before LateUpdate or SetCamMode touch the mode table. Each LateUpdate lets the current
 * behaviour compute a target pose and applies it, easing over lerpAnimTime after leaving Cutscene
 * mode. When the behaviour stops running, LateUpdate switches to its ReturnMode, then adds shake
 * offsets. The class also wraps main-camera conversions and captures Shot snapshots with a
 * screenshot.
 */
using Syvebex.Common;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

public class CamM : MonoBehaviour
{
	[Serializable]
	public class Shot
	{
		[NaughtyAttributes.ReadOnlyAttribute] public string sceneName;
		public Vector3 positionWS;
		public Quaternion rotationWS;
		public Texture2D screenshot;
		public bool showNumbersInEditor;
	}

	public enum CamMode
	{
		Game,
		Action,
		Cutscene,
		Debug,
		MAX,
	}

	/// <summary>
	/// MAX has no entry and is excluded from the setup loop as its upper bound.
	/// </summary>
	public static readonly Dictionary<CamMode, Type> CameraModeTypeLookup = new Dictionary<CamMode, Type>
	{
		{CamMode.Game, typeof(GameCam) },
		{CamMode.Action, typeof(ActionCam) },
		{CamMode.Cutscene, typeof(CutsceneCam) },
		{CamMode.Debug, typeof(DebugCam) }
	};

	/// <summary>
	/// Starting at MAX keeps the first SetCamMode(Game) from hitting the same-mode early return.
	/// </summary>
	public CamMode CameraMode { get; private set; } = CamMode.MAX;


	Camera mainCam;
	Transform mainCamTransform;
	PostProcessVolume postProcessVolume;
	PostProcessProfile _postProcessProfile;
	public static CamM Inst { get; private set; }

	public PostProcessProfile currentPostProcessProfile
	{
		get
		{
			return _postProcessProfile;
		}
		set
		{
			postProcessVolume.profile = value;
			_postProcessProfile = value;
		}
	}

	public Vector3 MainCamPosition => mainCamTransform.position;
	public Quaternion MainCamRotation => mainCamTransform.rotation;

	public const float GAMEPLAY_FOV = 30f;
	public float FOV
	{
		get => mainCam.fieldOfView;
		set => mainCam.fieldOfView = value;
	}

	public void ResetFOV()
	{
		FOV = GAMEPLAY_FOV;
	}

	// Camera modes
	private Dictionary<CamMode, CameraBehaviour> cameraModes;
	private CameraShake cameraShake;
	/// <summary>
	/// A value at or above lerpAnimTime means no transition is running; LerpToNextCameraPosRot
	/// resets it to 0 to start one.
	/// </summary>
	float lerpT = float.MaxValue;
	float lerpAnimTime = 1.0f;

	public bool IsCameraRequestingPause => currentCameraBehaviour.IsRequestingActionPause;


	Color fadeColor;
	Texture2D fadeTexture;

	WaitWhile waitForPause;
	public WaitWhile WaitForPause => waitForPause;

	private CameraBehaviour currentCameraBehaviour;

	private List<Actor> offscreenActors = new List<Actor>(12);

	private Vector3 lerpStartPosWS;
	private Quaternion lerpStartRotWS;

	public void OnLMAwake()
	{
		Inst = this;
		// Built once so callers can yield on the same instance repeatedly.
		waitForPause = new WaitWhile(() => IsCameraRequestingPause);
		mainCam = Camera.main;
		mainCamTransform = mainCam.transform;
		postProcessVolume = mainCam.GetComponent<PostProcessVolume>();
		_postProcessProfile = postProcessVolume.profile;

		cameraModes = new Dictionary<CamMode, CameraBehaviour>();
		Transform rig = mainCamTransform.parent;

		// Get all camera modes
		for (int i = 0; i < (int)CamMode.MAX; i++)
		{
			CamMode mode = (CamMode)i;
			// Only types whose direct base is CameraBehaviour are accepted; a rig missing a
			// component is skipped silently.
			if (CameraModeTypeLookup.TryGetValue(mode, out Type type) && type.BaseType == typeof(CameraBehaviour))
			{
				var camComponent = rig.GetComponent(type);
				if (camComponent != null)
				{
					CameraBehaviour cb = camComponent as CameraBehaviour;
					cameraModes.Add(mode, cb);
					cb.OnLMAwake();
				}
			}
			else
			{
				Debug.LogError("No component found of type " + type.Name);
			}
		}

		// SetCamMode casts cameraModes[Game], so a GameCam component must exist on the rig.
		SetCamMode(CamMode.Game, true, true, true);

		cameraShake = GetComponentInChildren<CameraShake>();
		// If no CameraShake exists among this object's children, one is added to the main camera
		// object.
		if (!cameraShake)
		{
			GameObject gameObject = mainCam.gameObject;
			cameraShake = gameObject.AddComponent<CameraShake>();
		}
		CommonBase<CameraShakeSettings>.LoadCommonAssetInstance();
		cameraShake.OnLMAwake(CommonBase<CameraShakeSettings>.Inst);
	}

	/// <summary>
	/// The result is flattened but not renormalised, so with the camera pitched 30 degrees down,
	/// forward (0,0,1) comes out with length about 0.87.
	/// </summary>
	public Vector3 Vector3ToCamSpace(Vector3 vect)
	{
		vect.Normalize();
		vect = CamM.Inst.GetCamTransform().TransformDirection(vect);
		vect.y = 0;
		return vect;
	}

	private void LateUpdate()
	{
		currentCameraBehaviour.UpdateBehaviour();

		GM.Inst.Grid.GetActorsInTeam(State.Active, Team.NonPlayer, ref offscreenActors);
		UIM.Inst.UIOffScreenActorsPanel.RefreshOffscreenActors(offscreenActors);

		if (currentCameraBehaviour.IsRunning)
		{
			// Progress is lerpT / lerpAnimTime before easing, so 0.25 s into the 1 s transition
			// gives 0.25.
			if (lerpT < lerpAnimTime)
			{
				lerpT += Time.deltaTime;
				float lerpTSmoothStep = MathfX.EaseInOutCurve(lerpT / lerpAnimTime);
				mainCamTransform.SetPositionAndRotation(Vector3.Lerp(lerpStartPosWS, currentCameraBehaviour.CameraPosition, lerpTSmoothStep), Quaternion.Lerp(lerpStartRotWS, currentCameraBehaviour.CameraRotation, lerpTSmoothStep));
			}
			else
			{
				// don't update camera position until after lerping has finished
				mainCamTransform.SetPositionAndRotation(currentCameraBehaviour.CameraPosition, currentCameraBehaviour.CameraRotation);
			}
		}
		else
		{
			// SetCamMode replaces currentCameraBehaviour, so the next line snaps to the new
			// behaviour's pose.
			SetCamMode(currentCameraBehaviour.ReturnMode, true, true, true);
			mainCamTransform.SetPositionAndRotation(currentCameraBehaviour.CameraPosition, currentCameraBehaviour.CameraRotation);
		}

		// Shake offsets are added after the pose is set every frame, so they do not build up
		// across frames.
		Vector3 rot = mainCam.transform.localEulerAngles + cameraShake.rotationOffset;
		mainCam.transform.localRotation = Quaternion.Euler(rot);

		mainCam.transform.localPosition += cameraShake.positionOffset;
	}

	private void LerpToNextCameraPosRot()
	{
		lerpStartPosWS = MainCamPosition;
		lerpStartRotWS = MainCamRotation;
		lerpT = 0.0f;
	}

	public void SetCamMode(CamMode newMode, bool allowPlayerMove = true, bool allowPlayerRotation = true, bool allowPlayerZoom = true)
	{
		// The GameCam permissions are applied even when the mode is unchanged and the method
		// returns early.
		GameCam gameCam = (GameCam)cameraModes[CamMode.Game];
		gameCam.AllowCameraLerpedMovement = allowPlayerMove;
		gameCam.AllowUserCameraRotation = allowPlayerRotation;
		gameCam.AllowUserCameraZoom = allowPlayerZoom;

		if (CameraMode == newMode)
			return;

		if (cameraModes.TryGetValue(newMode, out CameraBehaviour camBehaviour))
		{
			currentCameraBehaviour?.Exit();
			// Only leaving Cutscene mode during level play eases the camera; every other switch
			// snaps to the new pose.
			if (CameraMode == CamMode.Cutscene && GM.Inst.IsPlayingLevel)
			{
				LerpToNextCameraPosRot();
			}
			CameraMode = newMode;
			currentCameraBehaviour = camBehaviour;
			currentCameraBehaviour.Enter();
		}
		else
		{
			Debug.LogError($"No CameraBehaviour found for Mode {newMode}");
		}
	}

	public void OnActionStepApplied(ActionStep step)
	{
		currentCameraBehaviour.OnActionStepApplied(step);
	}

	public void JumpCamToPosRotTarget()
	{
		mainCamTransform.SetPositionAndRotation(currentCameraBehaviour.CameraPosition, currentCameraBehaviour.CameraRotation);
	}

	// ============
	// Passthrough
	// ============

	public Vector3 ScreenToWorldPoint(Vector3 posSS)
	{
		return mainCam.ScreenToWorldPoint(posSS);
	}

	public Vector3 WorldToScreenPoint(Vector3 posWS)
	{
		return mainCam.WorldToScreenPoint(posWS);
	}

	/// <summary>
	/// Divides pixel coordinates by the camera's pixel size and keeps z as depth; on a 1920x1080
	/// view, pixel (960,540) becomes (0.5,0.5).
	/// </summary>
	public Vector3 WorldToViewPoint(Vector3 posWS)
	{
		posWS = mainCam.WorldToScreenPoint(posWS);
		posWS.x /= mainCam.pixelWidth;
		posWS.y /= mainCam.pixelHeight;
		return posWS;
	}

	public Transform GetCamTransform()
	{
		return mainCam.transform;
	}

	public Transform GetDollyTransform()
	{
		return cameraModes[CamMode.Game].transform;
	}

	public Ray ScreenPointToRay(Vector3 pos)
	{
		return mainCam.ScreenPointToRay(pos);
	}

	public void SetCanvasWorldCam(Canvas canvas)
	{
		canvas.worldCamera = mainCam;
	}

	public void SetShakeTrauma(float trauma)
	{
		cameraShake.SetTrauma(trauma);
	}

	public void SetShakeTrauma(CameraShakeStrength shakeStrength)
	{
		cameraShake.SetTrauma(shakeStrength);
	}

	public void SetBackgroundColor(Color newColor)
	{
		mainCam.backgroundColor = newColor;
	}

	/// <summary>
	/// Matches the exact runtime type, so asking for a base class of the stored behaviour fails and
	/// logs an error.
	/// </summary>
	public static bool TryGetCamera<T>(CamMode mode, out T cameraBehaviour) where T : CameraBehaviour
	{
		if (Inst.cameraModes.TryGetValue(mode, out CameraBehaviour baseCameraBehaviour)
			&& baseCameraBehaviour.GetType() == typeof(T))
		{
			cameraBehaviour = (T)baseCameraBehaviour;
			return true;
		}

		Debug.LogError($"Tried to get Camera Mode {mode} with Type {typeof(T)}");
		cameraBehaviour = default(T);
		return false;
	}

	/// <summary>
	/// Changes the setting on the active profile object, affecting everything that shares that
	/// profile.
	/// </summary>
	public void SetDepthOfField(bool enable)
	{
		if (_postProcessProfile.TryGetSettings(out DepthOfField dof))
		{
			dof.enabled.Override(enable);
		}
	}

	public Ray ViewportPointToRay(Vector3 point)
	{
		return mainCam.ViewportPointToRay(point);
	}

	/// <summary>
	/// Uses the fog material's colour as the solid clear colour; without a fog generator or
	/// material, the camera settings are left as they were.
	/// </summary>
	public void OnLevelStart()
	{
		FogMeshGenerator fogMeshGenerator = FindObjectOfType<FogMeshGenerator>();
		if (fogMeshGenerator != null)
		{
			MeshRenderer meshRenderer = fogMeshGenerator.GetComponentInChildren<MeshRenderer>();
			if (meshRenderer != null && meshRenderer.sharedMaterial != null)
			{
				mainCam.clearFlags = CameraClearFlags.SolidColor;
				mainCam.backgroundColor = meshRenderer.sharedMaterial.GetColor(ShaderPID._Color);
			}
		}
	}

	public Shot GetCurrentCameraShot(bool takeScreenShot = true, bool highQuality = false)
	{
		Shot newShot = new Shot();
		newShot.sceneName = LM.Inst.Mission.SceneName;
		newShot.positionWS = MainCamPosition;
		newShot.rotationWS = MainCamRotation;

		if (takeScreenShot == false)
			return newShot;

		// The 512x256 render texture is created on the first capture and reused afterwards, while
		// each call allocates a new Texture2D.
		if (shotScreenShotRT == null)
		{
			shotScreenShotRT = new RenderTexture(512, 256, 24);
		}
		RenderTexture currentCamTarget = shotScreenShotRT;

		mainCam.targetTexture = currentCamTarget;
		Texture2D newScreenshot = new Texture2D(shotScreenShotRT.width, shotScreenShotRT.height, TextureFormat.RGB24, false);
		mainCam.Render();
		RenderTexture.active = currentCamTarget;
		newScreenshot.ReadPixels(new Rect(0, 0, shotScreenShotRT.width, shotScreenShotRT.height), 0, 0);
		newScreenshot.Apply();
		// Resetting both targets to null returns the camera to rendering on screen.
		mainCam.targetTexture = null;
		RenderTexture.active = null;
		newShot.screenshot = newScreenshot;

		return newShot;
	}

	RenderTexture shotScreenShotRT;
}
