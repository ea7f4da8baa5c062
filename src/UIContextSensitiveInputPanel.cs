/*
 * Places a context prompt below the selected tile. The prompt names the selected ability, a
 * movement action or an actor being made current, and shows the action's AP cost as pips. UpdateUI
 * chooses the text and the visibility for each selection, and LateUpdate keeps the panel on the
 * last coordinate it was given. A callback registered at wake hides the button prompt for keyboard
 * and mouse when disableButtonPromptForKeyboard is set, and refits the text.
 */
using System;
using Syvebex.Common;
using UnityEngine;

public class UIContextSensitiveInputPanel : UIPanel
{
	public override void OnLMAwake()
	{
		IM.Inst.RegisterForInputChanged(new Action(this.OnInputMethodChanged));
		this.apCounter.OnLMAwake();
		this.apCounter.Show(false, true, 0f);
		base.OnLMAwake();
	}

	private void OnInputMethodChanged()
	{
		this.buttonPrompt.gameObject.SetActive(!this.disableButtonPromptForKeyboard || IM.CurrentControllerType != InputControllerType.KBM);
		Vector2 sizeDelta = this.contextText.RectTransform.sizeDelta;
		Vector2 anchoredPosition = this.contextText.RectTransform.anchoredPosition;
		// While the prompt is showing, the text is narrowed by 20 and moved right by 10; without
		// it both values go back to 0.
		sizeDelta.x = (float)((!this.buttonPrompt.gameObject.activeSelf) ? 0 : -20);
		anchoredPosition.x = (float)((!this.buttonPrompt.gameObject.activeSelf) ? 0 : 10);
		this.contextText.RectTransform.sizeDelta = sizeDelta;
		this.contextText.RectTransform.anchoredPosition = anchoredPosition;
	}

	public void UpdateUI(Selector.SelectionResult selection, Vector3Int coord)
	{
		bool showPanel = false;
		this.lastSelectedCoord = coord;
		TeamData teamData;
		// With AI enabled, nothing is prompted unless the current team has the Player flag;
		// showPanel stays false so the panel hides.
		if (GM.Inst.AIEnabled && ((!GM.Inst.TryGetCurrentTeam(out teamData)) || (teamData.team & Team.Player) == Team.None))
		{
			this.apCounter.Show(false, true, 0f);
		}
		else
		{
			if (selection.ability != null)
			{
				this.contextText.DisplayString.ChangeKey(selection.ability.displayName.LocalisationKey);
				// An ability alone shows the panel only if its action uses an attack or ultimate
				// action.
				showPanel = (selection.action != null && (selection.action.GetUsesAttackAction(null) || selection.action.GetUsesUltimateAction(null)));
			}
			else if (selection.action != null)
			{
				// Steps are read in order; the first voluntary-movement or set-current-actor step
				// sets the text, and if there is none the panel stays hidden.
				foreach (ActionStep actionStep in selection.action.steps)
				{
					if ((actionStep.v3iStep & V3IStep.VoluntaryMovement) != V3IStep.None)
					{
						this.contextText.DisplayString.ChangeKey(this.movementKey);
						showPanel = true;
						break;
					}
					if (actionStep.actorValue != null && actionStep.actorStep == ActorStep.SetAsCurrentActor)
					{
						this.contextText.DisplayString.ChangeKey(actionStep.actorValue.displayName.LocalisationKey);
						showPanel = true;
						break;
					}
				}
			}
			Actor actor;
			if (selection.action != null && GM.Inst.TryGetCurrentActor(out actor))
			{
				int apMod = selection.action.GetAPMod(actor, false);
				AtAP atAP;
				// A negative mod is a cost: -2 gives apCost 2 and the counter shows 2 of 2. A zero
				// or positive mod, or an actor without AtAP, hides the counter.
				if (apMod < 0 && actor.TryGetAttribute<AtAP>(out atAP, State.Active))
				{
					int apCost = -apMod;
					this.apCounter.Show(true, true, 0f);
					this.apCounter.SetMaxValue(apCost, apCost);
				}
				else
				{
					this.apCounter.Show(false, true, 0f);
				}
			}
		}
		this.Show(showPanel, true, 0f);
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();
		// The offset of -0.7 on y keeps the panel just below the tile.
		this.RectTransform.position = CamM.Inst.WorldToScreenPoint((Vector3)this.lastSelectedCoord + new Vector3(0f, -0.7f, 0f));
	}

	[SerializeField]
	[LocalisationKey]
	private int movementKey;

	[SerializeField]
	private UILocalisedTMPTextBox contextText;

	[SerializeField]
	private UIButtonPrompt buttonPrompt;

	[SerializeField]
	private bool disableButtonPromptForKeyboard;

	[SerializeField]
	private UIPipCounterPanel apCounter;

	private Vector3Int lastSelectedCoord;
}
