/*
 * Animates an inspection banner. When shown, it scales up from zero, slides up from a Y offset
 * into place, and then pulses its text size until it is hidden. LateUpdate runs one phase per
 * frame in priority order. The slide starts from the scale tween's completion callback, and the
 * bounce flag is set from the slide's callback. SetTeam and SetInspectedActor choose the text key
 * and matching icons, and PulsePanel briefly enlarges the whole panel.
 */
using Syvebex.Common;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class UIInspectionPanel : UIPanel
{
	public override void OnLMAwake()
	{
		base.OnLMAwake();
		this.showPosAV = new AnimValue<float>(null);
		this.showScaleAV = new AnimValue<float>(null);
		this.Show(false, true, 0f);
	}

	public override WaitWhile Show(bool show, bool immediate = false, float delay = 0f)
	{
		// Only a change of shown state restarts the intro or resets the bounce; calling Show(true)
		// again leaves a running intro alone.
		if (this.IsShown != show)
		{
			if (show && this.showPosAV != null)
			{
				this.RectTransform.anchoredPosition = new Vector3(0f, this.startYOffset, 0f);
				this.bounceTime = this.defaultBounceTime;
				this.text.SetTextSize(this.minTextSize);
				this.showScaleAV.Play(0f, 1f, this.scaleLerpTime, AnimValue<float>.Curve.EaseInOut, null, delegate
				{
					this.showPosAV.Play(0f, 1f, this.posLerpTime, AnimValue<float>.Curve.EaseInOut, null, delegate
					{
						this.bounce = true;
					}, 0f);
				}, 0f);
			}
			if (!show)
			{
				this.bounceTime = this.defaultBounceTime;
				this.bounce = false;
			}
		}
		return base.Show(show, immediate, delay);
	}

	public void SetTeam(Team team, DisplayTeam displayTeam)
	{
		this.isMultiplayer = LM.Inst.Mission.SupportingTwoPlayers;
		int textKey = -1;
		switch (team)
		{
		case Team.Player_1:
			// In multiplayer each player has their own key; otherwise the key follows the display
			// team, as it does for computer teams.
			textKey = ((!this.isMultiplayer) ? ((displayTeam != DisplayTeam.Autobot) ? 1395 : 1396) : 1890);
			break;
		case Team.Player_2:
			textKey = ((!this.isMultiplayer) ? ((displayTeam != DisplayTeam.Autobot) ? 1395 : 1396) : 1891);
			break;
		case Team.Computer_1:
		case Team.Computer_2:
			textKey = ((displayTeam != DisplayTeam.Autobot) ? 1395 : 1396);
			break;
		case Team.Cube:
			textKey = 1879;
			break;
		default:
			// An unlisted team leaves textKey at -1, which is still passed to ChangeKey.
			Debug.LogError(string.Format("Inspection not set up for team {0}", team));
			break;
		}
		this.text.DisplayString.ChangeKey(textKey);
		switch (displayTeam)
		{
		case DisplayTeam.Autobot:
			this.iconLeft.sprite = this.spriteAutobot;
			this.iconRight.sprite = this.spriteAutobot;
			return;
		case DisplayTeam.Decepticon:
			this.iconLeft.sprite = this.spriteDecepticon;
			this.iconRight.sprite = this.spriteDecepticon;
			return;
		case DisplayTeam.Cube:
			this.iconLeft.sprite = this.spriteCube;
			this.iconRight.sprite = this.spriteCube;
			return;
		default:
			Debug.LogError(string.Format("Inspection not set up for display team {0}", displayTeam));
			return;
		}
	}

	public void SetInspectedActor(Actor actor)
	{
		this.text.DisplayString.ChangeKey(566);
		AtTeam atTeam;
		if (actor.TryGetAttribute<AtTeam>(out atTeam, State.Active))
		{
			switch (atTeam.displayTeam)
			{
			case DisplayTeam.Autobot:
				this.iconLeft.sprite = this.spriteAutobot;
				this.iconRight.sprite = this.spriteAutobot;
				return;
			case DisplayTeam.Decepticon:
				this.iconLeft.sprite = this.spriteDecepticon;
				this.iconRight.sprite = this.spriteDecepticon;
				return;
			// This method handles only two display teams; any other logs an error and keeps the
			// current icons.
			default:
				Debug.LogError(string.Format("Inspection not set up for team {0}", atTeam.displayTeam));
				return;
			}
		}
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();
		if (this.showScaleAV.IsAnimating)
		{
			AnimValue<float>.Update(this.showScaleAV);
			// A curve value above 1 uses LerpUnclamped so the scale overshoots, for example 1.1
			// gives 110%; other values go through the clamped Lerp.
			if (this.showScaleCurve.Evaluate(this.showScaleAV.valueCurrent) > 1f)
			{
				this.RectTransform.localScale = Vector3.LerpUnclamped(Vector3.zero, Vector3.one, this.showScaleCurve.Evaluate(this.showScaleAV.valueCurrent));
			}
			else
			{
				this.RectTransform.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, this.showScaleCurve.Evaluate(this.showScaleAV.valueCurrent));
			}
		}
		else if (this.showPosAV.IsAnimating)
		{
			AnimValue<float>.Update(this.showPosAV);
			// The panel slides from startYOffset to 0; with the default of -200, a curve value of
			// 0.5 puts it at -100.
			this.RectTransform.anchoredPosition = new Vector3(0f, Mathf.LerpUnclamped(this.startYOffset, 0f, this.showPosCurve.Evaluate(this.showPosAV.valueCurrent)), 0f);
		}
		else if (this.bounce)
		{
			// Because the sine is clamped to 0..1, the text stays at minimum size while the sine
			// is negative. Starting at -1, it stays small for 1 s, then reaches 44 at about 1.57
			// s.
			float textSize = Mathf.Lerp(this.minTextSize, this.maxTextSize, Mathf.Clamp01(Mathf.Sin(this.bounceTime)));
			this.text.SetTextSize(textSize);
			this.bounceTime += Time.deltaTime;
		}
	}

	public void PulsePanel(float time)
	{
		// A pulse is ignored while another pulse or the scale-in is still playing.
		if (!this.pulseRoutine.IsRunning && !this.showScaleAV.IsAnimating)
		{
			this.pulseRoutine.Start(this.PulseAnim(time));
		}
	}

	private IEnumerator PulseAnim(float time)
	{
		Vector3 startScale = this.RectTransform.localScale;
		float t = 0f;
		while (t < time)
		{
			t += Time.deltaTime;
			// The scale rises to at most 1.5 times the starting scale and ends at Vector3.one.
			this.RectTransform.localScale = Vector3.Lerp(startScale, startScale * 1.5f, MathfX.BounceLoopCurve(t / time));
			yield return null;
		}
		this.RectTransform.localScale = Vector3.one;
		yield break;
	}

	private float bounceTime = -1f;

	private float defaultBounceTime = -1f;

	[SerializeField]
	private Sprite spriteAutobot;

	[SerializeField]
	private Sprite spriteDecepticon;

	[SerializeField]
	private Sprite spriteCube;

	[SerializeField]
	private Image iconLeft;

	[SerializeField]
	private Image iconRight;

	[SerializeField]
	private UILocalisedTMPTextBox text;

	[Header("Targets & Timings")]
	[SerializeField]
	private float startYOffset = -200f;

	[SerializeField]
	private float minTextSize = 42f;

	[SerializeField]
	private float maxTextSize = 44f;

	[SerializeField]
	private float scaleLerpTime = 0.75f;

	[SerializeField]
	private float posLerpTime = 0.7f;

	private Routine pulseRoutine = new Routine(false);

	[Header("Curves")]
	[SerializeField]
	private AnimationCurve showScaleCurve;

	[SerializeField]
	private AnimationCurve showPosCurve;

	private AnimValue<float> showScaleAV;

	private AnimValue<float> showPosAV;

	private bool bounce;

	private bool isMultiplayer;
}
