/*
 * Modal confirm-or-cancel dialog. ShowConfirmationDialog fills in the content, then starts a
 * coroutine that pushes the Confirm menu onto the UI stack and loops until Confirm or Cancel
 * clears waitingForInput. After the loop it removes the menu again. Callers wait on the returned
 * WaitWhile and then read ConfirmationResult. The dialog's buttons call Confirm and Cancel
 * directly, and on a joypad the listened select and back actions do the same. TryForceClose stops
 * the coroutine early and puts the waiting state back.
 */
using Syvebex.Common;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIConfirmationPanel : UIPanel
{
    [SerializeField]
    private UIButton uiAcceptButton;

    [SerializeField]
    private UIButton uiCancelButton;

    [SerializeField]
    private Transform uiCancelPrompt;

    [SerializeField] 
    private UIInputDisplayToggle uiButtonToggle;

    [SerializeField] 
    private UIInputDisplayToggle uiPromptToggle;

    [SerializeField]
    private UILocalisedTMPTextBox uiTitle;

    [SerializeField] 
    private UILocalisedTMPTextBox uiMessage;

    [SerializeField] 
    private Image image;

    [SerializeField]
    private UILocalisedTMPTextBox[] uiOptions;

    [SerializeField]
    private FMODSoundAsset confirmSFX;

    [SerializeField]
    private FMODSoundAsset cancelSFX;

    [SerializeField]
    private Image background;

    private bool waitingForInput = true;
    /// <summary>
    /// Listens for the back and select actions going down.
    /// </summary>
    private IM.InputListener confirmTurnEndInputs = new IM.InputListener(InputState.Down, RewiredConsts.Action.UIBack, RewiredConsts.Action.UISelect);
    private Routine confirmationDialogRoutine = new Routine();

    public bool ConfirmationResult { get; private set; }


    public override void OnLMAwake()
    {
        uiButtonToggle.OnLMAwake();
        uiPromptToggle.OnLMAwake();
        uiAcceptButton.OnLMAwake();
        uiAcceptButton.AssignOnClick(() => Confirm());
        uiCancelButton.OnLMAwake();
        uiCancelButton.AssignOnClick(() => Cancel());
        confirmTurnEndInputs.immediateInputOnly = true;
        background.gameObject.SetActive(false);
        base.OnLMAwake();
    }

    public WaitWhile ShowConfirmationDialog(DisplayString title, DisplayString message, bool showCancel, DisplayString[] options = null, Sprite sprite = null, bool showBackground = false)
    {
        Setup(title, message, showCancel, options, sprite, showBackground);
        // The coroutine is held in confirmationDialogRoutine so that TryForceClose can stop it.
        return confirmationDialogRoutine.Start(ConfirmationDialogRoutine(showCancel));
    }

    private IEnumerator ConfirmationDialogRoutine(bool showCancel)
    {
        while (IsAnimating) { yield return null; }
        UIM.Inst.PushToStack(UIMenu.Confirm);
        // IsAnimating is checked again after the push, so input is only read once the panel's
        // alpha has reached its target.
        while (IsAnimating) { yield return null; }
        // Stale input and the previous answer are cleared, so a press made before this dialog
        // can't decide it.
        confirmTurnEndInputs.ResetLastInput();
        ConfirmationResult = false;
        waitingForInput = true;
        while (waitingForInput)
        {
            while (!confirmTurnEndInputs.IsInput())
            {
                // Input reading pauses while another menu sits above Confirm on the stack.
                while (UIM.Inst.TryGetTopOfStack(out UIMenu top) && top != UIMenu.Confirm)
                {
                    yield return null;
                }

                // A button click sets waitingForInput to false during this wait, so the inner loop
                // exits even though no listened action arrived.
                if (!waitingForInput) { break; }
                yield return null;
            }

            // Only a joypad maps the listened actions to Confirm or Cancel. Back cancels only when
            // showCancel is set, and any other input is ignored.
            if (IM.CurrentControllerType == InputControllerType.Joypad)
            {
                if (confirmTurnEndInputs.LastInputID == RewiredConsts.Action.UISelect)
                {
                    Confirm();
                }
                else if (showCancel && confirmTurnEndInputs.LastInputID == RewiredConsts.Action.UIBack)
                {
                    Cancel();
                }
            }
            // Input that matched no branch is cleared, and the loop keeps waiting.
            confirmTurnEndInputs.ResetLastInput();
            yield return null;
        }
        UIM.Inst.RemoveFromStack(UIMenu.Confirm);
    }

    private void Setup(DisplayString title, DisplayString message, bool showCancel, DisplayString[] options = null, Sprite sprite = null, bool showBackground = false)
    {
        if (sprite != null)
        {
            image.gameObject.SetActive(true);
            image.sprite = sprite;
        } else
        {
            image.gameObject.SetActive(false);
        }
        uiTitle.DisplayString = title;
        uiMessage.DisplayString = message;
        // A null options array counts as zero. An option slot is shown only if it has a matching
        // non-null entry, so slots past the array's end and null entries stay hidden.
        int count = options == null ? 0 : options.Length;
        for (var i = 0; i < uiOptions.Length; i++)
        {
            bool isActive = i < count && options[i] != null;
            uiOptions[i].gameObject.SetActive(isActive);

            if (isActive && options != null && options.Length > i)
            {
                uiOptions[i].DisplayString = options[i];
            }
        }

        uiCancelButton.gameObject.SetActive(showCancel);
        uiCancelPrompt.gameObject.SetActive(showCancel);
        background.gameObject.SetActive(showBackground);
    }

    private void Confirm()
    {
        CommonSounds.Inst.endTurnSelect.TryPlay();
        ConfirmationResult = true;
        waitingForInput = false;
    }

    private void Cancel()
    {
        CommonSounds.Inst.endTurnCancel.TryPlay();
        waitingForInput = false;
    }

    /// <summary>
    /// Only acts while shown. Once the coroutine is stopped, its own RemoveFromStack never runs, so
    /// the Confirm menu is removed here instead.
    /// </summary>
    public void TryForceClose()
    {
        if (IsShown)
        {
            confirmTurnEndInputs.ResetLastInput();
            ConfirmationResult = false;
            waitingForInput = true;
            confirmationDialogRoutine.Stop(true);
            UIM.Inst.RemoveFromStack(UIMenu.Confirm);
        }
    }
}
