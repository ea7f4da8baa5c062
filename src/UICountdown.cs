/*
 * Flashes a round countdown. The number of rounds per set goes into Value2 once at wake, and
 * ShowCountdown writes the current value into Value1 and starts a routine that fades in, holds,
 * then fades out. A call made while the routine is running only changes the number and does not
 * restart the animation.
 */
using System.Collections;
using UnityEngine;

public class UICountdown : MonoBehaviour
{
	public void OnLMAwake()
	{
		this.countdown.DisplayString.Value2 = CommonBase<CommonMission>.Inst.RoundsPerSet.ToString();
		this.countdown.gameObject.SetActive(false);
	}

	public void ShowCountdown(int val, float delay = 0f)
	{
		this.countdown.DisplayString.Value1 = val.ToString();
		if (!this.countdownRoutine.IsRunning)
		{
			this.countdownRoutine.Start(this.CountdownAnim(delay));
		}
	}

	private IEnumerator CountdownAnim(float delay)
	{
		float t = 0f;
		float fadeTime = 0.5f;
		float showTime = 1f;
		t = 0f;
		while (t < delay)
		{
			t += Time.deltaTime;
			yield return null;
		}
		this.countdown.gameObject.SetActive(true);
		while (t < fadeTime)
		{
			t += Time.deltaTime;
			Color textColor = this.countdown.GetTextColor();
			textColor.a = t / fadeTime;
			this.countdown.SetTextColor(textColor);
			yield return null;
		}
		Color textColor2 = this.countdown.GetTextColor();
		textColor2.a = 1f;
		this.countdown.SetTextColor(textColor2);
		t = 0f;
		while (t < showTime)
		{
			t += Time.deltaTime;
			yield return null;
		}
		t = 0f;
		while (t < fadeTime)
		{
			t += Time.deltaTime;
			Color textColor3 = this.countdown.GetTextColor();
			// Alpha is 1 - t/0.5, so 0.25 s into the fade-out the text is at half opacity.
			textColor3.a = 1f - t / fadeTime;
			this.countdown.SetTextColor(textColor3);
			yield return null;
		}
		this.countdown.gameObject.SetActive(false);
		yield break;
	}

	[SerializeField]
	private UILocalisedTMPTextBox countdown;

	private Routine countdownRoutine = new Routine(false);
}
