using System.Reflection;
using Xunit;

/// <summary>Mission step types: campaign missions running their steps in order, checkpoints, arcade modes.</summary>
public class StepTests
{
    /// <summary>
    /// From a first start: New Game in slot 1 as a player who has finished the campaign's missions
    /// before the one whose asset is named mission, with tutorials off and, with heavyShot, Heavy
    /// Shot bought and equipped on Bumblebee (the save is given them), Mission Select (it offers that
    /// mission, named name, last), Start on both menus; returns the screen once the mission shows
    /// the given text.
    /// </summary>
    private static string StartCampaign(GameSession game, string mission, string name, string text, bool heavyShot = false)
    {
        ToCharacterSelect(game, mission, name, heavyShot, false);
        game.Run("pad UISelect");
        return game.WaitFor(text, 900);
    }

    /// <summary>StartCampaign's way to character select, with tutorials on or off.</summary>
    private static void ToCharacterSelect(GameSession game, string mission, string name, bool heavyShot, bool tutorials)
    {
        game.ToStartMenu();
        game.PressUntil("pad UISelect", "New Game: choose a slot");
        game.PressUntil("pad UISelect", "The game saves automatically.");
        game.PressUntil("pad UISelect", "Mission Select");
        game.CompleteMissionsBefore(mission);
        game.Static("SLM", "SaveDataSettings").tutorialsEnabled = tutorials;
        if (heavyShot)
        {
            dynamic save = game.Static("SLM", "SaveDataGame");
            dynamic wrapper = game.Static("CommonProgressionData", "Inst").initialPurchasableAbilities[0];
            save.UnlockAbility(wrapper);
            save.SelectActorAbility((dynamic)game.Enum("PoolableActorType", "Bumblebee"), wrapper);
        }
        game.PressUntil("pad UISelect", "\"Act I\"  <- selected");
        game.PressUntil("pad UISelect", "\"Start\"  <- selected");
        Assert.Contains("text \"" + name + "\"", game.Screen());
        game.PressUntil("pad UISelect", "[CharacterSelectMenu]");
    }

    /// <summary>Starts the Relay mission; returns the screen at its first gate.</summary>
    private static string StartRelay(GameSession game)
    {
        return StartCampaign(game, "Steps01", "Relay", "step: WaitForBumblebeeMove");
    }

    /// <summary>Gives a command, then runs frames until the screen shows text.</summary>
    private static string Do(GameSession game, string command, string text, int maxFrames = 300)
    {
        game.Run(command);
        return game.WaitFor(text, maxFrames);
    }

    [Fact]
    public void CampaignMissionRunsItsStepsInOrder()
    {
        using var game = new GameSession();
        // Before gate 1: loading screen, header, music, warning threshold, camera, HUD, fog, spawns,
        // energon, HP changes.
        string screen = StartRelay(game);
        Assert.Contains("teams: Player_1 EP 20", screen);
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,0) HP 4/6", screen);
        Assert.Contains("P_Megatron1(Clone) (Commander) team Computer_1 cell (1,0,4) HP 3/6", screen);
        Assert.Contains("Crate", screen);
        Assert.Contains("actor P_Bumblebee", screen);

        // Gate 1: Bumblebee moves (the camera is turned 90 degrees, so the stick's up is +x);
        // Windblade is then made the current unit.
        game.Run("pad SelectAxisY 1", "wait 30");
        screen = Do(game, "pad SelectWorld", "step: WaitForUnitChange");
        Assert.Contains("actor P_Windblade", screen);
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,0) HP 4/6 AP 2/3", screen);

        // Gate 2: back to Bumblebee. The team is refreshed, the crate, Grimlock and the enemy team
        // removed; the header shows.
        screen = Do(game, "pad NextActor", "actors: 2");
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,0) HP 6/6 AP 3/3", screen);
        Assert.Contains("Operation Relay", screen);
        // The last removal completes on the game loop's next pass (the cursor moving).
        screen = Do(game, "pad SelectAxisY -1", "step: WaitForTurnEnd");

        // Gate 3: the turn ends and the mission is won.
        game.PressUntil("EndTurn", "[EndTurn]", 12);
        screen = Do(game, "UISelect", "complete (won)", 900);
        Assert.Contains("Mission Complete", screen);
        Assert.Equal(0.3f, (float)game.Static("GM", "Inst").SM.warningLayerThreshold);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void CheckpointResumesTheMissionAfterARestart()
    {
        using var game = new GameSession();
        StartRelay(game);
        game.Run("pad SelectAxisY 1", "wait 30");
        Do(game, "pad SelectWorld", "step: WaitForUnitChange");

        game.Boot();
        game.WaitFor("Press any button");
        game.PressUntil("pad UISelect", "Load Game");
        game.PressUntil("pad UISelect", "Load Game: choose a slot");
        game.PressUntil("pad UISelect", "\"Continue\"  <- selected");

        // Continue skips to the step after the checkpoint (gate 2): the units stand where they
        // spawned, Bumblebee's HP and the team's energon come from the save. After the fade from
        // the loading screen (0.5 s), the mission goes on from there.
        string screen = Do(game, "pad UISelect", "step: WaitForUnitChange", 900);
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,0) HP 4/6 AP 3/3", screen);
        Assert.Contains("teams: Player_1 EP 20", screen);
        game.Run("wait 60");
        Do(game, "pad NextActor", "actors: 2");
        Assert.Equal("", game.Errors());
    }

    /// <summary>
    /// From a first start: New Game in slot 1 with tutorials off, Arcade, one player, the mode of
    /// the given label, Suburbs, Start on both menus; returns the screen once the battle is played.
    /// </summary>
    private static string StartArcade(GameSession game, string mode)
    {
        return StartArcade(game, mode, out _);
    }

    /// <summary>
    /// The same; modes is the screen of the arcade select menu's mode list. With intro, tutorials
    /// stay on and it returns the screen once the battle shows intro.
    /// </summary>
    private static string StartArcade(GameSession game, string mode, out string modes, string intro = null)
    {
        game.ToStartMenu();
        game.PressUntil("pad UISelect", "New Game: choose a slot");
        game.PressUntil("pad UISelect", "The game saves automatically.");
        game.PressUntil("pad UISelect", "Mission Select");
        game.Static("SLM", "SaveDataSettings").tutorialsEnabled = intro != null;
        game.PressUntil("pad UISelectAxisY -1", "\"Arcade\"  <- selected");
        game.PressUntil("pad UISelect", "\"Choose mode\"  <- selected");
        modes = game.PressUntil("pad UISelect", "[ArcadeSelectMenu]");
        game.PressUntil("pad UISelectAxisY -1", "\"" + mode + "\"  <- selected", 8);
        game.PressUntil("pad UISelect", "\"Start\"  <- selected");
        game.PressUntil("pad UISelect", "[CharacterSelectMenu]");
        game.Run("pad UISelect");
        return game.WaitFor(intro ?? "turn: team Player_1 (player)", 900);
    }

    [Fact]
    public void ArcadeTeamWipeIsWonByDefeatingTheTeamAndLostWhenTheRoundEnds()
    {
        using (var game = new GameSession())
        {
            string screen = StartArcade(game, "Decepticon Grudge");
            Assert.Contains("P_Grimlock(Clone) (Brawler) team Computer_1 cell (0,0,3) HP 1/5", screen);
            // The cursor up three cells to Grimlock; Bumblebee's blaster defeats it.
            for (int i = 0; i < 3; i++)
            {
                game.Run("pad SelectAxisY 1", "wait 30");
            }
            screen = Do(game, "pad SelectWorld", "complete (won)", 600);
            Assert.Contains("Mission Complete", screen);
            Assert.Contains("HP 0/5 AP 2/2 dead", screen);
            Assert.Equal("", game.Errors());
        }
        using (var game = new GameSession())
        {
            // Cube mode is a DLC the player doesn't own: the mode list leaves it out.
            StartArcade(game, "Decepticon Grudge", out string modes);
            Assert.Contains("\"Timed\"", modes);
            Assert.DoesNotContain("\"Cube\"", modes);
            game.PressUntil("EndTurn", "[EndTurn]", 12);
            string screen = Do(game, "UISelect", "complete (lost)", 900);
            Assert.Contains("Mission Failed", screen);
            Assert.Contains("P_Grimlock(Clone) (Brawler) team Computer_1 cell (0,0,3) HP 1/5", screen);
            Assert.Equal("", game.Errors());
        }
    }

    [Fact]
    public void ArcadeTimedSurvivalIsWonAfterTheRoundsAndLostWhenTheUnitFalls()
    {
        using (var game = new GameSession())
        {
            string screen = StartArcade(game, "Timed");
            Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,0) HP 1/6 AP 3/3", screen);
            // Bumblebee defeats the Grimlock next to it; no enemy follows (the timed step keeps none
            // on the board after the first kill); two rounds pass.
            game.Run("pad SelectAxisY 1", "wait 30");
            Do(game, "pad SelectWorld", "HP 0/5 AP 2/2 dead");
            game.PressUntil("EndTurn", "[EndTurn]", 12);
            Do(game, "UISelect", "AP 3/3", 900);
            Assert.Contains("actors: 2", game.Screen());
            game.PressUntil("EndTurn", "[EndTurn]", 12);
            screen = Do(game, "UISelect", "complete (won)", 900);
            Assert.Contains("Mission Complete", screen);
            Assert.Equal("", game.Errors());
        }
        using (var game = new GameSession())
        {
            StartArcade(game, "Timed");
            game.PressUntil("EndTurn", "[EndTurn]", 12);
            string screen = Do(game, "UISelect", "complete (lost)", 1200);
            Assert.Contains("Mission Failed", screen);
            Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,0) HP 0/6 AP 0/3 dead", screen);
            Assert.Equal("", game.Errors());
        }
    }

    [Fact]
    public void CampaignObjectivesAndWaitGatesCompleteInOrder()
    {
        using var game = new GameSession();
        StartCampaign(game, "Steps02", "Breakout", "step: WaitForInspect", true);
        // Inspect mode, then back; Heavy Shot selected (after the blaster), then fired at the cell ahead.
        Do(game, "pad Info", "step: WaitForHeavyShotSelected");
        game.Run("wait 30", "pad Undo", "wait 30");
        game.PressUntil("pad NextAction", "step: WaitForHeavyShotUsed");
        game.Run("pad SelectAxisY 1", "wait 30");
        string screen = Do(game, "pad SelectWorld", "step: ReachExit");
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,0) HP 6/6 AP 1/3", screen);
        // Bumblebee steps into the exit area (Windblade stands in it); Megatron leaves by the portal.
        screen = Do(game, "pad SelectWorld", "step: SurviveARound");
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,1)", screen);
        // Each survival step counts a round (the enemy's turn included); the step after it starts
        // on the game loop's next pass (the cursor moving).
        EndRound(game);
        Do(game, "pad SelectAxisX 1", "step: SurviveAnotherRound");
        EndRound(game);
        screen = Do(game, "pad SelectAxisX -1", "complete (won)");
        Assert.Contains("Mission Complete", screen);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void EveryScreenOfAMissionShowsItsTexts()
    {
        // Breakout with tutorials on, from character select's Start to the results: every tenth
        // frame's screen shows no text key the localisation sheet lacks.
        using var game = new GameSession();
        ToCharacterSelect(game, "Steps02", "Breakout", true, true);
        void Play(string command, string text, int maxFrames = 1200)
        {
            game.Run(command);
            string screen = game.Screen();
            for (int i = 0; i < maxFrames && !screen.Contains(text); i += 10)
            {
                Assert.DoesNotContain("INVALID KEY", screen);
                game.Run("wait 10");
                screen = game.Screen();
            }
            Assert.Contains(text, screen);
            Assert.DoesNotContain("INVALID KEY", screen);
        }
        Play("pad UISelect", "step: WaitForInspect");
        Play("pad Info", "step: WaitForHeavyShotSelected");
        Play("wait 30", "(inspecting)");
        Play("pad Undo", "actor P_Bumblebee(Clone)\n");
        Play("pad NextAction", "text \"Blaster\"");
        Play("pad NextAction", "step: WaitForHeavyShotUsed");
        Play("pad SelectAxisY 1", "cursor: cell (0,0,1)");
        Play("pad SelectWorld", "step: ReachExit");
        // Heavy Shot again after the shot: the HUD says why it can't be used.
        Play("pad NextAction", "text \"Blaster\"");
        Play("pad NextAction", "Already attacked this turn");
        Play("pad Undo", "text \"Move\"");
        Play("pad SelectWorld", "step: SurviveARound");
        for (int round = 0; round < 2; round++)
        {
            // The end-turn question listens to the keyboard; its first press there only switches prompts.
            for (int i = 0; i < 12 && !game.Screen().Contains("[EndTurn]"); i++)
            {
                Play("EndTurn", "");
                Play("wait 10", "");
            }
            Play("UISelect", "turn: team Computer_1 (AI)");
            Play("wait 1", "turn: team Player_1 (player)");
            Play("pad SelectAxisX " + (round == 0 ? 1 : -1), round == 0 ? "step: SurviveAnotherRound" : "complete (won)");
        }
        Play("wait 1", "\"Next Mission\"  <- selected");
        Assert.Equal("", game.Errors());
    }

    /// <summary>Ends the player's turn and runs frames until the player's next turn.</summary>
    private static void EndRound(GameSession game)
    {
        game.PressUntil("EndTurn", "[EndTurn]", 12);
        Do(game, "UISelect", "turn: team Computer_1 (AI)", 300);
        game.WaitFor("turn: team Player_1 (player)", 1200);
    }

    /// <summary>Gives the player the Cube mode DLC (the platform's answer, before the first frame).</summary>
    private static void OwnCubeMode(GameSession game)
    {
        uint id = (uint)game.TypeOf("Host", "Data").GetMethod("DlcAppId").Invoke(null, new object[] { "CubeMode" });
        ((System.Collections.Generic.HashSet<uint>)game.TypeOf("Stubs", "Steamworks.SteamApps").GetProperty("OwnedDlc").GetValue(null)).Add(id);
    }

    [Fact]
    public void ArcadeCubeOwnedIsWonWhenTheSetEndsLevelAndLostWhenTheUnitFalls()
    {
        using (var game = new GameSession())
        {
            OwnCubeMode(game);
            string screen = StartArcade(game, "Cube");
            Assert.Contains("step: PlayCube (CubeStep)", screen);
            game.Run("pad SelectAxisY 1", "wait 30");
            Do(game, "pad SelectWorld", "HP 0/5 AP 2/2 dead");
            game.PressUntil("EndTurn", "[EndTurn]", 12);
            screen = Do(game, "UISelect", "complete (won)", 900);
            Assert.Contains("Mission Complete", screen);
            Assert.Equal("", game.Errors());
        }
        using (var game = new GameSession())
        {
            OwnCubeMode(game);
            StartArcade(game, "Cube");
            game.PressUntil("EndTurn", "[EndTurn]", 12);
            string screen = Do(game, "UISelect", "complete (lost)", 1200);
            Assert.Contains("Mission Failed", screen);
            Assert.Equal("", game.Errors());
        }
    }

    /// <summary>
    /// Starts the arcade mode of the label twice: the first battle is won by win (it returns the
    /// screen once the battle is won), the second lost by ending the turn (Grimlock defeats
    /// Bumblebee).
    /// </summary>
    private static void WinAndLoseArcade(string mode, string start, System.Func<GameSession, string> win)
    {
        using (var game = new GameSession())
        {
            Assert.Contains(start, StartArcade(game, mode));
            Assert.Contains("Mission Complete", win(game));
            Assert.Equal("", game.Errors());
        }
        using (var game = new GameSession())
        {
            StartArcade(game, mode);
            game.PressUntil("EndTurn", "[EndTurn]", 12);
            string screen = Do(game, "UISelect", "complete (lost)", 1200);
            Assert.Contains("Mission Failed", screen);
            Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,0) HP 0/6 AP 0/3 dead", screen);
            Assert.Equal("", game.Errors());
        }
    }

    /// <summary>How often the battle gave the reward of the name (a MissionReward).</summary>
    private static int Reward(GameSession game, string name)
    {
        int[] rewards = (int[])game.TypeOf("Game", "GM").GetField("missionRewards", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game.Static("GM", "Inst"));
        return rewards[(int)game.Enum("MissionReward", name)];
    }

    [Fact]
    public void ArcadeCaptureTheFlagIsWonByBringingTheFlagHomeAndLostWhenTheUnitFalls()
    {
        // Bumblebee moves onto the Decepticon flag two cells ahead (taking it off the board), then
        // back into the Autobot base one cell ahead of his start: one flag wins.
        WinAndLoseArcade("Capture the Flag", "FlagDecepticon (Brawler) team None cell (0,0,2)", game =>
        {
            game.Run("pad SelectAxisY 1", "wait 30", "pad SelectAxisY 1", "wait 30");
            string screen = Do(game, "pad SelectWorld", "actors: 2");
            Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,2) HP 1/6 AP 2/3", screen);
            game.Run("wait 60", "pad SelectAxisY -1", "wait 30");
            screen = Do(game, "pad SelectWorld", "complete (won)", 900);
            Assert.Equal(1, Reward(game, "CTF_FlagCaptured"));
            return screen;
        });
    }

    [Fact]
    public void ArcadeEnergonCaptureIsWonWhenTheRoundEndsAndLostWhenTheUnitFalls()
    {
        // Bumblebee defeats Grimlock ahead of him, stays beside the ore and ends the turn: the
        // round ends with the ore his.
        WinAndLoseArcade("Energon Capture", "EnergonOre (Brawler) team None cell (1,0,0)", game =>
        {
            game.Run("pad SelectAxisY 1", "wait 30");
            Do(game, "pad SelectWorld", "HP 0/5 AP 2/2 dead");
            game.PressUntil("EndTurn", "[EndTurn]", 12);
            string screen = Do(game, "UISelect", "complete (won)", 900);
            Assert.Equal(1, Reward(game, "Ore_ZoneCaptured"));
            // The results tally the rewards into the points.
            game.WaitFor("text \"Points: 40\"", 600);
            return screen;
        });
    }

    [Fact]
    public void ArcadeHordeSpawnsItsWaveAndEndsWhenTheLastUnitFalls()
    {
        // The first wave (Grimlock) spawns beside Bumblebee; ending the turn, Grimlock defeats him
        // and the horde is over: the game ends a horde only this way, as a completed mission.
        using var game = new GameSession();
        string screen = StartArcade(game, "Horde");
        Assert.Contains("step: Waves (HordeWavesStep)", screen);
        Assert.Contains("P_Grimlock(Clone) (Brawler) team Computer_1 cell (0,0,1) HP 5/5", screen);
        game.PressUntil("EndTurn", "[EndTurn]", 12);
        screen = Do(game, "UISelect", "complete (won)", 1200);
        Assert.Contains("Mission Complete", screen);
        Assert.Contains("P_Bumblebee(Clone) (Scout) team Player_1 cell (0,0,0) HP 0/6 AP 0/3 dead", screen);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void ArcadeIntroTutorialPagesThroughAndTheLastPageStartsTheBattle()
    {
        // Tutorials on and no progress in the mode: the battle waits on the mode's intro.
        using var game = new GameSession();
        string screen = StartArcade(game, "Decepticon Grudge", out _, "text \"Defeat the Decepticons within the round.\"");
        Assert.Contains("step: IntroTutorial (ArcadeIntroTutorialStep)", screen);
        Assert.DoesNotContain("turn: team Player_1", screen);
        Assert.Contains("text \"Next\"", screen);
        // The tabs page forward and back; past the last page the panel closes and play starts.
        screen = Do(game, "pad UITabRight", "text \"Page through with the tabs; the last page starts the battle.\"");
        Assert.Contains("text \"Done\"", screen);
        Do(game, "pad UITabLeft", "text \"Defeat the Decepticons within the round.\"");
        Do(game, "pad UITabRight", "text \"Page through with the tabs; the last page starts the battle.\"");
        screen = Do(game, "pad UITabRight", "turn: team Player_1 (player)");
        Assert.Contains("step: DefeatDecepticons (TeamWipeStep)", screen);
        Assert.DoesNotContain("Page through with the tabs", screen);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void InfiniteStepHoldsTheMissionUntilTheCheckpointContinueSkipsItsGroup()
    {
        using var game = new GameSession();
        // Played through: the cutscene, the checkpoint, then the wait forever holds.
        StartCampaign(game, "Steps03", "Standoff", "step: AwaitOrders (InfiniteStep)");
        string screen = Do(game, "wait 600", "step: AwaitOrders (InfiniteStep)");
        // The group has not ended, so the cutscene's hidden HUD stays hidden.
        Assert.Contains("menu stack (bottom to top): empty", screen);

        // Continued from the checkpoint: the cutscene's skip skips the group, the wait with it.
        game.Boot();
        game.WaitFor("Press any button");
        game.PressUntil("pad UISelect", "Load Game");
        game.Choose("Load Game", "Load Game: choose a slot");
        game.Choose("Slot 1", "Continue");
        game.Choose("Continue", "mission: Steps03");
        screen = game.WaitFor("step: DefeatEnemies (TeamWipeStep)", 900);
        Assert.Contains("menu stack (bottom to top): HUD", screen);
        Assert.Equal("", game.Errors());
    }
}
