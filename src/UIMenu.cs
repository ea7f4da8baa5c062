/// <summary>
/// Top-level menus on the UIM stack. Menu prefabs are matched by name after their two-character
/// prefix ("P_HUD" is HUD), so each name must equal its prefab's; every value below MAX needs a
/// panel.
/// </summary>
public enum UIMenu
{
    HUD,
    Background,
    StartMenu,
    LanguageMenu,
    SettingsMenu,
    ControlsMenu,
    AchievementMenu,
    Credits,
    MissionSelectMenu,
    ArcadePlayersMenu,
    ArcadeSelectMenu,
    CharacterSelectMenu,
    AbilityShop,
    PauseMenu,
    Confirm,
    EndTurn,
    TurnSwitch,
    ResultsScreen,
    /// <summary>
    /// MAX counts the menus and also means "no menu".
    /// </summary>
    MAX
}
