/*
 * Builds a HUD strip of input prompts: a back prompt, an ability-info prompt, an end-turn button
 * or prompt, per-team prompt groups and a fast-forward prompt. UpdateUI sets the back and
 * ability-info prompts from the current selection. ShowTeamUI and ShowEndTurn each store one flag
 * and then call RefreshEndUI, which needs both flags set before it shows an end-turn control.
 */
using Syvebex.Common;
using UnityEngine;

public class UIAuxInputOptionsPanel : UIPanel
{
	public override void OnLMAwake()
	{
		// Passing true also wakes toggles on inactive children, before base.OnLMAwake runs.
		foreach (UIInputDisplayToggle child in GetComponentsInChildren<UIInputDisplayToggle>(true))
		{
			child.OnLMAwake();
		}
		fastForwardPrompt.gameObject.SetActive(false);
		uiEndTurnButton.OnLMAwake();
		uiEndTurnButton.AssignOnClick(delegate()
		{
			GM.Inst.OnInputEndTurn();
		});
		base.OnLMAwake();
	}

	public void UpdateUI(Selector.SelectionModeIndex selectedAction, Selector.SelectionResult selectionResult)
	{
		Selector.SelectionMode mode = selectedAction.mode;
		if (GM.Inst.IsInspecting && mode == Selector.SelectionMode.Movement)
		{
			this.backPromptText.DisplayString.ChangeKey(204);
		}
		else if (this.backPromptText.DisplayString.LocalisationKey != 56)
		{
			this.backPromptText.DisplayString.ChangeKey(56);
		}
		// The back prompt is hidden only in plain movement mode with no inspection running.
		this.backPromptToggle.gameObject.SetActive(mode != Selector.SelectionMode.Movement || GM.Inst.IsInspecting);
		if (mode != Selector.SelectionMode.Movement)
		{
			this.abilityInfoToggle.gameObject.SetActive(false);
			return;
		}
		// Needs a selected friendly actor that the current step lets be inspected, with the cursor
		// on that actor's active coordinate; a null actor or step leaves it false.
		bool showAbilityInfo = !(selectionResult.selectedActor == null) && Util.IsFriend(selectionResult.selectedActor.Team, Team.Transformers) && GM.Inst.CurrentStep != null && GM.Inst.CurrentStep.CanActorBeInspected(selectionResult.selectedActor) && UIM.Inst.Cursor.GetCursorPosition().ToVector3Int() == selectionResult.selectedActor.ActiveState.coord;
		if (GM.Inst.IsInspecting)
		{
			// The actor that is already being inspected does not offer ability info again.
			showAbilityInfo &= (GM.Inst.InspectedActor != selectionResult.selectedActor);
		}
		this.abilityInfoToggle.gameObject.SetActive(showAbilityInfo && IM.CurrentControllerType == this.interactButtonToggle.displayForInput);
	}

	public void ShowTeamUI(bool isPlayable, bool hideAll)
	{
		this.showPlayable = isPlayable;
		this.autobotPrompts.gameObject.SetActive(isPlayable);
		this.RefreshEndUI();
		this.decepticonPrompts.gameObject.SetActive(!isPlayable && !hideAll);
		this.fastForwardPrompt.gameObject.SetActive(GM.Inst.CanFastForward);
	}

	public void ShowEndTurn(bool show)
	{
		this.showEnd = show;
		this.RefreshEndUI();
	}

	public void RefreshEndUI()
	{
		// With both flags set, keyboard and mouse get only the button and a joypad only the
		// prompt; any other controller type gets neither.
		bool showEndTurnButton = this.showEnd && this.showPlayable && IM.CurrentControllerType == InputControllerType.KBM;
		bool showEndTurnPrompt = this.showEnd && this.showPlayable && IM.CurrentControllerType == InputControllerType.Joypad;
		this.uiEndTurnButton.gameObject.SetActive(showEndTurnButton);
		this.endTurnPrompt.gameObject.SetActive(showEndTurnPrompt);
	}

	[SerializeField]
	private UIButton uiEndTurnButton;

	[SerializeField]
	private UIInputDisplayToggle interactButtonToggle;

	[SerializeField]
	private Transform backPromptToggle;

	[SerializeField]
	private UILocalisedTMPTextBox backPromptText;

	[SerializeField]
	private Transform abilityInfoToggle;

	[SerializeField]
	private Transform endTurnPrompt;

	[SerializeField]
	private Transform autobotPrompts;

	[SerializeField]
	private Transform decepticonPrompts;

	[SerializeField]
	private Transform fastForwardPrompt;

	private bool showEnd = true;

	private bool showPlayable = true;
}
