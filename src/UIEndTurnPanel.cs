/*
 * Runs the dialog that confirms ending the turn. OnLMAwake builds a pool of portrait images and
 * wires the accept and cancel buttons. ShowEndTurnDialog starts a routine and returns its
 * WaitWhile. The routine shows portraits of the actors that still have AP, waits for the panel
 * animation to finish, then loops until Confirm or Cancel clears waitingForInput.
 * LastEndTurnResult is true only after Confirm.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIEndTurnPanel : UIPanel
{
	public bool LastEndTurnResult { get; private set; }

	public override void OnLMAwake()
	{
		this.portraits = new List<Image>();
		this.portraits.Add(this.templatePortrait);
		// The template plus four clones gives five slots; the clones share the template's parent,
		// so its layout places them.
		for (int i = 1; i < 5; i++)
		{
			Image image = UnityEngine.Object.Instantiate<Image>(this.templatePortrait);
			image.transform.SetParent(this.templatePortrait.transform.parent, false);
			this.portraits.Add(image);
		}
		this.ClearPortraits();
		this.uiButtonToggle.OnLMAwake();
		this.uiPromptToggle.OnLMAwake();
		this.uiAcceptButton.OnLMAwake();
		this.uiAcceptButton.AssignOnClick(delegate()
		{
			this.Confirm();
		});
		this.uiCancelButton.OnLMAwake();
		this.uiCancelButton.AssignOnClick(delegate()
		{
			this.Cancel();
		});
		this.confirmTurnEndInputs.immediateInputOnly = true;
		LayoutGroup[] layoutGroups = base.GetComponentsInChildren<LayoutGroup>();
		this.layoutGroupRects = new RectTransform[layoutGroups.Length];
		for (int j = 0; j < layoutGroups.Length; j++)
		{
			this.layoutGroupRects[j] = layoutGroups[j].GetComponent<RectTransform>();
		}
		base.OnLMAwake();
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();
	}

	public void SetPortraits(List<Actor> actors)
	{
		// Extra actors beyond the pool only cause a log message; only the first five are shown.
		if (this.portraits.Count < actors.Count)
		{
			Util.ConditionalDebugLog("ran out of portraits for end turn screen units", null);
		}
		for (int i = 0; i < this.portraits.Count; i++)
		{
			if (i < actors.Count)
			{
				this.portraits[i].gameObject.SetActive(true);
				this.portraits[i].sprite = actors[i].portrait;
			}
			else
			{
				this.portraits[i].sprite = null;
				this.portraits[i].gameObject.SetActive(false);
			}
		}
	}

	public void ClearPortraits()
	{
		foreach (Image image in this.portraits)
		{
			image.sprite = null;
			image.gameObject.SetActive(false);
		}
	}

	public WaitWhile ShowEndTurnDialog(List<Actor> actorsWithAp)
	{
		return this.endTurnDialogRoutine.Start(this.EndTurnDialogRoutine(actorsWithAp));
	}

	private IEnumerator EndTurnDialogRoutine(List<Actor> actorsWithAp)
	{
		// The result is reset to false, so any close other than Confirm reports false.
		this.confirmTurnEndInputs.ResetLastInput();
		this.LastEndTurnResult = false;
		// The message key depends on whether any actor still has AP; the energon line appears only
		// in that case, and only when energon is enabled and allowed.
		if (actorsWithAp.Count > 0)
		{
			this.SetPortraits(actorsWithAp);
			this.uiMessage.DisplayString.ChangeKey(1411);
			this.uiMessageEnergon.gameObject.SetActive(!UIM.Inst.EnergonDisabled && LM.Inst.EnergonGainAllowed);
		}
		else
		{
			this.uiMessage.DisplayString.ChangeKey(651);
			this.uiMessageEnergon.gameObject.SetActive(false);
		}
		// Layouts are rebuilt at once so that the new portrait count and message are laid out
		// before the dialog appears.
		foreach (RectTransform layoutRT in this.layoutGroupRects)
		{
			LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRT);
		}
		while (this.IsAnimating)
		{
			yield return null;
		}
		this.waitingForInput = true;
		while (this.waitingForInput)
		{
			while (!this.confirmTurnEndInputs.IsInput())
			{
				UIMenu topMenu;
				// Input handling pauses while a different menu sits on top of the UI stack.
				while (UIM.Inst.TryGetTopOfStack(out topMenu) && topMenu != UIMenu.EndTurn)
				{
					yield return null;
				}
				// Clicking a button calls Confirm or Cancel directly and clears waitingForInput,
				// so this break ends the wait without a key press.
				if (!this.waitingForInput)
				{
					break;
				}
				yield return null;
			}
			// UISelect and UIBack confirm and cancel only on keyboard and mouse; other devices use
			// the on-screen buttons.
			if (IM.CurrentControllerType == InputControllerType.KBM)
			{
				if (this.confirmTurnEndInputs.LastInputID == RewiredConsts.Action.UISelect)
				{
					this.Confirm();
				}
				else if (this.confirmTurnEndInputs.LastInputID == RewiredConsts.Action.UIBack)
				{
					this.Cancel();
				}
			}
			// Each press is cleared after it is handled, so on other controllers a press is simply
			// used up and the loop waits again.
			this.confirmTurnEndInputs.ResetLastInput();
			yield return null;
		}
		this.ClearPortraits();
		yield break;
	}

	private void Confirm()
	{
		CommonBase<CommonSounds>.Inst.endTurnSelect.TryPlay(float.NegativeInfinity, null);
		this.LastEndTurnResult = true;
		this.waitingForInput = false;
	}

	private void Cancel()
	{
		CommonBase<CommonSounds>.Inst.endTurnCancel.TryPlay(float.NegativeInfinity, null);
		this.waitingForInput = false;
	}

	public Image templatePortrait;

	private List<Image> portraits;

	[SerializeField]
	private UIButton uiAcceptButton;

	[SerializeField]
	private UIButton uiCancelButton;

	[SerializeField]
	private UIInputDisplayToggle uiButtonToggle;

	[SerializeField]
	private UIInputDisplayToggle uiPromptToggle;

	[SerializeField]
	private UILocalisedTMPTextBox uiMessage;

	[SerializeField]
	private UILocalisedTMPTextBox uiMessageEnergon;

	[SerializeField]
	private FMODSoundAsset confirmEndTurnSFX;

	[SerializeField]
	private FMODSoundAsset cancelEndTurnSFX;

	private RectTransform[] layoutGroupRects;

	private bool waitingForInput = true;

	private IM.InputListener confirmTurnEndInputs = new IM.InputListener(InputState.Down, new int[]
	{
		RewiredConsts.Action.UIBack,
		RewiredConsts.Action.UISelect
	});

	private Routine endTurnDialogRoutine = new Routine(false);
}
