/*
 * Keeps Rewired player and controller state, the joypad prompt config and the prompt sprite tables
 * current for the rest of IM. OnLMAwake must run before anything else here: it sets Inst, caches
 * two Rewired players, hooks the connect and disconnect events, builds the sprite lookup, gives
 * every controller to player one and starts in KBM. On connect, unless the polling routine owns
 * assignment, the new controller goes to the first in-control player lacking one, and the joypad
 * config is re-derived from player one's first joystick. On disconnect the current player drops to
 * KBM if only a keyboard remains.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using Rewired.ControllerExtensions;
using System;

public partial class IM : MonoBehaviour
{
	#region Events
	private void OnControllerAttached(ControllerStatusChangedEventArgs controllerChangedArgs)
	{
		// While polling runs, it does the assigning, so this handler only logs.
		if (!assignControllersToPlayersViaPollingRoutine.IsRunning)
		{
			bool assigned = false;
			for (int i = 0; i < PlayersInControl; i++)
			{
				if (!PlayerHasController(i))
				{
					rewiredPlayers[i].controllers.AddController(controllerChangedArgs.controller, true);
					assigned = true;
					break;
				}
			}
			// If every in-control player already has a controller, the extra one is stacked on
			// player one.
			if (!assigned)
			{
				rewiredPlayers[0].controllers.AddController(controllerChangedArgs.controller, true);
			}

			InputConfiguration oldConfig = platformJoypadConfig;
			// Uses player one's first joystick, which need not be the one just attached; no
			// joystick yields InputConfiguration.Xbox.
			Controller controller = ReInput.players.GetPlayer(0).controllers.joystickCount > 0 ? ReInput.players.GetPlayer(0).controllers.Joysticks[0] : null;
			if (controller == null || controller.GetExtension<DualShock4Extension>() == null)
			{
				platformJoypadConfig = InputConfiguration.Xbox;
			}
			else
			{
				platformJoypadConfig = InputConfiguration.PS4;
			}
			// Reapplied only when the config changed while a joypad is active, so inputChanged
			// listeners see the new config.
			if (oldConfig != platformJoypadConfig && CurrentControllerType == InputControllerType.Joypad)
			{
				ChangeControllerType(InputControllerType.Joypad);
			}
		}
		Util.ConditionalDebugLog("Controller " + controllerChangedArgs.name + " connected");
		LogPlayerControllerAssignments();
	}

	private void OnControllerDetached(ControllerStatusChangedEventArgs controllerChangedArgs)
	{
		if (rewiredPlayers[currentPlayer].controllers.joystickCount == 0 && IsPlayerKeyboard(currentPlayer))
		{
			ChangeControllerType(InputControllerType.KBM);
		}

		// Shown on any disconnect, whichever player owned the device.
		if (UIM.Inst != null && !UIM.Inst.UIControllerDisconnectPanel.IsShown)
			UIM.Inst.UIControllerDisconnectPanel.Show(true);
		Util.ConditionalDebugLog("Controller " + controllerChangedArgs.name + " disconnected");
		LogPlayerControllerAssignments();
	}
	#endregion
	#region fields / properties
	[SerializeField] List<global::ButtonPromptData> promptDatas = new List<global::ButtonPromptData>();

	static InputConfiguration currentConfig;
	static InputConfiguration platformJoypadConfig;
	Action inputChanged;

	static InputControllerType currentControllerType;

	Dictionary<InputConfiguration, Dictionary<int, Sprite>> promptSprites = new Dictionary<InputConfiguration, Dictionary<int, Sprite>>();

	#region Properties
	public static InputConfiguration CurrentConfig { get { return currentConfig; } }
	public static InputControllerType CurrentControllerType { get { return currentControllerType; } }
	/// <summary>
	/// the number of players currently in control of their assigned controllers.
	/// </summary>
	public int PlayersInControl { get; private set; }

	public static IM Inst { get; private set; }
	#endregion

	#region Listeners
	/// <summary>
	/// listners of raw input to react to context-free input
	/// </summary>
	InputListener uiSelectListener = new InputListener(InputState.Down, 35, 0);
	#endregion

	//controller and player assignment
	Player[] rewiredPlayers;
	int currentPlayer = 0;
	bool debugControlsForced = false;
	/// <summary>
	/// Stays false during startup assignment, so a keyboard-only player does not yet count in
	/// PlayerHasController.
	/// </summary>
	bool kbmAllowed = false;

	Vector3 mousePosLastFrame;
	float mouseMoveToGamepadCooldown = 0;

	Routine assignControllersToPlayersViaPollingRoutine = new Routine(false);
	#endregion
			
	#region Initialisation

	public void OnLMAwake()
	{
		Inst = this;
		rewiredPlayers = new Player[2];
		rewiredPlayers[0] = ReInput.players.GetPlayer(0);
		rewiredPlayers[1] = ReInput.players.GetPlayer(1);
		
		Rewired.ReInput.ControllerConnectedEvent += OnControllerAttached;
		Rewired.ReInput.ControllerDisconnectedEvent += OnControllerDetached;

		foreach (global::ButtonPromptData item in promptDatas)
		{
			if (!promptSprites.ContainsKey(item.inputConfig))
				promptSprites.Add(item.inputConfig, new Dictionary<int, Sprite>());

			foreach (global::ButtonPromptData.ActionSpritePair pair in item.prompts)
			{
				foreach (int actionID in pair.actionIDs)
				{
					// On a duplicate action ID within one config the first sprite is kept and the
					// clash is logged.
					if (!promptSprites[item.inputConfig].ContainsKey(actionID))
						promptSprites[item.inputConfig].Add(actionID, pair.actionImage);
					else
						Debug.LogError(string.Format("Conflict Detected for ActionID {0}", actionID));
				}
			}
		}

		AssignAllControllersToPlayerOne();

		platformJoypadConfig = (rewiredPlayers[0].controllers.joystickCount > 0 && (rewiredPlayers[0].controllers.Joysticks[0].GetExtension<DualShock4Extension>() != null) ? InputConfiguration.PS4 : InputConfiguration.Xbox);
		kbmAllowed = true;
		
		// Registered before ChangeControllerType below, so the first switch already sets cursor
		// visibility.
		RegisterForInputChanged(delegate () { Cursor.visible = CurrentConfig == InputConfiguration.KBM; });

		mousePosLastFrame = GetMousePosition();
		ChangeControllerType(InputControllerType.KBM);
	}
	#endregion
}
