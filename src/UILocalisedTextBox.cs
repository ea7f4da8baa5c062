/*
 * Keeps a Text in sync with a DisplayString's localised value. OnLMAwake caches the Text, stores
 * the callback, registers it and writes the text once. The DisplayString setter moves the
 * registration from the old string to the new one and refreshes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class UILocalisedTextBox : MonoBehaviour
{
    [SerializeField]
    private DisplayString displayString = null;
    private Text text = null;

    private Action updateTextCallback = null;


    // Setters and Getters
    public DisplayString DisplayString
    {
        get
        {
            return displayString;
        }
        set
        {
            if(displayString != null)
                displayString.UnregisterLocalisedValueChangedCallback(updateTextCallback);

            displayString = value;
            // Before OnLMAwake there is no callback or Text, so the setter only stores the value;
            // OnLMAwake registers on it later.
            if(updateTextCallback == null)
                return;
            displayString.RegisterLocalisedValueChangedCallback(updateTextCallback);
            updateTextCallback();
        }
    }


/*************
 * Life-Cycle
*************/
	public void OnLMAwake()
	{
        // Makes repeated calls harmless, so the callback is not registered twice.
        if(text != null)
            return;

        text = GetComponent<Text>();

        updateTextCallback = UpdateText;
        DisplayString.RegisterLocalisedValueChangedCallback(UpdateText);

        UpdateText();
    }

    private void UpdateText()
    {
        text.text = DisplayString.ToString();
    }

    private void OnDestroy()
    {
        DisplayString.UnregisterLocalisedValueChangedCallback(UpdateText);
    }
}
