using UnityEngine;
using UnityEngine.EventSystems;

using System.Collections;
using TMPro;

public class UIAnimatedTransformButton : UIButton
{
	/// <summary>
	/// An immediate move snaps the button and cancels any running animation. Otherwise any previous
	/// animation is replaced.
	/// </summary>
	public WaitWhile AnimToPosition(Vector3 posAS, Vector3 scale, bool immediate = false)
	{
		if (immediate)
		{
			this.animToPositionRoutine.Stop(true);
			this.rectTransform.anchoredPosition = posAS;
			this.rectTransform.localScale = scale;
			return Routine.WaitNone;
		}
		return this.animToPositionRoutine.Start(this.AnimToPositionAnim(posAS, scale));
	}

	private IEnumerator AnimToPositionAnim(Vector3 endPosAS, Vector3 endScale)
	{
		// The start value is read and written as an anchored position, like an immediate move.
		Vector2 startPosAS = this.rectTransform.anchoredPosition;
		Vector3 startScale = this.rectTransform.localScale;
		float t = 0f;
		float animTime = 0.15f;
		// Lasts 0.15 s. The curve clamps its input to 1, so the last frame lands on the end values.
		while (t < animTime)
		{
			t += Time.deltaTime;
			float i = Syvebex.Common.MathfX.EaseInOutCurve(t / animTime);
			this.rectTransform.anchoredPosition = Vector3.Lerp(startPosAS, endPosAS, i);
			base.transform.localScale = Vector3.Lerp(startScale, endScale, i);
			yield return null;
		}
		yield break;
	}

	private Routine animToPositionRoutine = new Routine(false);
}
