/*
 * Shows a two-sided tally as a row of square images: left points fill from the start, right points
 * fill from the end, and the rest show an empty sprite. The image pool starts at eight and grows
 * to the maximum on SetMaxValue. When SetValues changes either side, the filled squares are queued
 * and pulsed by a coroutine, which is restarted on each change.
 */
using System.Collections;
using System.Collections.Generic;
using Syvebex.Common;
using UnityEngine;
using UnityEngine.UI;

public class UIScoreCountPanel : UIPanel
{
	[SerializeField] private Image imgTemplate;
	[SerializeField] private Image iconLeft;
	[SerializeField] private Image iconRight;
	[SerializeField] private Sprite leftSprite;
	[SerializeField] private Sprite rightSprite;
	[SerializeField] private Sprite emptySprite;

	private List<Image> imagePool = new List<Image>(8);
	// For pulsing animations on changed squares
	private List<Image> pipsToPulse = new List<Image>(8);
	private Routine pulsePipsRoutine = new Routine(false);

	private int valLeft;
	private int valRight;
	private int valMax;
 
	public override void OnLMAwake()
	{
		base.OnLMAwake();
		Util.PopulateList(imagePool, imgTemplate, imgTemplate.transform.parent, 8, true, true);
		ShowIcons(false, false);
	}

	/// <summary>
	/// Images beyond maxValue are hidden, not removed. The right icon is moved to the end of its
	/// parent's children so that it stays after any newly added images.
	/// </summary>
	public virtual void SetMaxValue(int maxValue, int left = 0, int right = 0)
	{
		if (maxValue > imagePool.Count)
		{
			Util.PopulateList(imagePool, imgTemplate, imgTemplate.transform.parent, maxValue, false, false);
		}

		valMax = maxValue;

		for (int i = 0; i < imagePool.Count; i++)
		{
			imagePool[i].gameObject.SetActive(i < maxValue);
		}
		SetValues(left, right);

		iconRight.transform.SetAsLastSibling();
	}

	/// <summary>
	/// Example with max 8, left 3, right 2: the first loop sets 0–2 to left and 3–5 to empty, and
	/// the second walks 7 down to 3, setting 7 and 6 to right and the rest to empty.
	/// </summary>
	public void SetValues(int valueL, int valueR = 0)
	{
		// The queue is only cleared by a call that changes neither side, so changed calls add to
		// whatever is already queued.
		bool different = valueL != valLeft || valueR != valRight;

		//clear pips to pulse so it doesn't pulse initially
		if (!different)
		{
			pipsToPulse.Clear();
		}

		valLeft = valueL;
		valRight = valueR;

		for (int i = 0; i < valMax - valRight; i++)
		{
			if (different && i < valLeft)
			{
				pipsToPulse.Add(imagePool[i]);
			}
			imagePool[i].sprite = i < valLeft ? leftSprite : emptySprite;
		}

		for (int i = (valMax - 1); i >= valLeft; i--)
		{
			bool isRight = i >= (valMax - valRight);
			if (different && isRight)
			{
				pipsToPulse.Add(imagePool[i]);
			}
			imagePool[i].sprite = isRight ? rightSprite : emptySprite;
		}
		if (different)
		{
			PulsePips();
		}
	}

	public void ShowIcons(bool left, bool right = false)
	{
		iconLeft.gameObject.SetActive(left);
		iconRight.gameObject.SetActive(right);
	}

	/// <summary>
	/// Start the routine for pulsing pips
	/// </summary>
	private void PulsePips()
	{
		// Stopping the old pulse and resetting every scale first keeps an interrupted pulse from
		// leaving squares enlarged.
		pulsePipsRoutine.Stop(true);
		foreach(Image i in imagePool) i.transform.localScale = Vector3.one;

		if (pipsToPulse.Count > 0)
		{
			pulsePipsRoutine.Start(PulsePipsAnim());
		}
	}

	/// <summary>
	/// Animation routine for changed squares
	/// </summary>
	private IEnumerator PulsePipsAnim()
	{
		// Seven pulses of 0.4 s each, about 2.8 s in all. Each frame, the queued squares are
		// scaled between 1 and 1.5 by the bounce curve of the normalised time.
		for (int i = 0; i < 7; i++)
		{
			float t = 0f;
			float animTime = 0.4f;
			float startScale = 1;
			float endScale = 1.5f;
			while (t < animTime)
			{
				t += Time.deltaTime;
				var scale = Vector3.one * Mathf.Lerp(startScale, endScale, MathfX.BounceLoopCurve(t / animTime));

				foreach (Image pip in pipsToPulse)
				{
					pip.transform.localScale = scale;
				}
				yield return null;
			}
		}

		foreach (Image i in imagePool)
		{
			i.transform.localScale = Vector3.one;
		}
	}
}
