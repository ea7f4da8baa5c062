/*
 * Two tests drive a game session with pad commands and check the screen text it reports. One picks
 * French on the first run's language menu, then restarts and checks that the menu is skipped and
 * the French texts stay. The other selects Exit and checks the host's quit flag.
 */
using Xunit;

/// <summary>The start: boot, sign-in, the first run's language choice, the start menu and quitting.</summary>
public class StartTests
{
    [Fact]
    public void FirstRunPicksALanguageThenReachesTheStartMenuAndTheChoiceIsSaved()
    {
        using var game = new GameSession();
        Assert.Contains("\"English\"", game.WaitFor("[LanguageMenu]"));
        // PressUntil repeats the press until Français shows as selected.
        game.PressUntil("pad UISelectAxisY -1", "\"Français\"  <- selected");
        game.PressUntil("pad UISelect", "Appuyez sur un bouton");
        string screen = game.PressUntil("pad UISelect", "Nouvelle partie");
        Assert.Contains("[StartMenu]", screen);
        Assert.Contains("Nouvelle partie\"  <- selected", screen);

        // The restart reuses the same session folder, so the saved language choice decides what
        // shows.
        game.Boot();
        screen = game.WaitFor("Appuyez sur un bouton");
        Assert.DoesNotContain("[LanguageMenu]", screen);
        Assert.Contains("Nouvelle partie", game.PressUntil("pad UISelect", "Nouvelle partie"));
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
