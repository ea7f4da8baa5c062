/*
 * Builds one button per allowed language from a template, gives each button the language's own
 * name and font, and hides the template. Clicking a button switches the active language, stores
 * and saves it in the settings file, and pushes the start menu. The first button created becomes
 * the default selection.
 */
using System;
using System.Collections.Generic;
using RTLTMPro;
using Rewired;
using UnityEngine;

public class UILanguagePanel : UIPanel
{
    /// <summary>
    /// Inspector entry that pairs a language key with the label and font its button uses.
    /// </summary>
    [Serializable]
    public class LanguageNameAndFont
    {
        public string name;
        [ActionIdProperty(typeof(LocalisationConsts.Language))]
        public int languageKey;
        public TMPro.TMP_FontAsset font;
    }

    [SerializeField]
    private LanguageNameAndFont[] languageNameFont = new LanguageNameAndFont[0];

    [SerializeField]
    private UIButton templateLanguageButton;

    private List<UIButton> languageOptions = new List<UIButton>();
    private bool controllerSet = false;

    private SaveDataSettings Settings => SLM.Inst.GetSettingsSaveData();

    public override void OnLMAwake()
    {
        foreach (int lan in LCM.Inst.languageConstValues)
        {
            if (!CommonBase<CommonLanguage>.Inst.LanguageAllowed(lan))
            {
                continue;
            }

            LanguageNameAndFont langNameAndFont = null;

            // The first entry with a matching key wins; a language without an entry is logged and
            // gets no button.
            foreach (var entry in languageNameFont)
            {
                if (entry.languageKey == lan)
                {
                    langNameAndFont = entry;
                    break;
                }
            }

            if (langNameAndFont == null)
            {
                Debug.LogError("No Name/Font entry for language idx " + lan + ", can't make a language Button", gameObject);
                continue;
            }

            //Found matching name/font entry.
            //Can now create a language Button.
            var newButton = Instantiate(templateLanguageButton, templateLanguageButton.transform.parent);
            newButton.OnLMAwake();

            var newButtonTMP = newButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            newButtonTMP.font = langNameAndFont.font;
            newButtonTMP.text = langNameAndFont.name;

            // Language key 8 is drawn right to left: FixRTL shapes the name into the builder,
            // which is then reversed, and the text gets its own line spacing.
            if (langNameAndFont.languageKey == 8)
            {
                newButtonTMP.isRightToLeftText = true;
                var RTLTMP = new RTLTMPro.FastStringBuilder(2048);
                RTLTMP.Clear();
                RTLTMPro.RTLSupport.FixRTL(langNameAndFont.name, RTLTMP, false, preserveNumbers: true);
                RTLTMP.Reverse();
                newButtonTMP.text = RTLTMP.ToString();
                newButtonTMP.lineSpacing = CommonBase<CommonLanguage>.Inst.ArabicLineSpacing;
            }

            // Each iteration's lan is captured separately, so every button sets its own language.
            newButton.AssignOnClick(delegate
                {
                    Util.ConditionalDebugLog("Setting Language to " + lan);
                    LCM.Inst.ChangeLanguage(lan);
                    SLM.Inst.SetLanguage(lan);
                    SLM.Inst.Save(SLM.SaveFiles.Settings);
                    UIM.Inst.PushToStack(UIMenu.StartMenu, true);
                });

            languageOptions.Add(newButton);
        }

        // Hidden after cloning, so only the generated buttons remain visible.
        templateLanguageButton.gameObject.SetActive(false);

        base.OnLMAwake();
    }

    public override bool TryGetDefaultButton(out UIButton defaultButton)
    {
        // False when every language was skipped.
        defaultButton = languageOptions.Count > 0 ? languageOptions[0] : null;
        return defaultButton != null;
    }
}
