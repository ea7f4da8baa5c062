/*
 * Shows a mission's name and description and exposes its start button. Campaign missions take
 * their text from the mission's own localisation keys. Arcade modes take keys chosen by mode and
 * current difficulty, and their numbered placeholders are filled from mission and difficulty data.
 * SetCurrentMissionData stores the mission and lets subclasses apply the current difficulty
 * through SetDifficulty. It then sets the mode, which redraws the text.
 */
using UnityEngine;
using UnityEngine.Events;

public class UIMissionInfoPanel : UIPanel
{
    [SerializeField]
    protected UIButton startBtn;
    [SerializeField]
    private UILabelPanel missionName;
    [SerializeField]
    private UILabelPanel missionDescription;

    /// <summary>
    /// Must be set before RefreshMissionInfo runs in Campaign, EnergonCapture or Timed mode, since
    /// those branches read from it.
    /// </summary>
    protected MissionData selectedMission;
    protected GameMode currentMode = GameMode.CaptureTheFlag;

    public override void OnLMAwake()
    {
        missionName.OnLMAwake();
        missionDescription.OnLMAwake();
        startBtn.OnLMAwake();

        base.OnLMAwake();
    }

    public virtual void RefreshMissionInfo()
    {
        if (currentMode == GameMode.Campaign)
        {
            missionName.ChangeDisplayStringKey(selectedMission.DisplayName.LocalisationKey);
            missionDescription.ChangeDisplayStringKey(selectedMission.DisplayDescription.LocalisationKey);
        }
        else
        {
            Difficulty difficulty = GM.Inst.currentDifficulty;
            missionName.ChangeDisplayStringKey(LCM.Inst.GetArcadeNameKey(currentMode));
            missionDescription.ChangeDisplayStringKey(LCM.Inst.GetArcadeDescriptionKey(currentMode, difficulty));
            // Slots 0 to 2 are placeholders in the localised description; each mode fills only the
            // slots its text uses.
            switch (currentMode)
            {
                case GameMode.CaptureTheFlag:
                    {
                        // The integer value of the difficulty indexes zoneDiffData, so the table
                        // needs one entry per level.
                        CommonMission.ZoneDifficultyData data = CommonMission.Inst.zoneDiffData[(int)difficulty];
                        missionDescription.SetDisplayStringValue(0, data.flagPointsToWin.ToString());
                        missionDescription.SetDisplayStringValue(1, data.autobotRespawnTimer.ToString());
                        missionDescription.SetDisplayStringValue(2, data.decepticonRespawnTimer.ToString());
                    }
                    break;
                case GameMode.EnergonCapture:
                    CommonMission.ZoneDifficultyData data2 = CommonMission.Inst.zoneDiffData[(int)difficulty];
                    missionDescription.SetDisplayStringValue(0, selectedMission.MissionFailConditions.RoundLimitMax.ToString());
                    missionDescription.SetDisplayStringValue(1, data2.autobotRespawnTimer.ToString());
                    missionDescription.SetDisplayStringValue(2, data2.decepticonRespawnTimer.ToString());
                    break;
                case GameMode.Timed:
                    missionDescription.SetDisplayStringValue(0, selectedMission.MissionFailConditions.RoundLimitMax.ToString());
                    missionDescription.SetDisplayStringValue(1, "4");
                    missionDescription.SetDisplayStringValue(2, CommonMission.Inst.arcadeRefreshRound.ToString());
                    break;
                case GameMode.DecepticonGrudge:
                    missionDescription.SetDisplayStringValue(0, "4");
                    string valueText = "";
                    // Easy, Medium and Hard put 2, 3 and 4 in slot 1; any other value logs and
                    // leaves slot 1 empty.
                    if (difficulty == Difficulty.Easy)
                    {
                        valueText = "2";
                    }
                    else if (difficulty == Difficulty.Medium)
                    {
                        valueText = "3";
                    }
                    else if (difficulty == Difficulty.Hard)
                    {
                        valueText = "4";
                    }
                    else
                    {
                        Debug.Log($"Mission decription not set up for {difficulty}");
                    }
                    missionDescription.SetDisplayStringValue(1, valueText);
                    break;
                // Horde and any other mode set no values, keeping only the text from the keys.
                case GameMode.Horde:
                default:
                    break;
            }
        }
    }

    public void SetGameMode(GameMode newMode)
    {
        currentMode = newMode;
        RefreshMissionInfo();
    }

    public void SetCurrentMissionData(MissionData data)
    {
        selectedMission = data;
        // Runs before SetGameMode, so subclasses apply the difficulty first; SetGameMode then
        // refreshes with the new mission and mode.
        SetDifficulty(GM.Inst.currentDifficulty);

        SetGameMode(selectedMission.gameMode);
    }

    public void AssignOnClickStart(UnityAction callback)
    {
        startBtn.AssignOnClick(callback);
    }

    /// <summary>
    /// Hook for subclasses to push the current difficulty into their own controls.
    /// </summary>
    public virtual void SetDifficulty(Difficulty difficulty)
    {
        // base implementation does nothing
    }

    public override bool TryGetDefaultButton(out UIButton defaultButton)
    {
        // The start button is always the default, so this never returns false.
        defaultButton = startBtn;
        return true;
    }
}
