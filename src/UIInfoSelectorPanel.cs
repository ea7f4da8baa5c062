/*
 * Vertical selector that fills an info header and description from whichever option the pointer is
 * over, or from a default option, and closes itself, running a cancel callback, when the mouse is
 * released outside the panel.
 */
using System;
using UnityEngine;

public class UIInfoSelectorPanel : UIVerticalSelectorPanel 
{
    [SerializeField] private RectTransform infoRect;
    [SerializeField] private UILocalisedTMPTextBox infoHeader;
    [SerializeField] private UILocalisedTMPTextBox infoDesc;
    
    private ButtonOptionTuple highlightedBtnOption;
    private ButtonOptionTuple defaultButton;
    private Action onCancel;
    /// <summary>
    /// Set by Show and cleared at the end of each LateUpdate, so a mouse release in the frame the
    /// panel opens cannot close it.
    /// </summary>
    private bool shownThisFrameFlag;

    public override void OnLMAwake()
    {
        base.OnLMAwake();
        infoHeader.OnLMAwake();
        infoDesc.OnLMAwake();
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();

        ButtonOptionTuple foundButton = default;
        foreach(var btnOption in assignedButtons)
        {
            if (btnOption.button.IsInputOverButton)
            {
                foundButton = btnOption;
                break;
            }
        }
        // With nothing under the pointer the default option's text is shown; without a default the
        // last text stays.
        if (foundButton.button == null) { foundButton = defaultButton; }

        // Text keys change only when the highlighted button changes.
        if (foundButton.button != null && foundButton.button != highlightedBtnOption.button)
        {
            infoHeader.DisplayString.ChangeKey(foundButton.option.name.LocalisationKey);
            infoDesc.DisplayString.ChangeKey(foundButton.option.description.LocalisationKey);
        }
        highlightedBtnOption = foundButton;

        if (IM.Inst.IsMouse(InputState.Up) && !IsCursorInsidePanel && IsShown && !shownThisFrameFlag)
        {
            onCancel?.Invoke();
            Show(false);
        }
        shownThisFrameFlag = false;
    }

    public void SetCancelCallback(Action callback)
    {
        onCancel = callback;
    }

    /// <summary>
    /// Takes the newest entry of assignedButtons as the button just created for this option.
    /// </summary>
    public void AddOption(UISelectorPanel.Option newOption, bool defaultOption)
    {
        base.AddOption(newOption);
        if(defaultOption)
        {
            defaultButton = assignedButtons[assignedButtons.Count - 1];
        }
    }

    public override bool TryGetDefaultButton(out UIButton defaultButton)
    {
        if(this.defaultButton.button == null)
        {
            defaultButton = default;
            return false;
        }
        else
        {
            defaultButton = this.defaultButton.button;
            return true;
        }
    }    

    public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
    {
        shownThisFrameFlag = show;
        // Forgetting the highlighted button makes the next LateUpdate write the info text again.
        highlightedBtnOption.button = null;
        if (IM.CurrentControllerType != InputControllerType.KBM)
        {
            foreach (var data in assignedButtons)
            {
                data.button.ResetDisplayedSprite();
            }
        }
        return base.Show(show, immediate, delay);
    }
}
