/*
 * Runs the end-of-mission results screen. OnLMAwake wakes the child widgets, wires the exit
 * buttons and builds fixed pools of three difficulty pips and twenty unlock icons. Show resets
 * that state and starts ShowResultsRoutine, which fades and pans the panel in, then fills either
 * the campaign spark points or the arcade score breakdown and stars. It then reveals the unlock
 * icons while scrolling their row through an AnimValue that LateUpdate advances every frame, and
 * finally turns on the buttons that fit the outcome. TryGetDefaultButton picks its button from
 * whichever buttons that routine left active.
 */
using Syvebex.Common;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIResultsScreenPanel : UIPanel {

    [SerializeField]
    [Header("Animation")]
    private CanvasRenderer[] fadeRenderers;
    [SerializeField]
    private RectTransform panBaseXform;

    /// <summary>
    /// Runs AnimateInRoutine; ShowResultsRoutine yields on it, so score counting only starts once
    /// the fade and pan have finished.
    /// </summary>
    private Routine animateInRoutine = new Routine();
    [SerializeField]
    private HorizontalLayoutGroup unlockLayoutGroup;
    [SerializeField]
    private RectTransform unlockLayoutGroupRect;
    [SerializeField]
    private float fadeTime = 0.15f;
    [SerializeField]
    private float panTime = 0.5f;

    /// <summary>
    /// Held so that Show(false) can stop a results sequence that is still running.
    /// </summary>
    private Routine showResultsRoutine = new Routine();
    [SerializeField]
    [Header("General")]
    private UILabelPanel completeLabel;
    [SerializeField]
    private UIButton nextMissionBtn;
    [SerializeField]
    private UIButton replayMissionBtn;
    [SerializeField]
    private UIButton returnToHubBtn;
    [SerializeField]
    private UIButton reloadCheckpointBtn;
    [SerializeField]
    private UIButton abilityShopBtn;

    [SerializeField]
    private TMP_FontAsset successFontAsset;
    [SerializeField]
    private TMP_FontAsset failFontAsset;
    [SerializeField]
    private FMODSoundAsset unlocksSfx;

    [SerializeField]
    private Transform difficultyPip;
    /// <summary>
    /// Holds the pip template plus two clones made in OnLMAwake; ShowResultsRoutine indexes exactly
    /// three of them.
    /// </summary>
    private Transform[] difficultyPips;

    [SerializeField]
    private UIUnlockPanel unlockTemplate;
    /// <summary>
    /// Fixed pool of twenty unlock icons, with the template in slot 0; numUnlocks counts how many
    /// are filled for the current result and goes back to 0 in Reset.
    /// </summary>
    private UIUnlockPanel[] unlocks;
    private int numUnlocks;

    [SerializeField]
    [Header("Campaign")]
    private GameObject CampaignInfo;
    [SerializeField]
    private UILabelPanel missionName;
    [SerializeField]
    private UILocalisedTMPTextBox sparkPointHeader;

    [SerializeField]
    private UILocalisedTMPTextBox sparkPointsText;
    [SerializeField]
    [Header("Arcade")]
    private GameObject ArcadeInfo;
    [SerializeField]
    private UIStarInfoPanel starInfo;
    [SerializeField]
    private UILocalisedTMPTextBox pointsBreakdown;
    [SerializeField]
    private UILocalisedTMPTextBox pointsTotal;

    /// <summary>
    /// Animates the x anchored position of the unlock row; it only moves while LateUpdate feeds it
    /// frames.
    /// </summary>
    private AnimValue<float> scrollUnlocksAlongXAnim;
    public override bool AlwaysRendersOnStack {
        get {
            return true;
        }
    }
    public override void OnLMAwake() {
        missionName.OnLMAwake();
        completeLabel.OnLMAwake();
        sparkPointHeader.OnLMAwake();
        sparkPointsText.OnLMAwake();
        pointsBreakdown.OnLMAwake();
        pointsTotal.OnLMAwake();
        nextMissionBtn.OnLMAwake();
        replayMissionBtn.OnLMAwake();
        returnToHubBtn.OnLMAwake();
        reloadCheckpointBtn.OnLMAwake();
        abilityShopBtn.OnLMAwake();
        // The buttons stay hidden until ShowResultsRoutine decides which ones fit the outcome.
        nextMissionBtn.gameObject.SetActive(false);
        replayMissionBtn.gameObject.SetActive(false);
        returnToHubBtn.gameObject.SetActive(false);
        reloadCheckpointBtn.gameObject.SetActive(false);
        abilityShopBtn.gameObject.SetActive(false);
        // Only x is replaced, so the row keeps its vertical anchoring while it scrolls.
        scrollUnlocksAlongXAnim = new AnimValue<float>((x => {
            unlockLayoutGroupRect.anchoredPosition = unlockLayoutGroupRect.anchoredPosition.RepX(x);

        }));

        // Removes the results screen from the stack and clears the selection before unloading the
        // mission, so no button stays selected on a screen that is going away.
        returnToHubBtn.AssignOnClick(() => {
            OnExitResultScreen();
            UIM.Inst.RemoveFromStack(UIMenu.ResultsScreen);
            UIM.Inst.SetSelectedButton(null);
            LM.Inst.UnloadMission();
        });

        replayMissionBtn.AssignOnClick(() => {
            OnExitResultScreen();
            IsInteractable = false;
            // Skips a second LoadMission when a scene transition is already under way;
            // IsInteractable is already false, which blocks further clicks in the meantime.
            bool isMissionLoading = LM.Inst.IsTransitioningScene;
            if (!isMissionLoading) {
                LM.Inst.LoadMission(LM.Inst.Mission);
            }
        });

        nextMissionBtn.AssignOnClick(() => {
            OnExitResultScreen();
            IsInteractable = false;
            UIM.Inst.RemoveFromStack(UIMenu.ResultsScreen);
            UIM.Inst.SetSelectedButton(null);

            // With a following mission, the character select menu is primed with it and pushed.
            // Otherwise the player falls back to the mission select menu.
            MissionData nextMission = CommonProgressionData.Inst.TryGetNextMission(LM.Inst.Mission);
            if (nextMission != null) {
                UICharacterSelectMenuPanel menuPanel;
                if (UIM.Inst.TryGetMenuPanel<UICharacterSelectMenuPanel>(UIMenu.CharacterSelectMenu, out menuPanel)) {
                    menuPanel.SetMissionData(nextMission, false);
                    UIM.Inst.PushToStack(UIMenu.CharacterSelectMenu, false);
                } else {
                    Debug.LogError("Character select menu not found!!!!!");
                }
            }
            else {
                Util.ConditionalDebugLog($"No Next mission for {LM.Inst.Mission}");
                UIM.Inst.PushToStack(UIMenu.MissionSelectMenu, false);
            }
        });

        reloadCheckpointBtn.AssignOnClick(() => {
            OnExitResultScreen();
            IsInteractable = false;
            LM.Inst.LoadCheckpointMission();
        });

        abilityShopBtn.AssignOnClick(() => {
            UIM.Inst.PushToStack(UIMenu.AbilityShop, false);
        });

        // Makes two clones of the pip under the same parent and hides them all; ShowResultsRoutine
        // later turns on the ones the difficulty calls for.
        difficultyPips = new Transform[3];
        difficultyPips[0] = difficultyPip;

        for (int i = 1; i < difficultyPips.Length; i++) {
            difficultyPips[i] = Instantiate(difficultyPip, difficultyPip.parent);
            difficultyPips[i].gameObject.SetActive(false);
        }

        difficultyPip.gameObject.SetActive(false);

        // The clones are made from the template before it is hidden, and every clone is woken and
        // hidden one by one.
        int numUnlocksAvailable = 20;
        unlocks = new UIUnlockPanel[numUnlocksAvailable];
        unlocks[0] = unlockTemplate;
        unlockTemplate.OnLMAwake();
        for (int i = 1; i < unlocks.Length; i++) {
            unlocks[i] = Instantiate(unlockTemplate, unlockTemplate.transform.parent);
            unlocks[i].OnLMAwake();
            unlocks[i].Show(false, false, 0);
        }
        unlocks[0].Show(false, false, 0);


        sparkPointsText.gameObject.SetActive(false);
        starInfo.OnLMAwake();
        UILocalisedTMPTextBox[] boxs = GetComponentsInChildren<UILocalisedTMPTextBox>(true);
        for(int i = 0; i < boxs.Length; i++) {
            boxs[i].OnLMAwake();
        }
        base.OnLMAwake();
    }

    protected override void LateUpdate() {
        // Advances the scroll animation once per frame; without this call
        // scrollUnlocksAlongXAnim.Play would never move the row.
        AnimValue<float>.Update(scrollUnlocksAlongXAnim);
        base.LateUpdate();
    }
    /// <summary>
    /// Priority is next mission, then replay, then ability shop, then return to hub, and it only
    /// looks at buttons that are currently active. Return to hub is the fallback even when it is
    /// inactive, as in the shop tutorial case.
    /// </summary>
    public override bool TryGetDefaultButton(out UIButton defaultButton) {
        if(nextMissionBtn.gameObject.activeSelf) {
            defaultButton = nextMissionBtn;
        }
        else if(replayMissionBtn.gameObject.activeSelf) {
            defaultButton = replayMissionBtn;
        }
        else if (abilityShopBtn.gameObject.activeSelf) {
            defaultButton = abilityShopBtn;
        }
        else {
            defaultButton = returnToHubBtn;
        }
        return defaultButton != null;
    }

    public override WaitWhile Show(bool show, bool immediate = false, float delay = 0.0f) {
        if (show) {
            Reset();
            UIButton defaultButton;
            if (TryGetDefaultButton(out defaultButton)) {
                UIM.Inst.SetSelectedButton(defaultButton);
            }
            // IsShown is read before it is updated further down, so showing an already shown panel
            // passes true and skips the counting animations.
            showResultsRoutine.Start(ShowResultsRoutine(IsShown));
        }
        else {
            showResultsRoutine.Stop(true);
            IsInteractable = false;
        }
        if (!IsShown) {
            if (show) {
                gameObject.SetActive(true);
                UIButton defaultButton;
                if (autoSelectDefaultButtonOnShow && TryGetDefaultButton(out defaultButton)) {
                    UIM.Inst.SetSelectedButton(defaultButton);
                }
            }
        }
        IsShown = show;
        // Fades the panel alpha to targetAlpha or 0; immediate makes the duration 0.
        UnityEngine.WaitWhile result = actualAlpha.Play((!show) ? 0f : targetAlpha, (!immediate) ? UIPANEL_TRANSITION_TIME : 0f, AnimValue<float>.Curve.EaseInOut, null, null, delay);
        return result;
    }

    private void Reset() {
        // A duration of 0 snaps the unlock row back to x = 0 for the new result.
        scrollUnlocksAlongXAnim.Play(0, 0, AnimValue<float>.Curve.EaseInOut);

        nextMissionBtn.gameObject.SetActive(false);
        replayMissionBtn.gameObject.SetActive(false);
        returnToHubBtn.gameObject.SetActive(false);
        reloadCheckpointBtn.gameObject.SetActive(false);
        abilityShopBtn.gameObject.SetActive(false);
        numUnlocks = 0;
        // Hides every pooled icon immediately, including the ones left visible by an earlier
        // result.
        foreach (UIUnlockPanel unlock in unlocks) {
            unlock.Show(false, true, 0);
        }
    }

    private void SetupObjectivesAndUnlockDisplayStrings(bool missionSuccess) {
        if (missionSuccess) {
            if (Util.IsArcade(LM.Inst.Mission.gameMode)) {
                //check if 1st full arcade completion
                SaveDataGame save = SLM.SaveDataGame;
                // Starts at 1 to count the biome just finished, then adds each of the other biome
                // indices 0 to 3 that are already complete in this mode at this difficulty. All
                // four only count when the other three are done, e.g. 1 + 3 = 4.
                int completedBiomes = 1;
                GameMode arcadeMode = LM.Inst.Mission.gameMode;
                Biome currentBiome = LM.Inst.Mission.Biome;
                Difficulty difficulty = GM.Inst.currentDifficulty;
                for (int i = 0; i < 4; i++) {

                    Biome b = (Biome)i;
                    if (b == currentBiome) {
                        continue;
                    }
                    if (save.IsArcadeMissionComplete(arcadeMode, b, difficulty)) {
                        completedBiomes++;
                    }
                }
                Util.ConditionalDebugLog($"{arcadeMode} completed at {difficulty}, number of completed Biomes {completedBiomes}");
                // Completion unlocks are awarded only on the fourth biome and only when
                // progression data defines unlocks for this mode and difficulty.
                if (completedBiomes == 4 && CommonProgressionData.Inst.TryGetArcadeModeCompletionUnlocks(arcadeMode, difficulty, out CommonProgressionData.ArcadeModeUnlocks completionUnlocks)) {
                    for (int i = 0; i < completionUnlocks.abilityUnlocks.Length; i++) {
                        unlocks[numUnlocks].SetAbility(completionUnlocks.abilityUnlocks[i], true);
                        ++numUnlocks;
                        if (numUnlocks >= unlocks.Length) {
                            int diff = completionUnlocks.abilityUnlocks.Length;
                            Debug.LogError($"Not enough unlock icons, need {diff}");
                            break;
                        }
                    }
                }
            }
            else {
                // Campaign missions list the actor unlocks first and then the ability purchase
                // unlocks, appended from numUnlocks onward into the pool.
                foreach (PoolableActorType actorType in LM.Inst.Mission.actorUnlocks) {
                    unlocks[numUnlocks].SetActor(actorType);
                    ++numUnlocks;
                    if (numUnlocks >= unlocks.Length) {
                        int diff = LM.Inst.Mission.actorUnlocks.Count + LM.Inst.Mission.abilityPurchaseUnlocks.Count;
                        Debug.LogError($"Not enough unlock icons, need {diff}");
                        break;
                    }
                }
                foreach (AbilityWrapper abilityWrapper in LM.Inst.Mission.abilityPurchaseUnlocks) {
                    unlocks[numUnlocks].SetAbility(abilityWrapper, false);
                    ++numUnlocks;
                    if (numUnlocks >= unlocks.Length) {
                        int diff = LM.Inst.Mission.actorUnlocks.Count + LM.Inst.Mission.abilityPurchaseUnlocks.Count;
                        Debug.LogError($"Not enough unlock icons, need {diff}");
                        break;
                    }
                }
            }
        }
    }


    private IEnumerator AnimateInRoutine() {
        float time = 0f;

        // The pan base starts half a screen height below its target. The fade runs first, then the
        // pan eases it from -Screen.height/2 up to +Screen.height/2.
        panBaseXform.position = panBaseXform.position.RepY(-Screen.height * 0.5f);
        while (time < fadeTime) {
            time += Time.deltaTime;
            // Clamped because the last frame can push time past fadeTime; e.g. fadeTime 0.15
            // reached at 0.16 still gives alpha 1.
            float alpha = Mathf.Clamp01(time / fadeTime);
            for (int i = 0; i < fadeRenderers.Length; i++) {
                fadeRenderers[i].SetAlpha(alpha);
            }
            yield return null;
        }
        time = 0f;
        while (time < panTime) {
            time += Time.deltaTime;
            // The eased fraction runs over panTime; a final frame with time past panTime may leave
            // the curve value slightly off the end position.
            panBaseXform.position = panBaseXform.position.RepY(Mathf.Lerp(
                -Screen.height * 0.5f,
                Screen.height * 0.5f,
                MathfX.EaseInOutCurve(time / panTime)
            ));
            yield return null;
        }
    }

    private IEnumerator ShowResultsRoutine(bool skipAnimation = false) {
        // Clears the displayed values first so a second run does not briefly show the previous
        // result's numbers.
        IsInteractable = false;
        sparkPointsText.DisplayString.Value0 = "";
        pointsBreakdown.DisplayString.Value0 = "0";
        pointsTotal.DisplayString.Value0 = "0";

        if (CamM.Inst != null) {
            CamM.Inst.SetCamMode(CamM.CamMode.Cutscene, true, true, true);
        }
        bool missionSuccess = GM.Inst.MissionSuccess;
        starInfo.SetStars(0f);
        // Turns on pips 0 to diff; e.g. a difficulty value of 1 shows pips 0 and 1 and hides pip
        // 2.
        int diff = (int)GM.Inst.currentDifficulty;

        for (int i = 0; i < 3; i++) {
            difficultyPips[i].gameObject.SetActive(i <= diff);
        }

        completeLabel.SetTextFontAsset(missionSuccess ? successFontAsset : failFontAsset);
        completeLabel.ChangeDisplayStringKey(missionSuccess ? 716 : 717);

        // Must run before the reveal below, which relies on numUnlocks and the filled icons.
        SetupObjectivesAndUnlockDisplayStrings(missionSuccess);

        // Falls back to 0 spark points when there is no current mission.
        int sparkPointTarget = LM.Inst.Mission ? SLM.Inst.GetEarnedSparkPoints(LM.Inst.Mission) : 0;
        bool isCampaign = LM.Inst.TryGetCurrentGameMode(out GameMode previousMode) && previousMode == GameMode.Campaign;
        if (isCampaign) {
            sparkPointHeader.DisplayString.ChangeKey(615);
            sparkPointsText.gameObject.SetActive(true);
            ArcadeInfo.gameObject.SetActive(false);
            CampaignInfo.gameObject.SetActive(true);
            missionName.Show(true, true);
            missionName.ChangeDisplayStringKey(LM.Inst.Mission.DisplayName.LocalisationKey);
            if (missionSuccess) {
                int campaignMissionIdx = CommonProgressionData.Inst.GetMissionIndex(LM.Inst.Mission);
                // On success, a positive spark point target starts the counter at 0 for the
                // tick-up. With no points earned, the message depends on whether the highest
                // completed difficulty for this mission is Hard.
                if (sparkPointTarget > 0) {
                    sparkPointsText.DisplayString.ChangeKey(59);
                    sparkPointsText.DisplayString.Value0 = 0.ToString();
                }
                else if (SLM.SaveDataGame.GetHighestCompletedDifficulty(campaignMissionIdx) == Difficulty.Hard) {
                    sparkPointsText.DisplayString.ChangeKey(2200);
                }
                else {
                    sparkPointsText.DisplayString.ChangeKey(2201);
                }
            }
            else {
                sparkPointsText.DisplayString.ChangeKey(714);
            }
        }
        else {
            ArcadeInfo.gameObject.SetActive(true);
            CampaignInfo.gameObject.SetActive(false);
            sparkPointHeader.DisplayString.ChangeKey(1017);
            sparkPointsText.gameObject.SetActive(false);
            starInfo.gameObject.SetActive(true);
            missionName.Show(false, true);


            // The breakdown text starts invisible; the arcade branch fades it in line by line.
            Color tempCol = pointsBreakdown.GetTextColor();
            tempCol.a = 0;
            pointsBreakdown.SetTextColor(tempCol);


        }

        // Waits for the fade and pan before touching the camera fade or counting anything.
        yield return animateInRoutine.Start(AnimateInRoutine());

        if (UIM.Inst.UICameraFade.isBackgroundVisible) {
            UIM.Inst.UICameraFade.FadeToClearSmooth(1f);
        }

        // When re-shown, or when returning from the pause menu, the final numbers, stars and
        // unlocks are shown at once without counting.
        if (skipAnimation || (UIM.Inst.TryGetPreviousMenu(out UIMenu previousMenu) && previousMenu == UIMenu.PauseMenu)) {
            sparkPointsText.DisplayString.Value0 = sparkPointTarget.ToString();
            if (!isCampaign) {
                int finalTotal = GM.Inst.GetMissionPoints();
                pointsTotal.DisplayString.Value0 = finalTotal.ToString();
                starInfo.SetStars(CommonBase<CommonMission>.Inst.GetStars(finalTotal, LM.Inst.Mission.gameMode, GM.Inst.currentDifficulty));
            }
            if (missionSuccess && numUnlocks > 0) {
                for (int i = 0; i < numUnlocks; i++) {
                    unlocks[i].Show(true, false, 0);
                }
            }
        }
        else {
            // Waits 0.5 s, then another 0.25 s, before counting starts.
            float time = 0.5f;
            while (time > 0f) {
                time -= Time.deltaTime;
                yield return null;
            }
            float pitch = 0.5f;
            time = 0.25f;
            while (time > 0f) {
                time -= Time.deltaTime;
                yield return null;
            }
            if (isCampaign) {
                if (missionSuccess) {
                    time = 0f;
                    float animTime = 1f;
                    float sfxTickTimer = 0f;
                    while (time < animTime) {
                        time += Time.deltaTime;
                        // Counts linearly over one second with truncation; e.g. a target of 120 at
                        // time 0.5 shows 60.
                        sparkPointsText.DisplayString.Value0 = ((int)(sparkPointTarget * (time / animTime))).ToString();
                        // Plays a tick about every UIPANEL_TRANSITION_TIME seconds, raising the
                        // pitch by 0.05 each time so the ticks climb.
                        if (sfxTickTimer <= 0f) {
                            pitch += 0.05f;
                            CommonBase<CommonUI>.Inst.sparkPointsTickUpSfx.TryPlay(pitch);
                            sfxTickTimer = UIPANEL_TRANSITION_TIME;
                        }
                        else {
                            sfxTickTimer -= Time.deltaTime;
                        }
                        yield return null;
                    }
                    // Sets the exact target, because the last frame's time can overshoot animTime
                    // and give a larger number.
                    sparkPointsText.DisplayString.Value0 = sparkPointTarget.ToString();
                    pitch += 0.05f;
                }
            }
            else {
                // Resets the scale left over from a previous run's final pulse.
                pointsTotal.RectTransform.localScale = Vector3.one;
                Color pointsCol = pointsBreakdown.GetTextColor();
                pointsCol.a = 0f;
                pointsBreakdown.SetTextColor(pointsCol);


                int totVal = 0;
                pitch = 0.5f;
                float sfxTickTimer = 0.2f;


                // Walks every reward type in enum order and skips the ones that scored nothing.
                for (int i = 0; i < (int)MissionReward.MAX; i++) {
                    MissionReward reward = (MissionReward)i;
                    int points = GM.Inst.GetMissionPoints(reward);
                    if (points == 0) {
                        continue;
                    }
                    // The multiplier is the points divided by that reward's base value; e.g. 300
                    // points at a base of 100 shows x3, with integer division dropping any
                    // remainder.
                    int multi = points / CommonBase<CommonMission>.Inst.rewardPoints[i];

                    pointsBreakdown.DisplayString.Value0 = LCM.Inst.GetLocalisedText(UIPointsScored.GetMissionRewardLocKey(reward));
                    pointsBreakdown.DisplayString.Value1 = multi.ToString();
                    pointsBreakdown.DisplayString.Value2 = points.ToString();

                    time = 0f;
                    sfxTickTimer = 0.2f;
                    // Each breakdown line fades in over 0.2 s. sfxTickTimer is reused here as the
                    // length of the phase, not as a tick timer.
                    while (time < sfxTickTimer) {
                        time += Time.deltaTime;
                        pointsCol.a = time / sfxTickTimer;
                        pointsBreakdown.SetTextColor(pointsCol);
                        yield return null;
                    }
                    pointsCol.a = 1f;
                    pointsBreakdown.SetTextColor(pointsCol);

                    int newTot = totVal + points;
                    sfxTickTimer = 0.5f;
                    float animTime = 0;
                    time = 0f;
                    // Over 0.5 s the total counts from the running value to running + points.
                    // animTime is reused as the tick countdown, with the pitch rising 0.0125 per
                    // tick.
                    while (time < sfxTickTimer) {
                        time += Time.deltaTime;
                        pointsTotal.DisplayString.Value0 = (totVal + (int)(points * (time / sfxTickTimer))).ToString();
                        if (animTime <= 0f) {
                            pitch += 0.0125f;
                            CommonBase<CommonUI>.Inst.sparkPointsTickUpSfx.TryPlay(pitch);
                            animTime = UIPANEL_TRANSITION_TIME;
                        }
                        else {
                            animTime -= Time.deltaTime;
                        }
                        yield return null;
                    }
                    // Snaps to the exact sum so the truncation in the count above does not carry
                    // into the next reward.
                    totVal = newTot;
                    pointsTotal.DisplayString.Value0 = totVal.ToString();

                    // The line fades out over 0.2 s before the next reward replaces its text.
                    time = 0f;
                    sfxTickTimer = 0.2f;
                    while (time < sfxTickTimer) {
                        time += Time.deltaTime;
                        pointsCol.a = 1f - (time / sfxTickTimer);
                        pointsBreakdown.SetTextColor(pointsCol);
                        yield return null;
                    }
                    pointsCol.a = 0f;
                    pointsBreakdown.SetTextColor(pointsCol);

                }

                // Grows the total from scale 1 to about 2 over 0.4 s; e.g. at time 0.2 the scale
                // is 1.5.
                time = 0f;
                sfxTickTimer = 0.4f;
                while (time < sfxTickTimer) {
                    time += Time.deltaTime;
                    float scale = 1f + (time / sfxTickTimer);
                    pointsTotal.RectTransform.localScale = new Vector3(scale, scale, 1);
                    yield return null;
                }
                // Stars come from the counted total, mission mode and difficulty, and the routine
                // waits for their animation to finish.
                float stars = CommonBase<CommonMission>.Inst.GetStars(totVal, LM.Inst.Mission.gameMode, GM.Inst.currentDifficulty);
                yield return starInfo.AnimateStars(stars);
                pitch += 0.05f;
            }

            pitch = 0.5f;
            // Reveals unlocks one at a time, 0.5 s apart, each with a sound and a scroll step.
            if (missionSuccess && numUnlocks > 0) {
                int totVal = 0;
                while (totVal < numUnlocks) {
                    time = 0.5f;
                    while (time > 0f) {
                        time -= Time.deltaTime;
                        yield return null;
                    }

                    unlocksSfx.TryPlay(pitch);

                    unlocks[totVal].Show(true);

                    float unlockScroll = 0;
                    int screenUnlocks = 6;
                    // The first icons need no scroll. From index 7 on, the row moves left one slot
                    // width per icon; e.g. index 8 with spacing 10 and width 100 gives -(2 × 110)
                    // = -220.
                    unlockScroll = (-Mathf.Clamp(totVal - screenUnlocks, 0, float.MaxValue) * (unlockLayoutGroup.spacing + unlockTemplate.RectTransform.sizeDelta.x));



                    scrollUnlocksAlongXAnim.Play(unlockScroll, 0.25f, AnimValue<float>.Curve.EaseInOut);


                    ++totVal;
                }
            }
            else {
                // Without unlocks, a short 0.25 s pause comes before the buttons appear.
                time = 0.25f;
                while (time > 0f) {
                    time -= Time.deltaTime;
                    yield return null;
                }
            }

        }

        // Return to hub is shown by default. The shop tutorial case below swaps it for the ability
        // shop button, leaving the shop as the only way out.
        returnToHubBtn.gameObject.SetActive(true);
        MissionData nextMission = CommonProgressionData.Inst.TryGetNextMission(LM.Inst.Mission);
        // The shop tutorial applies only after a successful campaign mission, while the tutorial
        // is not done, once the highest completed mission index is at least 2 and the player can
        // afford the default ability cost.
        bool isShopTutorial = missionSuccess && isCampaign && !SLM.SaveDataGame.CompletedShopTutorial && SLM.SaveDataGame.GetHighestCompletedMissionIndex() >= 2 && SLM.SaveDataGame.GetSparkPoints() >= CommonProgressionData.Inst.DefaultCostOfAbilities;
        if (isShopTutorial) {
            returnToHubBtn.gameObject.SetActive(false);
            abilityShopBtn.gameObject.SetActive(true);
        }
        else {
            SaveDataGame save = SLM.SaveDataGame;
            // Next mission needs a campaign success with a following mission. Reload checkpoint
            // needs a campaign failure with a valid saved checkpoint.
            nextMissionBtn.gameObject.SetActive(isCampaign && missionSuccess && nextMission != null);
            reloadCheckpointBtn.gameObject.SetActive(isCampaign && !missionSuccess && save != null && save.IsValidCheckpoint());

            //we can always replay arcade and campaign missions
            replayMissionBtn.gameObject.SetActive(true);
            abilityShopBtn.gameObject.SetActive(isCampaign && save.CompletedShopTutorial);
        }

        // Logs the case where the shop tutorial is otherwise due but the spark points are below
        // the ability cost, so the shop button stays hidden.
        if (!SLM.SaveDataGame.CompletedShopTutorial && SLM.SaveDataGame.GetHighestCompletedMissionIndex() >= 2 && SLM.SaveDataGame.GetSparkPoints() < CommonProgressionData.Inst.DefaultCostOfAbilities) {
            Debug.LogError("Player is missing required spark points for ability shop tutorial!!!!!");
        }

        // Selection and interaction are only restored when the results screen is still on top of
        // the stack; otherwise the panel stays non-interactable.
        if (UIM.Inst.TryGetTopOfStack(out UIMenu topOfStack) && topOfStack == UIMenu.ResultsScreen) {
            if (TryGetDefaultButton(out UIButton defaultButton)) {
                UIM.Inst.SetSelectedButton(defaultButton);
            }
            else {
                Debug.LogError("Failed to find default button in Results screen");
            }
            IsInteractable = true;
        }
    }

    private void OnExitResultScreen() {
        // Every exit path except the ability shop sets this music parameter to 1 before leaving.
        GM.Inst.SM.SetTrackParameter(EventParameter.Autobots, 1f, TrackType.MUSIC);
    }
}
