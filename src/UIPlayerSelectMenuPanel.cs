using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

// Panel representing the menu where the player can set up multiple player configurations. 
// i.e floating "Press X to join" text with boxes that can be moved up and down for the 2nd player join display
public class UIPlayerSelectMenuPanel : UIPanel
{
	#region Editor
	#pragma warning disable 1591 // Ignore missing documentation for the following public fields
	[SerializeField] private UIButton backBtn;
	[SerializeField] private UIButton squadsBtn;
	[SerializeField] private UIAddPlayerPanel player1Panel;
	[SerializeField] private UIAddPlayerPanel player2Panel;
	#pragma warning restore 1591
	#endregion

	private Rewired.Controller lastController = null;
	private bool allowPlayer1ToQuit;

	public override void OnLMAwake()
	{
		//Set everything back to normal.
		backBtn.OnLMAwake ();

		backBtn.AssignOnClick (delegate {
			// Backing out frees player 0 and hands every controller back to player one.
			IM.Inst.ClearPlayerOfControllers (0);
			IM.Inst.AssignAllControllersToPlayerOne ();
			UIM.Inst.RemoveFromStack (UIMenu.ArcadePlayersMenu, false);
		});

		squadsBtn.OnLMAwake ();

		squadsBtn.AssignOnClick (delegate {
			UIM.Inst.PushToStack (UIMenu.ArcadeSelectMenu, false);
		});

		//Create the player add panels
		player1Panel.OnLMAwake ();
		player2Panel.OnLMAwake ();

		player1Panel.AssignQuitButton(delegate
		{
			RemovePlayer (0);
		});

		player2Panel.AssignQuitButton(delegate
		{
			RemovePlayer (1);
		});

		allowPlayer1ToQuit = true;

		//Initialize the panel
		base.OnLMAwake();
	}

	private void RemovePlayer (int playerIdx)
	{
		IM.Inst.ClearPlayerOfControllers (playerIdx);
		
		// Dropping player 0 hides both buttons; UpdatePlayers turns them back on once player 0 has
		// a controller again and all input is released.
		if(playerIdx == 0)
		{
			squadsBtn.gameObject.SetActive (false);
			backBtn.gameObject.SetActive (false);
		}
	}

	public override WaitWhile Show (bool show, bool immediate = false, float delay = 0)
	{
		if(show)
		{
			//When we're shown, everything should be set back to normal.
			UIM.Inst.SetSelectedButton (null, false);
			squadsBtn.gameObject.SetActive (false);
			backBtn.gameObject.SetActive (true);

			//Let's try to look at the player and try to make that player home.
			lastController = IM.Inst.GetLastActiveController (0);
			// If player 0 had no recent controller, player 1's last one becomes the main
			// controller.
			if (lastController == null)
			{
				lastController = IM.Inst.GetLastActiveController (1);
			}

			//Clear the players!
			IM.Inst.ClearPlayerOfControllers (0);
			// Both players are cleared before reassignment so the chosen controller ends up only
			// on player 0.
			IM.Inst.ClearPlayerOfControllers (1);

			//Reassign the main player to the right controller.
			if (lastController != null)
			{
				IM.Inst.AddControllerToPlayer (0, lastController);
			}

			// Polling lets other controllers join while the panel is shown; it is switched off
			// again on hide.
			IM.Inst.AssignControllersToPlayersViaPolling (true);

			UpdatePlayers ();
		}
		else
		{
			IM.Inst.AssignControllersToPlayersViaPolling (false);
		}

		return base.Show (show, immediate, delay);
	}

	protected override void LateUpdate ()
	{
		base.LateUpdate ();

		if (IsShown == false)
			return;

		//Update our panels to show that the player's joined or left.
		UpdatePlayers ();

		//If one of the controllers hit A while in this menu, illuminate the player... I mean the panel.
		if (IM.Inst.IsAnyInput (InputState.Down, 0))
		{
			//Don't illuminate players in the buttons.
			if (!(squadsBtn.gameObject.activeSelf && IM.Inst.IsInput(0, InputState.Down) == true)
				&& !(backBtn.gameObject.activeSelf && IM.Inst.IsInput(1, InputState.Down) == true))
			{
				// Player 1's panel is not pinged when the press is the one that activates a
				// visible button.
				player1Panel.Ping ();
			}
		}
		//If one of the controllers hit A while in this menu, illuminate the player... I mean the panel.
		
		if (IM.Inst.IsAnyInput (InputState.Down, 1))
		{
			player2Panel.Ping ();
		}

		//Also, we need to iterate through all of the inputs. There's two players, so we can split the inputs accordingly.
		for(int playerIdx = 0; playerIdx < 2; playerIdx++)
		{
			// Player 1 can leave only while allowPlayer1ToQuit is set; it is set true on wake and
			// nothing shown clears it.
			if (playerIdx == 0 && allowPlayer1ToQuit == false)
				continue;
			
			//Remove joined players.
			if (IM.Inst.IsInput (RewiredConsts.Action.UIBack, InputState.Down, playerIdx))
			{
				RemovePlayer (playerIdx);
			}
		}
	}

	public override bool TryGetDefaultButton (out UIButton defaultButton) {
		// Squads is the default button only once it is visible, meaning player 0 has joined.
		if (squadsBtn.gameObject.activeSelf) {
			defaultButton = squadsBtn;
			return true;
		}

		defaultButton = null;
		return false;
	}

	protected override void OnBackPressed() {
		//This is what the back button does normally! Nothing else needs to happen to transition back as a result.
		backBtn.Invoke ();
	}

	private void UpdatePlayers ()
	{
		//Anyone whose joined needs to be Joined, those who are keyboards need to be keyboards, and if anyone who left needs to be Join Me
		player1Panel.SetStatus (IM.Inst.PlayerHasController(0), IM.Inst.IsPlayerKeyboard(0), allowPlayer1ToQuit);
		player2Panel.SetStatus (IM.Inst.PlayerHasController(1), IM.Inst.IsPlayerKeyboard(1), true);

		//If player 1 just connected to the screen, we need to wait until all inputs are unpressed before setting our button to active.
		if (IM.Inst.PlayerHasController (0) && squadsBtn.gameObject.activeSelf == false)
		{
			// Restarted every frame while player 0 has a controller and squads is hidden; the
			// routine waits for released input.
			turnOnButtonsRoutine.Start (TurnOnButtonsRoutine ());
		}
		
	}

	private IEnumerator TurnOnButtonsRoutine ()
	{
		// Skips one frame so the join press itself is not seen as still held.
		yield return null;

		//While player1 has any inputs, wait a frame.
		while (IM.Inst.IsInput (0, InputState.Held) || 
			IM.Inst.IsInput (0, InputState.Up) || 
			IM.Inst.IsInput (0, InputState.Down) ||
			IM.Inst.IsInput (1, InputState.Held) || 
			IM.Inst.IsInput (1, InputState.Up) || 
			IM.Inst.IsInput (1, InputState.Down))
			yield return null;
		
		//Ok. Now that all inputs are considered unpressed, we can turn back on our back button and other buttons, then select start.
		if (IM.Inst.PlayerHasController (0) && squadsBtn.gameObject.activeSelf == false)
		{
			// Checked again because player 0 may have left while waiting.
			squadsBtn.gameObject.SetActive (true);
			backBtn.gameObject.SetActive (true);
			UIM.Inst.SetSelectedButton (squadsBtn, true);
		}
	}

	private Routine turnOnButtonsRoutine = new Routine(false);
}
