/*
 * Lets the player step through three difficulty levels, with on-screen buttons under keyboard and
 * mouse or with two input actions under other configurations. The level is shown as a label plus a
 * row of pips. CycleDifficulty asks the optional CanChangeDifficulty callback before moving and
 * reports the outcome through OnDifficultyChanged. RefreshUI redraws the label, the pips and
 * whichever arrows the current level and the callback allow.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;
using System;
using UnityEngine.UI;

public class UIDifficultySelectorPanel : UIPanel
{
    [SerializeField]
    private UIButton prevButton;
    [SerializeField]
    private UIButton nextButton;
    [SerializeField]
    private UIButtonPrompt prevPrompt;
    [SerializeField]
    private UIButtonPrompt nextPrompt;
    [SerializeField]
    private Image pipTemplate;
    private Difficulty currentDiff;
    private List<Image> pips = new List<Image>();
    [SerializeField]
    private UILocalisedTMPTextBox difficultyLabel;
    [SerializeField]
    private UILocalisedTMPTextBox difficultyHeader;

    public Difficulty CurrentDiff => currentDiff;

    /// <summary>
    /// Receives true when the level changes and false when CanChangeDifficulty rejects it; a
    /// handler must be assigned before CycleDifficulty or ForceDifficulty runs, since both invoke
    /// it directly.
    /// </summary>
    public Action<bool> OnDifficultyChanged;
    public Func<Difficulty, bool> CanChangeDifficulty;

    public override void OnLMAwake()
    {
        prevButton.OnLMAwake();
        nextButton.OnLMAwake();

        nextButton.AssignOnClick(delegate { CycleDifficulty(true); });
        prevButton.AssignOnClick(delegate { CycleDifficulty(false); });

        difficultyLabel.OnLMAwake();
        difficultyHeader.OnLMAwake();
        prevPrompt.OnLMAwake();
        nextPrompt.OnLMAwake();

        foreach (var toggle in GetComponentsInChildren<UIInputDisplayToggle>(true))
        {
            toggle.OnLMAwake();
        }

        // RefreshUI indexes pips 0 to 2, so three pips are requested here before it first runs.
        Util.PopulateList(pips, pipTemplate, pipTemplate.transform.parent, 3);

        RefreshUI();

        base.OnLMAwake();
    }

    public void CycleDifficulty(bool forward)
    {
        // Easy <--> Medium <--> Hard <--> Easy
        int dir = forward ? 1 : -1;
        // Adding 3 keeps the sum non-negative when stepping back: from 0, (0+3-1)%3 = 2; from 2
        // going forward, (2+3+1)%3 = 0.
        Difficulty newDiff = (Difficulty)(((int)currentDiff + 3 + dir) % 3);
        // On rejection the level stays as it was and RefreshUI is skipped.
        if (CanChangeDifficulty != null && !CanChangeDifficulty(newDiff))
        {
            OnDifficultyChanged(false);
            return;
        }
        else
        {
            currentDiff = newDiff;
        }

        OnDifficultyChanged(true);

        RefreshUI();
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();

        // Keyboard and mouse use the arrow buttons instead.
        if (IM.CurrentConfig == InputConfiguration.KBM)
            return;

        // Input is ignored while menus are transitioning.
        if (UIM.Inst.IsStackAnimating())
            return;

        // Tab cycling stops at the ends rather than wrapping, matching the arrows RefreshUI
        // hides at Easy and Hard.
        if (currentDiff != Difficulty.Hard && IM.Inst.IsInput(37, InputState.Up))
        {
            CycleDifficulty(true);
        }
        else if (currentDiff != Difficulty.Easy && IM.Inst.IsInput(36, InputState.Up))
        {
            CycleDifficulty(false);
        }
    }

    public void RefreshUI()
    {
        difficultyLabel.DisplayString.ChangeKey(LCM.Inst.GetDifficultyKey(currentDiff));
        for (int i = 0; i < 3; i++)
        {
            // Pip i shows when i is at or below the level index, so index 1 shows two pips.
            pips[i].gameObject.SetActive(i <= (int)currentDiff);
        }

        bool canShowNext = currentDiff != Difficulty.Hard;
        bool canShowPrevious = currentDiff != Difficulty.Easy;
        // An arrow appears only if the neighbouring level exists and the callback would accept it,
        // matching what CycleDifficulty would allow.
        if (CanChangeDifficulty != null)
        {
            if (canShowNext)
            {
                Difficulty potentialDiff = (Difficulty)(((int)currentDiff + 3 + 1) % 3);
                canShowNext = CanChangeDifficulty(potentialDiff);
            }
            if (canShowPrevious)
            {
                Difficulty potentialDiff = (Difficulty)(((int)currentDiff + 3 - 1) % 3);
                canShowPrevious = CanChangeDifficulty(potentialDiff);
            }
        }

        // Clickable buttons are shown for keyboard and mouse, input prompts for any other
        // configuration.
        nextButton.gameObject.SetActive(canShowNext && IM.CurrentConfig == InputConfiguration.KBM);
        prevButton.gameObject.SetActive(canShowPrevious && IM.CurrentConfig == InputConfiguration.KBM);

        nextPrompt.gameObject.SetActive(canShowNext && IM.CurrentConfig != InputConfiguration.KBM);
        prevPrompt.gameObject.SetActive(canShowPrevious && IM.CurrentConfig != InputConfiguration.KBM);
    }

    /// <summary>
    /// Sets the level without consulting CanChangeDifficulty and always reports success.
    /// </summary>
    public void ForceDifficulty(Difficulty difficulty)
    {
        currentDiff = difficulty;
        OnDifficultyChanged(true);

        RefreshUI();
    }
}
