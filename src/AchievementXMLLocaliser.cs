/*
 * Stores the settings and results for localising achievement text from an XML asset: the source
 * TextAsset, English string replacements, localisation-key remaps, and, for each achievement id,
 * the text per locale. Only the nested data types and serialized fields are defined here, with no
 * processing logic.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "AchievementXMLLocaliser", menuName = "RID/Tools/Achievement XML Localiser", order = 99)]
public class AchievementXMLLocaliser : ScriptableObject
{
    public TextAsset xmlSource;
    public ReplaceEnglishLocs[] replaceStrings = new ReplaceEnglishLocs[0];
    public ReplaceKeys[] replaceKeys = new ReplaceKeys[0];

    [System.Serializable]
    public class ReplaceEnglishLocs
    {
        public string originalLoc;
        public string newLoc;
    }

    [System.Serializable]
    public class ReplaceKeys
    {
        [LocalisationKey]
        [SerializeField]
        public int originalKey;
        [LocalisationKey]
        [SerializeField]
        public int newKey;
    }

    [System.Serializable]
    public class AchievementLocalisedData
    {
        /// <summary>
        /// Achievement identifier; its localeAndData list holds one locale/text pair per language.
        /// </summary>
        public string id;
        public List<LocaleAndData> localeAndData = new List<LocaleAndData>();
    }

    [System.Serializable]
    public class LocaleAndData
    {
        public string locale;
        public string data;

        public LocaleAndData(string locale, string data)
        {
            this.locale = locale;
            this.data = data;
        }
    }

    public List<AchievementLocalisedData> localisedDatas = new List<AchievementLocalisedData>();
    /// <summary>
    /// Integer-keyed string arrays; Unity does not serialize a Dictionary, so this is rebuilt at
    /// runtime and not stored in the asset.
    /// </summary>
    private Dictionary<int, string[]> locales = new Dictionary<int, string[]>();
}
