/*
 * UI settings asset: rich text tag mapping, the placeholder strings that ability values are
 * formatted into, pip pulse settings per PipType, a version number, shared sprites and loading
 * hints. ApplyRichTextTags passes text through each TextTagInfo in list order.
 * ApplyCustomFormatting and ApplyFormattingManual put numbers into a DisplayString under the
 * configured tag strings. OnValidate keeps pipAnimationInfos at one entry per PipType below MAX,
 * which GetPipAnimInfo needs to index by enum value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommonUI", menuName = "RID/Tools/Common UI", order = 1)]
public class CommonUI : CommonBase<CommonUI>
{
    [Serializable]
    public struct TextTagInfo
    {
        public string localisationTag;
        public string replacementTag;
        public string replacementTagValue;

        /// <summary>
        /// Replaces every opening and closing localisation tag. With localisationTag b,
        /// replacementTag color and value red, the text &lt;b&gt;x&lt;/b&gt; becomes
        /// &lt;color=red&gt;x&lt;/color&gt;; with no value the opening tag is just &lt;color&gt;.
        /// </summary>
        public string ApplyToString(string source)
        {
            string oldStartTag = "<" + localisationTag + ">";
            string oldEndTag = "</" + localisationTag + ">";
            string newEndTag = "</" + replacementTag + ">";
            string newStartTag;
            if (!string.IsNullOrEmpty(replacementTagValue))
            {
                newStartTag = "<" + replacementTag + "=" + replacementTagValue + ">";
            }
            else
            {
                newStartTag = "<" + replacementTag + ">";
            }
            source = source.Replace(oldStartTag, newStartTag);
            source = source.Replace(oldEndTag, newEndTag);

            return source;
        }
    }

    public enum FormatTag
    {
        None,
        Damage,
        Range,
        AoE,
        Heal,
        Spawns,
        Turns,
        AltHeal
    }

    public enum PipType
    {
        Default,
        Health,
        ActionPoints,
        TutorialUI,

        MAX
    }

    [Serializable]
    public struct PipAnimationInfo
    {
        [SerializeField]
        [ReadOnly]
        private string Type;
        [HideInInspector]
        public PipType pipType;
        public float sinDelay;
        public float timeMult;
        public float alphaMod;
        public float alphaMult;
        public float scaleMod;
        public float scaleMult;
        public AnimationCurve curve;

        /// <summary>
        /// Default pulse settings for a newly added pip type; Type copies the enum name for
        /// display.
        /// </summary>
        public PipAnimationInfo(PipType pipType)
        {
            this.pipType = pipType;
            Type = pipType.ToString();
            sinDelay = 0.0f;
            timeMult = 1.0f;
            alphaMod = 0.4f;
            alphaMult = 0.4f;
            scaleMod = 1.0f;
            scaleMult = 0.0f;
            curve = AnimationCurve.Constant(0, 1, 0);
        }
    }

    [Header("Rich Text Tags")]
    [SerializeField]
    private List<TextTagInfo> textTagInfos = new List<TextTagInfo>();

    [Header("Custom Formatting")]
    [SerializeField]
    private string damageTag = "[D]";
    [SerializeField]
    private string rangeTag = "[R]";
    [SerializeField]
    private string AoETag = "[A]";
    [SerializeField]
    private string healTag = "[H]";
    [SerializeField]
    private string spawnNumberTag = "[S]";
    [SerializeField]
    private string turnsTag = "[T]";
    [SerializeField]
    private string altHealTag = "[AH]";

    [Header("UI")]
    [SerializeField]
    private List<PipAnimationInfo> pipAnimationInfos = new List<PipAnimationInfo>();
    [SerializeField]
    private Color alreadyUnlockedIconColour = Color.grey;
    public List<BaseActorType> actorsExemptFromStaticMaterial = new List<BaseActorType>();

    [Tooltip("fade out value for character not yet at the destination area")]
    public float aToBAlpha = 0.3f;

    [HideInInspector]
    public const float SFX_PITCH_INCREASE = 0.05f;

    [SerializeField]
    public FMODSoundAsset sparkPointsTickUpSfx;

    public int majorVersionNumber;
    public int minorVersionNumber;
    [SerializeField][NaughtyAttributes.ReadOnly]
    private double versionNumber;

    public Sprite missionInfoAutobotLogo;
    public Sprite missionInfoDecepticonLogo;
    public Material defaultPortraitMaterial;
    public Material radioStaticPortraitMaterial;

    [SerializeField]
    private Sprite padlockSprite;

    [Header("Energon Ready UI")]
    public AnimationCurve energonPulseCurve;
    public Vector3  energonPulseScale = new Vector3(1.3f, 1.3f, 1.3f);
    public float    energonPulseDuration = 1.0f;

    [Header("Common Display Strings")]
    public DisplayString deactivated;

    [Header("Loading Screen Hints")]
    [LocalisationKey]
    public List<int> defaultLoadingScreenHints = new List<int>();

    /// <summary>
    /// Only runs when SVN.supported is true. The minor number becomes the last changed revision,
    /// and the two numbers are joined with a dot and parsed: major 1 and revision 234 give 1.234.
    /// </summary>
    [NaughtyAttributes.Button("Update Version Number")]
    public void UpdateVersionNumber()
    {
        if (SVN.supported)
        {
            SVN.Info info = SVN.GetInfo();
            minorVersionNumber = info.lastChangedRevision;
            versionNumber = double.Parse($"{majorVersionNumber}.{minorVersionNumber}");
        }
    }

    public Color AlreadyUnlockedColor
    {
        get { return alreadyUnlockedIconColour; }
    }

    public Sprite PadlockSprite
    {
        get { return padlockSprite; }
    }

    [HideInInspector]
    public List<string> difficultyInitials = new List<string>();

    [NaughtyAttributes.Button("Populate Hints")]
    public void PopulateLoadingScreenHints()
    {
    }

    /// <summary>
    /// Each entry works on the output of the one before, so list order decides what a later entry
    /// sees.
    /// </summary>
    public string ApplyRichTextTags(string localisedString)
    {
        for (int i = 0; i < textTagInfos.Count; ++i)
        {
            localisedString = textTagInfos[i].ApplyToString(localisedString);
        }

        return localisedString;
    }

    /// <summary>
    /// The PipType value is the list index. An out-of-range value logs an error and falls back to
    /// entry 0.
    /// </summary>
    public PipAnimationInfo GetPipAnimInfo(PipType pipType)
    {
        int index = (int)pipType;
        if (index < pipAnimationInfos.Count && index >= 0)
        {
            return pipAnimationInfos[index];
        }
        Debug.LogError("failed to find Pip animation info!");
        return pipAnimationInfos[0];
    }

    /// <summary>
    /// Each stat is optional and only sets its tag when the ability has it; Spawns and Turns are
    /// never set here and need ApplyFormattingManual.
    /// </summary>
    public void ApplyCustomFormatting(Ability ability, DisplayString displayString)
    {
        int value;

        // Damage
        if (ability.TryGetStat(Ability.Stat.Damage, out value))
        {
            displayString.SetFormatValues(damageTag, value.ToString());
        }

        // Range
        int rangeInt;
        if (ability.TryGetStat(Ability.Stat.AbilityRange, out rangeInt))
        {
            // The range stat is turned into a distance through CommonAbility's range data, and
            // that distance is shown instead of the raw stat.
            Ability.RangeData rangeData = CommonBase<CommonAbility>.Inst.GetRangeData(rangeInt);
            displayString.SetFormatValues(rangeTag, rangeData.distance.ToString());
        }

        // AoE
        int aoeInt;
        if (ability.TryGetStat(Ability.Stat.AoERadius, out aoeInt))
        {
            displayString.SetFormatValues(AoETag, aoeInt.ToString());
        }

        // Heal
        int healInt;
        if (ability.TryGetStat(Ability.Stat.Heal, out healInt))
        {
            displayString.SetFormatValues(healTag, healInt.ToString());
        }

        // AltHeal
        int altHealInt;
        if (ability.TryGetStat(Ability.Stat.AltHeal, out altHealInt))
        {
            displayString.SetFormatValues(altHealTag, altHealInt.ToString());
        }
    }

    /// <summary>
    /// GetTag returns an empty string for None, for unmapped values, and when the configured tag
    /// itself is empty; then the error is logged and the DisplayString is left unchanged.
    /// </summary>
    public void ApplyFormattingManual(int value, DisplayString displayString, FormatTag tag)
    {
        string tagString = GetTag(tag);
        if (tagString == "")
        {
            Debug.LogError("Invalid tag " + tag.ToString() + " requested!");
            return;
        }

        displayString.SetFormatValues(tagString, value.ToString());
    }

    private string GetTag(FormatTag tag)
    {
        switch (tag)
        {
            case FormatTag.AoE: return AoETag;
            case FormatTag.Damage: return damageTag;
            case FormatTag.Heal: return healTag;
            case FormatTag.Range: return rangeTag;
            case FormatTag.Spawns: return spawnNumberTag;
            case FormatTag.Turns: return turnsTag;
            case FormatTag.AltHeal: return altHealTag;
            default: return "";
        }
    }

    public void OnValidate()
    {
        // remove excess pips
        for (int i = pipAnimationInfos.Count - 1; i >= (int)PipType.MAX; i--)
        {
            pipAnimationInfos.RemoveAt(i);
        }

        for (int i = pipAnimationInfos.Count; i < (int)PipType.MAX; ++i)
        {
            pipAnimationInfos.Add(new PipAnimationInfo((PipType)i));
        }

        // Only rebuilt when the count is not three, so three hand-edited entries are kept. Each
        // entry is the first letter of a Difficulty name for values 0 to 2.
        if (difficultyInitials.Count != 3)
        {
            difficultyInitials.Clear();
            for (int i = 0; i < 3; ++i)
            {
                difficultyInitials.Add(((Difficulty)i).ToString()[0].ToString());
            }
        }
    }
}
