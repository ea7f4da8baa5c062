/*
 * Pages through a game mode's intro tutorial prompts, but only when tutorials are enabled, the
 * current mission's game mode has no saved progress, and prompts exist for that mode; otherwise it
 * completes at once. While it runs, it reserves and shows the tutorial panel, hides the cursor,
 * and recentres the game camera on the mission's start coordinate. Paging works through the panel
 * callbacks or the tab inputs. The step ends when the panel stops being shown, or when Next is
 * pressed on the last prompt, which also releases the panel and restores the cursor.
 */
using System;
using UnityEngine;

public class ArcadeIntroTutorialStep : MissionStep
{
	private DisplayString noneHeader = new DisplayString(-1);

	/// <summary>
	/// Index of the prompt on screen; Next and Previous keep it between 0 and Count - 1.
	/// </summary>
	private int currentIdx;
	private System.Collections.Generic.List<TutorialPrompt> tutorialPrompts;

	public override bool IsBlocking() => true;
	public override bool IsGameplay() => false;

	protected override void StartInternal()
	{
		if (SLM.SaveDataSettings.tutorialsEnabled && !SLM.SaveDataSettings.GetGameModeHasProgress(LM.Inst.Mission.gameMode) &&
			CommonMission.Inst.TryGetIntroTutorial(missionData.gameMode, out this.tutorialPrompts))
		{
			this.currentIdx = 0;
			UIM.Inst.hideTutorialPanel = false;
			UIM.Inst.UITutorialPanel.IsReserved = true;
			UIM.Inst.UITutorialPanel.Show(true);
			UIM.Inst.UITutorialPanel.ShouldShow = true;
			UIM.Inst.UITutorialPanel.SetIntroCallbacks(Previous, Next);
			UIM.Inst.ShowCursor(false);
			this.SetTutorial();

			CamM.Inst.SetCamMode(CamM.CamMode.Game);

			if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam))
			{
				gameCam.TargetLookAtPosWS = missionData.CameraStartCoord;
				gameCam.TargetAngularVelocity = 0f;
				gameCam.TargetZoom = GameCam.DEFAULT_ZOOM;
			}
		}
		else { OnComplete(); }
	}

	protected override void EvaluateInternal()
	{
		// If anything else hides the panel, the step ends here.
		if (!UIM.Inst.UITutorialPanel.IsShown) { OnComplete(); }
		else if (!GM.Inst.IsPaused)
		{
			if      (IM.Inst.IsInput(RewiredConsts.Action.UITabRight, InputState.Down)) { Next(); }
			else if (IM.Inst.IsInput(RewiredConsts.Action.UITabLeft,  InputState.Down)) { Previous(); }
		}
	}

	private void Next()
	{
		if (IM.CurrentConfig != InputConfiguration.KBM) { CommonSounds.Inst.endTurnSelect.TryPlay(); }

		// On the last page, for example index 2 of 3 prompts, Next closes the panel and completes
		// instead of advancing.
		if (currentIdx == tutorialPrompts.Count - 1) { HideTutorialPanel(); OnComplete(); }
		else
		{
			++this.currentIdx;
			this.SetTutorial();
		}
	}

	private void Previous()
	{
		if (this.currentIdx > 0 && IM.CurrentConfig != InputConfiguration.KBM) { CommonSounds.Inst.endTurnSelect.TryPlay(); }

		// Clamped at 0, so Previous on the first page only redraws it, and the sound plays only
		// when it actually moves back.
		this.currentIdx = Mathf.Max(this.currentIdx - 1, 0);
		this.SetTutorial();
	}

	private void SetTutorial()
	{
		// The first and last flags come from the index, so with 3 prompts index 0 is first and
		// index 2 is last.
		UIM.Inst.UITutorialPanel.SetTutorial(noneHeader, this.tutorialPrompts[this.currentIdx],
			introTutorial: true, firstIntroTutorial: this.currentIdx == 0, lastIntroTutorial: this.currentIdx + 1 == this.tutorialPrompts.Count);
	}

	protected override void SkipInternal() { HideTutorialPanel(); }

	private void HideTutorialPanel()
	{
		UIM.Inst.hideTutorialPanel = true;
		UIM.Inst.UITutorialPanel.IsReserved = false;
		UIM.Inst.UITutorialPanel.Show(false);
		UIM.Inst.UITutorialPanel.ShouldShow = false;
		UIM.Inst.UITutorialPanel.ClearIntroCallbacks();
		UIM.Inst.ShowCursor(true);
	}
}
