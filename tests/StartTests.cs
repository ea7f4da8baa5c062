using Xunit;

/// <summary>The start: boot, sign-in, the first run's language choice, the start menu and quitting.</summary>
public class StartTests
{
    [Fact]
    public void FirstRunPicksALanguageThenReachesTheStartMenuAndTheChoiceIsSaved()
    {
        using var game = new GameSession();
        Assert.Contains("\"Français\"", game.WaitFor("[LanguageMenu]"));
        string screen = game.ToStartMenu();
        Assert.Contains("[StartMenu]", screen);
        Assert.Contains("New Game\"  <- selected", screen);

        game.Boot();
        screen = game.WaitFor("Press any button");
        Assert.DoesNotContain("[LanguageMenu]", screen);
        Assert.Contains("New Game", game.PressUntil("pad UISelect", "New Game"));
        Assert.Equal("", game.Errors());
    }

    [Fact]
    public void ExitEndsTheProgram()
    {
        using var game = new GameSession();
        game.ToStartMenu();
        game.PressUntil("pad UISelectAxisY -1", "Exit\"  <- selected");
        game.Run("pad UISelect", "wait 2");
        Assert.True((bool)game.Host.Quit);
    }
}
