/*
 * Shows a star rating made of cloned full stars plus an optional half star. OnLMAwake builds the
 * full-star list from one image, moves the half star after it and applies the stored count.
 * SetStars shows the final state at once, while the AnimateStars coroutine fades and shrinks the
 * stars in over half a second with rising-pitch ticks. Both methods decide the half star the same
 * way.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIStarInfoPanel : UIPanel
{
	[SerializeField]
	private Image fullStar, halfStar;

	private List<Image> stars = new List<Image>();
	private float numStars;

	public override void OnLMAwake()
	{
		Util.PopulateList(stars, fullStar, fullStar.transform.parent, 3, true, true);
		halfStar.transform.SetAsLastSibling();

		SetStars(numStars);

		base.OnLMAwake();
	}

	/// <summary>
	/// Sets each star to its full size, y'know, for outside of the animation.
	/// </summary>
	public void SetStars(float starCount)
	{
		numStars = starCount;
		// A count is whole when its doubled value is even: 2.5 gives 5, which is odd, so the half
		// star shows; 2 gives 4 and hides it.
		var isWhole = (numStars / 0.5f) % 2 == 0;
		var numWhole = Mathf.FloorToInt(numStars);

		// Adjust half star
		var color = halfStar.color;
		color.a = isWhole ? 0 : 1;
		halfStar.color = color;
		halfStar.gameObject.SetActive(!isWhole);
		// Adjust the fulls
		for (int s = 0; s < stars.Count; s++)
		{
			color = stars[s].color;
			color.a = s < numWhole ? 1 : 0;
			stars[s].color = color;
			stars[s].gameObject.SetActive(s < numWhole);
		}
	}

	public IEnumerator AnimateStars(float starCount)
	{
		// Clears every star, then enables exactly those the final count needs, starting at zero
		// alpha.
		SetStars(0);

		numStars = starCount;
		if (numStars > 0)
		{
			var isWhole = (numStars / 0.5f) % 2 == 0;
			var numWhole = Mathf.FloorToInt(numStars);
			for (int s = 0; s < stars.Count; s++)
				stars[s].gameObject.SetActive(s < numWhole);
			halfStar.gameObject.SetActive(!isWhole);

			var sfxTickTimer = 0f;
			var pitch = 0.5f;
			var t = 0f;
			const float animTime = 0.5f;
			while (t < animTime)
			{
				t += Time.deltaTime;

				// currentStarCount climbs linearly to starCount; each star's alpha is its share of
				// that, and its scale falls from 2 to 1 as it turns opaque.
				float currentStarCount = starCount * t / animTime;
				for (int s = 0; s < stars.Count; s++)
				{
					var fullTransparency = Mathf.Clamp01(currentStarCount - s);
					var color = stars[s].color;
					color.a = fullTransparency;
					stars[s].color = color;
					stars[s].transform.localScale = Vector3.one * ((1 - fullTransparency) + 1);
				}

				if (!isWhole)
				{
					var halfTransparency = Mathf.Clamp01((currentStarCount - numWhole) * 2);
					var color = halfStar.color;
					color.a = halfTransparency;
					halfStar.color = color;
					halfStar.transform.localScale = Vector3.one * ((1 - halfTransparency) + 1);
				}

				// The first tick plays on the first frame; then one plays every
				// UIPANEL_TRANSITION_TIME seconds, each 0.05 higher in pitch.
				if (sfxTickTimer <= 0)
				{
					pitch += 0.05f;
					CommonUI.Inst.sparkPointsTickUpSfx.TryPlay(pitch);
					sfxTickTimer = UIPANEL_TRANSITION_TIME;
				}
				else
				{
					sfxTickTimer -= Time.deltaTime;
				}

				yield return null;
			}

			// Just to make sure we always get to right amount
			for (int s = 0; s < stars.Count; s++)
				stars[s].fillAmount = Mathf.Clamp01(starCount - s);
		}
	}
}
