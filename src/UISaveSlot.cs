/*
 * Shows a summary of one save slot. The button label gets the slot's 1-based number; slots the
 * user has assigned also show their completion percentage and the next mission's name and image.
 * OnLMAwake initialises the child text boxes and button and keeps the starting mission image as
 * the default. DisplaySaveSlotData switches the active slot through SLM before it reads the slot's
 * data.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UISaveSlot : MonoBehaviour
{
    public UIButton SlotButton { get => slotButton; }

    [SerializeField]
    private Image nextMissionImage;

    [SerializeField]
    private UILocalisedTMPTextBox percentageComplete;

    [SerializeField]
    private UILocalisedTMPTextBox nextMissionName;

    [SerializeField]
    private UIButton slotButton;

    private Sprite defaultMissionSprite;

    public void OnLMAwake()
    {
        percentageComplete.OnLMAwake();
        nextMissionName.OnLMAwake();
        slotButton.OnLMAwake();

        defaultMissionSprite = nextMissionImage.sprite;
    }

    public void AssignOnClick(UnityAction callback)
    {
        SlotButton.AssignOnClick(callback);
    }

    public void DisplaySaveSlotData(int saveSlot)
    {
        // The image is reset first, so a failed or unassigned slot shows the default image.
        // Example: slot 0 is labelled "1".
        nextMissionImage.sprite = defaultMissionSprite;

        if (SlotButton.TryGetDisplayString(out var displayString))
        {
            displayString.Value0 = (saveSlot + 1).ToString();
        }

        if (!SLM.Inst.TrySetSaveSlot(saveSlot))
        {
            Debug.LogError("Failed to display save slot " + saveSlot, gameObject);
            return;
        }

        var data = SLM.SaveDataGame;
        percentageComplete.gameObject.SetActive(data.HasUserAssignedThisSlot);
        nextMissionName.gameObject.SetActive(data.HasUserAssignedThisSlot);

        if (data.HasUserAssignedThisSlot)
        {
            // The percentage is rounded up: 0.421 gives 42.1, which is shown as 43.
            percentageComplete.DisplayString.Value0 = Mathf.CeilToInt(data.PercentComplete * 100).ToString();

            // The next mission follows the highest completed one; clamped so an index one past the
            // end still maps to a valid mission.
            var missionIndex = Mathf.Clamp(data.GetHighestCompletedMissionIndex() + 1, 0, CommonProgressionData.Inst.MissionCount - 1);
            // Example: with 10 missions and a highest completed index of 9, the value 10 is
            // clamped to 9.
            var mission = CommonProgressionData.Inst.GetMissionDataAtIndex(missionIndex);
            nextMissionName.DisplayString.ChangeKey(mission.DisplayName.LocalisationKey);
            nextMissionImage.sprite = mission.MenuImage;
        }
    }
}
