/*
 * Shows a localised mission header on the mission panel when started, and finishes on its first
 * evaluation rather than during start.
 */
using UnityEngine;

public class SetMissionHeaderStep : MissionStep
{
	[SerializeField]
	private DisplayString missionHeader;

	public override bool IsBlocking()
	{
		return false;
	}

	public override bool IsGameplay()
	{
		return false;
	}

	protected override void SkipInternal()
	{
	}

	protected override void StartInternal()
	{
		UIM.Inst.UIMissionPanel.SetMissionHeader(missionHeader.LocalisationKey);
	}

	protected override void EvaluateInternal()
    {
		// Completion is deferred to evaluation, so the step does not finish inside StartInternal.
		OnComplete();
	}

	public override string ToString()
	{
		string result = "";
		result = missionHeader.ToString();
		return "Set Mission Header - \"" + result + "\".";
	}
}
