/*
 * Pause menu panel that routes five buttons to the game, level and UI managers. OnLMAwake
 * initializes each button before assigning its click handler, and initializes the base panel last.
 * Every handler returns early unless the panel is shown. Show freezes the game camera while the
 * panel is shown, and resets button sprites when the panel goes from hidden to shown.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

// Panel shown while the game is paused
public class UIPausePanel : UIPanel
{
	#region Editor
	#pragma warning disable 1591 // Ignore missing documentation for the following public fields
	[SerializeField] private UIButton resumeButton;
	[SerializeField] private UIButton restartButton;
	[SerializeField] private UIButton optionsButton;
	[SerializeField] private UIButton controlsButton;
	[SerializeField] private UIButton quitButton;
	[SerializeField] private TextMeshProUGUI missionDataText;
	#pragma warning restore 1591
	#endregion

	public override void OnLMAwake()
	{
		missionDataText.gameObject.SetActive(false);

		// Initialize buttons
		resumeButton.OnLMAwake ();

		resumeButton.AssignOnClick (delegate {
			if (!IsShown)
				return;

			GM.Inst.TogglePaused();
		});

		restartButton.OnLMAwake ();

		restartButton.AssignOnClick (delegate
			{
				// A restart press during a scene transition is ignored.
				if (LM.Inst.IsTransitioningScene || IsShown == false)
					return;
				
				LM.Inst.LoadMission (LM.Inst.Mission, 0);
				GM.Inst.TogglePaused ();
			});

		optionsButton.OnLMAwake ();

		optionsButton.AssignOnClick (delegate
		{
			if (!IsShown)
				return;

			UIM.Inst.PushToStack (UIMenu.SettingsMenu, false);
		});

		controlsButton.OnLMAwake ();

		controlsButton.AssignOnClick (delegate
			{
				if (!IsShown)
					return;

				UIM.Inst.PushToStack (UIMenu.ControlsMenu, false);
			});

		quitButton.OnLMAwake ();

		quitButton.AssignOnClick (delegate
			{
				if (!IsShown)
					return;

				// Horde missions unpause and then end the level. Other modes unload the mission,
				// unpause and remove the HUD from the UI stack.
				if(GM.Inst.CurrentMission.gameMode == GameMode.Horde)
				{
					GM.Inst.TogglePaused();
					GM.Inst.EndLevel (true);
				}
				else
				{
					LM.Inst.UnloadMission();
					GM.Inst.TogglePaused();
					UIM.Inst.RemoveFromStack(UIMenu.HUD, false);
				}
			});

		// Initialize the panel
		base.OnLMAwake();
	}

	protected override void OnBackPressed() {
		// Back reuses the resume handler, so it has the same shown-only guard.
		resumeButton.Invoke();
	}

	/// <summary>Toggle whether this panel is shown.</summary> <param name="show">Whether to show or hide the panel.</param><param name="immediate">Whether to immediately toggle without any delay.</param>
	public override WaitWhile Show (bool show, bool immediate = false, float delay = 0)
	{
		//Lock the game camera while this panel is shown and release it when hidden.
		if(GM.Inst?.IsPlayingLevel == true && CamM.Inst != null && CamM.TryGetCamera(CamM.CamMode.Game, out GameCam gameCam))
		{
			// Each flag is set to !show, so hiding the panel restores camera movement. This
			// happens only during a level that has a game camera.
			gameCam.AllowCameraLerpedMovement = !show;
			gameCam.AllowUserCameraRotation = !show;
			gameCam.AllowUserCameraZoom = !show;
		}

		// Sprites reset only on a hidden-to-shown change, not on repeated show calls.
		if (show && !IsShown) {
			resumeButton.ResetDisplayedSprite ();
			restartButton.ResetDisplayedSprite ();
			optionsButton.ResetDisplayedSprite ();
			controlsButton.ResetDisplayedSprite ();
			quitButton.ResetDisplayedSprite ();
		}

		return base.Show (show, immediate, delay);
	}
}
