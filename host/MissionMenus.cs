using System.Collections.Generic;
using UnityEngine;

// The two menus between the start menu and the mission: mission select (act and mission carousels,
// the mission's details with its difficulty, Options and Start button) and character select (a team slot
// template the panel copies, the mission's details with Start); and the mission's pause menu. Fill
// puts them in UIM's cached menus.
public static partial class Missions
{
    public const int StartKey = 20200;
    public const int MoveKey = 20202;
    public const int EnergonKey = 20203;
    public const int ResumeKey = 20204;
    public const int RestartKey = 20205;
    public const int ControlsKey = 20206;
    public const int QuitKey = 20207;

    private static readonly Dictionary<int, string> MenuText = new Dictionary<int, string>
    {
        { StartKey, "Start" },
        { MoveKey, "Move" },
        { EnergonKey, "Unused AP becomes energon." },
        { ResumeKey, "Resume" },
        { RestartKey, "Restart" },
        { ControlsKey, "Controls" },
        { QuitKey, "Quit" },
        { 628, "[0] AP" },
        { 629, "[0] EP" },
        { 566, "Inspecting" },
        { 2572, "This attack will hit a friendly unit." },
        { 56, "Cancel" },
        { 651, "End the turn?" },
        { 1411, "Some units still have AP. End the turn?" },
        { 1892, "Autobots" },
        { 1893, "Decepticons" },
        { 204, "Back" },
        { 214, "Return to Hub" },
        { 2701, "Act [0]" },
        { 2550, "I" },
        { 666, "Easy" },
        { 667, "Medium" },
        { 668, "Hard" },
        { 2582, "Defeat all enemies" },
        { 1396, "Autobot turn" },
        { 1395, "Decepticon turn" },
        { 1890, "Player 1" },
        { 1891, "Player 2" },
        { 1879, "Cube" },
        { 1894, "Cube" },
        { 1917, "Already attacked this turn" },
        { 1918, "Not enough energon" },
        { 1919, "Disarmed: no attacks this turn" },
        { 2605, "No attacks while holding the flag" },
        { 2705, "Not usable now" },
    };

    // Replaces the placeholder prefabs of the two menus in UIM's cached menus (UIM maps P_<UIMenu>).
    private static void FillMenus(CachedMenus menus)
    {
        Replace(menus, Engine.BuildPrefab(MissionSelectMenu));
        Replace(menus, Engine.BuildPrefab(CharacterSelectMenu));
        Replace(menus, Engine.BuildPrefab(PauseMenu));
        // The HUD's prompt at the cursor names the move it would make ("Move") with its AP cost.
        UIPanel hud = Scenes.MenuPrefab(UIMenu.HUD);
        Build.Set(hud.GetComponentInChildren<UIContextSensitiveInputPanel>(true), "movementKey", MoveKey);
        // The end-turn question's buttons and its note on energon.
        UIPanel endTurn = Scenes.MenuPrefab(UIMenu.EndTurn);
        Label(Build.Get<UIButton>(endTurn, "uiAcceptButton").transform, Data.Keys.Confirm);
        Label(Build.Get<UIButton>(endTurn, "uiCancelButton").transform, Data.Keys.Cancel);
        Build.Get<UILocalisedTMPTextBox>(endTurn, "uiMessageEnergon").DisplayString._ChangeKeyEditor(EnergonKey);
    }

    private static void Replace(CachedMenus menus, UIPanel menu)
    {
        menus.menuPrefabs.RemoveAll(p => p != null && p.name == menu.name);
        menus.menuPrefabs.Add(menu);
    }

    private static UIPanel MissionSelectMenu()
    {
        GameObject go = Build.Go("P_" + UIMenu.MissionSelectMenu);
        UIImageSelectorPanel acts = Carousel(go.transform, "ActSelector");
        UIImageSelectorPanel missions = Carousel(go.transform, "MissionSelector");
        UIMissionSelectPanel info = Scenes.MissionInfo(go.transform);
        return Build.Add<UIMissionSelectMenuPanel>(go, "actSelector", acts, "missionSelector", missions, "missionInfoPanel", info,
            "backBtn", Button(go.transform, "Back", Data.Keys.Back), "showOnAwake", false);
    }

    private static UIPanel CharacterSelectMenu()
    {
        GameObject go = Build.Go("P_" + UIMenu.CharacterSelectMenu);
        // The slot template: the panel finds it as its first UICharacterSelectInfoPanel child.
        GameObject slot = Build.Go("TeamSlot", go.transform);
        Build.Add<UICharacterSelectInfoPanel>(slot, "nameButton", Button(slot.transform, "Name", -1),
            "equippedAbilitiesPanel", List<UIVerticalSelectorPanel>(slot.transform, "Abilities"),
            "infoSelectorPanel", List<UIInfoSelectorPanel>(slot.transform, "InfoSelector"));
        // The skin button shows the chosen skin's name.
        Label(Build.Get<UIButton>(slot.GetComponent<UICharacterSelectInfoPanel>(), "skinButton").transform, -1);
        UIMissionInfoPanel info = Build.Child<UIMissionInfoPanel>(go.transform, "MissionInfo", "startBtn", Button(go.transform, "Start", StartKey));
        return Build.Add<UICharacterSelectMenuPanel>(go, "missionInfoPanel", info, "backBtn", Button(go.transform, "Back", Data.Keys.Back),
            "topThreeCharactersparent", Build.Go("TopRow", go.transform).transform, "bottomThreeCharactersParent", Build.Go("BottomRow", go.transform).transform,
            "showOnAwake", false);
    }

    // The pause menu: its five buttons top to bottom (down and up move along them and wrap; the
    // engine finds these neighbours from the layout, here the prefab names them).
    private static UIPanel PauseMenu()
    {
        GameObject go = Build.Go("P_" + UIMenu.PauseMenu);
        string[] names = { "resumeButton", "restartButton", "optionsButton", "controlsButton", "quitButton" };
        int[] keys = { ResumeKey, RestartKey, Data.Keys.Options, ControlsKey, QuitKey };
        object[] fields = new object[names.Length * 2 + 2];
        UnityEngine.UI.Button[] column = new UnityEngine.UI.Button[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            UIButton button = Button(go.transform, names[i], keys[i]);
            column[i] = button.GetComponent<UnityEngine.UI.Button>();
            fields[i * 2] = names[i];
            fields[i * 2 + 1] = button;
        }
        for (int i = 0; i < column.Length; i++)
        {
            UnityEngine.UI.Navigation navigation = new UnityEngine.UI.Navigation();
            navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            navigation.selectOnUp = column[(i + column.Length - 1) % column.Length];
            navigation.selectOnDown = column[(i + 1) % column.Length];
            column[i].navigation = navigation;
        }
        fields[names.Length * 2] = "showOnAwake";
        fields[names.Length * 2 + 1] = false;
        return Build.Add<UIPausePanel>(go, fields);
    }

    // A vertical list of option buttons: its button template comes first among its children; the
    // pad moves from its options to the buttons around it as the layout has them (no side links).
    private static T List<T>(Transform parent, string name) where T : UIVerticalSelectorPanel
    {
        GameObject go = Build.Go(name, parent);
        Button(go.transform, "Option", -1);
        GameObject header = Build.Go("Header", go.transform);
        Label(header.transform, -1);
        return Build.Add<T>(go, "headerTemplateGo", header, "leftButton", null, "rightButton", null, "lockNavigationToSelector", false);
    }

    // A picture carousel: its option button template comes first among its children.
    private static UIImageSelectorPanel Carousel(Transform parent, string name)
    {
        GameObject go = Build.Go(name, parent);
        Label(Build.Child<UIAnimatedTransformButton>(go.transform, "Option").transform, -1);
        return Build.Add<UIImageSelectorPanel>(go);
    }

    private static UIButton Button(Transform parent, string name, int key)
    {
        UIButton button = Build.Child<UIButton>(parent, name);
        Label(button.transform, key);
        return button;
    }

    private static void Label(Transform parent, int key)
    {
        Build.Child<UILocalisedTMPTextBox>(parent, "Label").DisplayString._ChangeKeyEditor(key);
    }
}
