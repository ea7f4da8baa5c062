/*
 * Shows short-lived floating text over a pool of cloned text boxes, each driven by its own
 * Routine. The public PingTextWS and PingTextSS calls both reach a private PingTextSS. While the
 * cooldown is running it queues the request. Otherwise it takes an idle pool entry, runs Setup on
 * it and starts the Flat, Fall or Rise coroutine, which hides the entry again when it finishes.
 * LateUpdate moves pings that follow a world position and releases queued requests one at a time.
 * OnLMAwake must run before any ping, because it fills the pool and the font size table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syvebex.Common;
using TMPro;
using UnityEngine;

public class UITextPinger : MonoBehaviour {

	public enum PingAnim {
		Flat,
		Fall,
		Rise,

		/// <summary>
		/// A count marker, not an animation: PingTextSS logs an error for it and hides the ping.
		/// </summary>
		MAX,
	}

	/// <summary>
	/// OnLMAwake maps these sizes to font sizes 24 (Small), 34 (Medium) and 44 (Large).
	/// </summary>
	public enum TextSize {
		Medium,
		Small,
		Large,
	}

	/// <summary>
	/// One pooled text instance. anchorTransform is the clone root, placed at the screen point.
	/// rectTransform is the child that the animations scale, move and rotate relative to that
	/// anchor. An entry counts as free only when it is inactive and its routine has stopped.
	/// </summary>
	public class UITextPing {

		public UILocalisedTMPTextBox textLocalised;
		public TextMeshProUGUI textMesh;
		public Transform anchorTransform;
		public RectTransform rectTransform;
		public Vector3 followPositionWS;

		public bool IsActive {
			get => textMesh.gameObject.activeSelf;
			set => textMesh.gameObject.SetActive(value);
		}

		public Routine routine = new Routine();

		/// <summary>
		/// Resets the child's offset and rotation, which the Fall and Rise animations leave
		/// changed, before it places the anchor and applies size, colour and text.
		/// </summary>
		public void Setup(Vector3 anchorPositionSS, float fontSize, Color color, DisplayString displayString, Vector3 followPosWS) {
			rectTransform.localPosition = default;
			rectTransform.localRotation = Quaternion.identity;

			anchorTransform.position = anchorPositionSS;
			textMesh.fontSize = fontSize;
			textLocalised.SetTextColor(color);
			textLocalised.DisplayString.CopyLocFrom(displayString);

			followPositionWS = followPosWS;
		}
	}

	/// <summary>
	/// The minimum number of seconds between the starts of two pings; requests that arrive sooner
	/// wait in queuedTextPings.
	/// </summary>
	private const float COOLDOWN_TIME = 0.2f;
	private const float READ_TIME = 0.5f;

	/// <summary>
	/// The capacity of 16 is also the number of instances OnLMAwake creates up front.
	/// </summary>
	private List<UITextPing> textPool = new List<UITextPing>(16);

	private Dictionary<TextSize, float> fontSizes = new Dictionary<TextSize, float>(3);

	private Queue<TextPingData> queuedTextPings = new Queue<TextPingData>(8);

	private RectTransform rect;
	/// <summary>
	/// Measured in screen widths per second, because UpdateFall multiplies by Screen.width. On a
	/// screen 1920 wide, x moves 96 px/s and y starts at 288 px/s upward.
	/// </summary>
	private Vector3 initialFallVelocity = new Vector3(0.05f, 0.15f, 0.0f);
	private float initialFallAngularVelocity = 30f;
	private float gravityStrength = 0.3f;
	/// <summary>
	/// Seconds left before another ping may start. Only LateUpdate lowers it, and only while
	/// requests are queued.
	/// </summary>
	private float textPingCoolDown;

	public struct TextPingData {
		public Vector3 positionSS;
		public Vector3 followPosWS;
		public PingAnim anim;
		public CommonGraphic color;
		public DisplayString displayString;
		public TextSize size;
	}

	public void OnLMAwake() {
		AddToPool(this.textPool.Capacity);
		rect = GetComponent<RectTransform>();
		fontSizes.Add(TextSize.Small, 24);
		fontSizes.Add(TextSize.Medium, 34);
		fontSizes.Add(TextSize.Large, 44);
	}

	/// <summary>
	/// Each clone copies the template box's parent object and is reparented beside it, under the
	/// template's grandparent. The template itself is hidden at the end so that only pooled clones
	/// show.
	/// </summary>
	private void AddToPool(int number) {
		UILocalisedTMPTextBox templateBox = GetComponentInChildren<UILocalisedTMPTextBox>();
		for(int i = 0; i < number; i++) {
			UITextPing textPing = new UITextPing();

			Transform pingTransform = UnityEngine.Object.Instantiate(templateBox.transform.parent);
			textPing.textLocalised = pingTransform.GetComponentInChildren<UILocalisedTMPTextBox>();
			textPing.textLocalised.OnLMAwake();
			textPing.textMesh = pingTransform.GetComponentInChildren<TextMeshProUGUI>();
			// Takes the RectTransform found under the clone's first child, so animations can move
			// the text without moving the anchor.
			textPing.rectTransform = pingTransform.transform.GetChild(0).GetComponentInChildren<RectTransform>();
			textPing.anchorTransform = pingTransform.transform;
			textPing.anchorTransform.SetParent(templateBox.transform.parent.parent);
			textPing.IsActive = false;
			textPool.Add(textPing);
		}
		templateBox.gameObject.SetActive(false);
	}

	/// <summary>
	/// Follows only pings that are active and still animating. Util.NULL_V3I marks a ping that
	/// stays at its screen point.
	/// </summary>
	private void LateUpdate() {
		for(int i = 0; i < textPool.Count; i++) {
			if(textPool[i].IsActive && textPool[i].routine.IsRunning) {
				if(textPool[i].followPositionWS != Util.NULL_V3I) {
					textPool[i].anchorTransform.position = CamM.Inst.WorldToScreenPoint(textPool[i].followPositionWS);
				}
			}
		}

		// The cooldown counts down only while something is queued, so a ping arriving after an
		// idle spell still waits the remaining 0.2 s. At most one queued request is released per
		// frame.
		if(queuedTextPings.Count > 0) {
			textPingCoolDown -= Time.deltaTime;
			if(textPingCoolDown <= 0f) {
				TextPingData textData = queuedTextPings.Dequeue();
				PingTextSS(textData.positionSS, textData.anim, textData.color, textData.displayString, textData.size, textData.followPosWS);
			}
		}
	}

	/// <summary>
	/// Projects the world point once. With followPosWS true the world point is kept, and LateUpdate
	/// re-projects it every frame so the text tracks a moving camera.
	/// </summary>
	public void PingTextWS(Vector3 positionWS, PingAnim anim, CommonGraphic color, DisplayString displayString, TextSize size = TextSize.Medium, bool followPosWS = false) {
		PingTextSS(CamM.Inst.WorldToScreenPoint(positionWS), anim, color, displayString, size, followPosWS ? positionWS : Util.NULL_V3I);
	}

	public void PingTextSS(Vector3 positionSS, PingAnim anim, CommonGraphic color, DisplayString displayString, TextSize size = TextSize.Medium) {
		PingTextSS(positionSS, anim, color, displayString, size, Util.NULL_V3I);
	}

	private void PingTextSS(Vector3 positionSS, PingAnim anim, CommonGraphic color, DisplayString displayString, TextSize size = TextSize.Medium, Vector3 followPosWS = new Vector3()) {
		// The queued data holds every argument, so LateUpdate can replay the same call later.
		if(textPingCoolDown > 0f) {
			queuedTextPings.Enqueue(new TextPingData {
				positionSS = positionSS,
				followPosWS = followPosWS,
				anim = anim,
				color = color,
				displayString = displayString,
				size = size
			});
			return;
		}
		textPingCoolDown = COOLDOWN_TIME;

		UITextPing textPing = null;
		foreach(UITextPing ping in textPool) {
			if(ping.IsActive == false && ping.routine.IsRunning == false) {
				textPing = ping;
				break;
			}
		}

		// The new entry is appended to the pool, so it is read from the last index.
		if(textPing == null) {
			Debug.LogError("Ran out of Text Ping Instances, adding another", gameObject);
			AddToPool(1);
			textPing = textPool[textPool.Count - 1];
		}
		textPing.Setup(positionSS, fontSizes[size], Util.ToColor(color), displayString, followPosWS);

		Func<UITextPing, IEnumerator> animRoutine = null;
		switch(anim) {
			case PingAnim.Flat:
				animRoutine = FlatAnim;
				break;
			case PingAnim.Fall:
				animRoutine = FallAnim;
				break;
			case PingAnim.Rise:
				animRoutine = RiseAnim;
				break;

			// The entry has already been set up, so it is hidden again; the cooldown stays used
			// up.
			case PingAnim.MAX:
			default:
				Debug.LogError($"{anim} is not a valid Text Ping Anim");
				textPing.IsActive = false;
				return;
		}

		// The entry is activated before the routine starts so LateUpdate and the free-entry search
		// see it as busy.
		textPing.IsActive = true;
		textPing.routine.Start(animRoutine(textPing));
	}

	/// <summary>
	/// Scales from 1.25 down to 1 over 0.15 s, holds for 0.5 s, then fades alpha to 0 over 0.15 s,
	/// about 0.8 s in all.
	/// </summary>
	private IEnumerator FlatAnim(UITextPing text) {
		float t = 0f;
		float animTime = 0.15f;
		while(t < animTime) {
			t += Time.deltaTime;

			text.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.25f, 1f, Syvebex.Common.MathfX.EaseOutCurve(t/animTime));
			yield return null;
		}

		t = 0f;
		animTime = 0.5f;
		while(t < animTime) {
			t += Time.deltaTime;
			yield return null;
		}

		t = 0f;
		animTime = 0.15f;
		Color startColor = text.textMesh.color;
		Color endColor = startColor.RepA(0f);
		while(t < animTime) {
			t += Time.deltaTime;

			text.textMesh.color = Color.Lerp(startColor, endColor, Syvebex.Common.MathfX.EaseInCurve(t/animTime));

			yield return null;
		}

		text.IsActive = false;
	}

	/// <summary>
	/// Picks left or right at random and spins against the horizontal direction: leftward motion
	/// gets +30°/s. It then pops in from scale 0 to 1.5 and back to 1 (0.1 s each), drifts for 0.5
	/// s and fades over 0.25 s, applying gravity in every phase.
	/// </summary>
	private IEnumerator FallAnim(UITextPing text) {
		Vector3 velocity = initialFallVelocity;
		velocity.x = UnityEngine.Random.value > 0.5f ? -velocity.x : velocity.x;
		float angularVelocity = velocity.x < 0 ? initialFallAngularVelocity : -initialFallAngularVelocity;
		float t = 0f;

		float animTime = 0.1f;
		while(t < animTime) {
			t += Time.deltaTime;

			text.rectTransform.localScale = Vector3.one * Mathf.Lerp(0f, 1.5f, t/animTime);

			UpdateFall(text, ref velocity, angularVelocity);
			yield return null;
		}

		// animTime is still 0.1 here, so the shrink back to 1 takes as long as the pop-in.
		t = 0f;
		while(t < animTime) {
			t += Time.deltaTime;

			text.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.5f, 1f, t/animTime);

			UpdateFall(text, ref velocity, angularVelocity);
			yield return null;
		}

		t = 0f;
		animTime = 0.5f;
		while(t < animTime) {
			t += Time.deltaTime;

			UpdateFall(text, ref velocity, angularVelocity);
			yield return null;
		}

		t = 0f;
		animTime = 0.25f;
		Color startColor = text.textMesh.color;
		Color endColor = startColor.RepA(0f);
		while(t < animTime) {
			t += Time.deltaTime;

			text.textMesh.color = Color.Lerp(startColor, endColor, Syvebex.Common.MathfX.EaseInCurve(t/animTime));

			UpdateFall(text, ref velocity, angularVelocity);
			yield return null;
		}
		text.IsActive = false;
	}

	/// <summary>
	/// Rotates and moves the text, then applies gravity through the ref velocity. With y starting
	/// at 0.15 and gravity at 0.3, the text peaks after 0.5 s.
	/// </summary>
	private Vector3 UpdateFall(UITextPing text, ref Vector3 velocity, float angularVelocity) {
		text.rectTransform.Rotate(0, 0, angularVelocity * Time.deltaTime);

		text.rectTransform.localPosition += velocity * Time.deltaTime * Screen.width;
		velocity.y -= Time.deltaTime * gravityStrength;
		return velocity;
	}

	/// <summary>
	/// Velocity here is in local units, not scaled by screen width: 40/0.5 = 80 units/s. Gravity of
	/// 0.3 barely slows it, so the text rises about 48 units over 0.6 s.
	/// </summary>
	private IEnumerator RiseAnim(UITextPing text) {
		float t = 0f;
		float delay = 0.1f;
		float animTime = 0.5f;
		float totalTime = animTime + delay;
		Vector3 velocity = new Vector3(0f, 40f/animTime, 0f);

		Color startColor = text.textMesh.color;
		Color endColor = startColor.RepA(0f);
		while(t < totalTime) {
			text.rectTransform.localPosition += velocity * Time.deltaTime;
			velocity.y -= Time.deltaTime * gravityStrength;

			t += Time.deltaTime;
			// Fading waits for the delay. For example, t = 0.35 gives (0.35 − 0.1)/0.5 = 0.5.
			float fadeT = Mathf.Clamp01((t - delay)/animTime);
			text.textMesh.color = Color.Lerp(startColor, endColor, Syvebex.Common.MathfX.EaseInCurve(fadeT));

			yield return null;
		}
		text.IsActive = false;
	}
}
