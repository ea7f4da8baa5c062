/*
 * Turns the game camera to a set yaw angle, either instantly or animated over a duration, and
 * blocks the mission until the camera arrives. Skipping snaps straight to the angle.
 */
using System;
using UnityEngine;

public class CameraRotationStep : MissionStep
{
	[SerializeField, Range(0f, 359f)]
	private float angle;
	[SerializeField]
	private float time;

	public override bool IsBlocking() => true;

	protected override void SkipInternal()
	{
		if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam))
		{
			gameCam.SetCameraRotation(this.angle, 0f);
		}
	}

	protected override void StartInternal()
	{
		if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam))
		{
			gameCam.SetCameraRotation(this.angle, this.time);
			// With zero time the rotation is applied at once, so the step finishes here; otherwise
			// EvaluateInternal waits for the camera.
			if (this.time == 0f)
			{
				OnComplete();
			}
		}
	}

	protected override void EvaluateInternal()
	{
		// Shifting the yaw difference by 180 and wrapping into 0..360 gives 180 exactly when the
		// camera faces the target, so the 0/360 seam is handled: yaw 10 with angle 10 gives
		// Repeat(180, 360) = 180.
		if (this.time > 0f && CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam)
			&& Mathf.Approximately(Mathf.Repeat(gameCam.transform.eulerAngles.y - this.angle + 180f, 360f), 180f))
		{
			OnComplete();
		}
	}

	public override string ToString()
	{
		if (this.time > 0f)
		{
			return $"Animate CameraRotation to {this.angle} in {this.time}s";
		}

		return $"Setting CameraRoation to {this.angle}";
	}
}
