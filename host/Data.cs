using System.Collections.Generic;
using TMPro;
using UnityEngine;

// The game's data assets in their plainest working form (art blank): the common assets LM loads,
// the localisation sheet, and the one font every text uses.
public static class Data
{
    public const int English = 0;
    public const int French = LocalisationConsts.Language.French;

    // Text keys the host's menus show, with the English text; the keys below 10000 are the ones
    // the game's code names itself.
    public static readonly Dictionary<int, string> EnglishText = new Dictionary<int, string>
    {
        { 2547, "Press any button" },
        { 7028, "Windowed [0] x [1]" },
        { 7029, "Fullscreen" },
        { 7030, "Borderless" },
        { 6800, "The save data is corrupt. Retry?" },
        { 6801, "Loading failed. Retry?" },
        { 6802, "Continue without loading" },
        { 6803, "Saving failed. Retry?" },
        { 6804, "Cancel" },
        { 6805, "The save data is corrupt. Delete it and retry?" },
        { Keys.Version, "Version {0}.{1}" },
        { Keys.New, "New Game" },
        { Keys.Load, "Load Game" },
        { Keys.Continue, "Continue" },
        { Keys.Demo, "Demo" },
        { Keys.Mission, "Mission Select" },
        { Keys.Arcade, "Arcade" },
        { Keys.AbilityShop, "Ability Shop" },
        { Keys.Options, "Options" },
        { Keys.Back, "Back" },
        { Keys.Exit, "Exit" },
        { Keys.Store, "Store" },
        { Keys.Achievements, "Achievements" },
        { Keys.LoggedInUser, "Signed in as [0]" },
        { Keys.Confirm, "Confirm" },
        { Keys.Cancel, "Cancel" },
    };

    // The French column of the sheet: the texts of the start menu, the options, the slots and the
    // mission's few HUD words; every other key shows its English text in French too.
    public static readonly Dictionary<int, string> FrenchText = new Dictionary<int, string>
    {
        { 2547, "Appuyez sur un bouton" },
        { 7028, "Fenêtré [0] x [1]" },
        { 7029, "Plein écran" },
        { 7030, "Sans bordure" },
        { Keys.New, "Nouvelle partie" },
        { Keys.Load, "Charger une partie" },
        { Keys.Continue, "Continuer" },
        { Keys.Demo, "Démo" },
        { Keys.Mission, "Choix de mission" },
        { Keys.AbilityShop, "Boutique de capacités" },
        { Keys.Back, "Retour" },
        { Keys.Exit, "Quitter" },
        { Keys.Store, "Boutique" },
        { Keys.Achievements, "Succès" },
        { Keys.LoggedInUser, "Connecté : [0]" },
        { Keys.Confirm, "Confirmer" },
        { Keys.Cancel, "Annuler" },
        { 609, "Nouvelle partie : choisissez un emplacement" },
        { 2591, "Charger une partie : choisissez un emplacement" },
        { 21000, "Emplacement [0]" },
        { 186, "Activé" },
        { 187, "Désactivé" },
        { 1880, "Jeu" },
        { 1896, "Système" },
        { 1252, "Inverser la rotation de la caméra" },
        { 1338, "Fin de tour automatique" },
        { 2530, "Tutoriels" },
        { 1439, "Volume de la musique" },
        { 1506, "Volume des voix" },
        { 1440, "Volume des effets" },
        { 1251, "Langue" },
        { 31, "Français" },
        { 7027, "Résolution" },
        { 1899, "Réinitialiser les réglages" },
        { 1900, "Effacer la sauvegarde" },
        { 1901, "Êtes-vous sûr ?" },
        { 1898, "Effacer la sauvegarde ? Toute la progression de cet emplacement sera perdue." },
        { Missions.StartKey, "Commencer" },
        { Missions.MoveKey, "Déplacer" },
        { Missions.ResumeKey, "Reprendre" },
        { Missions.RestartKey, "Recommencer" },
        { Missions.QuitKey, "Quitter" },
        { 628, "[0] PA" },
        { 651, "Finir le tour ?" },
        { 56, "Annuler" },
        { 204, "Retour" },
    };

    // Keys for texts that only the menus' data names (prefab labels).
    public static class Keys
    {
        public const int Version = 10000;
        public const int New = 10001;
        public const int Load = 10002;
        public const int Continue = 10003;
        public const int Demo = 10004;
        public const int Mission = 10005;
        public const int Arcade = 10006;
        public const int AbilityShop = 10007;
        public const int Options = 10008;
        public const int Back = 10009;
        public const int Exit = 10010;
        public const int Store = 10011;
        public const int Achievements = 10012;
        public const int LoggedInUser = 10013;
        public const int Confirm = 10014;
        public const int Cancel = 10015;
    }

    public static TMP_FontAsset Font;

    // Called once per boot, before the scenes are built.
    public static void Make()
    {
        Font = Build.Asset<TMP_FontAsset>("Font");
        Build.Font = Font;
        Resources.Register("Localisation", Localisation());
        Resources.Register("P_DrawPath", Engine.BuildPrefab(() =>
        {
            UIDrawPath path = Build.Add<UIDrawPath>(Build.Go("P_DrawPath", null, false));
            Build.Child<LineRenderer>(path.transform, "Line");
            return path.gameObject;
        }));
    }

    // Button prompt icons (blank) for every action, for keyboard and mouse and the two pad families.
    public static List<ButtonPromptData> Prompts()
    {
        List<ButtonPromptData> prompts = new List<ButtonPromptData>();
        foreach (InputConfiguration config in new[] { InputConfiguration.KBM, InputConfiguration.Xbox, InputConfiguration.PS4 })
        {
            ButtonPromptData data = Build.Asset<ButtonPromptData>(config + "Prompts", "inputConfig", config);
            foreach (System.Reflection.FieldInfo action in typeof(RewiredConsts.Action).GetFields())
            {
                Sprite sprite = new Sprite();
                sprite.name = config + " " + action.Name;
                Build.Item(data, "prompts", "_editorName", sprite.name, "actionIDs", new List<int> { (int)action.GetRawConstantValue() }, "actionImage", sprite);
            }
            prompts.Add(data);
        }
        return prompts;
    }

    public static LocalisationData Localisation()
    {
        LocalisationData data = Build.Asset<LocalisationData>("Localisation");
        data.languageIDs.Add(English);
        data.languageConstNames.Add("English");
        data.languageIDs.Add(French);
        data.languageConstNames.Add("French");
        foreach (KeyValuePair<int, string> entry in EnglishText)
        {
            Build.Item(data, "localisationObjects", "key", entry.Key, "keyStr", entry.Key.ToString(), "languageStrings", new List<string> { entry.Value });
        }
        return data;
    }

    // Gives every entry of the sheet its French text, or its English one where FrenchText has none.
    // Called when SC_Global is built, after every part has added its texts and before LCM reads the sheet.
    private static void FrenchColumn()
    {
        foreach (LocalisationObject entry in Resources.Load<LocalisationData>("Localisation").localisationObjects)
        {
            if (entry.languageStrings.Count == 1)
            {
                entry.languageStrings.Add(FrenchText.TryGetValue(entry.key, out string french) ? french : entry.languageStrings[0]);
            }
        }
    }

    // The store's app id of each DLC: host-made, one per DLCID name (the Steam stand-in owns none of them).
    public static uint DlcAppId(string dlcID)
    {
        return DlcAppIdBase + (uint)System.Array.IndexOf(System.Enum.GetNames(typeof(DLCID)), dlcID);
    }

    private const uint DlcAppIdBase = 900000;

    // CommonDLC: every DLCID but None, by name, with its Steam app id.
    public static CommonDLC Dlc()
    {
        CommonDLC dlc = Build.Asset<CommonDLC>();
        foreach (string id in System.Enum.GetNames(typeof(DLCID)))
        {
            if (id != DLCID.None.ToString())
            {
                Build.Item(dlc, "dlcInfos", "dlcID", id, "steamID", DlcAppId(id));
            }
        }
        return dlc;
    }

    // CPM's progression data (name/value pairs for its fields): each achievement and statistic code
    // under a Steam name, and the achievements that statistics unlock.
    public static object[] Platform()
    {
        CS.Platform.Systems.Progression.AchievementInformation achievements = Build.Asset<CS.Platform.Systems.Progression.AchievementInformation>();
        foreach (System.Reflection.FieldInfo field in typeof(AchievementInformation).GetFields())
        {
            Build.Item(achievements, "_entries", "code", field.GetRawConstantValue(), "steamName", field.Name);
        }
        CS.Platform.Systems.Progression.StatisticInformation statistics = Build.Asset<CS.Platform.Systems.Progression.StatisticInformation>();
        foreach (string code in new[] { Statistics.CompletedMission, Statistics.BlackHole, Statistics.Ultimates, Statistics.HotDogStands })
        {
            Build.Item(statistics, "_entries", "code", code, "steamName", code.ToUpperInvariant());
        }
        CS.Platform.Systems.Progression.ScriptableAchievementLinker linker = Build.Asset<CS.Platform.Systems.Progression.ScriptableAchievementLinker>();
        Build.Item(linker, "_links", "statistic", Statistics.BlackHole, "achievement", AchievementInformation.ARCEEBLACKHOLE, "target", 1);
        Build.Item(linker, "_links", "statistic", Statistics.Ultimates, "achievement", AchievementInformation.ULTIMATES50, "target", 50);
        // One bit per mission index 0..3 (AM.OnActionEnd).
        Build.Item(linker, "_links", "statistic", Statistics.HotDogStands, "achievement", AchievementInformation.HOTDOGSTANDS, "target", 15, "mask", true);
        return new object[] { "_achieveLinker", linker, "_achieveInfo", achievements, "_statisticInfo", statistics };
    }

    // The statistic codes the game sends (AM, SLM.OnMissionComplete).
    public static class Statistics
    {
        public const string CompletedMission = "CompletedMissionIdx";
        public const string BlackHole = "BlackHoleEquipped";
        public const string Ultimates = "Ultimates";
        public const string HotDogStands = "HotDogStands";
    }

    // One asset of each type LM.allCommonAssets must hold (LM.SetupRoutine, CamM.OnLMAwake).
    public static List<ScriptableObject> CommonAssets()
    {
        CommonLanguage language = Build.Asset<CommonLanguage>();
        Build.Get<List<TMP_FontAsset>>(language, "defaultFontAssets").Add(Font);
        Build.Item(language, "replacementFonts", "_editorName", "English", "languageKey", English, "replacementFonts", new List<TMP_FontAsset> { Font }, "defaultBackupFont", Font);
        Build.Item(language, "fontScales", "_editorName", "English", "languageKey", English, "scale", 1f);
        Build.Item(language, "voLanguages", "_editorName", "English", "languageKey", English, "voLanguageKey", English);
        Build.Item(language, "voBanks", "voLanguageKey", English, "bankName", "VO_English");
        Build.Item(language, "replacementFonts", "_editorName", "French", "languageKey", French, "replacementFonts", new List<TMP_FontAsset> { Font }, "defaultBackupFont", Font);
        Build.Item(language, "fontScales", "_editorName", "French", "languageKey", French, "scale", 1f);
        Build.Item(language, "voLanguages", "_editorName", "French", "languageKey", French, "voLanguageKey", French);
        Build.Item(language, "voBanks", "voLanguageKey", French, "bankName", "VO_French");
        FrenchColumn();

        CommonGraphics graphics = Build.Asset<CommonGraphics>();
        for (int i = 0; i < (int)CommonGraphic.MAX; i++)
        {
            Build.Item(graphics, "rawDatas", "name", ((CommonGraphic)i).ToString(), "baseColor", Color.white);
        }

        CommonUI ui = Build.Asset<CommonUI>(null, "majorVersionNumber", 1);

        CameraShakeSettings shake = Build.Asset<CameraShakeSettings>();
        shake.noiseTexture = new Texture2D(4, 4);

        return new List<ScriptableObject>
        {
            Dlc(),
            language,
            Build.Asset<CommonActor>(),
            Build.Asset<CommonSurface>(),
            graphics,
            ui,
            Build.Asset<CommonSounds>(),
            Build.Asset<CommonAI>(),
            Build.Asset<CommonMission>(),
            Build.Asset<CommonAbility>(),
            Build.Asset<CommonEnvironment>(),
            Build.Asset<CommonProgressionData>(),
            Build.Asset<CommonVO>(),
            Build.Asset<CommonAchievement>(),
            Build.Asset<CommonAssetBundle>(),
            shake,
        };
    }
}
