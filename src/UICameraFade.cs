/*
 * Drives a full-screen fade overlay made of a background Image and a set of loading images. It can
 * also show a loading hint, a loading graphic or a two-score cube panel. Two animated alpha values
 * share the background: loadingScreenFade moves the loading images and the background together,
 * while alphafade moves only the background. Nothing advances on its own; the owner must call
 * OnLMAwake once and then UpdateFade every frame. The clearing flag records whether the last fade
 * heads towards transparent.
 */
using Syvebex.Common;
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.UI;

public class UICameraFade : MonoBehaviour
{
	/// <summary>
	/// Taken from this object's Image in OnLMAwake, not assigned in the inspector, so every method
	/// that touches it needs OnLMAwake to have run first.
	/// </summary>
	private Graphic background;

	[SerializeField]
	private Graphic[] loadingImages;

	[SerializeField]
	private Color defaultBackgroundColor = Color.black;

	[SerializeField]
	private UILocalisedTMPTextBox hintBox;

	[SerializeField]
	private GameObject cubeObject;

	[SerializeField]
	private UILocalisedTMPTextBox cubeAutobotScore;

	[SerializeField]
	private UILocalisedTMPTextBox cubeDecepticonScore;

	[SerializeField]
	private Image loadingGraphic;

	private AnimValue<float> loadingScreenFade;

	private AnimValue<float> alphafade;

	private RandomBag<int> hintBag;

	private bool showingHints;

	private bool showingGraphic;

	private bool clearing;

	[HideInInspector]
	public bool IsFading => loadingScreenFade.IsAnimating || alphafade.IsAnimating;

	/// <summary>
	/// The null-conditional makes the comparison false, not an exception, while background is still
	/// unassigned.
	/// </summary>
	public bool isBackgroundVisible => background?.color.a > 0f;

	public void OnLMAwake()
	{
		background = base.GetComponent<Image>();
		// The overlay starts fully opaque, so the first frame is covered until a fade out is
		// played.
		SetAlpha(1f);
		loadingScreenFade = new AnimValue<float>(delegate(float alpha)
		{
			SetAlpha(alpha);
			// Hints are flagged off only once a clearing fade has fully reached zero, not on every
			// fade step.
			if (clearing && alpha <= 0f)
			{
				showingHints = false;
			}
		});
		alphafade = new AnimValue<float>(delegate(float alpha)
		{
			SetBackgroundAlpha(alpha);
		});
		hintBag = new RandomBag<int>();
		hintBag.bagWillAutoRefill = true;
		SetUpHintText();
	}

	private void SetAlpha(float alpha)
	{
		foreach (Graphic graphic in loadingImages)
		{
			graphic.color = ColorX.RepA(graphic.color, alpha);
		}
		SetBackgroundAlpha(alpha);
	}

	private void SetBackgroundAlpha(float alpha)
	{
		background.color = ColorX.RepA(background.color, alpha);
	}

	public void SetBackgroundColor(Color color)
	{
		// Keeps the current alpha so a colour change never cuts into a fade in progress.
		float a = background.color.a;
		background.color = ColorX.RepA(color, a);
	}

	public void RestoreBackgroundColor()
	{
		float a = background.color.a;
		background.color = ColorX.RepA(defaultBackgroundColor, a);
	}

	[Button("To Black")]
	private void ToBlackDebug()
	{
		FadeToLoadingScreen(0.5f);
	}

	public void FadeToLoadingScreen(float time = LM.CAMERA_FADE_TIME)
	{
		clearing = false;
		RestoreBackgroundColor();
		// Starts from the current alpha rather than 0, so an interrupted fade continues without a
		// visible jump.
		loadingScreenFade.Play(background.color.a, 1f, time);
	}

	[Button("To Clear")]
	private void ToClearDebug()
	{
		FadeFromLoadingScreen(0.5f);
	}

	public void FadeFromLoadingScreen(float time = LM.CAMERA_FADE_TIME)
	{
		clearing = true;
		loadingScreenFade.Play(background.color.a, 0f, time);
	}

	public void FadeToColor(float time = LM.CAMERA_FADE_TIME)
	{
		clearing = false;
		alphafade.Play(background.color.a, 1f, time);
	}

	public void FadeToColorSmooth(float time)
	{
		clearing = true;
		// Duration is scaled by the distance left to travel: at alpha 0.25 with time 2, the fade
		// lasts 0.75 × 2 = 1.5 seconds.
		float fadeTime = Mathf.Clamp01(1f - background.color.a) * time;
		alphafade.Play(background.color.a, 1f, fadeTime);
	}

	public void FadeToClear(float time)
	{
		clearing = true;
		alphafade.Play(background.color.a, 0f, time);
	}

	public void FadeToClearSmooth(float time)
	{
		clearing = true;
		// Scaled by the alpha still to remove: at alpha 0.25 with time 2, the fade lasts 0.5
		// seconds.
		float fadeTime = Mathf.Clamp01(background.color.a) * time;
		alphafade.Play(background.color.a, 0f, fadeTime);
	}

	public void UpdateFade()
	{
		// The null checks let this run before OnLMAwake has created the animations.
		if (loadingScreenFade != null)
		{
			AnimValue<float>.Update(loadingScreenFade, Time.deltaTime);
		}
		if (alphafade != null)
		{
			AnimValue<float>.Update(alphafade, Time.deltaTime);
		}
	}

	private void SetUpHintText()
	{
		// Mission hints take priority, and the default list is used only when the mission has
		// none; with neither, no hint text is set.
		bool hasMissionHints = LM.Inst.Mission != null && LM.Inst.Mission.LoadingScreenHints.Count > 0;
		bool hasDefaultHints = CommonBase<CommonUI>.Inst.defaultLoadingScreenHints.Count > 0;
		showingHints = hasMissionHints || hasDefaultHints;
		if (showingHints)
		{
			hintBag.SetContents(hasMissionHints ? LM.Inst.Mission.LoadingScreenHints : CommonBase<CommonUI>.Inst.defaultLoadingScreenHints);
			hintBox.DisplayString.ChangeKey(hintBag.Grab());
		}
	}

	public void SetCubeScore(int autobotScore, int decepticonScore)
	{
		cubeAutobotScore.DisplayString.Value0 = autobotScore.ToString();
		cubeDecepticonScore.DisplayString.Value0 = decepticonScore.ToString();
	}

	public void ShowCubeHalfTime(bool show = true)
	{
		cubeObject.SetActive(show);
		// The hint and loading graphic are hidden whatever value show has.
		hintBox.gameObject.SetActive(false);
		loadingGraphic.gameObject.SetActive(false);
	}

	public void ShowLoading(bool show = true, bool showHints = true)
	{
		// The hint box appears only when both flags are true, and a fresh hint key is drawn each
		// time it does.
		hintBox.gameObject.SetActive(show & showHints);
		loadingGraphic.gameObject.SetActive(show);
		cubeObject.SetActive(false);
		if (show && showHints)
		{
			SetUpHintText();
		}
	}
}
