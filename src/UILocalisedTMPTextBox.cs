/*
 * Shows one localised DisplayString in a TextMeshProUGUI component and rewrites it whenever the
 * string's localised value changes. OnLMAwake caches the starting font index, size, alignment,
 * line spacing and margin, and derives a right-to-left alignment. Until it runs, setting
 * DisplayString only stores the value. UpdateText picks the text and layout for the current
 * language, then applies the font for the cached index and the language font scale. The margin
 * helpers work relative to the margin cached at awake.
 */
using Syvebex.Common;
using RTLTMPro;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(TextMeshProUGUI))]
public class UILocalisedTMPTextBox : MonoBehaviour
{
    [SerializeField]
    private DisplayString displayString;

    private TMP_Text text;
    /// <summary>
    /// Stays -1 until OnLMAwake reads the index of the starting font; SetTextFontAsset may replace
    /// it later.
    /// </summary>
    private int fontAssetIdx = -1;

    private float defaultFontSize = -1;

    [SerializeField]
    private bool useCommonLanguageScaling = true;

    private TextAlignmentOptions defaultTextAlignment;
    private TextAlignmentOptions rtlTextAlignment;

    private float defaultLineSpacing;
    private float arabicLineSpacing;
    private Vector4 originalMargin;

    // right to left
    [SerializeField, Tooltip("This will make the text keep it's original alignment in a RTL language")]
    private bool ignoreRTLAlignment;

    [SerializeField]
    private bool overrideCenterAlignmentInRTL;

    private bool usesTypingEffect;
    private bool isAwake;

    private static FastStringBuilder rtlStringBuilder = new FastStringBuilder(2048);

    public RectTransform RectTransform { get; private set; }

    public DisplayString DisplayString
    {
        get => displayString;
        // Value must not be null: once awake, the new value is registered and drawn at once.
        set
        {
            // Unregistering the old value keeps it from redrawing this box once it has been
            // replaced.
            if (displayString != null)
            {
                displayString.UnregisterLocalisedValueChangedCallback(UpdateText);
            }

            displayString = value;
            if (isAwake)
            {
                displayString.RegisterLocalisedValueChangedCallback(UpdateText);
                UpdateText();
            }
        }
    }

    /// <summary>
    /// isAwake is set before registering so the first UpdateText applies font scaling; the
    /// DisplayString setter only registers and draws once awake.
    /// </summary>
    public void OnLMAwake()
    {
        // Either check marks an earlier call, so defaults are cached and the callback is
        // registered only once.
        if (text != null || isAwake)
        {
            return;
        }

        RectTransform = GetComponent<RectTransform>();
        text = GetComponent<TMP_Text>();

        // Store off default values
        fontAssetIdx = CommonLanguage.Inst.GetDefaultFontIdx(text.font);
        defaultFontSize = text.fontSize;
        defaultTextAlignment = text.alignment;
        rtlTextAlignment = text.alignment;        
        defaultLineSpacing = text.lineSpacing;
        arabicLineSpacing = CommonLanguage.Inst.ArabicLineSpacing;

        // Horizontal flags sit in the low bits (Left 1, Center 2, Right 4). For example,
        // MiddleLeft 513 becomes 513 & ~1 | 4 = 516, MiddleRight.
        if (((int)text.alignment & 1) != 0)
        {
            rtlTextAlignment = (TextAlignmentOptions)((((int)rtlTextAlignment) & ~(1)) | 4); // Flip left to right
        }
        else if (((int)text.alignment & 2) != 0 && overrideCenterAlignmentInRTL)
        {
            rtlTextAlignment = (TextAlignmentOptions)((((int)rtlTextAlignment) & ~(2)) | 4); // Flip center to right
        }

        originalMargin = text.margin;

        isAwake = true;
        DisplayString.RegisterLocalisedValueChangedCallback(UpdateText);
        UpdateText();
    }

    private void UpdateText()
    {
        // Defaults are restored first, so switching away from Arabic undoes its alignment and line
        // spacing.
        text.alignment = defaultTextAlignment;
        text.lineSpacing = defaultLineSpacing;
        text.isRightToLeftText = LCM.Inst.CurrentLanguageConst == LocalisationConsts.Language.Arabic;

        if (LCM.Inst.CurrentLanguageConst == LocalisationConsts.Language.Arabic)
        {
            rtlStringBuilder.Clear();
            // Arabic text is shaped into the shared static builder, which is cleared first, and
            // then reversed before display.
            RTLSupport.FixRTL(DisplayString.ToString(), rtlStringBuilder);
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
            text.text = CommonLanguage.Inst.GroupPunctuationInSimplifiedChinese(DisplayString.ToString());
        }
        else
        {
            text.text = DisplayString.ToString();
        }

        if (CommonLanguage.Inst.GetFontAssetForIdx(fontAssetIdx, out var fontAsset))
        {
            text.font = fontAsset;
        }
        else
        {
            Debug.LogError($"No font found for idx {fontAssetIdx} in language {LCM.Inst.CurrentLanguageConst}");
        }

        // The size is recomputed from the size cached at awake times the language scale, so
        // repeated updates do not compound.
        if (useCommonLanguageScaling && isAwake)
        {
            text.fontSize = defaultFontSize * CommonLanguage.Inst.GetCurrentFontScale();
        }

        // Once either typing method has been used, every redraw sets maxVisibleCharacters to the
        // full length of the new text.
        if (usesTypingEffect)
        {
            ResetTypingEffect();
        }
    }

    public int TextLength()
    {
        return text.text.Length;
    }

    public void UpdateTypingEffect(float percentage)
    {
        usesTypingEffect = true;
        // Example: a percentage of 0.5 on a 30-character text shows 15 characters.
        text.maxVisibleCharacters = Mathf.RoundToInt(percentage * text.text.Length);
    }

    public void ResetTypingEffect()
    {
        usesTypingEffect = true;
        text.maxVisibleCharacters = text.text.Length;
    }

    private void OnDestroy()
    {
        displayString.UnregisterLocalisedValueChangedCallback(UpdateText);
        displayString = null;
        RectTransform = null;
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
        // A size set here lasts until the next UpdateText when common language scaling is on.
        text.fontSize = size;
    }

    public void SetTextMargin(Vector4 margin)
    {
        text.margin = margin;
    }

    public void SetTextMarginOffset(Vector4 marginOffset)
    {
        // Offsets do not accumulate: originalMargin (10, 0, 0, 0) plus (0, 0, 30, 0) gives (10, 0,
        // 30, 0) however often this is called.
        text.margin = originalMargin + marginOffset;
    }

    public void ResetTextMargin()
    {
        text.margin = originalMargin;
    }

    public void SetTextFontAsset(TMP_FontAsset font)
    {
        // Only fonts that CommonLanguage maps to an index above -1 are taken; any other font is
        // ignored. The index is stored rather than the asset, so later updates look the font up
        // through GetFontAssetForIdx.
        var idx = CommonLanguage.Inst.GetDefaultFontIdx(font);

        if (idx > -1)
        {
            fontAssetIdx = idx;
            UpdateText();
        }
    }
}
