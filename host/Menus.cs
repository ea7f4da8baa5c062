using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// The front end's menu prefabs beyond the start menu: the save slots, options, controls, credits,
// the controller-disconnected notice, arcade players and arcade select, and the ability shop; with
// the English texts they show.
public static partial class Scenes
{
    // Host keys for labels that only the prefabs name.
    private const int SlotKey = 21000;
    private const int PercentKey = 21001;
    private const int OverwriteHeaderKey = 21002;
    private const int OverwriteTextKey = 21003;
    private const int EmptySlotHeaderKey = 21004;
    private const int EmptySlotTextKey = 21005;
    private const int AutosaveHeaderKey = 21006;
    private const int AutosaveTextKey = 21007;
    private const int DisconnectedKey = 21008;
    private const int ResumeKey = 21009;
    private const int PlayerKey = 21010;
    private const int PlayerJoinedKey = 21012;
    private const int KeyboardKey = 21014;
    private const int LeaveKey = 21015;
    private const int ChooseModeKey = 21016;
    private const int StartKey = 21017;
    private const int DifficultyKey = 21018;
    private const int SparkPointsKey = 21019;
    private const int BuyKey = 21020;
    private const int CannotAffordKey = 21021;
    private const int CostKey = 21022;
    private const int EquipHeaderKey = 21023;
    private const int EquipTextKey = 21024;
    private const int KeyboardControlsKey = 21025;
    private const int PadControlsKey = 21026;

    // The English text of each key the menus show: the game's own keys (named in its code) and the
    // host keys above.
    private static readonly Dictionary<int, string> MenuText = new Dictionary<int, string>
    {
        { 609, "New Game: choose a slot" },
        { 2591, "Load Game: choose a slot" },
        { SlotKey, "Slot [0]" },
        { PercentKey, "[0]% complete" },
        { OverwriteHeaderKey, "Overwrite save?" },
        { OverwriteTextKey, "The game in this slot will be deleted." },
        { EmptySlotHeaderKey, "Empty slot" },
        { EmptySlotTextKey, "Start a new game in this slot?" },
        { AutosaveHeaderKey, "Autosave" },
        { AutosaveTextKey, "The game saves automatically." },
        { 186, "On" },
        { 187, "Off" },
        { 1880, "Gameplay" },
        { 1881, "Audio" },
        { 1896, "System" },
        { 1252, "Invert camera rotation" },
        { 1253, "Cutscenes advance automatically" },
        { 1338, "Auto end turn" },
        { 2530, "Tutorials" },
        { 2573, "Gameplay warnings" },
        { 1255, "UI scale" },
        { 1256, "Camera speed" },
        { 6794, "Cursor speed" },
        { 1439, "Music volume" },
        { 1506, "Voice volume" },
        { 1440, "Effects volume" },
        { 1251, "Language" },
        { 31, "English" },
        { 7027, "Resolution" },
        { 1899, "Reset settings" },
        { 1900, "Wipe save data" },
        { 1901, "Are you sure?" },
        { 1898, "Wipe save data? All progress in this slot will be lost." },
        { DisconnectedKey, "Controller disconnected. Reconnect it to continue." },
        { ResumeKey, "Resume" },
        { PlayerKey, "Player 1" },
        { PlayerKey + 1, "Player 2" },
        { PlayerJoinedKey, "Player 1 joined" },
        { PlayerJoinedKey + 1, "Player 2 joined" },
        { KeyboardKey, "Keyboard and mouse" },
        { LeaveKey, "Leave" },
        { ChooseModeKey, "Choose mode" },
        { StartKey, "Start" },
        { DifficultyKey, "Difficulty" },
        { SparkPointsKey, "Spark points: [0]" },
        { BuyKey, "Buy" },
        { CannotAffordKey, "Not enough spark points" },
        { CostKey, "Cost: [0]" },
        { EquipHeaderKey, "Equip the ability?" },
        { EquipTextKey, "It replaces the current one." },
        { KeyboardControlsKey, "Mouse: point and click. Keyboard: Q and E switch tabs, Esc goes back." },
        { PadControlsKey, "Gamepad: A selects, B goes back, the bumpers switch tabs, Start pauses." },
        { 240, "All" },
        { 630, "Ability" },
        { 243, "Ultimate" },
        { 662, "Capture the Flag" },
        { 1140, "Decepticon Grudge" },
        { 1141, "Energon Capture" },
        { 660, "Horde" },
        { 664, "Timed" },
        { 661, "Cube" },
        { 3, "Suburbs" },
        { 1136, "Desert" },
        { 1137, "Forest" },
        { 4, "Cybertron" },
        { 666, "Easy" },
        { 667, "Medium" },
        { 668, "Hard" },
        { 1145, "Hold the flag zone to score [0] points." },
        { 1146, "Hold the flag zone to score [0] points." },
        { 1147, "Hold the flag zone to score [0] points." },
        { 1148, "Defeat the Decepticon leaders." },
        { 1149, "Defeat the Decepticon leaders." },
        { 1150, "Defeat the Decepticon leaders." },
        { 1151, "Capture the most Energon in [0] rounds." },
        { 1152, "Capture the most Energon in [0] rounds." },
        { 1153, "Capture the most Energon in [0] rounds." },
        { 1154, "Survive the waves." },
        { 1155, "Survive the waves." },
        { 1156, "Survive the waves." },
        { 1157, "Score the most in [0] rounds." },
        { 1158, "Score the most in [0] rounds." },
        { 1159, "Score the most in [0] rounds." },
        { 1160, "Hold the Cube." },
        { 1161, "Hold the Cube." },
        { 1162, "Hold the Cube." },
    };

    // The save slot panel of the start menu: a header, a Back button, one button per slot with its
    // progress, and the texts of its confirmations.
    private static void SaveSlots(UISaveSlotSelectionPanel slots)
    {
        UIButton back = Build.Get<UIButton>(slots, "backButton");
        Label(back.transform, Data.Keys.Back);
        UISaveSlot[] slotUis = new UISaveSlot[SLM.NUM_SAVE_SLOTS];
        UIButton[] column = new UIButton[slotUis.Length + 1];
        for (int i = 0; i < slotUis.Length; i++)
        {
            GameObject slot = Build.Go("SaveSlot" + (i + 1), slots.transform);
            column[i] = Button(slot.transform, "Slot", SlotKey);
            slotUis[i] = Build.Add<UISaveSlot>(slot, "slotButton", column[i], "percentageComplete", Label(slot.transform, PercentKey));
        }
        column[slotUis.Length] = back;
        Column(column);
        Build.Set(slots, "saveSlotUis", slotUis);
        int[] keys = { OverwriteHeaderKey, OverwriteTextKey, EmptySlotHeaderKey, EmptySlotTextKey, AutosaveHeaderKey, AutosaveTextKey };
        string[] fields = { "deleteGameWarningHeader", "deleteGameWarningText", "loadNewGameHeader", "loadNewGameText", "autosaveHeader", "autosaveText" };
        for (int i = 0; i < keys.Length; i++)
        {
            Build.Set(slots, fields[i], new DisplayString(keys[i]));
        }
    }

    // The notice shown over everything when a controller is unplugged, with a Resume button.
    private static void Disconnect(Transform ui)
    {
        UIControllerDisconnectPanel panel = Build.Child<UIControllerDisconnectPanel>(ui, "ControllerDisconnect", "showOnAwake", false, "pcMessage", DisconnectedKey);
        Label(Build.Get<UIButton>(panel, "resumeButton").transform, ResumeKey);
    }

    // Buttons laid out top to bottom: down and up move along them and wrap (the engine finds these
    // neighbours from the layout; here the prefab names them).
    private static void Column(params UIButton[] buttons)
    {
        for (int i = 0; i < buttons.Length; i++)
        {
            UnityEngine.UI.Navigation navigation = new UnityEngine.UI.Navigation();
            navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            navigation.selectOnUp = buttons[(i + buttons.Length - 1) % buttons.Length].GetComponent<Button>();
            navigation.selectOnDown = buttons[(i + 1) % buttons.Length].GetComponent<Button>();
            buttons[i].GetComponent<Button>().navigation = navigation;
        }
    }

    // Options: a row of tabs, then the rows of the open tab (copies of the row template, each with
    // a copy of the toggle, slider, multi-option or tab button template), then Back.
    private static UIPanel SettingsMenu(GameObject go)
    {
        GameObject tabs = Build.Go("Tabs", go.transform);
        Transform left = Build.Go("TabLeftPrompt", tabs.transform).transform;
        UIButton tab = Button(tabs.transform, "Tab", -1);
        Transform right = Build.Go("TabRightPrompt", tabs.transform).transform;

        GameObject rows = Build.Go("Settings", go.transform);
        GameObject row = Build.Go("Setting", rows.transform);
        Build.Add<HorizontalLayoutGroup>(row);
        UISetting template = Build.Add<UISetting>(row, "textBox", Label(row.transform, -1), "button", null);
        GameObject back = Build.Go("BackRow", rows.transform);
        Build.Add<HorizontalLayoutGroup>(back);
        UISetting backRow = Build.Add<UISetting>(back, "textBox", null, "button", Button(back.transform, "Back", Data.Keys.Back));

        // The preview HUD shown while the UI scale is chosen: an action point counter.
        UIPanel fakeHud = Build.Child<UIPanel>(go.transform, "FakeHud");
        UIPipCounterPanel ap = Build.Child<UIPipCounterPanel>(fakeHud.transform, "APCounter");

        return Build.Add<UISettingsPanel>(go, "settingTemplate", template, "backButton", backRow, "tabLeftPrompt", left, "tabRightPrompt", right,
            "tabButtonTemplate", tab, "fakeHud", fakeHud, "apCounter", ap,
            "toggleTemplate", Engine.BuildPrefab(ToggleTemplate), "sliderTemplate", Engine.BuildPrefab(SliderTemplate),
            "multiOptionTemplate", Engine.BuildPrefab(MultiOptionTemplate));
    }

    private static UIToggle ToggleTemplate()
    {
        GameObject go = Build.Go("Toggle");
        Image pip = Build.Child<Image>(go.transform, "Pip");
        Image fill = Build.Child<Image>(go.transform, "Fill");
        Label(go.transform, 186);
        return Build.Add<UIToggle>(go, "pip", pip, "fillImage", fill);
    }

    private static UISlider SliderTemplate()
    {
        GameObject go = Build.Go("Slider");
        Image pip = Build.Child<Image>(go.transform, "Pip");
        Image fill = Build.Child<Image>(go.transform, "Fill");
        return Build.Add<UISlider>(go, "pip", pip, "sliderFill", fill);
    }

    private static UIMultiOptionButton MultiOptionTemplate()
    {
        GameObject go = Build.Go("MultiOption");
        Image left = Build.Child<Image>(go.transform, "LeftArrow");
        Image right = Build.Child<Image>(go.transform, "RightArrow");
        Label(go.transform, -1);
        return Build.Add<UIMultiOptionButton>(go, "leftArrow", left, "rightArrow", right);
    }

    // Arcade, first step: one join panel per local player, then Choose mode and Back.
    private static UIPanel ArcadePlayersMenu(GameObject go)
    {
        UIAddPlayerPanel[] players = new UIAddPlayerPanel[2];
        for (int i = 0; i < players.Length; i++)
        {
            GameObject player = Build.Go("Player" + (i + 1), go.transform);
            players[i] = Build.Add<UIAddPlayerPanel>(player, "addText", Label(player.transform, PlayerKey + i), "selectedText", Label(player.transform, PlayerJoinedKey + i),
                "keyboardButtonText", Label(player.transform, KeyboardKey), "quitButton", Button(player.transform, "Leave", LeaveKey));
        }
        UIButton squads = Button(go.transform, "ChooseMode", ChooseModeKey);
        UIButton back = Button(go.transform, "Back", Data.Keys.Back);
        Column(squads, back);
        return Build.Add<UIPlayerSelectMenuPanel>(go, "backBtn", back, "squadsBtn", squads, "player1Panel", players[0], "player2Panel", players[1]);
    }

    // Arcade, second step: the modes (a list), the biomes that have a mission for the mode (a
    // carousel), the mission's details with its difficulty and Start; the arcade missions it offers.
    private static UIPanel ArcadeSelectMenu(GameObject go)
    {
        GameObject modes = Build.Go("Modes", go.transform);
        Button(modes.transform, "Mode", -1);
        GameObject header = Build.Go("Header", modes.transform);
        Label(header.transform, -1);
        UIVerticalSelectorPanel modeSelector = Build.Add<UIVerticalSelectorPanel>(modes, "headerTemplateGo", header, "leftButton", null, "rightButton", null);
        GameObject biomes = Build.Go("Biomes", go.transform);
        Label(Build.Child<UIAnimatedTransformButton>(biomes.transform, "Biome").transform, -1);
        UIImageSelectorPanel biomeSelector = Build.Add<UIImageSelectorPanel>(biomes);
        UIMissionSelectPanel info = MissionInfo(go.transform);
        List<MissionData> missions = new List<MissionData>();
        for (GameMode mode = GameMode.CaptureTheFlag; mode <= GameMode.Cube; mode++)
        {
            missions.Add(ArcadeMission(mode, Biome.Suburbs));
        }
        missions.Add(ArcadeMission(GameMode.CaptureTheFlag, Biome.Desert));
        return Build.Add<UIArcadeSelectMenuPanel>(go, "modeSelector", modeSelector, "biomeSelector", biomeSelector, "missionInfoPanel", info,
            "backBtn", Button(go.transform, "Back", Data.Keys.Back), "availableMissions", missions.ToArray());
    }

    // A mission's details as both mission selects show them: its difficulty (with its header),
    // Options, and Start (beside the details, under menu); the rewards (campaign only) hold the
    // unlock template the panel copies.
    internal static UIMissionSelectPanel MissionInfo(Transform menu)
    {
        GameObject infoGo = Build.Go("MissionInfo", menu);
        Transform rewards = Build.Go("Rewards", infoGo.transform).transform;
        UIMissionSelectPanel info = Build.Add<UIMissionSelectPanel>(infoGo, "startBtn", Button(menu, "Start", StartKey),
            "optionsBtn", Button(infoGo.transform, "Options", Data.Keys.Options), "rewardInfo", rewards, "unlockTemplate", Build.Child<UIUnlockPanel>(rewards, "Unlock"));
        Build.Get<UILocalisedTMPTextBox>(Build.Get<UIDifficultySelectorPanel>(info, "difficultySelector"), "difficultyHeader").DisplayString._ChangeKeyEditor(DifficultyKey);
        return info;
    }

    // An arcade mission as the menus show it (its battle is not built here).
    private static MissionData ArcadeMission(GameMode mode, Biome biome)
    {
        MissionData mission = Build.Asset<MissionData>("Arcade" + mode + biome, "teamSize", 2, "biome", biome);
        mission.gameMode = mode;
        return mission;
    }

    // The ability shop: spark points, the purchasable abilities in sections (one per character,
    // ultimates first), the chosen ability's details, Buy (or the greyed notice) and Back.
    private static UIPanel AbilityShop(GameObject go)
    {
        UILocalisedTMPTextBox points = Label(go.transform, SparkPointsKey);

        GameObject abilities = Build.Go("Abilities", go.transform);
        Build.Add<VerticalLayoutGroup>(abilities);
        Build.Add<ContentSizeFitter>(abilities);
        GameObject section = Build.Go("Section", abilities.transform);
        Build.Add<VerticalLayoutGroup>(section);
        Build.Add<ContentSizeFitter>(section);
        UILocalisedTMPTextBox header = Label(section.transform, -1);
        GameObject grid = Build.Go("Buttons", section.transform);
        GridLayoutGroup layout = Build.Add<GridLayoutGroup>(grid);
        layout.constraintCount = 1;
        UIIconSelectorPanel.Section template = new UIIconSelectorPanel.Section
        {
            sectionAnchor = section.transform, header = header, buttonGrid = layout, buttonFitter = Build.Add<ContentSizeFitter>(grid),
            buttonPrefab = Engine.BuildPrefab(() => Button(null, "Ability", -1)),
        };
        UIIconSelectorPanel selector = Build.Add<UIIconSelectorPanel>(abilities, "sectionTemplate", template);

        UIPanel widget = Build.Child<UIPanel>(go.transform, "AbilityInfo");
        UIButton buy = Button(go.transform, "Buy", BuyKey);
        // The greyed notice shows only once an ability the player cannot afford is chosen.
        GameObject greyOut = Build.Go("CannotAfford", go.transform);
        Label(greyOut.transform, CannotAffordKey);
        greyOut.SetActive(false);
        // The ultimate its first visit (the tutorial) sells is set once the abilities exist (Missions.Fill).
        UIAbilityShopPanel panel = Build.Add<UIAbilityShopPanel>(go, "abilitySelector", selector, "backBtn", Button(go.transform, "Back", Data.Keys.Back),
            "buyBtn", buy, "greyOutBuyBtn", greyOut, "sparkPoints", points, "abilityWidgetPanel", widget,
            "abilityName", Label(widget.transform, -1), "abilityType", Label(widget.transform, -1), "abilityCost", Label(widget.transform, CostKey),
            "abilityDescription", Label(widget.transform, -1), "abilityIcon", Build.Child<Image>(widget.transform, "Icon"), "tutorialAbilityWrapper", null);
        panel.equipAbilityHeader = new DisplayString(EquipHeaderKey);
        panel.equipAbilityBody = new DisplayString(EquipTextKey);
        return panel;
    }

    // Controls: the picture of the controls for the device in use (here a line of text per
    // device family), and Back.
    private static UIPanel ControlsMenu(GameObject go)
    {
        UIControlsPanel panel = Build.Add<UIControlsPanel>(go, "backBtn", null);
        foreach (InputConfiguration config in new[] { InputConfiguration.KBM, InputConfiguration.Xbox, InputConfiguration.PS4 })
        {
            GameObject display = Build.Go(config.ToString(), go.transform);
            Label(display.transform, config == InputConfiguration.KBM ? KeyboardControlsKey : PadControlsKey);
            Build.Item(panel, "configDisplays", "_editorName", config.ToString(), "config", config, "go", display);
        }
        Build.Set(panel, "backBtn", Button(go.transform, "Back", Data.Keys.Back));
        return panel;
    }

    // Credits: the rows (header,text) laid out from copies of the templates, scrolled up.
    private static UIPanel CreditsMenu(GameObject go)
    {
        RectTransform content = Build.Go("Content", go.transform).GetComponent<RectTransform>();
        return Build.Add<UICreditsPanel>(go, "content", content, "companyTemplate", Build.Child<TMPro.TextMeshProUGUI>(content, "Company"),
            "departmentTemplate", Build.Child<TMPro.TextMeshProUGUI>(content, "Department"), "titleNameTemplate", Build.Child<TMPro.TextMeshProUGUI>(content, "TitleName"),
            "infoTemplate", Build.Child<TMPro.TextMeshProUGUI>(content, "Info"), "seperatorTemplate", Build.Go("Separator", content).GetComponent<RectTransform>(),
            "creditsRaw", new[] { "Info,Thanks for playing" }, "creditsFile", null);
    }
}
