using System.Reflection;
using Xunit;

/// <summary>The front end's menus, each opened from the start menu and driven as a player does.</summary>
public class MenuTests
{
    /// <summary>From a first start: New Game in a slot, through the autosave notice, to the slot's menu.</summary>
    private static string NewGame(GameSession game, string slot)
    {
        game.ToStartMenu();
        return game.NewGame(slot);
    }

    /// <summary>Starts the program again on the same disk and opens Load Game; returns its slots.</summary>
    private static string RestartToLoadGame(GameSession game)
    {
        game.Boot();
        return game.LoadGame();
    }

    /// <summary>The label of the button on the row after the text row (a setting's value).</summary>
    private static string Value(string screen, string row)
    {
        string rest = screen.Substring(screen.IndexOf("text \"" + row + "\"") + row.Length + 7);
        rest = rest.Substring(rest.IndexOf('"') + 1);
        return rest.Substring(0, rest.IndexOf('"'));
    }

    /// <summary>An FMOD VCA's volume, as the game set it.</summary>
    private static float Volume(GameSession game, string vca)
    {
        object handle = game.TypeOf("Stubs", "FMODUnity.RuntimeManager").GetMethod("GetVCA").Invoke(null, new object[] { vca });
        object[] args = { 0f };
        handle.GetType().GetMethod("getVolume").Invoke(handle, args);
        return (float)args[0];
    }

    /// <summary>Presses a command, then waits for the game to take it in (menus ease for a few frames).</summary>
    private static string Press(GameSession game, string command, int times = 1)
    {
        for (int i = 0; i < times; i++)
        {
            game.Run(command, "wait 30");
        }
        return game.Screen();
    }

    /// <summary>New Game, then the first mission with the team character select offers.</summary>
    private static void ToMission(GameSession game)
    {
        ToCharacterSelect(game);
        game.Run("pad UISelect");
        game.WaitFor("turn: team Player_1", 1500);
    }

    private static float TimeScale(GameSession game) => (float)game.TypeOf("Stubs", "UnityEngine.Time").GetProperty("timeScale").GetValue(null);

    [Fact]
    public void NewGameTakesASlotAndAsksBeforeOverwritingIt()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        game.Choose("Back", "Load Game");
        Assert.Contains("0% complete", game.Choose("New Game", "New Game: choose a slot"));
        game.Choose("Slot 1", "Overwrite save?");
        game.PressUntil("pad UISelect", "The game saves automatically.");
        Assert.Contains("Mission Select", game.PressUntil("pad UISelect", "Mission Select"));

        game.Boot();
        game.WaitFor("Press any button");
        Assert.Contains("Load Game", game.PressUntil("pad UISelect", "New Game"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void LoadGameOpensTheSavedSlot()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 2");

        string slots = RestartToLoadGame(game);
        int one = slots.IndexOf("\"Slot 1\""), two = slots.IndexOf("\"Slot 2\""), three = slots.IndexOf("\"Slot 3\"");
        Assert.DoesNotContain("complete", slots.Substring(one, two - one));
        Assert.Contains("0% complete", slots.Substring(two, three - two));
        game.PressUntil("pad UISelectAxisY -1", "\"Slot 2\"  <- selected");
        game.Run("pad UISelect", "wait 30");
        string menu = game.Screen();
        Assert.Contains("Mission Select", menu);
        Assert.DoesNotContain("[Confirm]", menu);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void OptionsAreSavedOnCloseAndReadBackOnTheNextStart()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        Assert.Equal("Off", Value(game.Choose("Options", "Invert camera rotation"), "Invert camera rotation"));
        Assert.Equal("On", Value(Press(game, "pad UISelect"), "Invert camera rotation"));
        Press(game, "pad UITabRight");
        Press(game, "pad UISelectAxisX -1");
        Press(game, "pad UISelectAxisY -1");
        Press(game, "pad UISelectAxisX -1", 2);
        Press(game, "pad UISelectAxisY -1");
        Press(game, "pad UISelectAxisX -1", 3);
        Assert.Equal(new[] { 0.8f, 0.6f, 0.4f }, new[] { Volume(game, "vca:/Music"), Volume(game, "vca:/VO"), Volume(game, "vca:/SFX") }, (a, b) => System.Math.Abs(a - b) < 0.001f);
        Assert.Equal("English", Value(Press(game, "pad UITabRight"), "Language"));
        Assert.Equal("Français", Value(Press(game, "pad UISelectAxisX 1"), "Langue"));
        Press(game, "pad UISelectAxisY -1");
        Assert.Equal("Plein écran", Value(Press(game, "pad UISelectAxisX 1"), "Résolution"));
        string menu = Press(game, "pad UIBack");
        Assert.Contains("Choix de mission", menu);
        Assert.DoesNotContain("Mission Select", menu);

        game.Boot();
        game.WaitFor("Appuyez sur un bouton");
        game.PressUntil("pad UISelect", "Charger une partie");
        game.Choose("Charger une partie", "Charger une partie : choisissez un emplacement");
        game.PressUntil("pad UISelect", "Choix de mission");
        Assert.Equal(new[] { 0.8f, 0.6f, 0.4f }, new[] { Volume(game, "vca:/Music"), Volume(game, "vca:/VO"), Volume(game, "vca:/SFX") }, (a, b) => System.Math.Abs(a - b) < 0.001f);
        Assert.Equal("Activé", Value(game.Choose("Options", "Inverser la rotation de la caméra"), "Inverser la rotation de la caméra"));
        Press(game, "pad UITabRight", 2);
        Assert.Equal("Français", Value(game.Screen(), "Langue"));
        Assert.Equal("Plein écran", Value(game.Screen(), "Résolution"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void ResetSettingsRestoresTheDefaultsAndSavesThem()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        game.Choose("Options", "Invert camera rotation");
        Press(game, "pad UISelect");
        Press(game, "pad UIBack");
        Assert.Equal("On", Value(game.Choose("Options", "Invert camera rotation"), "Invert camera rotation"));
        Press(game, "pad UITabRight", 2);
        game.PressUntil("pad UISelectAxisY -1", "\"Reset settings\"  <- selected", 12);
        Press(game, "pad UISelect");
        Assert.Equal("Off", Value(Press(game, "pad UITabLeft", 2), "Invert camera rotation"));
        Press(game, "pad UIBack");

        RestartToLoadGame(game);
        game.PressUntil("pad UISelect", "Mission Select");
        Assert.Equal("Off", Value(game.Choose("Options", "Invert camera rotation"), "Invert camera rotation"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void WipeSaveDataClearsTheSlotsProgressAfterAConfirm()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        // The slot's progress as a finished first mission leaves it.
        game.Static("SLM", "SaveDataGame").TrySetHighestMissionIndex(0);
        game.Choose("Back", "Load Game");
        Assert.DoesNotContain("\"0% complete\"", game.Choose("Load Game", "Load Game: choose a slot"));
        Assert.Contains("Continue", game.PressUntil("pad UISelect", "Mission Select"));
        game.Choose("Options", "Invert camera rotation");
        Press(game, "pad UITabRight", 2);
        game.Choose("Wipe save data", "All progress in this slot will be lost.");
        Assert.DoesNotContain("Continue", game.PressUntil("pad UISelect", "Invert camera rotation"));

        Assert.Contains("\"0% complete\"", RestartToLoadGame(game));
        Assert.DoesNotContain("Continue", game.PressUntil("pad UISelect", "Mission Select"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void TheStoreOpensAndClosesAndNothingBecomesOwned()
    {
        using var game = new GameSession();
        game.ToStartMenu();
        game.PressUntil("pad UISelectAxisY -1", "\"Store\"  <- selected", 12);
        Press(game, "pad UISelect");
        Assert.False((bool)game.Static("SLM", "SaveDataDLC").IsDLCUnlocked((dynamic)game.Enum("DLCID", "CubeMode")));
        // The start menu takes input again once the store has closed (Exit is refused while it is open).
        game.PressUntil("pad UISelectAxisY -1", "\"Exit\"  <- selected", 12);
        game.Run("pad UISelect", "wait 2");
        Assert.True((bool)game.Host.Quit);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void SigningOutReturnsToPressAnyButtonAndSigningInAgainReachesTheStartMenu()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        // The platform signs the user out (the call the start menu's Back makes with no slot chosen).
        game.TypeOf("Game", "CS.Platform.Users").GetMethod("UserLeave").Invoke(null, new object[] { 0 });
        Assert.DoesNotContain("Mission Select", game.WaitFor("Press any button"));
        string menu = game.PressUntil("pad UISelect", "New Game");
        Assert.Contains("Load Game", menu);
        Assert.DoesNotContain("Mission Select", menu);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void AControllerDisconnectPausesTheMissionUntilResumed()
    {
        using var game = new GameSession();
        ToMission(game);
        string notice = Press(game, "unplug");
        Assert.Contains("Controller disconnected.", notice);
        Assert.Contains("\"Resume\"  <- selected", notice);
        Assert.Equal(0f, TimeScale(game));
        string screen = Press(game, "pad UISelect");
        Assert.DoesNotContain("Controller disconnected.", screen);
        Assert.Equal(1f, TimeScale(game));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void ControlsOpenFromThePauseMenuForTheDeviceInUse()
    {
        using var game = new GameSession();
        ToMission(game);
        game.Run("pad Pause", "wait 30");
        string controls = game.Choose("Controls", "[ControlsMenu]");
        Assert.Contains("Gamepad: A selects", controls);
        Assert.DoesNotContain("Keyboard:", controls);
        Assert.Contains("\"Controls\"", Press(game, "pad UIBack"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void AFadeEndsOnItsTargetValue()
    {
        // The panels' fades are float tweens, waited on until they land on their end value.
        using var game = new GameSession();
        System.Type tween = game.TypeOf("Game", "AnimValue`1").MakeGenericType(typeof(float));
        object fade = System.Activator.CreateInstance(tween, new object[] { null });
        tween.GetField("valueCurrent").SetValue(fade, 1f);
        tween.GetMethod("Play", new[] { typeof(float), typeof(float) }).Invoke(fade, new object[] { 0.1f, 0.5f });
        MethodInfo update = tween.GetMethod("Update", new[] { tween, typeof(float) });
        for (int i = 0; i < 10; i++)
        {
            update.Invoke(null, new object[] { fade, 0.1f });
        }
        Assert.False((bool)tween.GetProperty("IsAnimating").GetValue(fade));
    }

    [Fact]
    public void ACopiedTextKeepsItsOwnValuesAndAnUnwatchedTextIsLetGo()
    {
        // The menus' texts copy a key and its values from another text, then fill in their own.
        using var game = new GameSession();
        game.ToStartMenu();
        System.Type text = game.TypeOf("Game", "DisplayString");
        dynamic version = System.Activator.CreateInstance(text, Data.Keys.Version);
        version.SetFormatValues("{0}", "1");
        version.SetFormatValues("{1}", "2");
        dynamic copy = System.Activator.CreateInstance(text);
        copy.CopyLocFrom(version);
        copy.SetFormatValues("{1}", "5");
        Assert.Equal("Version 1.2", version.ToString());
        Assert.Equal("Version 1.5", copy.ToString());

        // Once its last watcher leaves, the language manager holds the text no more.
        System.Action watcher = () => { };
        copy.RegisterLocalisedValueChangedCallback(watcher);
        copy.UnregisterLocalisedValueChangedCallback(watcher);
        object languageWatchers = game.TypeOf("Game", "LCM").GetField("onLanguageChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game.Static("LCM", "Inst"));
        Assert.DoesNotContain(((System.Delegate)languageWatchers).GetInvocationList(), callback => ReferenceEquals(callback.Target, (object)copy));
    }

    [Fact]
    public void ArcadePlayersJoinWithOneControllerOrTwo()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        string players = game.Choose("Arcade", "Player 1 joined");
        Assert.Contains("text \"Player 2\"\n  text \"Press any button\"", players);
        Assert.Contains("\"Choose mode\"  <- selected", players);
        // A second player presses a key on the keyboard.
        players = Press(game, "p2 UISelect");
        Assert.Contains("Player 2 joined", players);
        Assert.Contains("Keyboard and mouse", players);
        Assert.DoesNotContain("Player 2 joined", Press(game, "p2 UIBack"));
        Assert.Contains("[ArcadeSelectMenu]", game.PressUntil("pad UISelect", "[ArcadeSelectMenu]"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void ArcadeChoosesModeBiomeAndUnlockedDifficultyThenTeamSelect()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        // Capture the Flag in the Suburbs won on Easy unlocks Medium there and the Desert on Easy.
        game.Static("SLM", "SaveDataGame").UnlockAllForCompletedArcadeMission((dynamic)game.Enum("GameMode", "CaptureTheFlag"), (dynamic)game.Enum("Biome", "Suburbs"), (dynamic)game.Enum("Difficulty", "Easy"));
        game.Choose("Arcade", "Player 1 joined");
        string modes = game.Choose("Choose mode", "[ArcadeSelectMenu]");
        Assert.Contains("\"Capture the Flag\"", modes);
        Assert.DoesNotContain("\"Cube\"", modes);
        string mission = game.Choose("Capture the Flag", "Difficulty");
        Assert.Contains("\"Suburbs\"", mission);
        Assert.Contains("\"Desert\"", mission);
        Assert.Contains("text \"Medium\"", Press(game, "pad UITabRight"));
        // The Desert: back to the biomes, down to it, pick it; Medium is locked there.
        Press(game, "pad UIBack");
        game.PressUntil("pad UISelectAxisY -1", "\"Desert\"  <- selected");
        Assert.Contains("text \"Easy\"", Press(game, "pad UISelect"));
        Assert.Contains("text \"Easy\"", Press(game, "pad UITabRight"));
        Assert.Contains("[CharacterSelectMenu]", Press(game, "pad UISelect"));
        Assert.Equal("Easy", game.Static("GM", "Inst").currentDifficulty.ToString());
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void ThePadReachesCharacterSelectsSlotAndItsPickersBeyondStartAndBack()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        game.Choose("Arcade", "Player 1 joined");
        game.Choose("Choose mode", "[ArcadeSelectMenu]");
        game.Choose("Capture the Flag", "Difficulty");
        game.PressUntil("pad UISelect", "[CharacterSelectMenu]");
        // Down from Start past Back to the slot's unit picker; it offers the other unit.
        game.Choose("Bumblebee", "\"Windblade\"");
        game.Choose("Windblade", "button Name \"Windblade\"  <- selected");
        // On down to the unit's ability picker, and back up to Start.
        game.PressUntil("pad UISelectAxisY -1", "\"Wide Blast\"  <- selected");
        game.PressUntil("pad UISelectAxisY 1", "\"Start\"  <- selected");
        Assert.Equal("", game.Errors());
    }

    /// <summary>From the slot's menu: Back, then Load Game of the same slot, so the menu reads the save given progress (the Ability Shop shows).</summary>
    private static void ReloadSlot(GameSession game)
    {
        game.Choose("Back", "Load Game");
        game.Choose("Load Game", "Load Game: choose a slot");
        game.PressUntil("pad UISelect", "Ability Shop");
    }

    [Fact]
    public void AbilityShopSellsAnAbilityForSparkPointsOnlyWhenAffordableAndEquipsIt()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        // Three missions done (the shop opens after them) with 2 spark points earned.
        dynamic save = game.Static("SLM", "SaveDataGame");
        save.TrySetHighestMissionIndex(2);
        save.AddSparkPoints(2);
        ReloadSlot(game);

        Assert.Contains("\"Heavy Shot\"  <- selected", game.Choose("Ability Shop", "Cost: 3"));
        string refused = Press(game, "pad SelectWorld");
        Assert.Contains("Not enough spark points", refused);
        Assert.Contains("Spark points: 2", refused);
        Assert.DoesNotContain("[Confirm]", refused);
        Press(game, "pad UIBack");

        save.AddSparkPoints(5);
        game.Choose("Ability Shop", "Cost: 3");
        string confirm = Press(game, "pad SelectWorld");
        Assert.Contains("Equip the ability?", confirm);
        Assert.Contains("Bumblebee", confirm);
        Assert.Contains("Spark points: 4", confirm);
        Press(game, "pad UISelect");
        dynamic heavyShot = game.Static("CommonProgressionData", "Inst").initialPurchasableAbilities[0];
        Assert.True((bool)save.IsActorAbilitySelected((dynamic)game.Enum("PoolableActorType", "Bumblebee"), heavyShot));

        RestartToLoadGame(game);
        game.PressUntil("pad UISelect", "Ability Shop");
        Assert.Contains("Spark points: 4", game.Choose("Ability Shop", "[AbilityShop]"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void TheShopsFirstVisitSellsOnlyTheUltimateAndBuyingItEndsTheTutorial()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        // Skirmish, the third mission, done: its spark points, and the ultimate it puts on sale.
        dynamic save = game.Static("SLM", "SaveDataGame");
        save.TrySetHighestMissionIndex(2);
        save.AddSparkPoints(3);
        save.UnlockAllForCampaignMission(game.Static("CommonProgressionData", "Inst").GetMissionDataAtIndex(2));
        ReloadSlot(game);

        string shop = game.Choose("Ability Shop", "Cost: 3");
        Assert.Contains("\"Energon Storm\"  <- selected", shop);
        Assert.DoesNotContain("Heavy Shot", shop);
        Assert.DoesNotContain("\"Back\"", shop);
        Assert.Contains("[AbilityShop]", Press(game, "pad UIBack"));
        Assert.Contains("Windblade", Press(game, "pad SelectWorld"));
        string after = Press(game, "pad UISelect");
        Assert.True((bool)save.CompletedShopTutorial);
        Assert.Contains("\"Heavy Shot\"", after);
        Assert.Contains("\"Back\"", after);
        Assert.Equal("", game.Errors());
    }

    /// <summary>New Game, then Mission Select's first mission to character select.</summary>
    private static void ToCharacterSelect(GameSession game)
    {
        NewGame(game, "Slot 1");
        game.Choose("Mission Select", "[MissionSelectMenu]");
        game.PressUntil("pad UISelect", "[CharacterSelectMenu]");
    }

    /// <summary>Character select: opens a unit's ability (label) and picks the option in its list; returns the screen.</summary>
    private static string PickAbility(GameSession game, string label, string option)
    {
        game.Choose(label, "(not interactable)");
        game.PressUntil("pad UISelectAxisY -1", "\"" + option + "\"  <- selected");
        return Press(game, "pad UISelect");
    }

    /// <summary>Up character select to Start, then into the mission's first turn.</summary>
    private static void StartFromCharacterSelect(GameSession game)
    {
        game.PressUntil("pad UISelectAxisY 1", "\"Start\"  <- selected", 12);
        game.Run("pad UISelect");
        game.WaitFor("turn: team Player_1 (player)", 1500);
    }

    [Fact]
    public void CharacterSelectPicksASecondAbilityAndASkinButNotTheDlcSkinUnowned()
    {
        using (var game = new GameSession())
        {
            ToCharacterSelect(game);
            Assert.Contains("button Name \"Windblade\"\n  panel Abilities (UIVerticalSelectorPanel)\n  button Option(Clone) \"Long Shot\"", PickAbility(game, "Wide Blast", "Long Shot"));
            // Bumblebee's skins: the DLC one is passed over.
            game.PressUntil("pad UISelectAxisY 1", "\"Classic\"  <- selected", 12);
            Assert.Contains("skinButton \"Night Ops\"", Press(game, "pad UISelect"));
            Assert.Contains("skinButton \"Classic\"", Press(game, "pad UISelect"));
            Press(game, "pad UISelect");
            StartFromCharacterSelect(game);
            Assert.Equal(1, (int)game.Static("SLM", "SaveDataGame").GetSelectedSkin((dynamic)game.Enum("BaseActorType", "BumbleBee")));
            // Windblade's abilities: the blaster, then Long Shot.
            game.PressUntil("pad NextActor", "actor P_Windblade(Clone)");
            game.PressUntil("pad NextAction", "text \"Blaster\"");
            Assert.Contains("text \"Long Shot\"", Press(game, "pad NextAction"));
            Assert.Equal("", game.Errors());
        }
        using (var game = new GameSession())
        {
            // The DLC owned (the platform's answer, set by the test): its skin comes third.
            uint id = (uint)game.TypeOf("Host", "Data").GetMethod("DlcAppId").Invoke(null, new object[] { "GoldAutobots" });
            ((System.Collections.Generic.HashSet<uint>)game.TypeOf("Stubs", "Steamworks.SteamApps").GetProperty("OwnedDlc").GetValue(null)).Add(id);
            ToCharacterSelect(game);
            game.PressUntil("pad UISelectAxisY -1", "\"Classic\"  <- selected", 12);
            Press(game, "pad UISelect");
            Assert.Contains("skinButton \"Gold (DLC)\"", Press(game, "pad UISelect"));
        }
    }

    [Fact]
    public void HeavyShotIsEquippedAndFiredOnlyOnceBought()
    {
        using var game = new GameSession();
        ToCharacterSelect(game);
        // The picker offers Heavy Shot, but before it is bought it can't be picked: Back keeps Long Shot.
        PickAbility(game, "Long Shot", "Heavy Shot");
        Assert.Contains("button Name \"Bumblebee\"\n  panel Abilities (UIVerticalSelectorPanel)\n  button Option(Clone) \"Long Shot\"", Press(game, "pad UIBack"));

        // Bought (the shop's purchase, with the spark points it costs), then picked.
        dynamic save = game.Static("SLM", "SaveDataGame");
        save.AddSparkPoints(3);
        save.PurchaseAbility(game.Static("CommonProgressionData", "Inst").initialPurchasableAbilities[0]);
        Assert.Contains("button Name \"Bumblebee\"\n  panel Abilities (UIVerticalSelectorPanel)\n  button Option(Clone) \"Heavy Shot\"", PickAbility(game, "Long Shot", "Heavy Shot"));

        // Start; in the mission, after the blaster, Heavy Shot: 3 damage on Megatron for 2 AP.
        StartFromCharacterSelect(game);
        game.PressUntil("pad NextAction", "text \"Blaster\"");
        game.PressUntil("pad NextAction", "text \"Heavy Shot\"");
        game.CursorTo(2, 4);
        game.Run("pad SelectWorld", "wait 120");
        string screen = game.Screen();
        Assert.Contains("P_Megatron1(Clone) (Commander) team Computer_1 cell (2,0,4) HP 3/6", screen);
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,1) HP 6/6 AP 1/3", screen);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void CreditsRollTheirRowsThenPlayResumes()
    {
        using var game = new GameSession();
        NewGame(game, "Slot 1");
        // The story mission, whose cutscene ends with the credits, unlocked by the one before it.
        game.CompleteMissionsBefore("Mission02");
        game.Choose("Mission Select", "Roll Out");
        game.PressUntil("pad UISelect", "[CharacterSelectMenu]");
        game.PressUntil("pad UISelect", "mission: Mission02");
        game.PressUntil("pad SelectWorld", "[Credits]", 150);
        Assert.Contains("text \"Thanks for playing\"", game.WaitFor("Thanks for playing", 600));
        string play = game.WaitFor("turn: team Player_1", 1500);
        Assert.DoesNotContain("[Credits]", play);
        Assert.Equal("", game.Errors());
    }
}
