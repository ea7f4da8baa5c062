using System;
using System.Linq;
using Xunit;

/// <summary>The enemy's turn, fast-forward, winning and losing a mission, and the results screen's actions.</summary>
public class AITests
{
    /// <summary>
    /// From a first start: New Game in slot 1 as a player who has finished the campaign's missions
    /// before the one named mission and, with shopVisited, the ability shop's first visit (the save
    /// is given that progress), Mission Select (it selects that mission), Start on both menus;
    /// returns the screen at the player's first turn.
    /// </summary>
    private static string StartMission(GameSession game, string mission, bool shopVisited = false)
    {
        game.ToStartMenu();
        game.NewGame("Slot 1");
        game.CompleteMissionsBefore(mission);
        if (shopVisited)
        {
            game.Static("SLM", "SaveDataGame").SetShopTutorialCompleted();
        }
        game.PressUntil("pad UISelect", "\"Act I\"  <- selected");
        game.PressUntil("pad UISelect", "\"Start\"  <- selected");
        game.PressUntil("pad UISelect", "[CharacterSelectMenu]");
        game.Run("pad UISelect");
        return game.WaitFor("turn: team Player_1 (player)", 900);
    }

    /// <summary>Ends the player's turn (units have AP left: the question's Confirm, on the keyboard it listens to).</summary>
    private static void EndTurn(GameSession game)
    {
        game.PressUntil("EndTurn", "[EndTurn]");
        game.Run("UISelect");
    }

    /// <summary>Skirmish: Bumblebee shoots the 1 HP Megatron beside it (the cursor starts on Bumblebee).</summary>
    private static string WinSkirmish(GameSession game)
    {
        game.Run("pad SelectAxisX 1", "wait 30", "pad SelectWorld");
        return game.WaitFor("complete (won)", 600);
    }

    /// <summary>Waits for the results screen with a button selected; checks the texts it shows and one it hides.</summary>
    private static void Results(GameSession game, string selected, int maxFrames, string hidden, params string[] shown)
    {
        string screen = game.WaitFor("\"" + selected + "\"  <- selected", maxFrames);
        foreach (string text in shown)
        {
            Assert.Contains(text, screen);
        }
        Assert.DoesNotContain(hidden, screen);
    }

    /// <summary>Down the results screen's buttons to one, then presses it (the first press from the pad only switches prompts).</summary>
    private static void Choose(GameSession game, string button)
    {
        game.Run("pad UISelectAxisY 1", "wait 90");
        game.PressUntil("pad UISelectAxisY -1", button + "\"  <- selected");
        game.Run("pad UISelect");
    }

    /// <summary>An actor's value on the screen: its "cell" or "HP".</summary>
    private static string Stat(string screen, string actor, string stat)
    {
        string[] words = screen.Split('\n').First(l => l.TrimStart().StartsWith(actor)).Split(' ');
        return words[Array.IndexOf(words, stat) + 1];
    }

    [Fact]
    public void TheAITeamMovesAndAttacksByItsGoalsThenPlayReturns()
    {
        using var game = new GameSession();
        string before = StartMission(game, "Mission01");
        EndTurn(game);
        game.WaitFor("turn: team Computer_1 (AI)", 300);
        string after = game.WaitFor("turn: team Player_1 (player)", 900);
        // Grimlock has no one in reach: it advances. Megatron has Bumblebee in reach: it shoots.
        Assert.NotEqual(Stat(before, "P_Grimlock", "cell"), Stat(after, "P_Grimlock", "cell"));
        Assert.Equal(Stat(before, "P_Megatron", "cell"), Stat(after, "P_Megatron", "cell"));
        Assert.NotEqual(Stat(before, "P_Bumblebee", "HP"), Stat(after, "P_Bumblebee", "HP"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void HoldingFastForwardRunsTheAITurnAtDoubleSpeed()
    {
        using var game = new GameSession();
        StartMission(game, "Mission01");
        EndTurn(game);
        game.WaitFor("turn: team Computer_1 (AI)", 300);
        Func<float> timeScale = () => (float)game.TypeOf("Stubs", "UnityEngine.Time").GetProperty("timeScale").GetValue(null);
        int frames = 0;
        for (; frames < 600 && !game.Screen().Contains("turn: team Player_1 (player)"); frames++)
        {
            game.Run("FastForward");
            if (frames == 10)
            {
                Assert.Equal(2f, timeScale());
            }
        }
        // The same turn takes about 450 frames at normal speed.
        Assert.InRange(frames, 1, 330);
        game.Run("wait 1");
        Assert.Equal(1f, timeScale());
    }

    [Fact]
    public void WinningShowsSuccessAndUnlocksAndSavesProgressForContinue()
    {
        using var game = new GameSession();
        StartMission(game, "Skirmish");
        WinSkirmish(game);
        // Past the third mission with spark points to spend, the shop's first visit is the only way on.
        Results(game, "Ability Shop", 600, "Next Mission", "text \"Mission Complete\"", "text \"+3\"", "Energon Storm");
        game.Run("pad UISelect");
        Assert.Contains("ResultsScreen, AbilityShop", game.WaitFor("[AbilityShop]", 60));

        game.Boot();
        game.WaitFor("Press any button");
        game.PressUntil("pad UISelect", "\"Continue\"  <- selected");
        Assert.Contains("text \"Last Stand\"", game.PressUntil("pad UISelect", "[CharacterSelectMenu]"));
        game.Run("pad UISelect");
        Assert.Contains("mission: LastStand (scene SC_AI01), playing", game.WaitFor("turn: team Player_1 (player)", 900));
    }

    [Fact]
    public void ResultsOfAWinReplayOrGoToTheNextMission()
    {
        using var game = new GameSession();
        // A player who has already visited the shop: the usual buttons.
        StartMission(game, "Skirmish", true);
        WinSkirmish(game);
        Results(game, "Next Mission", 600, "Reload Checkpoint", "\"Ability Shop\"", "\"Replay\"", "\"Return to Hub\"");

        Choose(game, "Replay");
        game.WaitFor("mission: Skirmish (scene SC_AI01), playing", 900);
        game.WaitFor("P_Megatron1(Clone) (Commander) team Computer_1 cell (1,0,0) HP 1/6", 600);
        WinSkirmish(game);
        game.WaitFor("\"Next Mission\"  <- selected", 600);
        game.Run("pad UISelect");
        Assert.Contains("text \"Last Stand\"", game.WaitFor("[CharacterSelectMenu]", 120));
    }

    [Fact]
    public void BackOnCharacterSelectAfterNextMissionReturnsToTheStartMenu()
    {
        using var game = new GameSession();
        StartMission(game, "Skirmish", true);
        WinSkirmish(game);
        game.WaitFor("\"Next Mission\"  <- selected", 600);
        game.Run("pad UISelect");
        game.WaitFor("[CharacterSelectMenu]", 120);
        // Entered from the results screen, not the menus: its Back returns to the hub and unloads the mission.
        game.Choose("Return to Hub", "[StartMenu]");
        Assert.DoesNotContain("mission:", game.WaitFor("\"Continue\"  <- selected", 600));
        Assert.Contains("text \"Last Stand\"", game.Choose("Continue", "[CharacterSelectMenu]"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void LastStandIsWonByPlay()
    {
        using var game = new GameSession();
        StartMission(game, "LastStand");
        // Each unit's Blaster (2) on the 2 HP enemy beside it.
        game.PressUntil("pad NextAction", "text \"Blaster\"");
        game.CursorTo(1, 0);
        game.Run("pad SelectWorld", "wait 120");
        game.PressUntil("pad NextActor", "actor P_Windblade(Clone)");
        game.CursorTo(4, 5);
        game.Run("pad SelectWorld");
        Assert.Contains("Mission Complete", game.WaitFor("complete (won)", 600));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void LosingShowsFailureThenReloadsTheCheckpointOrReturnsToTheHub()
    {
        using var game = new GameSession();
        StartMission(game, "LastStand");
        EndTurn(game);
        Results(game, "Replay", 1200, "Next Mission", "complete (lost)", "text \"Mission Failed\"", "text \"No spark points earned\"", "\"Return to Hub\"");

        Choose(game, "Reload Checkpoint");
        string screen = game.WaitFor("turn: team Player_1 (player)", 900);
        Assert.Contains("mission: LastStand (scene SC_AI01), playing", screen);
        Assert.Equal(3, (int)game.Static("LM", "Inst").MissionSkipToIdx);
        Assert.Contains("P_Windblade(Clone) (Brawler) team Player_1 cell (5,0,5) HP 2/7", screen);

        EndTurn(game);
        game.WaitFor("\"Replay\"  <- selected", 1200);
        Choose(game, "Return to Hub");
        Assert.Contains("\"Continue\"", game.WaitFor("[StartMenu]", 600));
        Assert.Equal("", game.Errors());
    }
}
