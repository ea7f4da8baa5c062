/*
 * Base class for world-space panels anchored above an actor. In each LateUpdate it turns to match
 * the camera's rotation and scales its first child with camera distance. Any particle effect is
 * kept at the anchor's height. Height presets come from uiHeights plus a per-prefab offset. The
 * virtual hooks do nothing here, so subclasses override only those they need.
 */
using Syvebex.Common;
using UnityEngine;
using UnityEngine.UI;

public class UIOverheadPanel : UIPanel
{
	public enum UIHeight
	{
		Default,
		High,
		Action,
		Low
	}

	protected const float FULL_SCALE_BASE = 0.002f;

	protected const float LOW_SCALE_BASE = 0.002f;

	[SerializeField]
	protected float offsetHeight;

	[SerializeField]
	protected UIHeight uiHeight;

	protected Actor displayedActor;

	protected RectTransform anchor;

	/// <summary>
	/// Indexed by the UIHeight enum, so its order and length must match that enum: Default 1.03,
	/// High 1.15, Action 1.4, Low 0.85.
	/// </summary>
	protected readonly float[] uiHeights = new float[4] { 1.03f, 1.15f, 1.4f, 0.85f };

	protected ParticleType requestedPfx;

	protected ParticlePrefab pfx;

	protected AnimValue<float> pfxSize;

	protected Canvas overheadCanvas;

	protected float currentScale = 0.002f;

	public UIHorizontalImageBarPanel StatusEffects { get; protected set; }

	public int DisplayedHP { get; protected set; }

	public bool Expanded { get; protected set; }

	public override void OnLMAwake()
	{
		base.OnLMAwake();
		// The prefab's first child must carry the RectTransform that is moved and scaled.
		anchor = base.transform.GetChild(0).GetComponent<RectTransform>();
		overheadCanvas = GetComponentInChildren<Canvas>();
	}

	public void SetWorldCam()
	{
		if (overheadCanvas != null)
		{
			CamM.Inst.SetCanvasWorldCam(overheadCanvas);
		}
	}

	public void OverrideHeight(UIHeight height)
	{
		Vector3 localPosition = anchor.localPosition;
		// For example, High with offsetHeight 0.1 gives y = 1.15 + 0.1 = 1.25.
		localPosition.y = uiHeights[(int)height] + offsetHeight;
		anchor.localPosition = localPosition;
	}

	public void ResetHeight()
	{
		Vector3 localPosition = anchor.localPosition;
		localPosition.y = uiHeights[(int)uiHeight] + offsetHeight;
		anchor.localPosition = localPosition;
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();
		if (!Application.isPlaying || GM.Inst.IsLevelComplete)
		{
			return;
		}
		Transform camTransform = CamM.Inst.GetCamTransform();
		Quaternion camRotation = camTransform.rotation;
		// Faces along the camera's forward direction, not towards its position, so every panel
		// stays parallel to the view plane.
		base.transform.LookAt(base.transform.position + camRotation * Vector3.forward, camRotation * Vector3.up);
		float distance = (camTransform.position - base.transform.position).magnitude;
		float farDistance = 20f;
		float nearDistance = 10f;
		// Scale stays at currentScale up to 10 units away, grows linearly and reaches double at 20
		// units. At 15 units with 0.002, it is 0.002 + 0.002 × 0.5 = 0.003.
		float scale = currentScale + currentScale * Mathf.Clamp01((distance - nearDistance) / (farDistance - nearDistance));
		anchor.localScale = Vector3.one * scale;
		if ((bool)pfx)
		{
			// Only the height is synced, so the effect keeps its own horizontal position.
			pfx.transform.position = pfx.transform.position.RepY(anchor.position.y);
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		displayedActor = null;
		anchor = null;
		overheadCanvas = null;
		if (pfx != null && pfx.gameObject != null)
		{
			// The effect object is only deactivated here, not destroyed.
			pfx.gameObject.SetActive(value: false);
		}
		pfx = null;
		pfxSize = null;
		StatusEffects = null;
	}

	public virtual void SetActor(Actor actor)
	{
	}

	public virtual void SetUIVisibilityMode(bool expanded, bool immediate = false)
	{
	}

	public virtual void ResetHealthUI(int maxHP, int currentHP)
	{
	}

	public virtual void ShowPotentialHPMod(int hpMod)
	{
	}

	public virtual void UpdateCoverIndicator(bool inCover)
	{
	}

	public virtual void UpdateUI(bool fullOpacity, int displayHp, Vector3Int selectedCoord)
	{
	}

	public virtual void UpdateCurrentActorIndicator(bool isCurrentActor)
	{
	}

	public virtual void PlayPFX(ParticleType pfxType)
	{
	}

	public virtual void StopPFX()
	{
	}
}
