using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// SC_Global's UI: the UIM canvas with its children, and the menu prefabs (P_<UIMenu>) it instantiates.
public static partial class Scenes
{
    // The panel class of each menu built so far; the others are plain panels that hold the menu's
    // place on the stack until their jobs' issues build them.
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
                Build.Child<UIActorOverviewPanel>(go.transform);
                Build.Child<UIAbilityDescriptionPanel>(go.transform);
                Build.Child<UIContextSensitiveInputPanel>(go.transform);
                // The mission panel reads its objective panels by child order (ClearArea .. Defend).
                UIMissionPanel mission = Build.Child<UIMissionPanel>(go.transform);
                Build.Set(Build.Get<UIClearAreaPanel>(mission, "clearAreaPanel"), "displayTeam", DisplayTeam.Decepticon);
                Build.Set(Build.Get<UIClearAreaPanel>(mission, "clearAreaArcade"), "displayTeam", DisplayTeam.Decepticon);
                Transform objectives = Build.Get<Transform>(mission, "objectiveRoot");
                foreach (string objective in new[] { "ClearArea", "ReachDestination", "Survive", "UseAbility", "InspectMode", "Defend" })
                {
                    Build.Child<UILocalisedTMPTextBox>(objectives, objective);
                }
                Build.Child<UIOffScreenActorsPanel>(go.transform);
                Build.Child<UIAuxInputOptionsPanel>(go.transform);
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
