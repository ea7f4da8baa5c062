/*
 * Shows one achievement entry. SetAchievementData stores the name and description keys, the
 * achievement code and the icon. UpdateUnlockStatus must run after it, because it looks up the
 * unlock state by that stored code and then switches the mask, background and icon between the
 * locked and unlocked visuals.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIAchievementInfoPanel : MonoBehaviour
{
    #region Serialized
    [SerializeField]    private Image icon;
    [SerializeField]    private Image background;
    [SerializeField]    private UILocalisedTMPTextBox nameBox;
    [SerializeField]    private UILocalisedTMPTextBox descBox;
    [SerializeField]    private GameObject lockedMask;
    [SerializeField]    private Sprite lockedBG;
    [SerializeField]    private Sprite unlockedBG;
    [SerializeField]    private Sprite padlock;
    #endregion

    #region Vars
    private string achCode;
    private Sprite achIcon;
    #endregion

    #region Custom Functions
    public void SetAchievementData(AchievementLocData data)
    {
        nameBox.DisplayString.ChangeKey(data.nameKey);
        descBox.DisplayString.ChangeKey(data.descKey);
        achCode = data.achCode;
        achIcon = data.icon;
    }

    /// <summary>
    /// The result is returned through the out parameter so the caller can act on it, and the
    /// visuals are updated in the same call.
    /// </summary>
    public void UpdateUnlockStatus(out bool isUnlocked)
    {
        isUnlocked = AM.Inst.IsAchievementUnlocked(achCode);
        lockedMask.SetActive(!isUnlocked);
        background.sprite = isUnlocked ? unlockedBG : lockedBG;
        icon.sprite = isUnlocked ? achIcon : padlock;
    }
    #endregion
}
