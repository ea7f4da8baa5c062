using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// SC_Global's UI: the UIM canvas with its children, and the menu prefabs (P_<UIMenu>) it instantiates.
public static partial class Scenes
{
    // The prefab UIM instantiates for a menu (its cached menus, once SC_Global is built).
    public static UIPanel MenuPrefab(UIMenu menu)
    {
        return Build.Get<CachedMenus>(UnityEngine.Object.FindObjectOfType<UIM>(), "cachedMenus").menuPrefabs.Find(p => p != null && p.name == "P_" + menu);
    }

    // The panel class of each menu built so far; the others are plain panels that hold the menu's
    // place on the stack.
    private static readonly Dictionary<UIMenu, Type> MenuTypes = new Dictionary<UIMenu, Type>
    {
        { UIMenu.Background, typeof(UIPanel) },
        { UIMenu.AchievementMenu, typeof(UIAchievementMenuPanel) },
        { UIMenu.PauseMenu, typeof(UIPausePanel) },
        { UIMenu.EndTurn, typeof(UIEndTurnPanel) },
        { UIMenu.TurnSwitch, typeof(UITurnSwitchPanel) },
        { UIMenu.ResultsScreen, typeof(UIResultsScreenPanel) },
    };

    private static void BuildUI(out UIConfirmationPanel globalConfirm)
    {
        Steps.AddText(MenuText);
        Steps.AddText(HudTexts);
        GameObject ui = Build.Go("UIM");
        Build.Add<Canvas>(ui);
        Build.Go("MenuStack", ui.transform);
        // The pinger clones its text's parent (an anchor) for each ping.
        UITextPinger pinger = Build.Child<UITextPinger>(ui.transform);
        Build.Child<UILocalisedTMPTextBox>(Build.Go("Ping", pinger.transform).transform, "Text");
        // The pop-up waits inactive until UIM sets it up (its LateUpdate needs that).
        Build.Child<UIAchievementPopupPanel>(ui.transform).gameObject.SetActive(false);
        // The fade covers the screen with its own image.
        Build.Add<Image>(Build.Child<UICameraFade>(ui.transform).gameObject);
        Disconnect(ui.transform);
        Build.Child<UICountdown>(ui.transform);
        Build.Child<UIGridIcons>(ui.transform);
        globalConfirm = Confirm(Build.Go("GlobalConfirmation", ui.transform));

        CachedMenus menus = Build.Asset<CachedMenus>();
        for (UIMenu menu = 0; menu < UIMenu.MAX; menu++)
        {
            UIMenu m = menu;
            menus.menuPrefabs.Add(Engine.BuildPrefab(() => Menu(m)));
        }
        UIM uim = Build.Add<UIM>(ui, "cachedMenus", menus);
        Build.Item(uim, "resolutions", "screenMode", FullScreenMode.Windowed, "resolution", new Vector2Int(1920, 1080));
        Build.Item(uim, "resolutions", "screenMode", FullScreenMode.ExclusiveFullScreen, "resolution", new Vector2Int(1920, 1080));
    }

    // What some UI parts' code expects under them beyond their fields (templates found by child
    // index or by component), added after the parts are made.
    private static void Shape(GameObject root)
    {
        foreach (UIPipCounterPanel counter in root.GetComponentsInChildren<UIPipCounterPanel>(true))
        {
            if (counter.transform.childCount == 0 || counter.transform.GetChild(0).GetComponent<UIPip>() == null)
            {
                Build.Child<UIPip>(counter.transform, "Pip").transform.SetAsFirstSibling();
            }
        }
        foreach (UILocalisedTMPMultiTextBox box in root.GetComponentsInChildren<UILocalisedTMPMultiTextBox>(true))
        {
            Build.Add<TextMeshProUGUI>(box.gameObject);
        }
    }

    // Host keys of the HUD's texts that only its prefab names.
    private const int ObjectiveKey = 21100;
    private const int TurnsLeftKey = 21110;
    private const int UseAbilityKey = 21111;
    private const int ScoreKey = 21112;
    private const int PointsKey = 21113;
    private const int AutobotScoreKey = 21114;
    private const int DecepticonScoreKey = 21115;
    private const int CubeRoundKey = 21116;
    private const int UnitKey = 21117;

    private static readonly Dictionary<int, string> HudTexts = new Dictionary<int, string>
    {
        { ObjectiveKey, "Defeat the enemies" },
        { ObjectiveKey + 1, "Reach the destination" },
        { ObjectiveKey + 2, "Survive" },
        { ObjectiveKey + 3, "Use the ability" },
        { ObjectiveKey + 4, "Inspect a unit" },
        { ObjectiveKey + 5, "Protect the unit" },
        { TurnsLeftKey, "Rounds left: [0]" },
        { UseAbilityKey, "[0]" },
        { ScoreKey, "Score: [0]" },
        { PointsKey, "[0]" },
        { AutobotScoreKey, "Autobots: [0]" },
        { DecepticonScoreKey, "Decepticons: [0]" },
        { CubeRoundKey, "[0]Round [1] of [2]" },
        { UnitKey, "Unit" },
    };

    // A text of a HUD part: its key, and the object it sits under (null: where it is).
    private static void HudText(Component part, string field, Transform parent, int key)
    {
        UILocalisedTMPTextBox text = Build.Get<UILocalisedTMPTextBox>(part, field);
        text.DisplayString._ChangeKeyEditor(key);
        if (parent != null)
        {
            text.transform.SetParent(parent, false);
        }
    }

    // A menu prefab starts hidden (UIM hides each one as soon as it is made).
    private static UIPanel Menu(UIMenu menu)
    {
        UIPanel panel = MenuPanel(menu);
        Build.Set(panel, "showOnAwake", false);
        Shape(panel.gameObject);
        return panel;
    }

    private static UIPanel MenuPanel(UIMenu menu)
    {
        GameObject go = Build.Go("P_" + menu);
        switch (menu)
        {
            case UIMenu.HUD:
                Build.Child<UIActionBarPanel>(go.transform);
                Build.Child<UIPortraitsPanel>(go.transform);
                // The unit's name and the prompt at the cursor show before the game gives them theirs.
                HudText(Build.Child<UIActorOverviewPanel>(go.transform), "name", null, UnitKey);
                // The ability's details show once the game gives them an ability.
                Build.Child<UIAbilityDescriptionPanel>(go.transform, null, "showOnAwake", false);
                HudText(Build.Child<UIContextSensitiveInputPanel>(go.transform), "contextText", null, Missions.MoveKey);
                // The mission panel reads its objective panels by child order (ClearArea .. Defend);
                // each names its objective, and the survival counter and the ability to use sit in
                // theirs; the arcade modes' counters sit in their modes' parts.
                UIMissionPanel mission = Build.Child<UIMissionPanel>(go.transform);
                Build.Set(Build.Get<UIClearAreaPanel>(mission, "clearAreaPanel"), "displayTeam", DisplayTeam.Decepticon);
                Build.Set(Build.Get<UIClearAreaPanel>(mission, "clearAreaArcade"), "displayTeam", DisplayTeam.Decepticon);
                Transform objectives = Build.Get<Transform>(mission, "objectiveRoot");
                string[] objectiveNames = { "ClearArea", "ReachDestination", "Survive", "UseAbility", "InspectMode", "Defend" };
                for (int i = 0; i < objectiveNames.Length; i++)
                {
                    Build.Child<UILocalisedTMPTextBox>(objectives, objectiveNames[i]).DisplayString._ChangeKeyEditor(ObjectiveKey + i);
                }
                HudText(mission, "survivalCounter", objectives.GetChild(2), TurnsLeftKey);
                HudText(mission, "abilityInstuction", objectives.GetChild(3), UseAbilityKey);
                HudText(mission, "turnsRemaining", Build.Get<GameObject>(mission, "timedBack").transform, TurnsLeftKey);
                HudText(mission, "oreTurnsRemaining", Build.Get<GameObject>(mission, "oreBack").transform, TurnsLeftKey);
                HudText(mission, "cubePlayerScore", Build.Get<GameObject>(mission, "cubeBack").transform, AutobotScoreKey);
                HudText(mission, "cubeComputerScore", Build.Get<GameObject>(mission, "cubeBack").transform, DecepticonScoreKey);
                HudText(mission, "cubeRoundCounter", Build.Get<GameObject>(mission, "cubeBack").transform, CubeRoundKey);
                HudText(mission, "currentScore", null, ScoreKey);
                UIPointsScored points = Build.Get<UIPointsScored>(mission, "pointTemplate");
                points.points.DisplayString._ChangeKeyEditor(PointsKey);
                Build.Child<UIOffScreenActorsPanel>(go.transform);
                HudText(Build.Child<UIAuxInputOptionsPanel>(go.transform), "backPromptText", null, 56);
                Build.Child<UIInspectionPanel>(go.transform);
                Build.Child<UIActorInspectionPanel>(go.transform);
                Build.Child<UITutorialPanel>(go.transform);
                // The HUD takes no gamepad selection when shown: its buttons are set up after it.
                return Build.Add<UIHUDPanel>(go, "autoSelectDefaultButtonOnShow", false);
            case UIMenu.StartMenu:
                return StartMenu(go);
            case UIMenu.LanguageMenu:
                return LanguageMenu(go);
            case UIMenu.Confirm:
                return Confirm(go);
            case UIMenu.SettingsMenu:
                return SettingsMenu(go);
            case UIMenu.ArcadePlayersMenu:
                return ArcadePlayersMenu(go);
            case UIMenu.ArcadeSelectMenu:
                return ArcadeSelectMenu(go);
            case UIMenu.AbilityShop:
                return AbilityShop(go);
            case UIMenu.ControlsMenu:
                return ControlsMenu(go);
            case UIMenu.Credits:
                return CreditsMenu(go);
        }
        Type type;
        return (UIPanel)Build.Add(go, MenuTypes.TryGetValue(menu, out type) ? type : typeof(UIPanel));
    }

    // A button with a localised label.
    private static UIButton Button(Transform parent, string name, int key)
    {
        UIButton button = Build.Child<UIButton>(parent, name);
        Label(button.transform, key);
        return button;
    }

    private static UILocalisedTMPTextBox Label(Transform parent, int key)
    {
        UILocalisedTMPTextBox label = Build.Child<UILocalisedTMPTextBox>(parent, "Label");
        label.DisplayString._ChangeKeyEditor(key);
        return label;
    }

    private static UIPanel StartMenu(GameObject go)
    {
        int[] keys = { Data.Keys.New, Data.Keys.Load, Data.Keys.Continue, Data.Keys.Demo, Data.Keys.Mission, Data.Keys.Arcade,
            Data.Keys.AbilityShop, Data.Keys.Options, Data.Keys.Back, Data.Keys.Exit, Data.Keys.Store, Data.Keys.Achievements };
        List<UIButton> buttons = new List<UIButton>();
        for (UIStartMenuPanel.ButtonType type = 0; type <= UIStartMenuPanel.ButtonType.Achievements; type++)
        {
            buttons.Add(Button(go.transform, type.ToString(), keys[(int)type]));
        }
        UIStartMenuPanel panel = Build.Add<UIStartMenuPanel>(go, "demoMission", null);
        for (int i = 0; i < buttons.Count; i++)
        {
            Build.Item(panel, "allButtons", "_name", buttons[i].name, "type", (UIStartMenuPanel.ButtonType)i, "button", buttons[i]);
        }
        Build.Get<DisplayString>(panel, "storeText")._ChangeKeyEditor(Data.Keys.Store);
        Build.Get<UILocalisedTMPTextBox>(panel, "versionNumber").DisplayString._ChangeKeyEditor(Data.Keys.Version);
        Build.Get<UILocalisedTMPTextBox>(panel, "loggedInUser").DisplayString._ChangeKeyEditor(Data.Keys.LoggedInUser);
        SaveSlots(Build.Get<UISaveSlotSelectionPanel>(panel, "saveSlotSelectionPanel"));
        return panel;
    }

    private static UIPanel LanguageMenu(GameObject go)
    {
        UIButton template = Build.Child<UIButton>(go.transform, "LanguageButton");
        Build.Child<TextMeshProUGUI>(template.transform, "Label");
        UILanguagePanel panel = Build.Add<UILanguagePanel>(go, "templateLanguageButton", template);
        Build.Item(panel, "languageNameFont", "name", "English", "languageKey", Data.English, "font", Data.Font);
        Build.Item(panel, "languageNameFont", "name", "Français", "languageKey", Data.French, "font", Data.Font);
        return panel;
    }

    private static UIConfirmationPanel Confirm(GameObject go)
    {
        // Up to three option lines under the message (e.g. the characters an ability is equipped on).
        UILocalisedTMPTextBox[] options = { Label(go.transform, -1), Label(go.transform, -1), Label(go.transform, -1) };
        UIConfirmationPanel panel = Build.Add<UIConfirmationPanel>(go, "uiAcceptButton", Button(go.transform, "Accept", Data.Keys.Confirm),
            "uiCancelButton", Button(go.transform, "Cancel", Data.Keys.Cancel), "uiOptions", options);
        return panel;
    }
}
