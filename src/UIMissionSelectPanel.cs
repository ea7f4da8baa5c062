/*
 * Extends the mission info panel with a difficulty selector, an options button, a star rating for
 * arcade modes and reward slots for campaign missions. Difficulty changes from the selector reach
 * OnDifficutyChanged. That handler copies the level to GM.Inst.currentDifficulty and redraws the
 * info, so the stars follow the chosen level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIMissionSelectPanel : UIMissionInfoPanel
{
    [SerializeField]
    private UIButton optionsBtn;
    [SerializeField]
    private UIStarInfoPanel starInfo;
    [SerializeField]
    private UIDifficultySelectorPanel difficultySelector;
    [SerializeField]
    private Transform rewardInfo;

    [SerializeField]
    private UIUnlockPanel unlockTemplate;

    private List<UIUnlockPanel> unlocks = new List<UIUnlockPanel>();

    public Difficulty CurrentDiff => difficultySelector.CurrentDiff;

    public override void OnLMAwake()
    {
        difficultySelector.OnLMAwake();
        starInfo.OnLMAwake();

        // Five unlock slots are prepared; a mission's combined actor and ability unlocks beyond
        // that are logged and not shown.
        Util.PopulateListWithPanels(unlocks, unlockTemplate, unlockTemplate.transform.parent, 5);

        optionsBtn.OnLMAwake();
        optionsBtn.AssignOnClick(() =>
        {
            UIM.Inst.PushToStack(UIMenu.SettingsMenu);
        });

        difficultySelector.OnDifficultyChanged += OnDifficutyChanged;
        base.OnLMAwake();
    }

    public override void RefreshMissionInfo()
    {
        base.RefreshMissionInfo();

        // The selector is hidden in Cube mode.
        difficultySelector.gameObject.SetActive(currentMode != GameMode.Cube);

        if (currentMode == GameMode.Campaign)
        {
            starInfo.gameObject.SetActive(false);
            rewardInfo.gameObject.SetActive(true);

            // Actor unlocks fill slots first and ability unlocks continue from the same index;
            // e.g. two actors and one ability fill slots 0 to 2 and hide slots 3 and 4.
            int unlockIndex = 0;

            foreach (var actorUnlock in selectedMission.actorUnlocks)
            {
                if (unlockIndex >= unlocks.Count)
                {
                    Debug.LogError("Trying to display too many unlocks");
                    break;
                }
                unlocks[unlockIndex].SetActor(actorUnlock);
                ++unlockIndex;
            }

            foreach (var abilityUnlock in selectedMission.abilityPurchaseUnlocks)
            {
                if (unlockIndex >= unlocks.Count)
                {
                    Debug.LogError($"Trying to display too many unlocks: {unlockIndex}");
                    break;
                }
                unlocks[unlockIndex].SetAbility(abilityUnlock);
                ++unlockIndex;
            }

            for (int i = 0; i < unlocks.Count; ++i)
            {
                unlocks[i].Show(i < unlockIndex);
            }

            return;
        }

        starInfo.gameObject.SetActive(true);
        rewardInfo.gameObject.SetActive(false);

        // With no saved score for this mission and difficulty, the rating stays at zero stars.
        float numStars = 0;
        if (SLM.SaveDataGame.TryGetScoreForArcadeMission(selectedMission, CurrentDiff, out int score))
        {
            numStars = CommonMission.Inst.GetStars(score, currentMode, CurrentDiff);
        }

        starInfo.SetStars(numStars);
    }

    void OnDifficutyChanged(bool successfulChange)
    {
        // Copied even when the change was rejected, in which case the level is unchanged; the info
        // is redrawn only on success.
        GM.Inst.currentDifficulty = difficultySelector.CurrentDiff;

        if (successfulChange)
        {
            RefreshMissionInfo();
        }
    }

    public void AssignOnDifficultyChanged(Action<bool> onDifficultyChangedAction)
    {
        // Removing first keeps repeated calls with the same delegate from subscribing it twice.
        difficultySelector.OnDifficultyChanged -= onDifficultyChangedAction;
        difficultySelector.OnDifficultyChanged += onDifficultyChangedAction;
    }

    public void AssignCanChangeDifficulty(Func<Difficulty, bool> canChangeDifficulty)
    {
        // Replaces any earlier check rather than adding to it.
        difficultySelector.CanChangeDifficulty = canChangeDifficulty;
    }

    public override void SetDifficulty(Difficulty difficulty)
    {
        // ForceDifficulty raises OnDifficultyChanged(true), so GM.Inst.currentDifficulty and the
        // info text update as part of this call.
        difficultySelector.ForceDifficulty(difficulty);
    }
}
