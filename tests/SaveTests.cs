using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

/// <summary>
/// Automatic saves (SLM's queue, through the serializer and the platform storage into Saves/),
/// achievements and statistics, and DLC ownership; each checked across a restart on the same disk.
/// </summary>
public class SaveTests
{
    /// <summary>After a start: Load Game, then the slot, to the slot's menu.</summary>
    private static string LoadGame(GameSession game, string slot)
    {
        game.LoadGame();
        return game.Choose(slot, "Mission Select");
    }

    /// <summary>Every field of the current slot's game and settings data, as text.</summary>
    private static string SlotData(GameSession game)
    {
        StringBuilder text = new StringBuilder();
        Dump(game.Static("SLM", "SaveDataGame"), text, 0);
        Dump(game.Static("SLM", "SaveDataSettings"), text, 0);
        return text.ToString();
    }

    private static void Dump(object value, StringBuilder text, int depth)
    {
        if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum || depth > 6)
        {
            text.Append(value).Append(';');
            return;
        }
        if (value is IEnumerable list)
        {
            text.Append('[');
            foreach (object item in list)
            {
                Dump(item, text, depth + 1);
            }
            text.Append(']');
            return;
        }
        foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            text.Append(field.Name).Append('=');
            Dump(field.GetValue(value), text, depth + 1);
        }
    }

    [Fact]
    public void ANewSlotIsSavedAndTheNextStartLoadsTheSameProgressAndSettings()
    {
        using var game = new GameSession();
        game.ToStartMenu();
        game.NewGame("Slot 2");
        string saved = SlotData(game);
        Assert.Contains("hasUserAssignedThisSlot=True;", saved);
        Assert.Contains("language=0;userSetLanguage=True;", saved);

        game.Boot();
        LoadGame(game, "Slot 2");
        Assert.Equal(saved, SlotData(game));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void StartingAMissionSavesWhichMissionIsUnderWayForTheNextStart()
    {
        using var game = new GameSession();
        game.ToStartMenu();
        game.NewGame("Slot 1");
        Assert.Contains("checkpointedMissionIndex=-1;", SlotData(game));
        game.Choose("Mission Select", "Mission 1");
        game.PressUntil("pad UISelect", "\"Start\"  <- selected");
        game.PressUntil("pad UISelect", "[CharacterSelectMenu]");
        game.PressUntil("pad UISelect", "[HUD]");
        game.WaitFor("turn: team Player_1");

        game.Boot();
        LoadGame(game, "Slot 1");
        // The mission (campaign index 0) and the team taken into it.
        string after = SlotData(game);
        Assert.Contains("checkpointedMissionIndex=0;checkpointIndex=0;", after);
        Assert.Contains("checkpointedTeam=[actorType=Bumblebee;", after);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void AnUnreadableSaveIsReplacedByAFreshOneAndTheGameGoesOn()
    {
        using var game = new GameSession();
        game.ToStartMenu();
        game.NewGame("Slot 1");
        string saves = Path.Combine(game.Folder, "Saves");
        File.WriteAllText(Path.Combine(saves, "SaveDataGame0"), "not a save");
        File.WriteAllBytes(Path.Combine(saves, "SaveDataSettings0"), new byte[] { 0x53, 0x56, 0x42, 0x53, 1, 0, 0, 0, 0xff, 0xff });

        // The slot reads back fresh: no game to load, and a new one starts there without asking to overwrite.
        game.Boot();
        game.WaitFor("Press any button");
        Assert.DoesNotContain("Load Game", game.PressUntil("pad UISelect", "New Game"));
        Assert.True((bool)game.Static("SLM", "SaveDataGame").Fresh);
        game.Choose("New Game", "New Game: choose a slot");
        Assert.DoesNotContain("Overwrite save?", game.Choose("Slot 1", "The game saves automatically."));
        game.PressUntil("pad UISelect", "Mission Select");
        string saved = SlotData(game);

        game.Boot();
        LoadGame(game, "Slot 1");
        Assert.Equal(saved, SlotData(game));
        Assert.Equal("", game.Errors());
    }

    /// <summary>
    /// From the start menu's buttons: New Game in slot 1 with the campaign done up to the named
    /// mission (with othersDone, every other campaign mission done on Easy too: the save is given
    /// that progress), then that mission (Mission Select picks the next one) to the player's first
    /// turn. Returns the mission's campaign index.
    /// </summary>
    private static int ToMission(GameSession game, string name, bool othersDone = false)
    {
        game.NewGame("Slot 1");
        dynamic campaign = game.Static("CommonProgressionData", "Inst");
        dynamic save = game.Static("SLM", "SaveDataGame");
        int index = -1;
        for (int i = 0; i < (int)campaign.MissionCount; i++)
        {
            if (campaign.GetMissionDataAtIndex(i).name == name)
            {
                index = i;
            }
            else if (othersDone)
            {
                save.SetHighestCompletedDifficulty(i, (dynamic)game.Enum("Difficulty", "Easy"));
            }
        }
        save.TrySetHighestMissionIndex(index - 1);
        game.PressUntil("pad UISelect", "\"Start\"  <- selected");
        game.PressUntil("pad UISelect", "[CharacterSelectMenu]");
        game.Run("pad UISelect");
        game.WaitFor("mission: " + name + " (scene SC_AI01), playing\nstep: DefeatEnemies (TeamWipeStep), steps left 0\nturn: team Player_1 (player)", 900);
        return index;
    }

    /// <summary>The game's answer on an achievement, asked until its record has been read (the first ask after a start reads it).</summary>
    private static bool AchievementUnlocked(GameSession game, string code)
    {
        for (int i = 0; i < 10; i++)
        {
            if ((bool)game.Static("AM", "Inst").IsAchievementUnlocked(code))
            {
                return true;
            }
            game.Run("wait 1");
        }
        return false;
    }

    /// <summary>What the platform (the Steam stand-in) holds for a statistic or achievement; host/Data.cs names them in capitals there.</summary>
    private static object Steam(GameSession game, string method, string name, object empty)
    {
        object[] args = { name, empty };
        game.TypeOf("Stubs", "Steamworks.SteamUserStats").GetMethod(method, new[] { typeof(string), empty.GetType().MakeByRefType() }).Invoke(null, args);
        return args[1];
    }

    [Fact]
    public void WinningTheCampaignsLastMissionOnEasySavesTheWinAndUnlocksItsAchievementForGood()
    {
        using var game = new GameSession();
        game.ToStartMenu();
        int skirmish = ToMission(game, "Skirmish", true);
        Assert.False(AchievementUnlocked(game, "EasyComplete"));
        // Bumblebee's Blaster on the 1 HP Megatron beside it (the cursor starts on Bumblebee) wins the last mission.
        game.Run("pad SelectAxisX 1", "wait 30", "pad SelectWorld");
        game.WaitFor("complete (won)", 600);
        Assert.True(AchievementUnlocked(game, "EasyComplete"));
        Assert.True((bool)Steam(game, "GetAchievement", "EASYCOMPLETE", false));
        Assert.False(AchievementUnlocked(game, "MediumComplete"));
        Assert.Equal(skirmish, (int)Steam(game, "GetStat", "COMPLETEDMISSIONIDX", 0));

        // The mission's end saved the win too.
        game.Boot();
        Assert.Contains("\"Continue\"", LoadGame(game, "Slot 1"));
        Assert.Equal(skirmish, (int)game.Static("SLM", "SaveDataGame").GetHighestCompletedMissionIndex());
        Assert.True(AchievementUnlocked(game, "EasyComplete"));
        Assert.False(AchievementUnlocked(game, "MediumComplete"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void AnUnreadableProgressionFileIsReplacedByTheNextWin()
    {
        using var game = new GameSession();
        Directory.CreateDirectory(Path.Combine(game.Folder, "Saves"));
        // One achievement announced, then the file ends.
        File.WriteAllBytes(Path.Combine(game.Folder, "Saves", "Progression1"), new byte[] { 1, 0, 0, 0 });
        game.Boot();
        game.ToStartMenu();
        ToMission(game, "Skirmish", true);
        game.Run("pad SelectAxisX 1", "wait 30", "pad SelectWorld");
        game.WaitFor("complete (won)", 600);
        Assert.Equal("", game.Errors());

        game.Boot();
        game.WaitFor("Press any button");
        Assert.True(AchievementUnlocked(game, "EasyComplete"));
        Assert.Equal("", game.Errors());
    }

    /// <summary>In the Skirmish: ends the turn with all AP left (60 energon), waits out the enemy's turn, then wins with Bumblebee's ultimate.</summary>
    private static void WinSkirmishWithTheUltimate(GameSession game)
    {
        game.PressUntil("pad EndTurn", "[EndTurn]");
        game.Run("wait 30");
        for (int i = 0; i < 5 && game.Screen().Contains("[EndTurn]"); i++)
        {
            game.Run("UISelect", "wait 10");
        }
        game.WaitFor("turn: team Computer_1 (AI)", 300);
        game.WaitFor("turn: team Player_1 (player), actor P_Bumblebee(Clone)", 900);
        game.Run("wait 60");
        game.PressUntil("pad AbilitySelect3", "text \"Energon Barrage\"");
        game.Run("pad SelectAxisX 1", "wait 30", "pad SelectWorld");
        game.WaitFor("complete (won)", 600);
    }

    [Fact]
    public void UltimatesSpentAreCountedAcrossRestarts()
    {
        using var game = new GameSession();
        game.ToStartMenu();
        ToMission(game, "Skirmish");
        WinSkirmishWithTheUltimate(game);
        Assert.Equal(1, (int)Steam(game, "GetStat", "ULTIMATES", 0));

        game.Boot();
        game.WaitFor("Press any button");
        game.PressUntil("pad UISelect", "New Game");
        ToMission(game, "Skirmish");
        WinSkirmishWithTheUltimate(game);
        Assert.Equal(2, (int)Steam(game, "GetStat", "ULTIMATES", 0));
        Assert.Equal("", game.Errors());
    }

    /// <summary>Whether the DLC record the game keeps (SaveDataDLC, refreshed from the store) holds Cube mode.</summary>
    private static bool CubeModeUnlocked(GameSession game) => game.Static("SLM", "SaveDataDLC").IsDLCUnlocked((dynamic)game.Enum("DLCID", "CubeMode"));

    /// <summary>From the slot's menu: Arcade, then Choose mode, to the arcade modes.</summary>
    private static string ArcadeModes(GameSession game)
    {
        game.Choose("Arcade", "Player 1 joined");
        return game.Choose("Choose mode", "[ArcadeSelectMenu]");
    }

    [Fact]
    public void DlcStaysLockedUnlessTheStoreSaysItIsOwned()
    {
        using var game = new GameSession();
        game.ToStartMenu();
        game.NewGame("Slot 1");
        Assert.DoesNotContain("\"Cube\"", ArcadeModes(game));
        Assert.False(CubeModeUnlocked(game));
        Assert.False(File.Exists(Path.Combine(game.Folder, "Saves", "SaveDataDLC")));

        // Only the store stand-in's own switch makes the DLC owned; the arcade menu's refresh then finds it.
        uint cubeMode = (uint)game.TypeOf("Host", "Data").GetMethod("DlcAppId").Invoke(null, new object[] { "CubeMode" });
        ((HashSet<uint>)game.TypeOf("Stubs", "Steamworks.SteamApps").GetProperty("OwnedDlc").GetValue(null)).Add(cubeMode);
        game.PressUntil("pad UIBack", "Mission Select");
        Assert.Contains("\"Cube\"", ArcadeModes(game));
        Assert.True(CubeModeUnlocked(game));

        // The next start, without the licence, takes it away again.
        game.Boot();
        LoadGame(game, "Slot 1");
        Assert.DoesNotContain("\"Cube\"", ArcadeModes(game));
        Assert.False(CubeModeUnlocked(game));
        Assert.Equal("", game.Errors());
    }
}
