/*
 * Plays queued achievement unlocks one at a time as a sliding banner. Show(true) dequeues the next
 * entry, fills in its name, description and icon, and starts the slide-in. When the slide-in ends,
 * displayTimer is played with a callback to Show(false), which starts the slide-up exit. When that
 * exit finishes, it calls Show(true) again if more entries are queued. QueueAchievementData only
 * enqueues, so something must call Show(true) to start the chain. OnLMAwake must run first,
 * because it creates the queue.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Handles showing achievement unlocks during gameplay.
/// </summary>
public class UIAchievementPopupPanel : UIPanel
{
	[SerializeField] float				showTime = 1.5f;
	[SerializeField] float				hangTime = 1.0f;
	[SerializeField] float				hideTime = 0.75f;

	[SerializeField] RectTransform		backgroundXform;
	[SerializeField] AnimationCurve		showCurve, exitCurve;

	[SerializeField] UILocalisedTMPTextBox nameTextBox, descTextBox;
	[SerializeField] Image				icon;

	private float						baseY = -50;
	private AnimValue<float>			displayTimer;
	private Routine						animationRoutine = new Routine();
	private Queue<AchievementLocData>	queuedAchievements;

	public override void OnLMAwake()
	{
		// Takes the resting height from the laid-out transform, replacing the -50 set in the field
		// initializer.
		baseY = backgroundXform.anchoredPosition.y;
		displayTimer = new AnimValue<float>();
		queuedAchievements = new Queue<AchievementLocData>();

		base.OnLMAwake();
	}

	public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
	{
		// The ?. covers a queue not yet created. An empty or missing queue falls through to the
		// hide branch.
		if (show && queuedAchievements?.Count > 0)
		{
			AchievementLocData		nextAchievement = queuedAchievements.Dequeue();
			
			nameTextBox.DisplayString.ChangeKey(nextAchievement.nameKey);
			descTextBox.DisplayString.ChangeKey(nextAchievement.compKey);
			icon.sprite = nextAchievement.icon;
			animationRoutine.Start(ShowPopup());
		}
		else
		{
			animationRoutine.Start(HidePopup());
			// A zero delay becomes a quarter of hideTime, so 0.75 gives 0.1875 seconds.
			delay = (delay == 0) ? hideTime / 4.0f : delay;
		}

		return base.Show(show, immediate, delay);
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();

		// Steps displayTimer each frame, the timer that ShowPopup plays to hold the banner before
		// hiding it.
		AnimValue<float>.Update(displayTimer);
	}

	private IEnumerator ShowPopup()
	{
		// Starts one full background width to the right, offscreen when the width is 400, for
		// example, and slides to x = 0.
		Vector3		startPos = new Vector3(backgroundXform.rect.width, baseY);
		Vector3		endPos = new Vector3(0, baseY, 0);
		float		time = 0;

		while (time < showTime)
		{
			time += Time.deltaTime;
			// The clamp keeps the curve input at 1 on the final frame even if time overshoots
			// showTime.
			float	norm = Mathf.Clamp01(time / showTime);
			backgroundXform.anchoredPosition = Vector3.Lerp(startPos, endPos, showCurve.Evaluate(norm));

			yield return null;
		}

		backgroundXform.anchoredPosition = endPos;
		// The callback passed here calls Show(false), and that is what starts HidePopup.
		displayTimer.Play(1, 0, hangTime, AnimValue<float>.Curve.EaseInOut,
						  null, () => Show(false), 0);
	}

	private IEnumerator HidePopup()
	{
		Vector3		startPos = new Vector3(0, baseY, 0);
		Vector3		endPos = new Vector3(0, baseY + 150);
		float		time = 0;

		while (time < hideTime)
		{
			time += Time.deltaTime;
			float	norm = Mathf.Clamp01(time / hideTime);
			backgroundXform.anchoredPosition = Vector3.Lerp(startPos, endPos, exitCurve.Evaluate(norm));

			yield return null;
		}

		backgroundXform.anchoredPosition = endPos;


		// Chains the next queued popup once this one has fully left.
		if (queuedAchievements.Count > 0) //more achievements to show
		{
			Show(true);
		}
	}

	public void QueueAchievementData(AchievementLocData achievementData)
	{
		queuedAchievements.Enqueue(achievementData);
	}
}
