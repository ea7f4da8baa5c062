/*
 * Fills a status effect entry from an ability: its icon, its name and its description, with a turn
 * count passed to the description for its "[T]" format value.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIStatusEffect : MonoBehaviour
{
    [SerializeField]
    private Image icon;

    [SerializeField]
    private UILocalisedTMPTextBox statusName;

    [SerializeField]
    private UILocalisedTMPTextBox statusDesc;

    public void AssignStatus(Ability ability)
    {
        icon.sprite = ability.StatusIcon;
        statusName.DisplayString = ability.displayName;
        statusDesc.DisplayString = ability.displayDescription;
        var turnCount = (ability as TemporaryAbility)?.TurnCounter.ToString() ?? "-10000";
        statusDesc.DisplayString.SetFormatValues("[T]", turnCount);
    }
}
