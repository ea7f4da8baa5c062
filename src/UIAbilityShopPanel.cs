using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rewired;

/// <summary>
/// Very similar to a NotificationPanel, but has room for more complex data display
/// </summary>
public class UIAbilityShopPanel : UIPanel {
	[Header("Menu")]
	[SerializeField] UIIconSelectorPanel abilitySelector;
	[SerializeField] UIButton backBtn, buyBtn;
	[SerializeField] GameObject greyOutBuyBtn;
	[SerializeField] UILocalisedTMPTextBox sparkPoints;

	[Header("Display Ability Data")]
	[SerializeField] List<UIActorPortraitPanel> portraits; //!< Portraits that can use the current ability, shows multiple if ability is usable by multiple characters
	[SerializeField] UIPanel abilityWidgetPanel;
	[SerializeField] UILocalisedTMPTextBox abilityName, abilityType, abilityCost, abilityDescription;
	[SerializeField] Image abilityIcon;
	[SerializeField] ScrollRect abilitySelectorScrollRect;

	private List<ActorAbilityLink> abilityLinks = new List<ActorAbilityLink>();
	private Dictionary<PoolableActorType, List<AbilityDisplayData>> abGroups = new Dictionary<PoolableActorType, List<AbilityDisplayData>>();
	private AbilityDisplayData selectedAbility = null;
	private Routine selectAbilityDataRoutine = new Routine();
	private Routine centerScrollBarRoutine = new Routine();

	public DisplayString equipAbilityHeader;
	public DisplayString equipAbilityBody;

	[Header("Tutorial")]
	[SerializeField] AbilityWrapper tutorialAbilityWrapper;
	private bool tutorialMode;
	private bool canAffordAbility;

	public override bool AlwaysRendersOnStack { get { return true; } }

	public override void OnLMAwake() {
		abilitySelector.OnLMAwake();
		backBtn.OnLMAwake();
		buyBtn.OnLMAwake();
		sparkPoints.OnLMAwake();

		abilityWidgetPanel.OnLMAwake();
		abilityWidgetPanel.Show(false, true); //Kept hidden until a selection is actually made
		abilityName.OnLMAwake();
		abilityType.OnLMAwake();
		abilityCost.OnLMAwake();
		abilityDescription.OnLMAwake();

		// The callback stays registered for the panel's lifetime, so it also fires while the shop
		// is hidden.
		IM.Inst.RegisterForInputChanged((() => {
			//If swapping TO kb/m, make sure something is properly selected
			if (IM.CurrentControllerType == InputControllerType.KBM) {
				UIM.Inst.SetSelectedButton(abilitySelector.GetRootButton(), false);
			}

			//Regardless of what the top was, stop whatever you were doing and start the relevant routine
			centerScrollBarRoutine.Stop(true);
			// Only a running selection routine is restarted, so a controller change while the
			// panel is hidden does not start one; the new routine replaces the old one for the
			// current input scheme.
			if (selectAbilityDataRoutine.IsRunning) {
				selectAbilityDataRoutine.Start((IM.CurrentControllerType == InputControllerType.KBM) ? SelectAbilityDataRoutineKBM() : SelectAbilityDataRoutineGamePad());
			}
		}));

		foreach (UIActorPortraitPanel portrait in portraits) {
			portrait.OnLMAwake();
		}

		RefreshSparkPoints();

		//Build the AbilityDisplayData options
		var availableAutobots = CommonBase<CommonProgressionData>.Inst.allAutobots;
		// Only characters that have an ActorAbilityLink are listed; this list is built once, so
		// later changes to the character set are not picked up until the panel is awoken again.
		for (int i = 0; i < availableAutobots.Count; ++i) {
			if (GM.Inst.TryGetActorAbilityLink(availableAutobots[i], out ActorAbilityLink terrain)) {
				abilityLinks.Add(terrain);
			}
		}

		backBtn.AssignOnClick(() => {
			UIM.Inst.RemoveFromStack(UIMenu.AbilityShop);
		});

		buyBtn.AssignOnClick(() => {
			if (selectedAbility != null) {
				if (canAffordAbility) {
					SLM.SaveDataGame.PurchaseAbility(selectedAbility.abilityWrapper);
					// The selection is kept in a local because CompleteTutorial rebuilds the
					// groups and sets selectedAbility to null before the equip routine starts.
					var availAbilities = selectedAbility;
					if (tutorialMode) {
						CompleteTutorial();
					}

					SLM.Inst.Save(SLM.SaveFiles.Game);
					RefreshSparkPoints();
					equipAbilityRoutine.Start(EquipAbilityRoutine(availAbilities));
				}
			}
		});

		base.OnLMAwake();
	}

	public override WaitWhile Show(bool show, bool immediate = false, float delay = 0) {
		if (show) {
			RefreshSparkPoints();
			tutorialMode = false;

			// Tutorial mode is only entered when an Ultimate is purchasable, since only those land
			// in the None group; otherwise the shop opens normally even if the tutorial is
			// unfinished.
			if(!SLM.SaveDataGame.CompletedShopTutorial) {
				RefreshAbilityWrappers();
				if (abGroups.ContainsKey(PoolableActorType.None)) {
					tutorialMode = true;
					// Hiding the back button also blocks OnBackPressed through CanBeUsed, so the
					// player has to buy before leaving.
					backBtn.gameObject.SetActive(false);
				}
			}

			selectAbilityDataRoutine.Start((IM.CurrentControllerType == InputControllerType.KBM) ? SelectAbilityDataRoutineKBM() : SelectAbilityDataRoutineGamePad());
			if (IM.CurrentControllerType == InputControllerType.KBM) {
				UIM.Inst.SetSelectedButton(abilitySelector.GetRootButton(), false);
			}
		}
		else {
			centerScrollBarRoutine.Stop(true);
			selectAbilityDataRoutine.Stop(true);
			abilityWidgetPanel.Show(false, false);
		}

		return base.Show(show, immediate, delay);
	}

	//Go through available abilities and add purchasable ones to the selector
	public void RefreshAbilityWrappers() {
		ClearAbilityDescription();

		//Group abilities by actor
		abGroups.Clear();
		selectedAbility = null;
		foreach (var abilityLink in abilityLinks) {
			foreach (var wrapper in abilityLink.PossibleAbilities) {
				PoolableActorType displayType = abilityLink.ActorType;
				if (wrapper.IsPurchasable) {
					if (wrapper.abilityType == AbilityDisplayType.Ultimate) {
						// Ultimates are grouped under None whichever character owns them, so one
						// ultimate shared by several characters becomes one entry with several
						// applicable actors.
						displayType = PoolableActorType.None;
					}
					if (!abGroups.ContainsKey(displayType)) {
						abGroups.Add(displayType, new List<AbilityDisplayData>());
					}

					//Search for existing ability of matching type
					AbilityDisplayData abData = null;
					foreach (var existingData in abGroups[displayType]) {
						// Matching is by reference, so two different wrapper instances for the
						// same ability show as separate entries.
						if (existingData.abilityWrapper == wrapper) {
							abData = existingData; //Found one, use to display other ability descriptions
							break; //Only one matching group
						}
					}

					if (abData == null) { //If one of these type hasn't been added yet, do it now
						abData = new AbilityDisplayData();
						abData.abilityWrapper = wrapper;
						abGroups[displayType].Add(abData);
					}

					if (!abData.applicableActors.Contains(abilityLink.ActorType)) { //Add actors type when the ability grants it
						abData.applicableActors.Add(abilityLink.ActorType);
					}
				}
			}
		}

		abilitySelector.Clear();

		//Tutorial override - only items in the 'None' group (ultimates) can be displayed
		if(tutorialMode && abGroups.ContainsKey(PoolableActorType.None)) {
			foreach(var abData in abGroups[PoolableActorType.None]) {
				if(abData.abilityWrapper.WrapperIdentifier == tutorialAbilityWrapper.WrapperIdentifier) {
					var wrapper = abData.abilityWrapper;
					wrapper.Initialise();
					abilitySelector.AddOption(UISelectorPanel.Option.Create(abData, wrapper.displayName, wrapper.displayDescription, wrapper.Icon), 240 /*None group*/);
					Util.ConditionalDebugLog($"Display tutorial ability {abData.abilityWrapper.displayName}");
					break;
				}
			}
		}
		else {
			// The None group is added first so universal abilities head the list; the other groups
			// follow in dictionary order.
			if (abGroups.ContainsKey(PoolableActorType.None)) {
				AddAbilityGroupToSelector(PoolableActorType.None, abGroups[PoolableActorType.None]);
			}
			foreach (var abGroup in abGroups) {
				if (abGroup.Key != PoolableActorType.None) {
					AddAbilityGroupToSelector(abGroup.Key, abGroup.Value);
				}
			}
		}

		abilitySelector.OnOptionAddingComplete();
	}

	//Hide and clear
	private void ClearAbilityDescription() {
		//tbh for stuff like sprites and text it probably isn't required to clear... but whatever
		foreach (var p in portraits) {
			p.Show(false, true);
		}
		abilityName.gameObject.SetActive(false);
		abilityType.gameObject.SetActive(false);
		abilityCost.gameObject.SetActive(false);
		abilityIcon.gameObject.SetActive(false);
		abilityWidgetPanel.Show(false, false);
	}

	//Header is PoolableActorType, or key of localised 'None' (240) for universal abilities (e.g. Ultimates)
	private void AddAbilityGroupToSelector(PoolableActorType header, List<AbilityDisplayData> abDatas) {
		int headerKey = 240; //None
		if(header != PoolableActorType.None) { //Use default for 'None' group (which has universal abilites), otherwise use actor name
			headerKey = GM.Inst.GetPooledActorDisplayName(header).LocalisationKey;
		}
		foreach (var abData in abDatas) {
			var wrapper = abData.abilityWrapper;
			wrapper.Initialise(); //Init display etc
			abilitySelector.AddOption(UISelectorPanel.Option.Create(abData, wrapper.displayName, wrapper.displayDescription, wrapper.Icon), headerKey);
		}
	}

	/// <summary>
	/// The first frame lets the selector lay itself out before ForceResize reads its size.
	/// </summary>
	public IEnumerator SelectAbilityDataRoutineKBM() {
		//Show/hide everything forcibly over two frames since may take a frame to resize our selectorPanel
		RefreshAbilityWrappers();
		abilitySelectorScrollRect.movementType = ScrollRect.MovementType.Elastic;
		yield return null;
		abilitySelector.ForceResize();
		UIM.Inst.SetSelectedButton(null, false); //Clear the selected button - we'll get notified of selection just below if the mouse is hovering a button
		buyBtn.gameObject.SetActive(false);

		while(true) {
			yield return abilitySelector.WaitForSelection();
			if(abilitySelector.TryGetLastSelection(out AbilityDisplayData displayData)) {
				DisplayAbilityData(displayData);
			}
		}
	}

	public IEnumerator SelectAbilityDataRoutineGamePad() {
		//Note: we only restart this routine every frame when selecting a new option, and should not have multiple restarts at a time really
		//Not concerned about wasted time spent waiting, but for now this seems somewhat clunkier to read than the KBM routine
		
		while(equipAbilityRoutine.IsRunning) { //Wait until equip ability is done, may spam input for buying before closing dialog
			yield return null;
		}
		
		RefreshAbilityWrappers();

		// Clamped stops the list from springing back while CenterScrollBarRoutine drives its
		// velocity.
		abilitySelectorScrollRect.movementType = ScrollRect.MovementType.Clamped; //Although, this'll have edge cases where too many abilities can be selected to be fully centered

		yield return null;
		abilitySelector.ForceResize();
		UIM.Inst.SetSelectedButton(abilitySelector.TryGetDefaultButton(out UIButton rootButton) ? rootButton : null, false); //Default select the first button
		buyBtn.gameObject.SetActive(false);

		UIButton currSelection = null;
		// Selection changes are not handled until the show animation has finished.
		do {
			yield return null; //Busy wait for show
		} while(actualAlpha.IsAnimating);
		while (true) { 
			abilitySelector.WaitForSelection();

			//Busy wait while getting input, can't rely on onSelected alone due to opening/closing animations
			while(currSelection == UIM.Inst.SelectedButton && !IM.Inst.IsInput(0, InputState.Down)) {
				yield return null;
			}

			//If last selected ability well and good, but may have chosen to buy the ability (and clearing UI)
			currSelection = UIM.Inst.SelectedButton;
			if (abilitySelector.TryGetOptionForButton(currSelection, out UISelectorPanel.Option option)) {
				DisplayAbilityData((AbilityDisplayData)option.data);
				centerScrollBarRoutine.Start(CenterScrollBarRoutine(currSelection));
			}

			//While hovering button, on press show ability purchase immediately, otherwise will just display if simply hovering over button
			if (IM.Inst.IsInput(0, InputState.Down) && selectedAbility != null) {
				if (canAffordAbility) {
					SLM.SaveDataGame.PurchaseAbility(selectedAbility.abilityWrapper);
					var availAbilities = selectedAbility;
					if (tutorialMode) {
						CompleteTutorial();
					}

					SLM.Inst.Save(SLM.SaveFiles.Game);
					RefreshSparkPoints();
					ClearAbilityDescription();
					abilitySelector.Clear();
					equipAbilityRoutine.Start(EquipAbilityRoutine(availAbilities));
				}
			}
			yield return null;

			//Needed to restore selected button as it can be cleared by show/hide of equip ability (, equip btn, etc.)
			//Note: Selected button will still be the default button if that's what was selected for a little while, so nothing super out of place
			UIM.Inst.SetSelectedButton(currSelection, false); 
		}
	}

	/// <summary>
	/// Never ends on its own; it runs until stopped or restarted. It sets velocity each frame in
	/// proportion to the gap between the button and the scroll view centre, e.g. a gap of 30 units
	/// gives velocity 300.
	/// </summary>
	private IEnumerator CenterScrollBarRoutine(UIButton forButton) {
		Vector3 targetPos = abilitySelectorScrollRect.transform.position;
		while(true) {
			abilitySelectorScrollRect.velocity = new Vector2(0, (targetPos.y - forButton.transform.position.y) * 10.0f);

			yield return null;
		}
	}

	private void DisplayAbilityData(AbilityDisplayData abData) {
		//Wont show if there's no data (ie: no ability data on any actor..?)
		ClearAbilityDescription();
		// Shows at most as many portraits as exist in the list; extra actors are left out.
		for (int i = 0; i < abData.applicableActors.Count && i < portraits.Count; ++i) {
			if (abData.applicableActors[i] != PoolableActorType.None) { //This shouldn't be null, but some ultimates are returning null for GM data, so do this to prevent crashing for now
				portraits[i].Show(true, true);
				if (GM.Inst.TryGetSourceForPoolableActor(abData.applicableActors[i], out Actor actor)) {
					portraits[i].SetPortrait(actor);
				}
			}
		}

		abilityName.DisplayString.CopyLocFrom(abData.abilityWrapper.displayName);
		// Picks one localisation key for Ultimates and another for every other type.
		var abilityTypeKey = (abData.abilityWrapper.abilityType != AbilityDisplayType.Ultimate) ? 630 : 243;
		abilityType.DisplayString.ChangeKey(abilityTypeKey);
		abilityIcon.sprite = abData.abilityWrapper.Icon;
		abilityCost.DisplayString.Value0 = abData.abilityWrapper.Cost.ToString();
		abilityDescription.DisplayString.CopyLocFrom(abData.abilityWrapper.displayDescription);

		abilityIcon.gameObject.SetActive(true);
		abilityName.gameObject.SetActive(true);
		abilityType.gameObject.SetActive(true);
		abilityCost.gameObject.SetActive(true);
		abilityDescription.gameObject.SetActive(true);
		abilityWidgetPanel.Show(true, false);

		selectedAbility = abData;
		buyBtn.gameObject.SetActive(true);
		// Affordability is worked out when the ability is shown; the buy handlers use this cached
		// value, not a fresh check.
		canAffordAbility = SLM.Inst.GetMainGameSaveData().GetSparkPoints() >= selectedAbility.abilityWrapper.Cost;
		buyBtn.IsInteractable = canAffordAbility;
		greyOutBuyBtn.SetActive(!canAffordAbility); //Show an unclickable btn if you can't afford it
	}

	private DisplayString[] characterNames = new DisplayString[3];
	private Routine equipAbilityRoutine = new Routine();
	/// <summary>
	/// Fills in up to three character names for the confirm text; unused slots are set to null so
	/// names from an earlier purchase do not carry over.
	/// </summary>
	public IEnumerator EquipAbilityRoutine(AbilityDisplayData abData) {
		for (int i = 0; i < characterNames.Length; ++i) {
			characterNames[i] = null;
			if (i < abData.applicableActors.Count) {
				characterNames[i] = GM.Inst.GetPooledActorDisplayName(abData.applicableActors[i]);
			}
		}

		yield return UIM.Inst.Confirm(equipAbilityHeader, equipAbilityBody, true, characterNames);
		if (UIM.Inst.ConfirmationResult && abData != null) {
			foreach (var actor in abData.applicableActors) {
				if (GM.Inst.TryGetActorAbilityLink(actor, out ActorAbilityLink terrain)) {
					// Confirming equips the ability on every applicable character in its slot
					// type.
					terrain.SetCurrentAbility(abData.abilityWrapper.abilityType, abData.abilityWrapper); //Set it then reinit to refresh info
				}
			}
		}

		yield return null;
	}
	public class AbilityDisplayData {
		public AbilityWrapper abilityWrapper;
		public List<PoolableActorType> applicableActors = new List<PoolableActorType>();
	}

	protected override void OnBackPressed() {
		if(!backBtn.CanBeUsed()) {
			return;
		}

		if(tutorialMode) {
			return;
		}

		// Back is ignored while the equip dialog is open, so the shop cannot close under it.
		if (!equipAbilityRoutine.IsRunning) {
			UIM.Inst.RemoveFromStack(UIMenu.AbilityShop);
		}
	}

	public void RefreshSparkPoints() {
		sparkPoints.DisplayString.Value0 = SLM.SaveDataGame.GetSparkPoints().ToString();
	}

	private void CompleteTutorial() {
		SLM.SaveDataGame.SetShopTutorialCompleted();
		tutorialMode = false;
		RefreshAbilityWrappers();
		backBtn.gameObject.SetActive(true);
	}
}
