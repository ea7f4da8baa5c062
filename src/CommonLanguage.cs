/*
 * Matches the current language from LCM.Inst to fonts, font scales and voice-over banks, and wraps
 * Chinese punctuation so it stays on one line. Font and scale lookups cache the last matched
 * language entry. Initialise resets that cache to key -1, so the first lookup searches the lists.
 * When a VO mapping exists, TryLoadVOBankForCurrentLanguage loads the matching bank and unloads
 * any other listed bank that is loaded. SetRestrictedTextLanguages and LanguageAllowed manage an
 * optional allow-list of text languages.
 */
using Rewired;
using RTLTMPro;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

[CreateAssetMenu(fileName = "CommonLanguage", menuName = "RID/Tools/Common Language", order = 1)]
public class CommonLanguage : CommonBase<CommonLanguage>
{
    [SerializeField]
    List<TMP_FontAsset> defaultFontAssets = new List<TMP_FontAsset>();

    [SerializeField, HideInInspector]
    private bool textLanguageRestricted = false;

    [System.Serializable]
    struct LanguageFontPair
    {
        [HideInInspector]
        public string _editorName;

        [HideInInspector]
        public int languageKey;
        public List<TMP_FontAsset> replacementFonts;
        public TMP_FontAsset defaultBackupFont;
    }

    [SerializeField]
    List<LanguageFontPair> replacementFonts = new List<LanguageFontPair>();
    LanguageFontPair currentLanguageFontPair;

    [System.Serializable]
    struct LanguageVOPair
    {
        [HideInInspector]
        public string _editorName;
        [HideInInspector]
        public int languageKey;

        [ActionIdProperty(typeof(LocalisationConsts.Language))]
        public int voLanguageKey;
    }

    [SerializeField]
    List<LanguageVOPair> voLanguages = new List<LanguageVOPair>();

    [System.Serializable]
    struct VOBankPair
    {
        [ActionIdProperty(typeof(LocalisationConsts.Language))]
        public int voLanguageKey;
        public string bankName;
    }

    [SerializeField]
    List<VOBankPair> voBanks = new List<VOBankPair>();

    [System.Serializable]
    struct LanguageScalePair
    {
        [HideInInspector]
        public string _editorName;
        [HideInInspector]
        public int languageKey;
        public float scale;
    }

    [SerializeField]
    List<LanguageScalePair> fontScales = new List<LanguageScalePair>();
    LanguageScalePair currentLanguageScalePair;

    [SerializeField]
    float arabicLineSpacing = -25;
    public float ArabicLineSpacing => arabicLineSpacing;

    public const char IDEOGRAPHIC_FULL_STOP = '。';
    public const char HORIZONTAL_ELLIPSIS = '…';
    public const char NON_BREAKING_SPACE = '\u00A0';
    public const char SPACE = ' ';
    public const char START_TAG = '<';

    /// <summary>
    /// A single shared buffer that every call to GroupPunctuationInSimplifiedChinese overwrites, so
    /// calls must not overlap.
    /// </summary>
    FastStringBuilder scStringBuilder = new FastStringBuilder(2048);
    FastStringBuilder startTag = new FastStringBuilder("<nobr>");
    FastStringBuilder endTag = new FastStringBuilder("</nobr>");

    public string GroupPunctuationInSimplifiedChinese(string text)
	{
        char currentChar = char.MaxValue;
        char nextChar = char.MaxValue;
        char previousChar = char.MaxValue;

        // The opening tag has 6 characters and the closing tag has 7, so this is 13. It is used
        // below to move past newly inserted tags.
        int tagCharCount = startTag.Length + endTag.Length;
        // convert the string to a StringBuilder
        scStringBuilder.SetValue(text);
		// start at 1 not 0; we'll always be "missing" a previous character
		for (int i = 1; i < scStringBuilder.Length; i++)
		{
			previousChar = scStringBuilder.Get(i - 1);
			currentChar = scStringBuilder.Get(i);
            if (i + 1 < scStringBuilder.Length)
            {
                nextChar = scStringBuilder.Get(i + 1);
            }
            else
            {
                nextChar = char.MaxValue;
            }            

            // Any '<' ends processing for the rest of the string, so marks after the first
            // rich-text tag are never wrapped.
            if (previousChar == START_TAG || currentChar == START_TAG) { break; } //Skip existing rich text

            if (currentChar == HORIZONTAL_ELLIPSIS || currentChar == IDEOGRAPHIC_FULL_STOP)
			{
                // When a space comes before the mark, the character before that space is pulled
                // into the group as well. At i = 1 this falls back to index 0, because i - 2 is
                // negative.
                int startPos = previousChar == SPACE && i-2 >= 0 ? i-2 : i-1;

                // A double ellipsis is kept inside one group, so the two ellipses are never split.
                int endPos = (nextChar != char.MaxValue) && (currentChar == HORIZONTAL_ELLIPSIS) && (nextChar == HORIZONTAL_ELLIPSIS) ? i+2 : i+1;

                // The closing tag is inserted first because it comes later in the string, so
                // inserting it leaves startPos unchanged. Example: for "ab…c" with i = 2, the
                // result is "a<nobr>b…</nobr>c".
                scStringBuilder.Insert(endPos, endTag);
                scStringBuilder.Insert(startPos, startTag);

				// This moves i 14 places, plus the loop's own step, so the loop does not reach the
				// inserted '<' characters, which would otherwise stop it.
				i += tagCharCount + 1; //we already know these are not tags characters
			}
		}

		return scStringBuilder.ToString();
	}

    [SerializeField, HideInInspector]
    public List<int> allowedTextLanguages = new List<int>();

    public bool TextLanguageRestricted { get => textLanguageRestricted; }

    public bool SetRestrictedTextLanguages(bool restricted, List<int> allowedLanguages = null)
	{
		// The allowed list is compared without regard to order: every old entry must appear in the
		// new list and the counts must match. For example, [1,2] changed to [2,1] does not count
		// as changed.
		bool changed = restricted != textLanguageRestricted;
		if (restricted && allowedLanguages != null)
        {
            changed |= !allowedTextLanguages.All(allowedLanguages.Contains) || !(allowedTextLanguages.Count == allowedLanguages.Count);
            textLanguageRestricted = true;
            // The caller's list is stored by reference, so if the caller edits that list later,
            // the allowed languages change too.
            allowedTextLanguages = allowedLanguages;
            return changed;
        }
        else
        {
            // This is reached when restricted is false or no list is passed. It clears the flag
            // and keeps the previously stored list.
            textLanguageRestricted = false;
        }

        return changed;
    }

    public bool TryLoadVOBankForCurrentLanguage()
	{
		int currLanguageVal = LCM.Inst.CurrentLanguageConst;

		int vBankID = -1;
		// The first entry whose key matches the current language is used. If the matching VO key
		// is negative, it is treated the same as no match.
		foreach (var voLang in voLanguages)
		{
			if (voLang.languageKey == currLanguageVal)
			{
				vBankID = voLang.voLanguageKey;
                break;
			}
		}

		// Clears the active bark and skips the current VO before each load or unload, so it can
		// run several times in one call.
		void CleanupBeforeLoadOrUnload()
		{
			CommonVO.Inst.ClearActiveBark();
			CommonVO.Inst.SkipCurrentVO();
		}

		if (vBankID > -1)
		{
			bool loaded = false;
			//Look through our banks for the key
			foreach (var bank in voBanks)
			{
				if (bank.voLanguageKey == vBankID) //This is our required VO Bank
				{
					if (FMODUnity.RuntimeManager.HasBankLoaded(bank.bankName))
					{
						Util.ConditionalDebugLog("VO: " + bank.bankName + " is already loaded! This is fine!");
					}
					else
					{
						Util.ConditionalDebugLog("VO: " + bank.bankName + " requires loading! Loading now!");

						CleanupBeforeLoadOrUnload();

						// The second argument tells FMOD to load the bank's sample data along with
						// the bank.
						FMODUnity.RuntimeManager.LoadBank(bank.bankName, true);
						loaded = true;
					}
				}
				else
				{
					//If it's loaded, unload it
					if(FMODUnity.RuntimeManager.HasBankLoaded(bank.bankName))
					{
						Util.ConditionalDebugLog("VO: " + bank.bankName + " is loaded but not needed! Unloading!");

						CleanupBeforeLoadOrUnload();

						FMODUnity.RuntimeManager.UnloadBank(bank.bankName);
					}
				}
			}

			// Returns true only when a bank was actually loaded. It returns false when the
			// required bank was already loaded.
			return loaded;
		}
		else
		{
			Debug.LogError("VO: No VO language found for language key " + currLanguageVal);
		}

		return false;
	}

	public int GetDefaultFontIdx(TMP_FontAsset font)
	{
		for (int i = 0; i < defaultFontAssets.Count; i++)
		{
			if (font == defaultFontAssets[i])
			{
				return i;
			}
		}

		Debug.LogError("No index found for font " + font.name + "!");
		return -1;
	}

    protected override void Initialise()
    {
        base.Initialise();

        // Setting -1 empties both caches, which works as long as no language constant is -1.
        currentLanguageFontPair.languageKey = -1;
        currentLanguageScalePair.languageKey = -1;
    }

    public bool GetFontAssetForIdx(int idx, out TMP_FontAsset font)
	{
		// The index is checked only against defaultFontAssets, so every replacementFonts list must
		// be at least as long.
		if (idx < 0 || idx >= defaultFontAssets.Count)
		{
			Debug.LogError("Invalid font index!");
			font = null;
			return false;
		}

		int currLanguageVal = LCM.Inst.CurrentLanguageConst;

		//Current
		if (currentLanguageFontPair.languageKey == currLanguageVal)
		{
			font = currentLanguageFontPair.replacementFonts[idx];
			return true;
		}

		//New (and set current)
		if (currentLanguageFontPair.languageKey != currLanguageVal)
		{
			// A miss is not cached, so each call for a language with no override searches the list
			// again. The caller gets null and false.
			foreach(var fontPair in replacementFonts)
			{
				if (fontPair.languageKey == currLanguageVal)
				{
					currentLanguageFontPair = fontPair;
					font = currentLanguageFontPair.replacementFonts[idx];
					return true;
				}
			}
		}

		//No override available
		font = null;
		return false;
	}

	public int GetCurrentVOIdx()
	{
		int currLanguageVal = LCM.Inst.CurrentLanguageConst;

		foreach (var voLang in voLanguages)
		{
			if (voLang.languageKey == currLanguageVal)
			{
				int voLangKey = voLang.voLanguageKey;

				// Converts the VO language key into its position in LCM.Inst.languageConstValues.
				// If that key is not in the list, the search continues with any later entry for
				// the same language.
				int idx = LCM.Inst.languageConstValues.IndexOf(voLangKey);
				if (idx > -1)
				{
					return idx;
				}
			}
		}

		Debug.LogError("Couldn't find VO Idx for language " + currLanguageVal);

		// Falls back to the position of constant 0, which is -1 if 0 is not in the list.
		return LCM.Inst.languageConstValues.IndexOf(0);
	}

	public float GetCurrentFontScale()
    {
		int currLanguageVal = LCM.Inst.CurrentLanguageConst;

		//Current
		if (currentLanguageScalePair.languageKey == currLanguageVal)
		{
			return currentLanguageScalePair.scale;
		}

		//New (and set current)
		if (currentLanguageScalePair.languageKey != currLanguageVal)
		{
			// This works like the font cache. A language with no entry logs an error on every call
			// and gets a scale of 1.
			foreach (var pair in fontScales)
			{
				if (pair.languageKey == currLanguageVal)
				{
					currentLanguageScalePair = pair;
					return currentLanguageScalePair.scale;
				}
			}
		}

		Debug.LogError("Couldn't find Font Scale for language " + currLanguageVal);
		return 1.0f;
	}

	/// <summary>
	/// Will return true if the language has not been restricted or the language is allowed to be used
	/// </summary>
	public bool LanguageAllowed(int languageIdx)
	{
		return !textLanguageRestricted || allowedTextLanguages.Contains(languageIdx);
	}
}
