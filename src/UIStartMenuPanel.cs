/*
 * Drives the start menu: until a save slot has been chosen this session it waits for any input
 * from the first player, then offers Load, New, DLC and Exit; once a slot is chosen it offers
 * entries such as Continue, Mission, Arcade and Options instead. OnLMAwake must run first, because
 * it fills buttonsDict from allButtons and wires every click handler that later lookups rely on.
 * Show chooses between the input wait and the menu, and both paths end in ShowMenu, which builds a
 * list of button types and hands it to DisplayButtons to activate, restyle and link them. The
 * inMarketplace flag and the SLM session state decide what the buttons may do.
 */
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIStartMenuPanel : UIPanel
{
	/// <summary>
	/// Filled in OnLMAwake from allButtons. The indexer lookups below throw if a ButtonType is
	/// missing from allButtons.
	/// </summary>
	[SerializeField]
	private Dictionary<UIStartMenuPanel.ButtonType, UIButton> buttonsDict = new Dictionary<UIStartMenuPanel.ButtonType, UIButton>(12);

	[SerializeField]
	private MissionData demoMission;

	[SerializeField]
	private UILocalisedTMPTextBox versionNumber;

	[SerializeField]
	private UILocalisedTMPTextBox loggedInUser;

	[SerializeField]
	private UIButtonPrompt changeUserPrompt;

	[SerializeField]
	private Image playTestStamp;

	[SerializeField]
	private UILocalisedImage logo;

	[SerializeField]
	private UISaveSlotSelectionPanel saveSlotSelectionPanel;

	/// <summary>
	/// Checked on each frame of the input wait. While it is false the wait ends at its next check
	/// even without input, and the wait sets it back to true when it finishes.
	/// </summary>
	private bool waitForInputBeforeUserJoin = true;

	[SerializeField]
	private UIStartMenuPanel.ButtonData[] allButtons;

	/// <summary>
	/// The buttons DisplayButtons turned on, in display order; entry 0 is the one selected first
	/// and the panel's default button.
	/// </summary>
	private List<UIButton> activeButtons = new List<UIButton>(12);

	private IM.InputListener startScreenInterrupts = new IM.InputListener(InputState.Up, new int[]
	{
		RewiredConsts.Action.EndTurn,
		RewiredConsts.Action.PreviousActor,
		RewiredConsts.Action.NextActor,
		RewiredConsts.Action.Pause,
		RewiredConsts.Action.Undo,
		RewiredConsts.Action.PreviousAction,
		RewiredConsts.Action.NextAction,
		RewiredConsts.Action.SelectWorld,
		RewiredConsts.Action.SelectExternal,
		RewiredConsts.Action.Info,
		RewiredConsts.Action.AbilitySelect1,
		RewiredConsts.Action.AbilitySelect2,
		RewiredConsts.Action.AbilitySelect3,
		RewiredConsts.Action.AbilitySelect4,
		RewiredConsts.Action.AbilitySelect5,
		RewiredConsts.Action.AbilitySelect6,
		RewiredConsts.Action.UISelect
	});

	private Routine waitForAnyInputRoutine = new Routine(false);

	/// <summary>
	/// Set by the DLC click and cleared only by OnStoreExited. While it is set, Exit, DLC and the
	/// TryPushToStack menus do nothing.
	/// </summary>
	private bool inMarketplace;

	private Routine storeRoutine = new Routine(false);

	[SerializeField]
	private UILocalisedTMPTextBox pressAnyButtonText;

	[SerializeField]
	private DisplayString storeText;

	[SerializeField]
	private DisplayString nintendoStoreText;

	/// <summary>
	/// The top set styles the first button of each displayed list and the default set styles the
	/// rest; DisplayButtons reapplies them every time it builds the list.
	/// </summary>
	[Header("Button Settings")]
	[SerializeField]
	private Sprite topSpriteNormal;

	[SerializeField]
	private Sprite topSpriteHover;

	[SerializeField]
	private Sprite topSpritePressed;

	[SerializeField]
	private TMP_FontAsset topFontAsset;

	[SerializeField]
	private Sprite defaultSpriteNormal;

	[SerializeField]
	private Sprite defaultSpriteHover;

	[SerializeField]
	private Sprite defaultSpritePressed;

	[SerializeField]
	private TMP_FontAsset defaultFontAsset;

	public override void OnLMAwake()
	{
		this.saveSlotSelectionPanel.OnLMAwake();
		// The save slot panel is awoken and hidden at once, before anything can show it.
		this.saveSlotSelectionPanel.Show(false, true, 0f);
		// A duplicate type in allButtons makes Dictionary.Add throw, which stops the rest of this
		// setup.
		foreach (UIStartMenuPanel.ButtonData buttonData in this.allButtons)
		{
			this.buttonsDict.Add(buttonData.type, buttonData.button);
			buttonData.button.OnLMAwake();
		}
		this.logo.OnLMAwake();
		base.OnLMAwake();
		this.playTestStamp.gameObject.SetActive(false);
		// Both outcomes of slot selection hide the panel and rebuild the menu, and ShowMenu reads
		// HasUserSelectedSaveSlotThisSession to choose the button set. When a slot is chosen, the
		// settings save and saved ability data are loaded after the menu is built.
		this.saveSlotSelectionPanel.AssignOnClicks(delegate(int saveSlot)
		{
			this.saveSlotSelectionPanel.Show(false, false, 0f);
			this.ShowMenu();
			SLM.Inst.Load(SLM.SaveFiles.Settings);
			GM.Inst.LoadSavedAbilityData();
			Util.ConditionalDebugLog(string.Concat(new object[]
			{
				"User selected save slot ",
				saveSlot,
				"; Selected a slot : ",
				SLM.Inst.HasUserSelectedSaveSlotThisSession.ToString()
			}), null);
		}, delegate()
		{
			this.saveSlotSelectionPanel.Show(false, false, 0f);
			this.ShowMenu();
			Util.ConditionalDebugLog("User backed out of save slot selected; Selected a slot : " + SLM.Inst.HasUserSelectedSaveSlotThisSession.ToString(), null);
		});
		// New clears the session's slot choice before selection runs, so backing out of it leads
		// ShowMenu to the pre-slot button set.
		this.buttonsDict[UIStartMenuPanel.ButtonType.New].AssignOnClick(delegate
		{
			this.ClearButtons();
			SLM.Inst.ResetUserHasSelectedSaveSlotThisSession();
			this.saveSlotSelectionPanel.RunSaveSlotSelection(UISaveSlotSelectionPanel.Mode.NewGame);
			this.saveSlotSelectionPanel.Show(true, false, 0f);
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.Load].AssignOnClick(delegate
		{
			this.ClearButtons();
			this.saveSlotSelectionPanel.RunSaveSlotSelection(UISaveSlotSelectionPanel.Mode.LoadGame);
			this.saveSlotSelectionPanel.Show(true, false, 0f);
		});
		// With a slot chosen, Back only drops that choice and returns to the pre-slot buttons;
		// with no slot chosen it calls UserLeave for user 0.
		this.buttonsDict[UIStartMenuPanel.ButtonType.Back].AssignOnClick(delegate
		{
			if (SLM.Inst.HasUserSelectedSaveSlotThisSession)
			{
				SLM.Inst.ResetUserHasSelectedSaveSlotThisSession();
				this.ClearButtons();
				this.ShowMenu();
				return;
			}
			CS.Platform.Users.UserLeave(0);
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.Continue].AssignOnClick(delegate
		{
			// A valid checkpoint takes priority. Otherwise play resumes from the highest completed
			// mission, at the difficulty recorded for that mission.
			if (SLM.SaveDataGame.IsValidCheckpoint())
			{
				LM.Inst.LoadCheckpointMission();
			}
			else
			{
				int highestCompletedMissionIndex = SLM.SaveDataGame.GetHighestCompletedMissionIndex();
				GM.Inst.currentDifficulty = SLM.SaveDataGame.GetHighestCompletedDifficulty(highestCompletedMissionIndex);
				// Difficulty.MAX is replaced with Medium before any mission is chosen.
				if (GM.Inst.currentDifficulty == Difficulty.MAX)
				{
					Debug.LogError("Continue difficulty was set to MAX, defaulting to Medium");
					GM.Inst.currentDifficulty = Difficulty.Medium;
				}
				MissionData missionData = CommonBase<CommonProgressionData>.Inst.TryGetNextMission(highestCompletedMissionIndex);
				// If TryGetNextMission gives null, the highest completed mission itself is
				// offered.
				if (missionData == null)
				{
					missionData = CommonBase<CommonProgressionData>.Inst.GetMissionDataAtIndex(highestCompletedMissionIndex);
				}
				UICharacterSelectMenuPanel uicharacterSelectMenuPanel;
				// The mission is set on the character select panel only if that panel is found,
				// but the menu is pushed either way.
				if (UIM.Inst.TryGetMenuPanel<UICharacterSelectMenuPanel>(UIMenu.CharacterSelectMenu, out uicharacterSelectMenuPanel))
				{
					uicharacterSelectMenuPanel.SetMissionData(missionData, true);
				}
				UIM.Inst.PushToStack(UIMenu.CharacterSelectMenu, false);
			}
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.Mission].AssignOnClick(delegate
		{
			UIM.Inst.PushToStack(UIMenu.MissionSelectMenu, false);
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.Arcade].AssignOnClick(delegate
		{
			UIM.Inst.PushToStack(UIMenu.ArcadePlayersMenu, false);
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.AbilityShop].AssignOnClick(delegate
		{
			this.TryPushToStack(UIMenu.AbilityShop);
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.Options].AssignOnClick(delegate
		{
			this.TryPushToStack(UIMenu.SettingsMenu);
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.Achievements].AssignOnClick(delegate
		{
			this.TryPushToStack(UIMenu.AchievementMenu);
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.Exit].AssignOnClick(delegate
		{
			if (this.inMarketplace)
			{
				return;
			}
			Application.Quit();
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.Demo].AssignOnClick(delegate
		{
			LM.Inst.LoadMission(this.demoMission, 0);
		});
		this.buttonsDict[UIStartMenuPanel.ButtonType.DLC].SetDisplayString(this.storeText);
		this.buttonsDict[UIStartMenuPanel.ButtonType.DLC].AssignOnClick(delegate
		{
			if (this.inMarketplace)
			{
				return;
			}
			// The flag is set before the store opens, so repeated clicks and the guarded buttons
			// are blocked until OnStoreExited clears it. StoreWaitRoutine runs for as long as the
			// flag stays set.
			this.inMarketplace = true;
			LM.Inst.PlatformStore.DisplayStore(new Action(this.OnStoreExited));
			this.storeRoutine.Start(this.StoreWaitRoutine());
		});
		// Every button starts hidden; buttons appear only through DisplayButtons.
		this.ClearButtons();
		this.versionNumber.OnLMAwake();
		// Fills placeholders {0} and {1} of the version text with the major and minor numbers from
		// CommonUI.
		this.versionNumber.DisplayString.SetFormatValues("{0}", CommonBase<CommonUI>.Inst.majorVersionNumber.ToString());
		this.versionNumber.DisplayString.SetFormatValues("{1}", CommonBase<CommonUI>.Inst.minorVersionNumber.ToString());
		this.changeUserPrompt.OnLMAwake();
		this.loggedInUser.OnLMAwake();
		this.loggedInUser.DisplayString.Value0 = "";
		this.loggedInUser.gameObject.SetActive(false);
		this.pressAnyButtonText.OnLMAwake();
		this.pressAnyButtonText.DisplayString.ChangeKey(2547);
	}

	private void ShowMenu()
	{
		this.pressAnyButtonText.gameObject.SetActive(false);
		// Stopping any pending input wait here keeps it from calling ShowMenu again after the menu
		// has already been built by another path.
		if (this.waitForAnyInputRoutine.IsRunning)
		{
			this.waitForAnyInputRoutine.Stop(true);
		}
		List<UIStartMenuPanel.ButtonType> buttonTypes = new List<UIStartMenuPanel.ButtonType>();
		// Before a slot is chosen, Load is listed only if some slot was ever assigned, followed by
		// New, DLC and Exit. For example, with no assigned slots the list is New, DLC, Exit, and
		// New gets the top styling.
		if (!SLM.Inst.HasUserSelectedSaveSlotThisSession)
		{
			if (SLM.Inst.HaveAnySaveSlotsBeenAssignedByUser)
			{
				buttonTypes.Add(UIStartMenuPanel.ButtonType.Load);
			}
			buttonTypes.Add(UIStartMenuPanel.ButtonType.New);
			buttonTypes.Add(UIStartMenuPanel.ButtonType.DLC);
			buttonTypes.Add(UIStartMenuPanel.ButtonType.Exit);
		}
		else
		{
			SaveDataGame saveDataGame = SLM.SaveDataGame;
			// Continue needs a checkpoint or a completed mission (index above -1). The Ability
			// Shop needs a highest completed index of at least 2, so index 1 gives Continue,
			// Mission, Arcade, Options, Back.
			if (saveDataGame.IsValidCheckpoint() || saveDataGame.GetHighestCompletedMissionIndex() > -1)
			{
				buttonTypes.Add(UIStartMenuPanel.ButtonType.Continue);
			}
			buttonTypes.Add(UIStartMenuPanel.ButtonType.Mission);
			buttonTypes.Add(UIStartMenuPanel.ButtonType.Arcade);
			if (saveDataGame.GetHighestCompletedMissionIndex() >= 2)
			{
				buttonTypes.Add(UIStartMenuPanel.ButtonType.AbilityShop);
			}
			buttonTypes.Add(UIStartMenuPanel.ButtonType.Options);
			buttonTypes.Add(UIStartMenuPanel.ButtonType.Back);
		}
		this.DisplayButtons(buttonTypes.ToArray());
		this.loggedInUser.gameObject.SetActive(false);
	}

	/// <summary>
	/// Idles until the panel is shown, then holds the prompt at full white for 0.25 s. After that
	/// it pulses the prompt toward quarter-alpha white until player 1 releases any input.
	/// Mathf.PingPong(Time.time, 1) runs 0 to 1 and back every 2 s.
	/// </summary>
	private IEnumerator WaitForAnyInputRoutine()
	{
		while (!this.IsShown)
		{
			yield return null;
		}
		this.pressAnyButtonText.gameObject.SetActive(true);
		this.pressAnyButtonText.SetTextColor(Color.white);
		yield return this.waitForAnyInputRoutine.WaitForSeconds(0.25f);
		Color halfAlphaWhite = Color.white;
		halfAlphaWhite.a = 0.25f;
		// A missing controller is only logged; the loop below still runs and waits.
		if (!IM.Inst.PlayerHasController(RewiredConsts.Player.Player_1))
		{
			Debug.LogError("Player idx 0 has no controller assigned");
			IM.Inst.LogConnectedControllers();
		}
		Util.ConditionalDebugLog("Listening for input on controllers...", null);
		IM.Inst.LogPlayerControllerAssignments();
		while (!IM.Inst.IsAnyInput(InputState.Up, RewiredConsts.Player.Player_1) && this.waitForInputBeforeUserJoin)
		{
			this.pressAnyButtonText.SetTextColor(Color.Lerp(Color.white, halfAlphaWhite, Mathf.PingPong(Time.time, 1f)));
			yield return null;
		}
		this.waitForInputBeforeUserJoin = true;
		this.ShowMenu();
		yield break;
	}

	/// <summary>
	/// Returns false without pushing while the store is open.
	/// </summary>
	private bool TryPushToStack(UIMenu menu)
	{
		if (this.inMarketplace)
		{
			return false;
		}
		UIM.Inst.PushToStack(menu, false);
		return true;
	}

	/// <summary>
	/// Clears the flag checked by StoreWaitRoutine and the button handlers, and removes this method
	/// as the store's exit callback.
	/// </summary>
	private void OnStoreExited()
	{
		this.inMarketplace = false;
		LM.Inst.PlatformStore.DeregisterStoreExitCallback(new Action(this.OnStoreExited));
	}

	private IEnumerator StoreWaitRoutine()
	{
		while (this.inMarketplace)
		{
			yield return null;
		}
		yield break;
	}

	public override WaitWhile Show(bool show, bool immediate = false, float delay = 0f)
	{
		// The button state is set before base.Show runs. With no slot chosen, the buttons are
		// cleared and the input wait starts, idling until IsShown is true. Otherwise the menu is
		// built at once. Hiding only calls the base.
		if (show)
		{
			if (!SLM.Inst.HasUserSelectedSaveSlotThisSession)
			{
				this.ClearButtons();
				this.waitForAnyInputRoutine.Start(this.WaitForAnyInputRoutine());
			}
			else
			{
				this.ShowMenu();
			}
		}
		return base.Show(show, immediate, delay);
	}

	public void TryForceCloseSaveSelection()
	{
		this.saveSlotSelectionPanel.TryForceClose();
	}

	private bool TryGetButton(UIStartMenuPanel.ButtonType type, out UIButton button)
	{
		return this.buttonsDict.TryGetValue(type, out button);
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();
	}

	/// <summary>
	/// Hides every configured button, empties activeButtons and clears the UI selection.
	/// DisplayButtons calls it first, so each display starts from nothing.
	/// </summary>
	private void ClearButtons()
	{
		this.activeButtons.Clear();
		foreach (UIStartMenuPanel.ButtonData buttonData in this.allButtons)
		{
			buttonData.button.gameObject.SetActive(false);
		}
		UIM.Inst.SetSelectedButton(null, false);
	}

	/// <summary>
	/// Types not in buttonsDict are skipped. The element at index 0 of types gets the top sprites
	/// and font, and all later ones get the default set.
	/// </summary>
	private void DisplayButtons(params UIStartMenuPanel.ButtonType[] types)
	{
		this.ClearButtons();
		for (int i = 0; i < types.Length; i++)
		{
			bool isTopButton = i == 0;
			UIButton uibutton;
			if (this.buttonsDict.TryGetValue(types[i], out uibutton))
			{
				uibutton.standardSprite = ((!isTopButton) ? this.defaultSpriteNormal : this.topSpriteNormal);
				uibutton.hoverSprite = ((!isTopButton) ? this.defaultSpriteHover : this.topSpriteHover);
				uibutton.clickSprite = ((!isTopButton) ? this.defaultSpritePressed : this.topSpritePressed);
				uibutton.SetSprite((!isTopButton) ? this.defaultSpriteNormal : this.topSpriteNormal);
				uibutton.SetTextFontAsset((!isTopButton) ? this.defaultFontAsset : this.topFontAsset);
				this.activeButtons.Add(uibutton);
				uibutton.gameObject.SetActive(true);
			}
		}
		foreach (UIStartMenuPanel.ButtonType key in types)
		{
			UIButton uibutton2;
			if (this.buttonsDict.TryGetValue(key, out uibutton2))
			{
				this.activeButtons.Add(uibutton2);
				uibutton2.gameObject.SetActive(true);
			}
		}
		// Links the active buttons for vertical navigation that wraps between the ends, then
		// selects the first one.
		Util.SetupNavigationToWrapVertically(this.activeButtons);
		UIM.Inst.SetSelectedButton(this.activeButtons[0], false);
	}

	/// <summary>
	/// While the save slot panel is shown it supplies the default button. Otherwise the first
	/// active button is used, and the result is false when no button is active.
	/// </summary>
	public override bool TryGetDefaultButton(out UIButton defaultButton)
	{
		defaultButton = null;
		if (this.saveSlotSelectionPanel.IsShown)
		{
			return this.saveSlotSelectionPanel.TryGetDefaultButton(out defaultButton);
		}
		if (this.activeButtons.Count > 0)
		{
			defaultButton = this.activeButtons[0];
		}
		return defaultButton != null;
	}

	protected override void OnBackPressed()
	{
		UIButton uibutton = this.buttonsDict[UIStartMenuPanel.ButtonType.Back];
		// Back input runs the Back button only when it is interactable; it is ignored while the
		// save slot panel is shown.
		if (uibutton.IsInteractable && !this.saveSlotSelectionPanel.IsShown)
		{
			uibutton.Invoke();
		}
	}

	/// <summary>
	/// An inspector entry pairing a ButtonType with its button. OnLMAwake reads only type and
	/// button.
	/// </summary>
	[Serializable]
	private class ButtonData
	{
		public string _name;

		public UIStartMenuPanel.ButtonType type;

		public UIButton button;
	}

	public enum ButtonType
	{
		New,
		Load,
		Continue,
		Demo,
		Mission,
		Arcade,
		AbilityShop,
		Options,
		Back,
		Exit,
		DLC,
		Achievements
	}
}
