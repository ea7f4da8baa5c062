/*
 * Shows several localised strings in one TextMeshPro component, joined by spaces and restyled for
 * the current language. OnLMAwake must run first. It caches the component's starting font index,
 * size, alignment and line spacing, and derives a right-to-left alignment. It then registers
 * UpdateText with every DisplayString, so any localised change rebuilds the whole text. ChangeKeys
 * retargets the list and grows it with entries keyed -1, which UpdateText skips.
 */
using Syvebex.Common;
using RTLTMPro;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class UILocalisedTMPMultiTextBox : MonoBehaviour
{
    public RectTransform RectTransform { get; private set; }

    [SerializeField]
    private List<DisplayString> displayStrings = new List<DisplayString>(2);

    private TMP_Text text;
    [NaughtyAttributes.ReadOnly, SerializeField]
    private string preview;

    private int defaultFontAssetIdx;
    private float defaultFontSize;

    private TextAlignmentOptions defaultTextAlignment;
    private TextAlignmentOptions rtlTextAlignment;

    private float defaultLineSpacing;
    private float arabicLineSpacing;

    // right to left
    [SerializeField, Tooltip("This will make the text keep it's original alignment in a RTL language")]
    private bool ignoreRTLAlignment;

    [SerializeField]
    private bool overrideCenterAlignmentInRTL;

    [SerializeField] 
    private bool useCommonLanguageScaling = true;

    /// <summary>
    /// Shared by every instance of this class; UpdateText clears it before each use.
    /// </summary>
    private static FastStringBuilder rtlStringBuilder = new FastStringBuilder(2048);

    public void OnLMAwake()
    {
        // A cached text component means an earlier call already ran, so defaults are not recached
        // and UpdateText is not registered twice.
        if (text != null)
        {
            return;
        }

        RectTransform = GetComponent<RectTransform>();
        text = GetComponent<TMP_Text>();

        defaultFontAssetIdx = CommonLanguage.Inst.GetDefaultFontIdx(text.font);
        defaultFontSize = text.fontSize;
        defaultTextAlignment = text.alignment;

        rtlTextAlignment = text.alignment;
        defaultLineSpacing = text.lineSpacing;
        arabicLineSpacing = CommonLanguage.Inst.ArabicLineSpacing;

        // TextAlignmentOptions keeps the horizontal flags in the low bits (Left 1, Center 2, Right
        // 4) and the vertical flags above them. Clearing one bit and setting 4 keeps the vertical
        // part: TopLeft 257 becomes 257 & ~1 | 4 = 260, TopRight.
        if (((int)text.alignment & 1) != 0)
        {
            rtlTextAlignment = (TextAlignmentOptions)((((int)rtlTextAlignment) & ~(1)) | 4); // Flip left to right
        }
        else if (((int)text.alignment & 2) != 0 && overrideCenterAlignmentInRTL)
        {
            rtlTextAlignment = (TextAlignmentOptions)((((int)rtlTextAlignment) & ~(2)) | 4); // Flip center to right
        }

        foreach (var displayString in displayStrings)
        {
            displayString.RegisterLocalisedValueChangedCallback(UpdateText);
        }

        UpdateText();
    }

    public void ChangeKeys(params int[] keys)
    {
        // Each added entry goes through AddDisplayString, so it is registered for changes and
        // redraws before its key is set below.
        if (keys.Length > displayStrings.Count)
        {
            while (keys.Length > displayStrings.Count) // Add new Display strings with value -1
            {
                AddDisplayString(new DisplayString(-1));
            }
        }

        for (int i = 0; i < keys.Length; i++) // Set new keys
        {
            displayStrings[i].ChangeKey(keys[i]);
        }

        if (keys.Length == displayStrings.Count)
        {
            return;
        }

        // Example: with three entries and keys (5, 7), entries 0 and 1 take keys 5 and 7, and
        // entry 2 is set to -1 so UpdateText leaves it out.
        for (int i = keys.Length; i < displayStrings.Count; i++) // if there are less new keys than display strings finish the build from those.
        {
            displayStrings[i].ChangeKey(-1);
        }
    }

    private void UpdateText()
    {
        // The text is rebuilt from empty on every call, and null entries and entries keyed -1 add
        // nothing. A space follows each shown entry unless it sits at the last index of the list.
        text.text = "";

        for (var i = 0; i < displayStrings.Count; i++)
        {
            var str = displayStrings[i];

            if (str == null || str.LocalisationKey == -1)
            {
                continue;
            }

            text.text += str.ToString();

            if (i < displayStrings.Count - 1)
            {
                text.text += " ";
            }
        }

        // The font is looked up by the index cached at awake. If the lookup fails, the previous
        // font stays and an error is logged.
        if (CommonLanguage.Inst.GetFontAssetForIdx(defaultFontAssetIdx, out var fontAsset))
        {
            text.font = fontAsset;
        }
        else
        {
            Debug.LogError($"No font found for idx {defaultFontAssetIdx} in language {LCM.Inst.CurrentLanguageConst}");
        }

        // Defaults are restored before the language branch, so switching away from Arabic undoes
        // its alignment and spacing.
        text.alignment = defaultTextAlignment;
        text.lineSpacing = defaultLineSpacing;
        text.isRightToLeftText = LCM.Inst.CurrentLanguageConst == LocalisationConsts.Language.Arabic;

        if (LCM.Inst.CurrentLanguageConst == LocalisationConsts.Language.Arabic)
        {
            rtlStringBuilder.Clear();
            RTLSupport.FixRTL(text.text, rtlStringBuilder);
            rtlStringBuilder.Reverse();
            text.text = rtlStringBuilder.ToString();

            if (!ignoreRTLAlignment)
            {
                text.alignment = rtlTextAlignment;
            }

            text.lineSpacing = arabicLineSpacing;
        }
        else if (LCM.Inst.CurrentLanguageConst == LocalisationConsts.Language.Chinese)
        {
            text.text = CommonLanguage.Inst.GroupPunctuationInSimplifiedChinese(text.text);
        }

        if (useCommonLanguageScaling)
        {
            // Scaling starts from the size cached at awake, so repeated updates do not compound. A
            // size set with SetTextSize is replaced here on the next update.
            text.fontSize = defaultFontSize * CommonLanguage.Inst.GetCurrentFontScale();
        }
    }

    public int TextLength()
    {
        return text.text.Length;
    }

    public void UpdateTypingEffect(float percentage)
    {
        // Counts characters of the final, already shaped text; for example, 0.25 of a 40-character
        // text shows 10 characters.
        text.maxVisibleCharacters = Mathf.RoundToInt(percentage * text.text.Length);
    }

    public void ResetTypingEffect()
    {
        text.maxVisibleCharacters = text.text.Length;
    }

    private void OnDestroy()
    {
        for (int i = displayStrings.Count - 1; i >= 0; i--) // Go backwards here because callbacks could be removed and change displayStrings count.
        {
            var displayString = displayStrings[i];
            displayStrings.RemoveAt(i); // Remove first, otherwise we may access this after it's been destroyed in RemoveCallback.
            displayString.UnregisterLocalisedValueChangedCallback(UpdateText);
        }

        displayStrings.Clear();
        text = null;
    }

    /// <summary>
    /// Lets you change the text color at runtime. 
    /// </summary>
    public void SetTextColor(Color color)
    {
        text.color = color;
    }

    public Color GetTextColor()
    {
        return text.color;
    }

    public void SetTextSize(float size)
    {
        text.fontSize = size;
    }

    public void SetTextFontAsset(TMP_FontAsset font)
    {
        // The font set here lasts only until the next UpdateText, which puts back the font for the
        // cached index.
        text.font = font;
    }

    private void ClearDisplayStrings()
    {
        foreach (var str in displayStrings)
        {
            if (str == null)
            {
                continue;
            }

            str.UnregisterLocalisedValueChangedCallback(UpdateText);
        }

        displayStrings.Clear();
    }

    private void AddDisplayString(DisplayString displayString)
    {
        displayStrings.Add(displayString);
        displayString.RegisterLocalisedValueChangedCallback(UpdateText);
        UpdateText();
    }
}
