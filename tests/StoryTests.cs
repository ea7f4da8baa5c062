using System;
using Xunit;

/// <summary>
/// Cutscenes and tutorials: the story mission's intro cutscene (played, skipped by holding, and
/// skipped by continuing from the checkpoint after it), an auto tutorial and the options switch
/// that turns tutorials off, and the scripted move tutorial.
/// </summary>
public class StoryTests
{
    private const string Line1 = "Autobots! This city belongs to the Decepticons now.";
    private const string Line2 = "Not while we stand. Autobots, roll out!";
    private const string Line3 = "Decepticons, attack!";

    /// <summary>
    /// From a first start: a new game in slot 1 whose save has the campaign's missions before the
    /// story mission complete (set through the game's save data), then Mission Select, which offers
    /// the story mission, and Start on character select.
    /// </summary>
    private static void StartStoryMission(GameSession game)
    {
        game.ToStartMenu();
        game.NewGame("Slot 1");
        game.CompleteMissionsBefore("Mission02");
        game.Choose("Mission Select", "Roll Out");
        game.PressUntil("pad UISelect", "[CharacterSelectMenu]");
        game.PressUntil("pad UISelect", "mission: Mission02");
    }

    /// <summary>Through the intro cutscene, pressing on each line, until the move tutorial's step waits.</summary>
    private static string PlayIntro(GameSession game)
    {
        game.WaitFor(Line1);
        game.PressUntil("pad SelectWorld", Line2, 20);
        game.PressUntil("pad SelectWorld", Line3, 20);
        game.Run("pad SelectWorld", "wait 10", "pad SelectWorld");
        return game.WaitFor("step: WaitForMove (WaitForMovementStep)", 3000);
    }

    [Fact]
    public void TheStoryMissionsCutscenePlaysItsNodesInOrderThenPlayResumes()
    {
        using var game = new GameSession();
        StartStoryMission(game);

        // Megatron's line with his portrait: no one has moved yet.
        string screen = game.WaitFor(Line1);
        // The endless camera shake waits 2 s to start, and its stop node comes within them.
        dynamic cm = game.Static("CM", "Inst");
        dynamic shake = null;
        foreach (dynamic node in cm.CurrentCutscene.CutsceneNodes)
        {
            if (node.GetType().Name == "CameraShakeNode")
            {
                shake = node;
            }
        }
        shake.delay = 2f;
        Assert.Contains("[panel] Megatron1Portrait", screen);
        Assert.DoesNotContain("[HUD]", screen);
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,1) HP 6/6", screen);
        // Role1's line is Windblade's (the mission casts her); the line waits for the press.
        screen = game.PressUntil("pad SelectWorld", Line2, 20);
        Assert.Contains("text \"Windblade\"", screen);
        Assert.DoesNotContain(Line1, screen);
        Assert.Contains("P_Windblade(Clone) (Brawler) team Player_1 cell (3,0,1)", screen);
        // Then Bumblebee runs up and Windblade teleports, before Megatron's order.
        screen = game.PressUntil("pad SelectWorld", Line3, 20);
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,3)", screen);
        Assert.Contains("P_Windblade(Clone) (Brawler) team Player_1 cell (4,0,2)", screen);
        Assert.Contains("P_Grimlock(Clone)", screen);
        game.Run("pad SelectWorld", "wait 10", "pad SelectWorld");
        // Megatron's shot and Grimlock's removal come before the credits roll.
        screen = game.WaitFor("[Credits]", 1500);
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,3) HP 4/6", screen);
        Assert.DoesNotContain("P_Grimlock(Clone)", screen);
        Assert.False((bool)shake.IsRunning);

        // Play resumes at the next steps: the HUD is back, the player's turn, the move tutorial.
        screen = game.WaitFor("step: WaitForMove (WaitForMovementStep)", 1500);
        Assert.Contains("menu stack (bottom to top): HUD", screen);
        Assert.Contains("turn: team Player_1 (player)", screen);
        Assert.DoesNotContain("[panel] Speaker", screen);
        Assert.False((bool)cm.IsPlaying);
        Assert.Equal((int)cm.CurrentCutscene.CutsceneNodes.Count, (int)cm.CurrentIdx);
        Assert.Equal("", game.Errors());
    }

    /// <summary>The scene as the played intro leaves it: Megatron's one shot (one AP) on Bumblebee, Windblade moved, Grimlock gone.</summary>
    private static void AssertCutscenesEndState(string screen)
    {
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,3) HP 4/6", screen);
        Assert.Contains("P_Windblade(Clone) (Brawler) team Player_1 cell (4,0,2)", screen);
        Assert.DoesNotContain("P_Grimlock(Clone)", screen);
        Assert.Contains("P_Megatron1(Clone) (Commander) team Computer_1 cell (2,0,4) HP 6/6 AP 1/2", screen);
    }

    [Fact]
    public void HoldingASkipInputSkipsThePlayingCutscene()
    {
        using var game = new GameSession();
        StartStoryMission(game);
        game.WaitFor(Line1);

        // A press brings up the skip panel; the line stays.
        string screen = game.Run("pad Undo", "screen");
        Assert.Contains("[panel] skipPanel", screen);
        Assert.Contains(Line1, screen);
        // Held (pressed on each frame) for a second, it skips to the cutscene's end state.
        for (int i = 0; i < 61; i++)
        {
            game.Run("pad Undo");
        }
        screen = game.WaitFor("step: WaitForMove (WaitForMovementStep)", 300);
        Assert.DoesNotContain("[panel] Speaker", screen);
        Assert.DoesNotContain("[Credits]", screen);
        AssertCutscenesEndState(screen);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void ContinuingFromTheCheckpointSkipsTheCutsceneToItsEndState()
    {
        using var game = new GameSession();
        StartStoryMission(game);
        PlayIntro(game);
        game.Run("wait 60");

        // The next start: Load Game, slot 1, Continue; the mission skips to its checkpoint.
        game.Boot();
        game.LoadGame();
        game.Choose("Slot 1", "Continue");
        game.Choose("Continue", "mission: Mission02");
        string screen = "";
        for (int i = 0; i < 150 && !screen.Contains("step: WaitForMove"); i++)
        {
            game.Run("wait 10");
            screen = game.Screen();
            Assert.DoesNotContain("[panel] Speaker", screen);
            Assert.DoesNotContain("[Credits]", screen);
        }
        // The skipped nodes left the scene as the played cutscene does; the checkpoint's HP stands.
        Assert.Contains("step: WaitForMove (WaitForMovementStep)", screen);
        game.Run("wait 60");
        screen = game.Screen();
        AssertCutscenesEndState(screen);
        Assert.Contains("menu stack (bottom to top): HUD", screen);
        Assert.Contains("text \"Moving\"", screen);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void TheEndTurnTutorialShowsAfterIdlingAndNotOnceTutorialsAreOffInTheOptions()
    {
        using var game = new GameSession();
        game.ToStartMenu();
        // New Game, slot 1, the autosave notice, Mission Select, act I, the first mission, Start.
        for (int i = 0; i < 6; i++)
        {
            game.Run("pad UISelect", "wait 60");
        }
        game.Run("pad UISelect");
        game.WaitFor("turn: team Player_1 (player)");

        // Ten seconds of the player's turn without an action bring the prompt.
        game.Run("wait 420");
        Assert.DoesNotContain("End your turn", game.Screen());
        string screen = game.WaitFor("text \"End your turn\"", 300);
        Assert.Contains("text \"When your units are done, end the turn.\"", screen);

        // Pause, Options, Tutorials off: the prompt closes.
        game.Run("pad Pause");
        game.WaitFor("[PauseMenu]");
        screen = game.Choose("Options", "[SettingsMenu]");
        for (int i = 0; i < 12 && !Row(screen, "Tutorials").EndsWith("<- selected"); i++)
        {
            game.Run("pad UISelectAxisY -1", "wait 10");
            screen = game.Screen();
        }
        Assert.Equal("button Toggle(Clone) \"On\"  <- selected", Row(screen, "Tutorials"));
        game.Run("pad UISelect", "wait 10");
        Assert.Equal("button Toggle(Clone) \"Off\"  <- selected", Row(game.Screen(), "Tutorials"));
        game.PressUntil("pad UIBack", "[PauseMenu]");
        game.PressUntil("pad UIBack", "[HUD]");
        Assert.DoesNotContain("End your turn", game.Screen());

        // With tutorials off, idling as long again brings nothing.
        game.Run("wait 900");
        screen = game.Screen();
        Assert.Contains("turn: team Player_1 (player)", screen);
        Assert.DoesNotContain("End your turn", screen);
        Assert.Equal("", game.Errors());
    }

    /// <summary>The line after an options row's label: its toggle or value.</summary>
    private static string Row(string screen, string label)
    {
        string[] lines = screen.Split('\n');
        int row = Array.FindIndex(lines, line => line.Trim() == "text \"" + label + "\"");
        Assert.True(row >= 0 && row + 1 < lines.Length, "no row " + label + "\n" + screen);
        return lines[row + 1].Trim();
    }

    [Fact]
    public void TheMoveTutorialWaitsUntilBumblebeeMoves()
    {
        using var game = new GameSession();
        StartStoryMission(game);
        string screen = PlayIntro(game);
        Assert.Contains("text \"Move Bumblebee: point at a cell and select it.\"", screen);

        // Another unit's move leaves the step waiting, the prompt up.
        game.PressUntil("pad NextActor", "actor P_Windblade(Clone)");
        game.CursorTo(3, 2);
        game.Run("pad SelectWorld", "wait 120");
        screen = game.Screen();
        Assert.Contains("P_Windblade(Clone) (Brawler) team Player_1 cell (3,0,2)", screen);
        Assert.Contains("step: WaitForMove (WaitForMovementStep)", screen);
        Assert.Contains("text \"Moving\"", screen);

        // Bumblebee's move completes it: the prompt goes and the next step starts.
        game.PressUntil("pad PreviousActor", "actor P_Bumblebee(Clone)");
        game.CursorTo(0, 3);
        game.Run("pad SelectWorld", "wait 120");
        screen = game.Screen();
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,3)", screen);
        Assert.Contains("step: DefeatEnemies (TeamWipeStep)", screen);
        Assert.DoesNotContain("text \"Moving\"", screen);
        Assert.Equal("", game.Errors());
    }
}
