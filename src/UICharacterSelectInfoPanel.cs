/*
 * Drives one character slot on a character-select screen: the chosen actor, its portrait, class,
 * three equipped-ability buttons and a skin cycle button. Clicking the name button or an ability
 * button fills a shared info selector panel with choices. Picking a choice calls SetActor again,
 * which rebuilds the whole slot from saved data. While the selector is open, the other slots in
 * teamSelectors are dimmed and disabled. The buttons that opened it stay highlighted until a
 * choice, cancel or back press clears them. The panel also switches between two stored layouts
 * through Maximize.
 */
using System;
using System.Collections.Generic;
using Syvebex.Common;
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UICharacterSelectInfoPanel : UIPanel
{
	[Serializable]
	public class FoldData
	{
		public RectTransformData prefabRectData;

		public RectTransformData maskRectData;

		public RectTransformData portraitRectData;

		public RectTransformData nameButtonRectData;

		public RectTransformData selectionListRectData;

		public RectTransformData infoSelectorRectData;

		public float maskFill;

		public float selectionListXOffset;
	}

	[SerializeField]
	private Image mask;

	[SerializeField]
	private Image portrait;

	[SerializeField]
	private Image classIcon;

	[SerializeField]
	private UILocalisedTMPTextBox className;

	[SerializeField]
	private RectTransform abilitiesWidget;

	[SerializeField]
	private RectTransform selectionListRectTransform;

	[SerializeField]
	private SteppedLayoutGroup selectionListLayout;

	[SerializeField]
	private UIVerticalSelectorPanel equippedAbilitiesPanel;

	[SerializeField]
	private UIInfoSelectorPanel infoSelectorPanel;

	[SerializeField]
	private UIButton nameButton;

	[SerializeField]
	private Sprite lockedSprite;

	[SerializeField]
	private GameObject characterLock;

	[SerializeField]
	private UIButton skinButton;

	[SerializeField]
	[ReadOnly]
	private FoldData minimizedData = new FoldData();

	[SerializeField]
	[ReadOnly]
	private FoldData maximizedData = new FoldData();

	public PoolableActorType selectedActor;

	/// <summary>
	/// -1 means no ability button has been pressed. Otherwise it holds the ability type as an int,
	/// which is compared with slot indexes 0–2 to restore focus and pick the default option.
	/// </summary>
	private int lastPressedOptionIdx;

	private bool selectingCharacter;

	/// <summary>
	/// May include this panel itself; SetTeamMatesInteractable only ever re-enables it, never dims
	/// it.
	/// </summary>
	private List<UICharacterSelectInfoPanel> teamSelectors = new List<UICharacterSelectInfoPanel>();

	private List<PoolableActorType> selectableCharacters = new List<PoolableActorType>();

	private List<int> unlockedSkinIndexes = new List<int>();

	private bool selectable = true;

	private List<UIButton> permanentlyHighlightedButtons = new List<UIButton>(4);

	public bool CanCharacterBeChangedByPlayer { get; private set; }

	public bool IsMaximized { get; private set; }

	public override void OnLMAwake()
	{
		// The child panels and buttons are woken before callbacks are assigned and before SetActor
		// uses them.
		equippedAbilitiesPanel.OnLMAwake();
		infoSelectorPanel.OnLMAwake();
		infoSelectorPanel.SetCancelCallback(delegate
		{
			SetTeamMatesInteractable(interactable: true);
			RemoveHighlightPermanenceFromAllButtons();
			SetSelectedButton();
		});
		infoSelectorPanel.Show(show: false, immediate: true);
		nameButton.OnLMAwake();
		nameButton.AssignOnClick(OnOpenCharacterSelect);
		className.OnLMAwake();
		skinButton.OnLMAwake();
		skinButton.AssignOnClick(ChangeSkin);
		lastPressedOptionIdx = -1;
		base.OnLMAwake();
		// Fills the slot with a placeholder actor that the player cannot change until a real
		// SetActor call.
		SetActor(PoolableActorType.Bumblebee, unlocked: true, canBeChanged: false, isArcade: false);
		Maximize(maximise: true);
	}

	private void SetSelectedButton(UIButton overrideButton = null)
	{
		// Fallback order for focus: the given button, then the ability button last pressed, then
		// the default button of the top menu's panel; an error is logged only if all of these
		// fail.
		if (overrideButton != null)
		{
			UIM.Inst.SetSelectedButton(overrideButton);
		}
		else if (equippedAbilitiesPanel.TryGetButtonAtIdx(lastPressedOptionIdx, out var button))
		{
			UIM.Inst.SetSelectedButton(button);
		}
		else if (UIM.Inst.TryGetTopOfStack(out UIMenu menu) && UIM.Inst.TryGetMenuPanel<UIPanel>(menu, out var panel) && panel.TryGetDefaultButton(out var defaultButton))
		{
			UIM.Inst.SetSelectedButton(defaultButton);
		}
		else
		{
			Debug.LogError("Failed to find a button to return to after closing InfoSelector");
		}
	}

	private void OnOpenCharacterSelect()
	{
		if (UIM.Inst.TryGetMenuPanel<UICharacterSelectMenuPanel>(UIMenu.CharacterSelectMenu, out var charMenu))
		{
			RemoveHighlightPermanenceFromAllButtons();
			PermanentlyHighlightButton(nameButton);
			// Fills selectableCharacters in place through ref, so this list is rebuilt on each
			// open.
			charMenu.FilterSelectableCharacters(selectedActor, ref selectableCharacters);
			infoSelectorPanel.Clear();
			foreach (PoolableActorType charOption in selectableCharacters)
			{
				if (GM.Inst.TryGetActorFromPoolableType(charOption, out var actor) && CommonBase<CommonActor>.Inst.TryGetClassData(actor.actorClass, out var classData))
				{
					UISelectorPanel.Option option = UISelectorPanel.Option.Create(charOption, actor.displayName, classData.displayName, actor.portrait, delegate
					{
						infoSelectorPanel.Show(show: false);
						SetTeamMatesInteractable(interactable: true);
						// Each delegate captures its own charOption, so every option applies the
						// character it was built for.
						SetActor(charOption, SLM.SaveDataGame.IsActorUnlocked(charOption), CanCharacterBeChangedByPlayer, charMenu.IsMissionArcade());
						RemoveHighlightPermanenceFromAllButtons();
						SetSelectedButton(nameButton);
					});
					// The option for the current actor is marked as selected.
					infoSelectorPanel.AddOption(option, charOption == selectedActor);
				}
				else
				{
					Debug.LogError("Failed to find pooled Actor " + charOption + " for Character Select");
				}
			}
			selectingCharacter = true;
			SetTeamMatesInteractable(interactable: false);
			infoSelectorPanel.Show(show: true);
		}
	}

	private void SetPortraitSprite(Sprite sprite)
	{
		portrait.sprite = sprite;
		if (!IsMaximized && sprite != null)
		{
			// Used only in the minimized layout. With a height of 200, a sprite pivot y of 50 and
			// a rect height of 100, the new y is 200 − 100 − 20 = 80.
			portrait.rectTransform.anchoredPosition = portrait.rectTransform.anchoredPosition.RepY(portrait.rectTransform.sizeDelta.y - portrait.rectTransform.sizeDelta.y * (sprite.pivot.y / sprite.rect.height) - 20f);
		}
	}

	public void ChangeSkin()
	{
		if (CommonBase<CommonActor>.Inst.TryGetBaseType(selectedActor, out var actorType) && CommonBase<CommonProgressionData>.Inst.TryGetSkinDataForActor(actorType, out var skinData))
		{
			// Searches forward from the saved skin, wrapping to 0, for the next index in
			// unlockedSkinIndexes; the search is capped at Length + 1 steps.
			int i = 0;
			bool found = false;
			int selectedSkin = SLM.SaveDataGame.GetSelectedSkin(actorType);
			int nextSkin = selectedSkin + 1;
			// With 4 skins, saved skin 3 and unlocked {0,1,3}: index 4 fails, wraps to 0, and 0 is
			// unlocked, so skin 0 is selected.
			while (!found && i <= skinData.skins.Length)
			{
				found = unlockedSkinIndexes.Contains(nextSkin);
				if (found)
				{
					break;
				}
				if (++nextSkin >= skinData.skins.Length)
				{
					nextSkin = 0;
				}
				i++;
			}
			// If the only unlocked skin is the current one, the search comes back to it and
			// nothing is saved.
			if (selectedSkin != nextSkin && found)
			{
				SLM.SaveDataGame.SetSelectedSkin(actorType, nextSkin);
				skinButton.SetDisplayString(skinData.skins[nextSkin].skinName);
			}
		}
	}

	public void SetActor(PoolableActorType type, bool unlocked, bool canBeChanged, bool isArcade)
	{
		// These reset any dimming or selector state left from a previous selection.
		nameButton.IsInteractable = canBeChanged;
		characterLock.SetActive(!canBeChanged);
		CanCharacterBeChangedByPlayer = canBeChanged;
		infoSelectorPanel.Show(show: false);
		SetAlpha(1f);
		IsInteractable = true;
		selectingCharacter = false;
		selectedActor = type;
		if (!GM.Inst.TryGetActorFromPoolableType(type, out var actor))
		{
			Debug.LogError(string.Format("Failed to find Pooled actor for type {0}.", type));
			// Returning early also skips the skin refresh at the end.
			return;
		}
		if (GM.Inst.TryGetActorAbilityLink(type, out var actorLink) && CommonBase<CommonActor>.Inst.TryGetClassData(actor.actorClass, out var classData))
		{
			actorLink.LoadOrDefaultCurrentAbilities(isArcade);
			SetPortraitSprite(actor.portraitLarge);
			nameButton.SetDisplayString(actor.displayName);
			classIcon.sprite = classData.sprite;
			className.SetTextColor(classData.col);
			className.DisplayString = classData.displayName;
			equippedAbilitiesPanel.Clear();
			// Only three equipped slots are built, and empty slots are skipped.
			for (int i = 0; i < 3; i++)
			{
				AbilityWrapper currentAbility = actorLink.CurrentAbilities[i];
				if (!(currentAbility != null))
				{
					continue;
				}
				Action action = null;
				// Commander-class abilities get no click action, so their buttons cannot open the
				// selector.
				if (actor.actorClass != ActorClass.Commander)
				{
					action = delegate
					{
						RemoveHighlightPermanenceFromAllButtons();
						PermanentlyHighlightButton(equippedAbilitiesPanel.LastInvokedButton);
						SaveDataGame saveDataGame = SLM.SaveDataGame;
						infoSelectorPanel.Clear();
						lastPressedOptionIdx = (int)currentAbility.abilityType;
						foreach (AbilityWrapper possibleAbility in actorLink.PossibleAbilities)
						{
							// Lists only abilities of the same type as the clicked slot. Each one
							// must be in arcade mode, purchasable or already unlocked.
							if ((isArcade || saveDataGame.IsPurchasable(possibleAbility) || saveDataGame.IsAbilityUnlocked(possibleAbility)) && possibleAbility.abilityType == currentAbility.abilityType)
							{
								// Locked entries show lockedSprite, and clicking them does
								// nothing.
								UISelectorPanel.Option abilityOption = UISelectorPanel.Option.Create(possibleAbility, possibleAbility.displayName, possibleAbility.displayDescription, possibleAbility.IsUnlocked(isArcade) ? possibleAbility.Icon : lockedSprite, delegate
								{
									if (possibleAbility.IsUnlocked(isArcade))
									{
										actorLink.SetCurrentAbility(possibleAbility.abilityType, possibleAbility, isArcade);
										infoSelectorPanel.Show(show: false);
										SetTeamMatesInteractable(interactable: true);
										// Rebuilds the whole slot so the new ability appears in
										// its button.
										SetActor(type, unlocked, CanCharacterBeChangedByPlayer, isArcade);
										RemoveHighlightPermanenceFromAllButtons();
										SetSelectedButton();
									}
								});
								infoSelectorPanel.AddOption(abilityOption, possibleAbility == currentAbility);
							}
						}
						SetTeamMatesInteractable(interactable: false);
						infoSelectorPanel.Show(show: true);
					};
				}
				UISelectorPanel.Option option = UISelectorPanel.Option.Create(currentAbility, currentAbility.displayName, currentAbility.displayDescription, currentAbility.Icon, action);
				equippedAbilitiesPanel.AddOption(option);
				if (lastPressedOptionIdx == i)
				{
					equippedAbilitiesPanel.SetDefaultOption(option);
				}
			}
			equippedAbilitiesPanel.Show(show: true, immediate: true);
		}
		else
		{
			Debug.LogError($"Failed to find Pooled actor and Ability Link for type {type}.");
		}
		if (actor.TryGetDefaultAttribute<AtNamedBot>(out var att) && CommonBase<CommonProgressionData>.Inst.TryGetSkinDataForActor(att.BotName, out var skinData))
		{
			// A negative saved index shows skin 0.
			int skinIndex = Mathf.Max(0, SLM.SaveDataGame.GetSelectedSkin(att.BotName));
			skinButton.SetDisplayString(skinData.skins[skinIndex].skinName);
		}
		else
		{
			Debug.LogError($"Failed to find Pooled actor and Skin Info for type {type}.");
		}
		RefreshSkinUnlockStatus();
	}

	/// <summary>
	/// Rebuilds the unlocked skin list. It holds every non-DLC skin plus each DLC skin whose DLC is
	/// unlocked.
	/// </summary>
	private void RefreshSkinUnlockStatus()
	{
		unlockedSkinIndexes.Clear();
		if (CommonBase<CommonActor>.Inst.TryGetBaseType(selectedActor, out var actorType) && CommonBase<CommonProgressionData>.Inst.TryGetSkinDataForActor(actorType, out var skinData))
		{
			int firstFreeSkin = -1;
			for (int i = 0; i < skinData.skins.Length; i++)
			{
				bool isDLC = skinData.skins[i].isDLC;
				if (!isDLC || SLM.SaveDataDLC.IsDLCUnlocked(skinData.skins[i].dlcID))
				{
					// Remembers the first non-DLC skin as the fallback for a saved skin that is no
					// longer unlocked.
					if (!isDLC && firstFreeSkin < 0)
					{
						firstFreeSkin = i;
					}
					unlockedSkinIndexes.Add(i);
				}
			}
			int selectedSkin = SLM.SaveDataGame.GetSelectedSkin(actorType);
			// If no non-DLC skin exists, the saved skin is left as it is.
			if (selectedSkin >= 0 && !unlockedSkinIndexes.Contains(selectedSkin) && firstFreeSkin >= 0)
			{
				Util.ConditionalDebugLog($"Character Select: Skin {skinData.skins[selectedSkin].skinName} is no longer unlocked for {actorType}, " + $"reverting to {skinData.skins[firstFreeSkin].skinName}");
				SLM.SaveDataGame.SetSelectedSkin(actorType, firstFreeSkin);
				skinButton.SetDisplayString(skinData.skins[firstFreeSkin].skinName);
			}
		}
		// When the lookup fails, the list stays empty and the button is hidden; cycling needs at
		// least two unlocked skins.
		skinButton.gameObject.SetActive(2 <= unlockedSkinIndexes.Count);
	}

	public void ResetSelectionOnExit()
	{
		lastPressedOptionIdx = -1;
	}

	public override WaitWhile Show(bool show, bool immediate = false, float delay = 0f)
	{
		// Both showing and hiding clear stale highlights and recheck skin ownership, since DLC
		// state may have changed.
		RemoveHighlightPermanenceFromAllButtons();
		RefreshSkinUnlockStatus();
		return base.Show(show, immediate, delay);
	}

	private void PermanentlyHighlightButton(UIButton button)
	{
		permanentlyHighlightedButtons.Add(button);
		button.IsAlwaysDisplayingHighlighted = true;
	}

	private void RemoveHighlightPermanenceFromAllButtons()
	{
		foreach (UIButton permanentlyHighlightedButton in permanentlyHighlightedButtons)
		{
			permanentlyHighlightedButton.IsAlwaysDisplayingHighlighted = false;
		}
		permanentlyHighlightedButtons.Clear();
	}

	public void Maximize(bool maximise)
	{
		IsMaximized = maximise;
		FoldData foldData = (maximise ? maximizedData : minimizedData);
		foldData.prefabRectData.Apply();
		foldData.maskRectData.Apply();
		foldData.portraitRectData.Apply();
		foldData.nameButtonRectData.Apply();
		foldData.selectionListRectData.Apply();
		foldData.infoSelectorRectData.Apply();
		mask.fillAmount = foldData.maskFill;
		selectionListLayout.m_xOffset = foldData.selectionListXOffset;
		// Forces the layout to update immediately so sizes read in the same frame match the new
		// fold.
		Canvas.ForceUpdateCanvases();
	}

	public void ClearTeamSelectors()
	{
		teamSelectors.Clear();
	}

	public void AddTeamSelector(UICharacterSelectInfoPanel teamMateSelector)
	{
		teamSelectors.Add(teamMateSelector);
	}

	public void SetTeamMatesInteractable(bool interactable)
	{
		foreach (UICharacterSelectInfoPanel teamSelector in teamSelectors)
		{
			// Hidden slots are skipped. This panel is left alone when disabling, so it stays fully
			// visible while its selector is open.
			if (teamSelector.IsShown && (teamSelector != this || interactable))
			{
				teamSelector.SetAlpha(interactable ? 1f : 0.5f);
				teamSelector.IsInteractable = interactable;
			}
		}
	}

	/// <summary>
	/// Returns true when the back press closed the selector, so the caller can tell it was handled
	/// here.
	/// </summary>
	public bool OnBackButtonPressed()
	{
		if (infoSelectorPanel.IsShown)
		{
			infoSelectorPanel.Show(show: false);
			SetTeamMatesInteractable(interactable: true);
			RemoveHighlightPermanenceFromAllButtons();
			// Focus goes back to the name button after a character choice was open, and otherwise
			// follows SetSelectedButton's fallback order.
			SetSelectedButton(selectingCharacter ? nameButton : null);
			selectingCharacter = false;
			return true;
		}
		return false;
	}
}
