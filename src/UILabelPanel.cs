/*
 * Panel around one localised text box. It forwards display string, key, colour, font and value
 * changes to that box.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(UILocalisedTMPTextBox))]
public class UILabelPanel : UIPanel
{
	private UILocalisedTMPTextBox textBox;

	public override void OnLMAwake()
	{
		// Inactive children are searched too, so an inactive text box is still found.
		textBox = GetComponentInChildren<UILocalisedTMPTextBox>(true);
		if (textBox == null)
        {
			Debug.LogError("UILabel is missing a TMP Text Component", gameObject);
        }
		// The text box is awakened before the base panel's awake shows the panel.
		textBox.OnLMAwake();
		base.OnLMAwake();
	}

	public void SetDisplayString(DisplayString displayString)
	{
		this.textBox.DisplayString = displayString;
	}

	public void ChangeDisplayStringKey(int newKey)
	{
		// Changes the key on the existing DisplayString in place, so its other settings stay as
		// they are.
		this.textBox.DisplayString.ChangeKey(newKey);
	}

	public void SetTextColor(Color color)
	{
		this.textBox.SetTextColor(color);
	}

	public void SetTextFontAsset(TMP_FontAsset font)
	{
		this.textBox.SetTextFontAsset(font);
	}

	public void SetDisplayStringValue(int i, string value)
    {
		// Only value slots 0, 1 and 2 exist. Any other index logs an error and changes nothing.
		switch(i)
        {
			case 0: this.textBox.DisplayString.Value0 = value;
				break;
			case 1: this.textBox.DisplayString.Value1 = value;
				break;
			case 2: this.textBox.DisplayString.Value2 = value;
				break;
			default: Debug.LogError($"display stirng does not have value{i}");
				break;
        }
    }
}
