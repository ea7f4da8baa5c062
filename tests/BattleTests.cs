using System;
using System.Reflection;
using Xunit;

/// <summary>
/// The campaign mission from the start menu, played as a player does: the cursor and its move
/// preview, moving, selecting units, attacks, the class ability, ending the turn and the ultimate,
/// inspecting, the friendly-fire warning, the camera, and the pause menu.
/// </summary>
public class BattleTests
{
    /// <summary>From a first start: New Game in slot 1, Mission Select, Act I, the mission, then Start on character select.</summary>
    private static GameSession ToMission()
    {
        GameSession game = new GameSession();
        game.ToStartMenu();
        for (int i = 0; i < 6; i++)
        {
            game.Run("pad UISelect", "wait 60");
        }
        // The mission loads, the turn banner plays, then the player's turn waits for input.
        game.Run("pad UISelect", "wait 300");
        string screen = game.Screen();
        Assert.Contains("P_Megatron1(Clone) (Commander) team Computer_1 cell (2,0,4) HP 6/6 AP 2/2", screen);
        Assert.Contains("turn: team Player_1 (player), actor P_Bumblebee(Clone)", screen);
        return game;
    }

    private static dynamic Uim(GameSession game) => game.Static("UIM", "Inst");

    /// <summary>The cell under the world cursor (the screen doesn't print it).</summary>
    private static (int x, int z) Cursor(GameSession game)
    {
        dynamic coord = Uim(game).Cursor.CurrentCoordSelection;
        return ((int)coord.x, (int)coord.z);
    }

    /// <summary>An actor's line on the screen, e.g. "P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,1) HP 6/6 AP 3/3".</summary>
    private static string Line(string screen, string actor)
    {
        int start = screen.IndexOf("  " + actor + "(Clone)", StringComparison.Ordinal);
        Assert.True(start >= 0, actor + " is not on the screen:\n" + screen);
        int end = screen.IndexOf('\n', start);
        return screen.Substring(start + 2, (end < 0 ? screen.Length : end) - start - 2).TrimEnd('\r');
    }

    /// <summary>Makes Windblade the current unit, picks her class ability Wide Blast and puts the cursor on (x, z).</summary>
    private static void AimWideBlast(GameSession game, int x, int z)
    {
        game.Run("pad NextActor", "wait 60");
        game.PressUntil("pad NextAction", "text \"Wide Blast\"");
        game.CursorTo(x, z);
    }

    /// <summary>Uses the chosen move or attack on the cell under the cursor; returns the screen once it has played (120 frames).</summary>
    private static string Fire(GameSession game)
    {
        game.Run("pad SelectWorld", "wait 120");
        return game.Screen();
    }

    private static object Private(object target, string field)
    {
        return target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    [Fact]
    public void TheCursorPreviewsAMoveWithItsApCostAndTheUnitMovesThere()
    {
        using GameSession game = ToMission();
        Assert.Equal((1, 1), Cursor(game));
        dynamic apCost = Private(Uim(game).UIContextSensitiveInput, "apCounter");

        game.CursorTo(1, 2);
        Assert.Contains("text \"Move\"", game.Screen());
        Assert.Equal(1, (int)apCost.MaxValue);
        // Bumblebee moves 3 cells for the first AP and 2 more for the second.
        game.CursorTo(1, 5);
        Assert.Contains("text \"Move\"", game.Screen());
        Assert.Equal(2, (int)apCost.MaxValue);

        game.Run("pad SelectWorld");
        game.WaitFor("P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,5) HP 6/6 AP 1/3");
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void NextAndPreviousActorCycleTheUnitsAndSelectingOneMakesItCurrent()
    {
        using GameSession game = ToMission();
        game.Run("pad NextActor", "wait 60");
        Assert.Contains("actor P_Windblade(Clone)", game.Screen());
        game.Run("pad PreviousActor", "wait 60");
        Assert.Contains("actor P_Bumblebee(Clone)", game.Screen());

        game.CursorTo(3, 1);
        Assert.Contains("text \"Windblade\"", game.Screen());
        game.Run("pad SelectWorld", "wait 60");
        string screen = game.Screen();
        Assert.Contains("actor P_Windblade(Clone)", screen);
        Assert.EndsWith("AP 3/3", Line(screen, "P_Windblade"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void TheBasicAttackAndTheClassAbilityDealTheirDamageForTheirAp()
    {
        using GameSession game = ToMission();
        // Bumblebee's Blaster: 2 damage for 1 AP, on the enemy under the cursor in move mode.
        game.CursorTo(2, 4);
        Assert.Contains("text \"Blaster\"", game.Screen());
        string screen = Fire(game);
        Assert.EndsWith("cell (2,0,4) HP 4/6 AP 2/2", Line(screen, "P_Megatron1"));
        Assert.EndsWith("HP 6/6 AP 2/3", Line(screen, "P_Bumblebee"));

        // Windblade's class ability Wide Blast: 2 damage for 2 AP.
        AimWideBlast(game, 2, 4);
        screen = Fire(game);
        Assert.EndsWith("cell (2,0,4) HP 2/6 AP 2/2", Line(screen, "P_Megatron1"));
        Assert.EndsWith("HP 7/7 AP 1/3", Line(screen, "P_Windblade"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void EndingTheTurnAsksThenTurnsLeftoverApIntoEnergonThatPaysForTheUltimate()
    {
        using GameSession game = ToMission();
        game.Run("pad EndTurn");
        Assert.Contains("Some units still have AP. End the turn?", game.WaitFor("[EndTurn]"));
        // The dialog answers keyboard keys: Back keeps the turn.
        game.Run("wait 30");
        for (int i = 0; i < 5 && game.Screen().Contains("[EndTurn]"); i++)
        {
            game.Run("UIBack", "wait 10");
        }
        string screen = game.Screen();
        Assert.DoesNotContain("[EndTurn]", screen);
        Assert.Contains("turn: team Player_1 (player)", screen);
        Assert.Contains("Player_1 EP 0", screen);

        // The first press from the gamepad after the keyboard only switches the prompts.
        game.PressUntil("pad EndTurn", "[EndTurn]");
        game.Run("wait 30");
        for (int i = 0; i < 5 && game.Screen().Contains("[EndTurn]"); i++)
        {
            game.Run("UISelect", "wait 10");
        }
        // 3 AP left on each unit: 30 energon each.
        screen = game.WaitFor("turn: team Computer_1 (AI)");
        Assert.Contains("Player_1 EP 60", screen);
        Assert.EndsWith("AP 0/3", Line(screen, "P_Bumblebee"));

        screen = game.WaitFor("turn: team Player_1 (player), actor P_Bumblebee(Clone)", 1800);
        game.WaitFor(Line(screen, "P_Bumblebee").Replace("AP 0/3", "AP 3/3"));
        // Energon Barrage: 4 damage, half the energon bar (50) and 1 AP.
        game.PressUntil("pad AbilitySelect3", "text \"Energon Barrage\"");
        string megatron = Line(game.Screen(), "P_Megatron1");
        int cell = megatron.IndexOf("cell (", StringComparison.Ordinal) + 6;
        string[] xyz = megatron.Substring(cell, megatron.IndexOf(')', cell) - cell).Split(',');
        int hp = int.Parse(megatron.Substring(megatron.IndexOf(" HP ", StringComparison.Ordinal) + 4).Split('/')[0]);
        game.CursorTo(int.Parse(xyz[0]), int.Parse(xyz[2]));
        screen = Fire(game);
        Assert.Contains("Player_1 EP 10", screen);
        Assert.EndsWith("AP 2/3", Line(screen, "P_Bumblebee"));
        Assert.Contains(" HP " + Math.Max(hp - 4, 0) + "/6", Line(screen, "P_Megatron1"));
    }

    [Fact]
    public void TheEndTurnQuestionAnswersThePadOnTheSelectedButton()
    {
        using GameSession game = ToMission();
        // The stick moves to Cancel and UISelect presses it: the turn goes on.
        game.PressUntil("pad EndTurn", "[EndTurn]");
        game.Run("wait 30");
        game.PressUntil("pad UISelectAxisX 1", "\"Cancel\"  <- selected");
        game.Run("pad UISelect", "wait 30");
        string screen = game.Screen();
        Assert.DoesNotContain("[EndTurn]", screen);
        Assert.Contains("turn: team Player_1 (player)", screen);

        // Confirm, selected as the question opens: the turn ends.
        game.PressUntil("pad EndTurn", "[EndTurn]");
        game.Run("wait 30", "pad UISelect");
        Assert.Contains("Player_1 EP 60", game.WaitFor("turn: team Computer_1 (AI)"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void InfoInspectsTheUnitUnderTheCursorAndUndoEndsIt()
    {
        using GameSession game = ToMission();
        game.CursorTo(2, 4);
        game.Run("pad Info", "wait 30");
        string screen = game.Screen();
        Assert.Contains("(inspecting)", screen);
        Assert.Contains("text \"Megatron\"", screen);
        Assert.Contains("text \"Inspecting\"", screen);

        game.Run("pad Undo", "wait 30");
        screen = game.Screen();
        Assert.DoesNotContain("(inspecting)", screen);
        Assert.Contains("turn: team Player_1 (player), actor P_Bumblebee(Clone)", screen);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void AnAreaAttackThatWouldHitAFriendAsksFirst()
    {
        using GameSession game = ToMission();
        // Windblade's Wide Blast (radius 1) on the empty cell beside Bumblebee.
        AimWideBlast(game, 2, 1);
        game.Run("pad SelectWorld");
        string warning = game.WaitFor("[Confirm]");
        Assert.Contains("Are you sure?", warning);
        Assert.Contains("This attack will hit a friendly unit.", warning);
        game.Run("wait 30", "pad UIBack", "wait 30");
        string screen = game.Screen();
        Assert.DoesNotContain("[Confirm]", screen);
        Assert.EndsWith("HP 6/6 AP 3/3", Line(screen, "P_Bumblebee"));
        Assert.EndsWith("HP 7/7 AP 3/3", Line(screen, "P_Windblade"));

        game.Run("pad SelectWorld");
        game.WaitFor("[Confirm]");
        game.Run("wait 30", "pad UISelect", "wait 120");
        screen = game.Screen();
        Assert.EndsWith("HP 4/6 AP 3/3", Line(screen, "P_Bumblebee"));
        Assert.EndsWith("HP 7/7 AP 1/3", Line(screen, "P_Windblade"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void TheCameraPansRotatesZoomsAndResets()
    {
        using GameSession game = ToMission();
        dynamic camera = game.Static("CamM", "Inst").GetCamTransform();
        dynamic rig = camera.parent;
        Func<float> distance = () => (float)(camera.position - rig.position).magnitude;
        float x = rig.position.x, start = distance();

        for (int i = 0; i < 10; i++)
        {
            game.Run("pad SelectAxisX 1");
        }
        game.Run("wait 30");
        Assert.True(rig.position.x > x + 0.5f, "pan: " + rig.position);

        game.Run("pad CameraAxisX 1", "pad CameraAxisX 1", "pad CameraAxisX 1", "wait 30");
        float angle = rig.eulerAngles.y;
        Assert.InRange(angle, 5f, 30f);
        // The mouse (CameraAxisMouseX, 25) turns the camera while EnableMouseRotate (28) is held: both
        // in one frame, through the input table the host fills.
        Type input = game.TypeOf("Stubs", "Rewired.InputTable");
        object mouse = System.Enum.Parse(game.TypeOf("Stubs", "Rewired.ControllerType"), "Mouse");
        for (int i = 0; i < 3; i++)
        {
            input.GetMethod("Press", new[] { typeof(int), typeof(int), mouse.GetType() }).Invoke(null, new object[] { 0, 28, mouse });
            input.GetMethod("SetAxis", new[] { typeof(int), typeof(int), typeof(float), mouse.GetType() }).Invoke(null, new object[] { 0, 25, 5f, mouse });
            game.Host.Frame();
        }
        game.Run("wait 30");
        Assert.True(rig.eulerAngles.y > angle + 1f, "mouse rotate: " + rig.eulerAngles.y + " after " + angle);

        for (int i = 0; i < 30; i++)
        {
            game.Run("pad CameraAxisY 1");
        }
        game.Run("wait 60");
        Assert.True(distance() < start - 2f, "zoom: " + distance() + " from " + start);

        game.Run("pad ResetCam", "wait 60");
        float yaw = rig.eulerAngles.y;
        Assert.True(yaw < 0.01f || yaw > 359.99f, "reset rotation: " + yaw);
        // Reset zooms to the default (0.75 of the way from the near point, 3 up and 3 back, to the far one, 9 up and 9 back).
        Assert.InRange(distance(), 7.5f * MathF.Sqrt(2) - 0.05f, 7.5f * MathF.Sqrt(2) + 0.05f);

        // A timed turn (a mission's camera rotation step) cut short by another gives the camera
        // back to the player once the second ends.
        Type gameCamType = game.TypeOf("Game", "GameCam");
        object[] found = { game.Enum("CamM+CamMode", "Game"), null };
        game.TypeOf("Game", "CamM").GetMethod("TryGetCamera").MakeGenericMethod(gameCamType).Invoke(null, found);
        dynamic gameCam = found[1];
        gameCam.SetCameraRotation(45f, 1f);
        game.Run("wait 10");
        gameCam.SetCameraRotation(90f, 1f);
        game.Run("wait 90");
        Assert.InRange((float)rig.eulerAngles.y, 89.9f, 90.1f);
        Assert.True((bool)gameCam.AllowCameraLerpedMovement && (bool)gameCam.AllowUserCameraRotation);
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void ThePauseMenuRestartsTheMissionAndQuitsToTheStartMenu()
    {
        using GameSession game = ToMission();
        game.CursorTo(1, 2);
        Assert.Contains("cell (1,0,2) HP 6/6 AP 2/3", Fire(game));

        game.Run("pad Pause");
        string screen = game.WaitFor("[PauseMenu]");
        Assert.Contains(", paused", screen);
        game.PressUntil("pad UISelectAxisY -1", "\"Restart\"  <- selected");
        game.Run("pad UISelect");
        game.WaitFor("P_Bumblebee(Clone) (Scout) team Player_1 cell (1,0,1) HP 6/6 AP 3/3", 900);
        game.Run("wait 300");
        screen = game.Screen();
        Assert.Contains("turn: team Player_1 (player), actor P_Bumblebee(Clone)", screen);
        Assert.DoesNotContain("paused", screen);
        Assert.DoesNotContain("[PauseMenu]", screen);

        game.Run("pad Pause");
        game.WaitFor("[PauseMenu]");
        game.PressUntil("pad UISelectAxisY -1", "\"Quit\"  <- selected");
        game.Run("pad UISelect");
        screen = game.WaitFor("[StartMenu]", 900);
        Assert.DoesNotContain("mission:", screen);
        Assert.Equal("", game.Errors());
    }
}
