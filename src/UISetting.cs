/*
 * Colours the setting's label each time OnUpdate is called, using the highlight colour while the
 * button shows its highlight graphic.
 */
using UnityEngine;
using UnityEngine.UI;

public class UISetting : MonoBehaviour
{
    public HorizontalLayoutGroup layoutGroup;
    public UILocalisedTMPTextBox textBox;
    public UIButton button;

    [SerializeField]
    private Color defaultColor;

    [SerializeField]
    private Color highlightedColor;

    public void OnUpdate()
    {
        textBox.SetTextColor(button.IsHighlightGraphicShown ? highlightedColor : defaultColor);
    }
}
