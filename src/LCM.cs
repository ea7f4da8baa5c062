/*
 * Loads localised strings from a resource asset into a lookup by text key and language const, and
 * tracks which language is current. OnLMAwake must run first: it sets Inst, fills the tables and
 * starts on the language whose const is 0. ChangeLanguage is the single path for switching;
 * NextLanguage, PreviousLanguage and LoadLanguageFromSettings each pick a candidate const and hand
 * it over, and it skips languages CommonLanguage does not allow before notifying registered
 * callbacks. The remaining methods map game enums to text keys, returning -1 with an error log
 * when no mapping exists.
 */
using UnityEngine;
using System.Collections.Generic;
using NaughtyAttributes;
using System;

public class LCM : MonoBehaviour
{
    static LCM inst;
    public static LCM Inst { get { return inst; } private set { inst = value; } }

    /// <summary>
    /// The const values of all languages
    /// </summary>
    [HideInInspector]
    public List<int> languageConstValues;

    /// <summary>
    /// Text key to (language const to string); built once in OnLMAwakeInternal.
    /// </summary>
    Dictionary<int, Dictionary<int, string>> localisationData;
    /// <summary>
    /// A position in languageConstValues, not a language const; CurrentLanguageConst converts it.
    /// </summary>
    int currentLanguageIdx = 0;
    /// <summary>
    /// the current language in use
    /// </summary>
    public int CurrentLanguageConst => languageConstValues[currentLanguageIdx];

    private Action onLanguageChanged;

    #region Initialisation
    /// <summary>
    /// LM hook
    /// </summary>
    public void OnLMAwake()
    {
        Inst = this;
        OnLMAwakeInternal(ref languageConstValues, ref localisationData);
        // IndexOf(0) picks the language whose const is 0 as the starting one, before any settings
        // are loaded.
        currentLanguageIdx = languageConstValues.IndexOf(0);
    }

    /// <summary>
    /// Static and ref-based: it touches no instance state, writing results only through the two
    /// parameters.
    /// </summary>
    static void OnLMAwakeInternal(ref List<int> languageConstValsList, ref Dictionary<int, Dictionary<int, string>> localisationDataDict)
    {
        LocalisationData localisationDataAsset = Resources.Load<LocalisationData>("Localisation");
        // The list instance from the asset becomes languageConstValues itself; no copy is made,
        // and ChangeLanguage and the navigation methods index into it.
        languageConstValsList = localisationDataAsset.languageIDs;
        List<LocalisationObject> localisationObjectsInitial = localisationDataAsset.localisationObjects;
        localisationDataDict = new Dictionary<int, Dictionary<int, string>>(localisationObjectsInitial.Count);
        // Every object must hold at least numLanguages strings in the same order as languageIDs,
        // since string i is stored under language const i.
        int numLanguages = languageConstValsList.Count;

        foreach (LocalisationObject localisationObject in localisationObjectsInitial)
        {
            Dictionary<int, string> perLanguageLocalisation = new Dictionary<int, string>(numLanguages);

            for (int i = 0; i < numLanguages; i++)
            {
                perLanguageLocalisation.Add(languageConstValsList[i], localisationObject.languageStrings[i]);
            }

            // Dictionary.Add throws on a repeated text key, and the inner Add likewise on a
            // repeated language const.
            localisationDataDict.Add(localisationObject.key, perLanguageLocalisation);
        }
    }
    #endregion

    #region Query Methods
    public string GetLocalisedText(int localisationKey)
    {
        return GetLocalisedTextInLanguage(localisationKey, languageConstValues[currentLanguageIdx]);
    }

    public string GetLocalisedTextInLanguage(int localisationKey, int languageKey)
    {
        // Only the text key is checked; an unknown language const throws KeyNotFoundException,
        // while a missing text key yields, for key 42, "INVALID KEY: 42".
        if (localisationData.ContainsKey(localisationKey))
            return localisationData[localisationKey][languageKey];
        else return "INVALID KEY: " + localisationKey;
    }
    #endregion

    /// <summary>
    /// change the current language
    /// </summary>
    /// <param name="languageConst">the language const</param>
    /// <returns>the const of whichever language was set</returns>
    public int ChangeLanguage(int languageConst) {
        // Returns early without firing callbacks when the request equals the current language.
        if (languageConst == CurrentLanguageConst)
        {
            return CurrentLanguageConst;
        }
        int languageIndex = languageConstValues.IndexOf(languageConst);
        // An unknown const logs an error below and leaves the current language unchanged.
        if (languageIndex != -1)
        {
            int index = 0;
            bool allowed = false;
            // Walks forward from the requested language, wrapping to index 0, until one is
            // allowed; e.g. with three languages, a disallowed request at index 2 tries index 0
            // next, then 1.
            while (index <= languageConstValues.Count)
            {
                allowed = CommonBase<CommonLanguage>.Inst.LanguageAllowed(languageConstValues[languageIndex]);
                if (allowed)
                {
                    break;
                }

                languageIndex++;
                if (languageIndex >= languageConstValues.Count)
                {
                    languageIndex = 0;
                }
                index++;
            }
            if (!allowed)
            {
                Debug.LogError("No Language with const value: " + languageConst);
                return CurrentLanguageConst;
            }
            currentLanguageIdx = languageIndex;
            // Callbacks fire whenever an allowed language is accepted, even if the walk landed
            // back on the current one.
            if(onLanguageChanged != null)
            {
                onLanguageChanged();
            }
        }
        else
        {
            Debug.LogError("No language with const value " + languageConst + " found.");
        }
        // Returns the const in effect, which may differ from the one requested.
        return languageConstValues[currentLanguageIdx];
    }

    public void LoadLanguageFromSettings()
    {
        SaveDataSettings sd = SLM.Inst.GetSettingsSaveData();
        if (sd != null)
        {
            // Only when the user has never chosen a language is the system tag mapped and saved
            // into the settings.
            if (!sd.userSetLanguage)
            {
                string language = CS.Platform.Utils.Localisation.SystemLanguageTag();

                // system language is often of form `fr-FR` - therefore we should limit the check to the language only
                // like: `fr-FR` --> `fr`
                string languageCode = language;
                int dashIndex = languageCode.IndexOf('-');
                // A dash at index 0 or no dash (-1) leaves the tag whole; e.g. "fr-FR" becomes
                // "fr" and "es-419" becomes "es".
                if (0 < dashIndex) {
                    languageCode = languageCode.Substring(0, dashIndex);
                }
                switch (languageCode)
                {                        
                    case "ar":
                        sd.language = 8;
                        break;
                    case "zh":
                        sd.language = 5;
                        break;
                    case "nl":
                        sd.language = 9;
                        break;
                    case "fr":
                        sd.language = 1;
                        break;
                    case "de":
                        sd.language = 3;
                        break;
                    case "it":
                        sd.language = 2;
                        break;
                    case "ja":
                        sd.language = 10;
                        break;
                    case "ko":
                        sd.language = 11;
                        break;
                    case "pl":
                        sd.language = 12;
                        break;
                    case "pt":
                        sd.language = 13;
                        break;
                    case "ru":
                        sd.language = 6;
                        break;
                    case "es":
                        // The full tag is compared here, so only exactly "es-419" takes the other
                        // value; "es-ES" or plain "es" do not.
                        if (language == "es-419") {
                            sd.language = 7;
                        } else {
                            sd.language = 4;
                        } 
                        break;
                    // Both "en" and any code not listed above fall through to 0.
                    case "en":
                    default:
                        sd.language = 0;
                        break;
                }
                SLM.Inst.Save(SLM.SaveFiles.Settings);
            }

            // Applied whether or not the user chose it, so a stored value still passes through the
            // allowed-language walk.
            ChangeLanguage(sd.language);
        }
    }
    /// <summary>
    /// change the current language to the next available language
    /// </summary>
    /// <returns>the const of whichever language was set</returns>
    [ButtonAttribute("Next Language")]
    public int NextLanguage()
    {
        int dbgTargetLanguage = currentLanguageIdx + 1;
        int c = -1;
        // Wraps only at exactly Count; e.g. with four languages at index 3 the candidate is the
        // const at index 0.
        if (dbgTargetLanguage == languageConstValues.Count)
        {
            c = languageConstValues[0];
        }
        else
        {
            c = languageConstValues[dbgTargetLanguage];
        }
        // ChangeLanguage then skips forward past disallowed candidates.
        return ChangeLanguage(c);
    }
    /// <summary>
    /// change to the previous available langauge
    /// </summary>
    /// <returns>the const of whichever language was set</returns>
    [ButtonAttribute("Previous Language")]
    public int PreviousLanguage()
    {
        // Starts one before the current index; at index 0 it becomes -1 and the loop wraps it to
        // the last entry.
        int constIdx = currentLanguageIdx - 1;
        int c = -1;
        // Walks backwards, wrapping from the first language to the last, to the nearest allowed one.
        for (int n = 0; n < languageConstValues.Count; n++)
        {
            if (constIdx < 0)
            {
                constIdx = languageConstValues.Count - 1;
            }
            c = languageConstValues[constIdx];
            if (CommonBase<CommonLanguage>.Inst.LanguageAllowed(c))
            {
                break;
            }
            constIdx--;
        }
        // If nothing is allowed, c is the last const tried and ChangeLanguage's forward walk
        // decides the result.
        return ChangeLanguage(c);
    }

    #region events

    public void RegisterLanguageChangedCallback(System.Action callback)
    {
        // Removing first means a callback registered twice is still invoked once per change.
        onLanguageChanged -= callback;
        onLanguageChanged += callback;
    }

    public void DeregisterLanguageChangedCallback(System.Action callback)
    {
        onLanguageChanged -= callback;
    }

    #endregion

    #region Local Prefab Methods
    /// <summary>
    /// get the key of the localised descriptor for a given arcade mode
    /// </summary>
    /// <param name="mode">the mode to get</param>
    /// <returns>the localisation key</returns>
    public int GetArcadeNameKey(GameMode mode)
    {
        // Returns a text key for GetLocalisedText, not text; unmapped modes log an error and
        // return -1.
        switch (mode)
        {
            case GameMode.Horde:
                return 660;
            case GameMode.Timed:
                return 664;
            case GameMode.DecepticonGrudge:
                return 1140;
            case GameMode.CaptureTheFlag:
                return 662;
            case GameMode.EnergonCapture:
                return 1141;
            case GameMode.Cube:
                return 661;
        }
        Debug.LogError(string.Format("No localised value set for arcade mode {0}", mode));
        return -1;
    }

    /// <summary>
    /// get the key of the localised descriptor for a given arcade challenge round
    /// </summary>
    /// <param name="mode">the mode to set</param>
    /// <param name="difficulty">the difficulty to check</param>
    /// <returns>the localisation key</returns>
    public int GetArcadeDescriptionKey(GameMode mode, Difficulty difficulty)
    {
        // A mode with an unmatched difficulty breaks out of its inner switch to the shared error
        // and -1.
        switch (mode)
        {
            case GameMode.Horde:
                switch (difficulty)
                {
                    case Difficulty.Easy:
                        return 1154;
                    case Difficulty.Medium:
                        return 1155;
                    case Difficulty.Hard:
                        return 1156;
                }
                break;
            case GameMode.Timed:
                switch (difficulty)
                {
                    case Difficulty.Easy:
                        return 1157;
                    case Difficulty.Medium:
                        return 1158;
                    case Difficulty.Hard:
                        return 1159;
                }
                break;
            case GameMode.DecepticonGrudge:
                switch (difficulty)
                {
                    case Difficulty.Easy:
                        return 1148;
                    case Difficulty.Medium:
                        return 1149;
                    case Difficulty.Hard:
                        return 1150;
                }
                break;
            case GameMode.CaptureTheFlag:
                switch (difficulty)
                {
                    case Difficulty.Easy:
                        return 1145;
                    case Difficulty.Medium:
                        return 1146;
                    case Difficulty.Hard:
                        return 1147;
                }
                break;
            case GameMode.EnergonCapture:
                switch (difficulty)
                {
                    case Difficulty.Easy:
                        return 1151;
                    case Difficulty.Medium:
                        return 1152;
                    case Difficulty.Hard:
                        return 1153;
                }
                break;
            case GameMode.Cube:
                switch (difficulty)
                {
                    case Difficulty.Easy:
                        return 1160;
                    case Difficulty.Medium:
                        return 1161;
                    case Difficulty.Hard:
                        return 1162;
                }
                break;
        }
        Debug.LogError(string.Format("No localised value set for arcade mode decription {0}, {1}", mode, difficulty));
        return -1;
    }

    public int GetBiomeNameKey(Biome biome)
    {
        // Same -1 convention as the arcade lookups.
        switch (biome)
        {
            case Biome.Suburbs:
                return 3;
            case Biome.Desert:
                return 1136;
            case Biome.Forest:
                return 1137;
            case Biome.Cybertron:
                return 4;
        }
        Debug.LogError(string.Format("No localised value set for biome {0}", biome));
        return -1;
    }

    public int GetDifficultyKey(Difficulty diff)
    {
        // Only Easy, Medium and Hard are mapped; any other value logs and returns -1.
        switch(diff)
        {
            case Difficulty.Easy:
                return 666;
            case Difficulty.Medium:
                return 667;
            case Difficulty.Hard:
                return 668;
        }
        Debug.LogError(string.Format("No localised value set for difficulty {0}", diff));
        return -1;
    }

	public string GetActNumeral(Act act)
	{
		// Unlike the key lookups above, returns resolved text, and an unmatched act gives an empty
		// string with only a conditional log rather than an error.
		switch(act)
		{
			case Act.Act_One:
				return GetLocalisedText (2550);
			case Act.Act_Two:
				return GetLocalisedText (2551);
			case Act.Act_Three:
				return GetLocalisedText (2552);
			case Act.Act_Four:
				return GetLocalisedText (2702);
		}
		Util.ConditionalDebugLog(string.Format("no numeral set for {0}", act));
		return string.Empty;
    }
    #endregion
}
