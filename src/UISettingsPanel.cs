/*
 * Builds a tabbed settings menu at runtime from template objects and keeps it in step with the
 * settings save data. OnLMAwake opens each category with StartNewSettingsCategory and fills it
 * through the AddUI helpers, which clone the row template, attach a control, flag the panel as
 * changed on use and append the row to the newest category. Each control's own callback then
 * writes its value into the settings record. OnLoadComplete, registered as a load callback and
 * also run after a reset, pushes stored values back into the controls and reapplies language, UI
 * scale and resolution. LateUpdate drives the rows, tab cycling and a preview HUD, and Show saves
 * on close.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using RTLTMPro;
using Rewired;
using Steamworks;
using Syvebex.Common;

public class UISettingsPanel : UIPanel
{
	/// <summary>
	/// Height multiplier for the active tab: with a template tab 50 units tall, the selected tab
	/// becomes 55 while the others stay at 50.
	/// </summary>
	private const float SELECTED_TAB_Y_SCALE = 1.1f;

	[SerializeField]
	private UISetting settingTemplate;

	[SerializeField]
	private UISetting backButton;

	[SerializeField]
	private Transform tabLeftPrompt;

	[SerializeField]
	private Transform tabRightPrompt;

	[SerializeField]
	private FMODSoundAsset cntrlChangeTabSFX;

	[Header ("Prefabs")]
	[SerializeField]
	private UIToggle toggleTemplate;
	[SerializeField]
	private UISlider sliderTemplate;
	[SerializeField]
	private UIMultiOptionButton multiOptionTemplate;
	[SerializeField]
	private UIButton tabButtonTemplate;

	[Header ("Fake HUD")]
	[SerializeField]
	private UIPanel fakeHud;
	[SerializeField]
	private UIPipCounterPanel apCounter;

	[SerializeField]
	private Sprite selectedTabSpriteNormal;
	[SerializeField]
	private Sprite selectedTabSpriteHover;
	[SerializeField]
	private Sprite selectedTabSpritePressed;
	[SerializeField]
	private TMP_FontAsset selectedTabFontAsset;

	[SerializeField]
	private Sprite defaultTabSpriteNormal;
	[SerializeField]
	private Sprite defaultTabSpriteHover;
	[SerializeField]
	private Sprite defaultTabSpritePressed;
	[SerializeField]
	private TMP_FontAsset defaultTabFontAsset;

  	/// <summary>
  	/// One list of rows per tab, in the same order as tabs; the AddUI helpers always append to the
  	/// last list, so a category must be started before any row is added to it.
  	/// </summary>
  	private List<List<UISetting>> categorisedSettings = new List<List<UISetting>>();
  	private List<UIButton> tabs = new List<UIButton>();

	private UIToggle invertCamRot;
	private UIToggle cutscenesWaitForInput;
	private UIToggle autoEndTurn;
	private UIToggle tutorialEnabled;
	private UIToggle warningsEnabled;
	private UISlider uiScale;
	private UISlider cameraScrollSpeed;
	private UISlider cursorMoveSpeed;
	
	private UISlider musicVolume;
	private UISlider voVolume;
	private UISlider sfxVolume;

	private UIButton resetSettingsBtn;

	private UISetting resetSaveSetting;
	private UIButton resetSaveBtn;
	
	private Routine resetSaveDataConfirmationRoutine = new Routine(false);

	private int currentCategory;
	private float deselectedTabYHeight;
	private float selectedTabYHeight;

  	/// <summary>
  	/// Set by any interaction with a row control and cleared in Show; the settings file is written
  	/// on close only while this is set.
  	/// </summary>
  	private bool settingsChanged;

  	/// <summary>
  	/// Fetched from the save manager on every access rather than cached, so each callback reads and
  	/// writes whatever settings record the manager returns at that moment.
  	/// </summary>
  	private SaveDataSettings Settings { get { return SLM.Inst.GetSettingsSaveData(); } }
  	/// <summary>
  	/// Waits for the confirmation dialog to finish, then acts only if the player confirmed and game
  	/// save data exists: it resets that data, reassigns the slot and reinitialises all save data
  	/// before writing the game file.
  	/// </summary>
  	private IEnumerator ResetSaveDataConfirmationRoutine()
	{
		yield return UIM.Inst.Confirm(new DisplayString(1901),
		                              new DisplayString(1898), true, null, null, true);

		if (UIM.Inst.ConfirmationResult)
		{
			var saveData = SLM.SaveDataGame;

			if (saveData != null)
			{
				saveData.Reset();
				saveData.OnUserAssignedSlot();
				SLM.Inst.InitialiseSaveDatas();
				// Save data irreversably cleared..
				SLM.Inst.Save(SLM.SaveFiles.Game);  //Save Immediately to persist save choice (otherwise switching to and from language or resolution would destroy this value when resaving).
			}
		}
	}
	
	/// <summary>
	/// Order matters here: the template tab height is read before any tab is cloned, each category
	/// is started before its rows, and navigation is wired only after every row exists and the
	/// sibling order is final.
	/// </summary>
	public override void OnLMAwake()
	{
		// The preview HUD's child panels and input displays are awakened here, and the HUD is then
		// hidden immediately so LateUpdate can show it on demand.
		foreach (UIPanel panel in fakeHud.GetComponentsInChildren<UIPanel>())
			panel.OnLMAwake();

		foreach (UIInputDisplayToggle panel in fakeHud.GetComponentsInChildren<UIInputDisplayToggle>())
			panel.OnLMAwake();

		apCounter.SetMaxValue(3, 3);
		fakeHud.Show(false, true);

		settingTemplate.gameObject.SetActive(false);
		
		tabButtonTemplate.OnLMAwake();
		tabButtonTemplate.gameObject.SetActive(false);
		
		// Read from the template, which is never resized, so both heights stay fixed even though
		// SwitchToCategory changes the height of every cloned tab.
		deselectedTabYHeight = tabButtonTemplate.RectTransform.sizeDelta.y;
		selectedTabYHeight = deselectedTabYHeight * SELECTED_TAB_Y_SCALE;

		StartNewSettingsCategory(1880);

		invertCamRot = AddUIToggle(1252, Settings.invertCameraRotation);
		invertCamRot.AssignOnClick(() => { Settings.invertCameraRotation = invertCamRot.IsToggleOn; });

		// This toggle is inverted: a ticked box stores false in cutscenesWaitForInput, the click
		// handler negates it the same way, and OnLoadComplete does too.
		cutscenesWaitForInput = AddUIToggle(1253, !Settings.cutscenesWaitForInput);
		cutscenesWaitForInput.AssignOnClick(() => { Settings.cutscenesWaitForInput = !cutscenesWaitForInput.IsToggleOn; });

		autoEndTurn = AddUIToggle(1338, Settings.autoEndTurn);
		autoEndTurn.AssignOnClick(() => { Settings.autoEndTurn = autoEndTurn.IsToggleOn; });

		tutorialEnabled = AddUIToggle(2530, Settings.tutorialsEnabled);
		tutorialEnabled.AssignOnClick(() => 
		{
			Settings.tutorialsEnabled = tutorialEnabled.IsToggleOn;

			// Close any active tutorials if we just turned them off.
			if (!Settings.tutorialsEnabled && UIM.Inst.UITutorialPanel.IsShown)
			{
				if (GM.Inst.AutoTutorial.IsShowingAutoTutorial || UIM.Inst.UITutorialPanel.IsIntroTutorial)
				{
					UIM.Inst.UITutorialPanel.Show(false, false);
					UIM.Inst.UITutorialPanel.ShouldShow = false;
					UIM.Inst.UITutorialPanel.IsReserved = false;
				}
			}
		});

		warningsEnabled = AddUIToggle(2573, Settings.gameplayWarningsEnabled);
		warningsEnabled.AssignOnClick(() => { Settings.gameplayWarningsEnabled = warningsEnabled.IsToggleOn; });

		// The slider works in 0..1, so the stored scale is mapped into that range with InverseLerp
		// and back with Lerp; with a range of 0.5 to 1.5, a stored 1.25 shows as 0.75 and a slider
		// at 0.25 stores 0.75.
		uiScale = AddUISlider(1255, Mathf.InverseLerp(SaveDataSettings.UI_SCALE_RANGE.x, SaveDataSettings.UI_SCALE_RANGE.y, Settings.uiScale));
		uiScale.AssignOnValueChanged(() => 
		{
			Settings.uiScale = Mathf.Lerp(SaveDataSettings.UI_SCALE_RANGE.x, SaveDataSettings.UI_SCALE_RANGE.y, uiScale.Value); 
			// Applied live so the interface, and the preview HUD shown by LateUpdate, resize while
			// the slider moves.
			UIM.Inst.UIScale = Settings.uiScale;
		});

		cameraScrollSpeed = AddUISlider(1256, Syvebex.Common.MathfX.Percent(SaveDataSettings.CAMERA_SCROLL_SPEED_RANGE.x, SaveDataSettings.CAMERA_SCROLL_SPEED_RANGE.y, Settings.cameraScrollSpeed));
		cameraScrollSpeed.AssignOnValueChanged(() => { 
			Settings.cameraScrollSpeed = Mathf.Lerp(SaveDataSettings.CAMERA_SCROLL_SPEED_RANGE.x, SaveDataSettings.CAMERA_SCROLL_SPEED_RANGE.y, cameraScrollSpeed.Value);
		});
		cameraScrollSpeed.notchDist = 0.25f;

		cursorMoveSpeed = AddUISlider(6794, Syvebex.Common.MathfX.Percent(SaveDataSettings.WORLD_CURSOR_SPEED_RANGE.x, SaveDataSettings.WORLD_CURSOR_SPEED_RANGE.y, Settings.cursorScrollSpeed));
		cursorMoveSpeed.AssignOnValueChanged(() => { 
			Settings.cursorScrollSpeed = Mathf.Lerp(SaveDataSettings.WORLD_CURSOR_SPEED_RANGE.x, SaveDataSettings.WORLD_CURSOR_SPEED_RANGE.y, cursorMoveSpeed.Value);
		});
		cursorMoveSpeed.notchDist = 0.25f;


		StartNewSettingsCategory(1881);
		
		// Volumes are stored in 0..1 already, so the slider value is used unchanged both for the
		// saved field and for the matching FMOD VCA, which hears the change immediately.
		musicVolume = AddUISlider(1439, Syvebex.Common.MathfX.Percent(0f, 1f, Settings.musicVolume));
		musicVolume.AssignOnValueChanged(() => 
		{
			FMODUnity.RuntimeManager.GetVCA("vca:/Music").setVolume(musicVolume.Value);
			Settings.musicVolume = musicVolume.Value;
		});

		voVolume = AddUISlider(1506, Syvebex.Common.MathfX.Percent(0f, 1f, Settings.voVolume));
		voVolume.AssignOnValueChanged(() => 
		{ 
			FMODUnity.RuntimeManager.GetVCA("vca:/VO").setVolume(voVolume.Value);
			Settings.voVolume = voVolume.Value;
		});

		sfxVolume = AddUISlider(1440, Syvebex.Common.MathfX.Percent(0f, 1f, Settings.sfxVolume));
		sfxVolume.AssignOnValueChanged(() => { 
			FMODUnity.RuntimeManager.GetVCA("vca:/SFX").setVolume(sfxVolume.Value);
			Settings.sfxVolume = sfxVolume.Value;
		});

		StartNewSettingsCategory(1896);

		List<UISelectorPanel.Option> languagesOptions = new List<UISelectorPanel.Option>();
		
		// Only languages that pass the language check become options; each option carries its
		// language constant as data, which the click handler casts back to int.
		foreach (var languageConst in LCM.Inst.languageConstValues)
		{
			if (CommonLanguage.Inst.LanguageAllowed(languageConst))
				languagesOptions.Add(new UISelectorPanel.Option() { data = languageConst, name = new DisplayString(31) });
		}

		UIMultiOptionButton languages = AddUIMultiOptionButton(1251, languagesOptions, LCM.Inst.CurrentLanguageConst);
		languages.AssignOnClick(() => {
			// First parse the language const from the button, then use it to change the language
			LCM.Inst.ChangeLanguage((int) languages.CurrentSelection.data);
			// Then save it too
			SLM.Inst.SetLanguage((int) languages.CurrentSelection.data);
		});

		List<UISelectorPanel.Option> resolutionOptions = new List<UISelectorPanel.Option>();
		foreach (var resolution in UIM.Inst.Resolutions)
		{
			resolutionOptions.Add(new UISelectorPanel.Option() { data = resolution, name = resolution.DisplayString });
		}

		// The starting option is the resolution entry looked up from the saved resolution index.
		UIMultiOptionButton resolutions = AddUIMultiOptionButton(7027, resolutionOptions, UIM.Inst.GetCurrentResolutionData(SLM.SaveDataSettings.resolutionSettingIndex));
		resolutions.AssignOnClick(() =>
		{
			// What gets saved is the chosen option's position among the button's options, not the
			// resolution itself; if the data isn't found among the options, nothing is saved or
			// applied.
			if (resolutions.TryGetIndexOfOptionData(resolutions.CurrentSelection.data, out int index))
			{
				SLM.Inst.SetResolutionIndex(index);
				((UIM.Resolution)resolutions.CurrentSelection.data).Apply();
			}
		});

		// Resets only the settings record, reinitialises all save data, then runs OnLoadComplete
		// by hand so every control shows the defaults and language, scale and resolution are
		// reapplied.
		resetSettingsBtn = AddSettingsButton(1899);
		resetSettingsBtn.AssignOnClick(() => {
			var settings = SLM.SaveDataSettings;
			if (settings != null)
			{
				settings.Reset();
				SLM.Inst.InitialiseSaveDatas();
				OnLoadComplete();
			}
		});

		resetSaveBtn = AddSettingsButton(1900);
		// Kept so Show can hide this row's label and button outside the start menu, and so the row
		// can be moved to the end below.
		resetSaveSetting = resetSaveBtn.GetComponentInAscendant<UISetting>(false);
		resetSaveBtn.AssignOnClick(() =>
		{
			resetSaveDataConfirmationRoutine.Start(ResetSaveDataConfirmationRoutine());
		});

		backButton.button.OnLMAwake();
		// OnBackPressed invokes this same button, so keyboard or controller back and clicking both
		// close the panel through the UI stack.
		backButton.button.AssignOnClick(() =>
		{
			UIM.Inst.PopFromStack();
		});

		// This reordering happens before OrderButtonNavigation, whose forced canvas update then
		// lays rows out in their final order before the layout groups are disabled.
		backButton.transform.SetAsLastSibling();
		resetSaveSetting.transform.SetAsLastSibling();
		
		tabLeftPrompt.SetAsFirstSibling();
		tabRightPrompt.SetAsLastSibling();

		OrderButtonNavigation();

		// Registered after every control exists, because OnLoadComplete writes into all of them.
		SLM.Inst.RegisterLoadCompleteCallback(OnLoadComplete);

		base.OnLMAwake();
	}

	/// <summary>
	/// Mirrors the mappings used when the controls were built, including the inverted cutscene
	/// toggle and the InverseLerp ranges, so any change to how a setting maps onto its control has
	/// to be made in both places.
	/// </summary>
	private void OnLoadComplete()
	{
		invertCamRot.SetToggle(Settings.invertCameraRotation, true);
		cutscenesWaitForInput.SetToggle(!Settings.cutscenesWaitForInput, true);
		autoEndTurn.SetToggle(Settings.autoEndTurn, true);
		tutorialEnabled.SetToggle(Settings.tutorialsEnabled, true);
		warningsEnabled.SetToggle(Settings.gameplayWarningsEnabled, true);
		uiScale.SetValue(Mathf.InverseLerp(SaveDataSettings.UI_SCALE_RANGE.x, SaveDataSettings.UI_SCALE_RANGE.y, Settings.uiScale), true);
		cameraScrollSpeed.SetValue(Mathf.InverseLerp(SaveDataSettings.CAMERA_SCROLL_SPEED_RANGE.x, SaveDataSettings.CAMERA_SCROLL_SPEED_RANGE.y, Settings.cameraScrollSpeed), true);
		cursorMoveSpeed.SetValue(Mathf.InverseLerp(SaveDataSettings.WORLD_CURSOR_SPEED_RANGE.x, SaveDataSettings.WORLD_CURSOR_SPEED_RANGE.y, Settings.cursorScrollSpeed), true);

		musicVolume.SetValue(Settings.musicVolume, true);
		voVolume.SetValue(Settings.voVolume, true);
		sfxVolume.SetValue(Settings.sfxVolume, true);

		// Language, UI scale and resolution are applied here from the stored values directly
		// rather than through the controls' click handlers.
		LCM.Inst.ChangeLanguage(Settings.language);
		UIM.Inst.UIScale = Settings.uiScale;
		UIM.Inst.GetCurrentResolutionData(Settings.resolutionSettingIndex).Apply();

		GM.Inst.SM.RestoreAllSounds(0f, 0f);
	}

	/// <summary>
	/// Adds an empty row list and a matching tab cloned from the template, so tabs[i] and
	/// categorisedSettings[i] always describe the same category.
	/// </summary>
	private void StartNewSettingsCategory(int localisationKey)
	{
		categorisedSettings.Add(new List<UISetting>());

		UIButton tabButton = Instantiate(tabButtonTemplate, tabButtonTemplate.transform.parent);
		tabButton.gameObject.SetActive(true);
		tabButton.OnLMAwake();
		tabButton.SetDisplayStringKey(localisationKey);
		
		//Save the index of the current category so we can switch edit the properties on the tab to show which tab is current..
		int thisCategoryIdx = categorisedSettings.Count - 1;
		tabButton.AssignOnClick(() =>
		{
			SwitchToCategory(thisCategoryIdx);
		});

		tabs.Add(tabButton);
	}
	
	/// <summary>
	/// Visits every category, showing rows only for newCat and giving its tab the selected sprites,
	/// height and font while the rest get the defaults; an out-of-range newCat hides every row and
	/// leaves currentCategory unchanged.
	/// </summary>
	private void SwitchToCategory(int newCat)
	{
		for (int cat = 0; cat < categorisedSettings.Count; cat++)
		{
			bool selected = cat == newCat;

			foreach (var setting in categorisedSettings[cat])
				setting.gameObject.SetActive(selected);

			if (selected)
			{
				// All three sprite slots are swapped along with the visible one so the tab keeps
				// its selected or default look when hovered or clicked.
				tabs[cat].standardSprite = selectedTabSpriteNormal;
				tabs[cat].hoverSprite = selectedTabSpriteHover;
				tabs[cat].clickSprite = selectedTabSpritePressed;
				tabs[cat].SetSprite(selectedTabSpriteNormal);
				tabs[cat].RectTransform.sizeDelta = new Vector2(tabs[cat].RectTransform.sizeDelta.x, selectedTabYHeight);
				tabs[cat].SetTextFontAsset(selectedTabFontAsset);
			}
			else
			{
				tabs[cat].standardSprite = defaultTabSpriteNormal;
				tabs[cat].hoverSprite = defaultTabSpriteHover;
				tabs[cat].clickSprite = defaultTabSpritePressed;
				tabs[cat].SetSprite(defaultTabSpriteNormal);
				tabs[cat].RectTransform.sizeDelta = new Vector2(tabs[cat].RectTransform.sizeDelta.x, deselectedTabYHeight);
				tabs[cat].SetTextFontAsset(defaultTabFontAsset);
			}

			if (selected)
			{
				// Needs the category to hold at least one row, since its first row's button
				// receives selection.
				currentCategory = newCat;
				// Also set selected button to the top of the new set
				UIM.Inst.SetSelectedButton(categorisedSettings[currentCategory][0].button);
			}
		}
	}

	/// <summary>
	/// Unlike the other helpers, the control is a clone of the tab button template, so it also
	/// takes the label key and a fixed 370 by 55 size instead of the tab's size.
	/// </summary>
	private UIButton AddSettingsButton(int nameId)
	{
		var setting = Instantiate(settingTemplate, settingTemplate.transform.parent);
		var button = Instantiate(tabButtonTemplate, setting.transform);

		setting.gameObject.SetActive(true);
		button.gameObject.SetActive(true);

		setting.textBox.DisplayString.ChangeKey(nameId);
		setting.button = button;

		button.OnLMAwake();
		button.AssignOnClick(() =>
		{
			settingsChanged = true;
		});
		button.SetDisplayStringKey(nameId);
		button.RectTransform.sizeDelta = new Vector2(370, 55); // Make button a little bigger
		// Each row's GameObject is named after its resolved label text.
		setting.name = setting.textBox.DisplayString.ToString(true);

		categorisedSettings[categorisedSettings.Count - 1].Add(setting);

		return button;
	}

	/// <summary>
	/// Same pattern as the other row helpers: clone the row template, attach the control as the
	/// row's button, track changes, set the starting value and add the row to the newest category.
	/// </summary>
	private UIToggle AddUIToggle(int nameId, bool startSetting)
	{
		var setting = Instantiate(settingTemplate, settingTemplate.transform.parent);
		var toggle = Instantiate(toggleTemplate, setting.transform);

		setting.gameObject.SetActive(true);

		setting.button = toggle;

		toggle.OnLMAwake();
		toggle.AssignOnClick(() =>
		{
			settingsChanged = true;
		});

		// The starting value is set after the change-tracking handler is attached; the setting's
		// own handler is attached later by the caller.
		toggle.SetToggle(startSetting, true);

		setting.textBox.DisplayString.ChangeKey(nameId);
		setting.name = setting.textBox.DisplayString.ToString(true);

		categorisedSettings[categorisedSettings.Count - 1].Add(setting);
		return toggle;
	}

	private UISlider AddUISlider(int nameId, float startSetting)
	{
		var setting = Instantiate(settingTemplate, settingTemplate.transform.parent);
		var slider = Instantiate(sliderTemplate, setting.transform);

		setting.gameObject.SetActive(true);

		setting.button = slider;

		slider.OnLMAwake();
		slider.AssignOnValueChanged(() =>
		{
			settingsChanged = true;
		});

		// startSetting must already be in the slider's 0..1 range; callers map stored values into
		// it first.
		slider.SetValue(startSetting, true);

		setting.textBox.DisplayString.ChangeKey(nameId);
		setting.name = setting.textBox.DisplayString.ToString(true);

		categorisedSettings[categorisedSettings.Count - 1].Add(setting);
		return slider;
	}

	private UIMultiOptionButton AddUIMultiOptionButton(int nameId, List<UISelectorPanel.Option> options, object startSetting)
	{
		var setting = Instantiate(settingTemplate, settingTemplate.transform.parent);
		var button = Instantiate(multiOptionTemplate, setting.transform);

		setting.gameObject.SetActive(true);

		setting.button = button;

		button.OnLMAwake();
		button.AssignOnClick(() =>
		{
			settingsChanged = true;
		});

		// Options are added before the start setting is selected, so the selection can refer to
		// them.
		foreach (var option in options)
			button.AddOption(option);

		button.SetSelectedOption(startSetting);

		setting.textBox.DisplayString.ChangeKey(nameId);
		setting.name = setting.textBox.DisplayString.ToString(true);

		categorisedSettings[categorisedSettings.Count - 1].Add(setting);
		return button;
	}
	
	/// <summary>
	/// Wires explicit up/down navigation in each category as a loop: middle rows point to their
	/// neighbours and the first and last rows point to each other, so with three rows row 0 goes up
	/// to row 2 and row 2 goes down to row 0. Each category needs at least two rows.
	/// </summary>
	private void OrderButtonNavigation()
	{
		foreach (var category in categorisedSettings)
		{
			for (int c = 1; c < category.Count - 1; c++)
			{
				UnityEngine.UI.Navigation nav = category[c].button.Navigation;
				nav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
				nav.selectOnUp = category[c - 1].button.Selectable;
				nav.selectOnDown = category[c + 1].button.Selectable;
				category[c].button.Navigation = nav;
			}

			// Navigation is a struct, so each copy is edited and then assigned back to its button.
			UnityEngine.UI.Navigation firstNav = category[0].button.Navigation;
			UnityEngine.UI.Navigation lastNav = category[category.Count - 1].button.Navigation;
			firstNav.mode = lastNav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
			firstNav.selectOnUp = category[category.Count - 1].button.Selectable;
			firstNav.selectOnDown = category[1].button.Selectable;
			lastNav.selectOnUp = category[category.Count - 2].button.Selectable;
			lastNav.selectOnDown = category[0].button.Selectable;
			category[0].button.Navigation = firstNav;
			category[category.Count - 1].button.Navigation = lastNav;

			// Disable all the layout groups so we don't get weird button jumping
			Canvas.ForceUpdateCanvases();
			// ForceUpdateCanvases has just placed every row, so turning the groups off freezes
			// those positions while rows are hidden and shown by tab.
			foreach (var setting in category)
				setting.layoutGroup.enabled = false;
		}
	}

	protected override void LateUpdate()
	{
		// The preview HUD appears while the UI scale slider is hovered, dragged or selected, and
		// Show is called only when that state flips, not every frame.
		bool showFakeHud = uiScale.IsInputOverButton || uiScale.IsBeingDragged || UIM.Inst.SelectedButton == uiScale;
		
		if (showFakeHud && !fakeHud.IsShown)
			fakeHud.Show(true);
		else if (!showFakeHud && fakeHud.IsShown)
			fakeHud.Show(false);
			
		// Reapplied every frame during the preview.
		if (showFakeHud)
			UIM.Inst.UIScale = Settings.uiScale;

		// Run update on every setting so it can check input etc
		for (int c = 0; c < categorisedSettings.Count; c++)
			foreach(var setting in categorisedSettings[c])
				setting.OnUpdate();
		
		// Toggling the tabs
		if (IM.Inst.IsInput(36, InputState.Down))
		{
			cntrlChangeTabSFX.TryPlay();
			// Tabs cycle with wraparound: with three categories, the first input moves from 0 to 2
			// and the second from 2 to 0; the second input is only checked when the first isn't
			// down, so one move happens per frame at most.
			SwitchToCategory(currentCategory == 0 ? categorisedSettings.Count - 1 : currentCategory - 1);
		}
		else if (IM.Inst.IsInput(37, InputState.Down))
		{
			cntrlChangeTabSFX.TryPlay();
			SwitchToCategory(currentCategory == categorisedSettings.Count - 1 ? 0 : currentCategory + 1);
		}

		base.LateUpdate();
	}

	protected override void OnBackPressed()
	{	
		// We just want to behave like back was pressed
		backButton.button.Invoke();
	}
	
	/// <summary>
	/// Runs for both opening and closing: on close with pending changes the settings file is saved,
	/// and in every case the change flag is cleared and the first tab is reselected.
	/// </summary>
	public override WaitWhile Show(bool show, bool immediate = false, float delay = 0f)
	{
		if (!show && settingsChanged)
		{
      if(GM.Inst.IsPlayingLevel)
      {
        //Load anything that's been lazy loaded but the language changed now
        CommonLanguage.Inst.TryLoadVOBankForCurrentLanguage();
      }

			SLM.Inst.Save(SLM.SaveFiles.Settings);
		}
		settingsChanged = false;
		
		// Always snap back to first tab when reopening
		SwitchToCategory(0);

		// The reset-save row shows only when the previous panel was the start menu; if no start
		// menu panel is found, its visibility is left as it was.
		if (UIM.Inst.TryGetMenuPanel<UIPanel>(UIMenu.StartMenu, out var startMenu))
		{
			var isPrev = UIM.Inst.IsPreviousUIPanel(this, startMenu);
			resetSaveSetting.textBox.gameObject.SetActive(isPrev);
			resetSaveSetting.button.gameObject.SetActive(isPrev);
		}
		
		var r = base.Show(show, immediate, delay);
		// currentCategory is 0 here, because SwitchToCategory(0) ran above.
		UIM.Inst.SetSelectedButton(categorisedSettings[currentCategory][0].button);
		return r;
	}
}
