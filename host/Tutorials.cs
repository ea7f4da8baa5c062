using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Tutorials in their plainest form: the prompts of the auto tutorials a campaign mission can show
// (CommonMission.autoTutorials; AutoTutorials shows one when its condition is met and tutorials
// are on), and the scripted tutorial steps that show or hide the tutorial panel.
public static class Tutorials
{
    // Per auto tutorial: its header and body text keys (22020..22059) and the actions it prompts.
    private static readonly (AutoTutorials.Tutorial tutorial, int header, string title, string body, int[] actions)[] Auto =
    {
        (AutoTutorials.Tutorial.EndTurn, 22020, "End your turn", "When your units are done, end the turn.", new[] { RewiredConsts.Action.EndTurn }),
        (AutoTutorials.Tutorial.ChangeBot, 22022, "Change unit", "This unit is out of AP: switch to another.", new[] { RewiredConsts.Action.PreviousActor, RewiredConsts.Action.NextActor }),
        (AutoTutorials.Tutorial.MovementRange, 22024, "Movement range", "Move further in one go: one AP covers the inner range.", new[] { RewiredConsts.Action.SelectWorld }),
        (AutoTutorials.Tutorial.OneAttack, 22026, "One attack", "Each unit can attack once a turn.", new int[0]),
        (AutoTutorials.Tutorial.UltimatesRequireEnergon, 22028, "Ultimates", "Ultimate abilities cost 50 energon.", new int[0]),
        (AutoTutorials.Tutorial.SpendEnergonOnUltimates, 22030, "Energon full", "Your energon is full: spend it on an ultimate.", new int[0]),
        (AutoTutorials.Tutorial.ReturnToMovementMode, 22032, "Back to moving", "Cancel the ability to move again.", new[] { RewiredConsts.Action.Undo }),
        (AutoTutorials.Tutorial.InspectMode, 22034, "Inspect", "Inspect a unit to see its abilities.", new[] { RewiredConsts.Action.Info }),
        (AutoTutorials.Tutorial.OverwatchDanger, 22036, "Overwatch", "Moving into a watched area draws fire.", new int[0]),
        (AutoTutorials.Tutorial.ReachDestination, 22038, "Destination", "Move a unit into the marked area.", new int[0]),
    };

    public static readonly Dictionary<int, string> Text = MakeText();

    private static Dictionary<int, string> MakeText()
    {
        Dictionary<int, string> text = new Dictionary<int, string>();
        foreach (var auto in Auto)
        {
            text.Add(auto.header, auto.title);
            text.Add(auto.header + 1, auto.body);
        }
        return text;
    }

    // The campaign's auto tutorial prompts; the HUD's tutorial panel as its prefab has it: the
    // prompt template draws the action's icon on an image, and the intro tutorials' page prompts
    // and buttons sit under introPrompts (shown for intro tutorials only).
    public static void Fill(CommonMission commonMission, UIPanel hud)
    {
        UITutorialPanel panel = hud.GetComponentInChildren<UITutorialPanel>(true);
        Build.Add<Image>(Build.Get<UIButtonPrompt>(panel, "buttonTemplate").gameObject);
        Transform intro = Build.Get<GameObject>(panel, "introPrompts").transform;
        foreach (string part in new[] { "previousPromptJoypad", "previousPromptKBM", "nextPromptJoypad", "nextPromptKBM", "prevButton", "nextButton" })
        {
            object value = Build.Get<object>(panel, part);
            (value is GameObject go ? go.transform : ((Component)value).transform).SetParent(intro, false);
        }
        foreach (var auto in Auto)
        {
            Build.Item(commonMission, "autoTutorials", "editorName", auto.tutorial.ToString(), "tutorial", auto.tutorial, "header", new DisplayString(auto.header),
                "prompt", Prompt(auto.header + 1, auto.actions), "gameMode", GameMode.Campaign);
        }
    }

    // A scripted step that shows the tutorial panel with a header, a body and the action it asks for
    // (until a later step hides it).
    public static ShowTutorialStep Show(string name, int headerKey, int bodyKey, params int[] actions)
    {
        return Build.Asset<ShowTutorialStep>(name, "showTutorialPanel", true, "heading", new DisplayString(headerKey), "prompt", Prompt(bodyKey, actions));
    }

    // A scripted step that hides the tutorial panel.
    public static ShowTutorialStep Hide(string name)
    {
        return Build.Asset<ShowTutorialStep>(name, "showTutorialPanel", false, "heading", new DisplayString(-1), "prompt", Prompt(-1));
    }

    private static TutorialPrompt Prompt(int bodyKey, params int[] actions)
    {
        return new TutorialPrompt { body = new DisplayString(bodyKey), actions = new List<int>(actions) };
    }
}
