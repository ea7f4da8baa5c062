/*
 * Builds a plain-text snapshot of what is on screen. Print writes a frame header, then the menu
 * part, then the mission part. The menu part reads UIM's private menu stack through reflection and
 * adds visible top-level panels that are outside the stack. It then walks each panel's hierarchy
 * and prints nested panels, buttons with their labels, and texts. The mission part reads LM's
 * private mission field and prints the game state, the step, the turn, the cursor, the teams and
 * the sorted actors. Accessors that can throw are wrapped in Try, which puts "?" or a given
 * fallback in their place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// What a player would see, as plain text: the open menus (UIM's stack) with their texts and buttons,
/// the selected button, then in a mission the grid (actors, whose turn, the mission step).
/// </summary>
public static class ScreenPrinter
{
    public static string Print()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("screen (frame " + Time.frameCount + ")");
        PrintMenus(sb);
        PrintMission(sb);
        // The trim drops the newline left by the last AppendLine, so the result ends on text.
        return sb.ToString().TrimEnd('\r', '\n');
    }

    // ---- menus ----

    private static void PrintMenus(StringBuilder sb)
    {
        UIM uim = UIM.Inst;
        if (uim == null)
        {
            sb.AppendLine("menus: none yet (the UI manager is not loaded; boot splash)");
        }
        // The value is null when UIM is missing, the field is not found, or it is not a
        // List<UIPanel>. The next line turns that into an empty list, so the loops below need no
        // null checks.
        List<UIPanel> stack = uim != null ? Private<List<UIPanel>>(uim, "menuStack") : null;
        stack = stack ?? new List<UIPanel>();
        if (uim != null)
        {
            sb.AppendLine("menu stack (bottom to top): " + (stack.Count == 0 ? "empty" : string.Join(", ", stack.Select(p => MenuName(uim, p)))));
        }

        // The EventSystem selection is compared first. UIM's SelectedButton is only a fallback,
        // both here and when marking buttons.
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        UIButton selectedButton = uim != null ? uim.SelectedButton : null;

        List<UIPanel> shown = new List<UIPanel>();
        foreach (UIPanel panel in stack)
        {
            if (IsVisible(panel))
            {
                shown.Add(panel);
            }
        }
        // Panels outside the stack that are up too (global confirmation, pop-ups, cutscene panels).
        foreach (UIPanel panel in UnityEngine.Object.FindObjectsOfType<UIPanel>())
        {
            // A panel is added only if some ancestor above it holds no UIPanel. Nested panels are
            // printed by Walk under their root, not twice. A root-level panel has a null parent,
            // so ?. yields null and the panel passes.
            if (!stack.Contains(panel) && IsVisible(panel) && panel.transform.parent?.GetComponentInParent<UIPanel>() == null)
            {
                shown.Add(panel);
            }
        }
        foreach (UIPanel panel in shown)
        {
            sb.AppendLine("[" + MenuName(uim, panel) + "] " + panel.name + " (" + panel.GetType().Name + ")");
            Walk(sb, panel.transform, panel, selected, selectedButton, "  ");
        }
        if (uim != null)
        {
            sb.AppendLine("selected: " + (selected != null ? selected.name : selectedButton != null ? selectedButton.name : "none"));
        }
    }

    private static bool IsVisible(UIPanel panel)
    {
        return panel != null && panel.gameObject.activeInHierarchy && panel.IsShown;
    }

    private static string MenuName(UIM uim, UIPanel panel)
    {
        if (uim != null)
        {
            // The scan checks each UIMenu value below MAX, and the first registered match gives
            // the name.
            for (int i = 0; i < (int)UIMenu.MAX; i++)
            {
                if (uim.TryGetMenuPanel((UIMenu)i, out UIPanel menuPanel) && menuPanel == panel)
                {
                    return ((UIMenu)i).ToString();
                }
            }
        }
        return "panel";
    }

    private static void Walk(StringBuilder sb, Transform t, UIPanel root, GameObject selected, UIButton selectedButton, string indent)
    {
        GameObject go = t.gameObject;
        // An inactive object is skipped together with its whole subtree.
        if (!go.activeInHierarchy)
        {
            return;
        }
        UIPanel panel = go.GetComponent<UIPanel>();
        if (panel != null && panel != root)
        {
            // A nested panel that is not yet initialized is still printed. Only one that is
            // initialized and hidden is left out, with its children.
            if (panel.IsInitialized && !panel.IsShown)
            {
                return;
            }
            sb.AppendLine(indent + "panel " + go.name + " (" + panel.GetType().Name + ")");
        }
        UIButton uiButton = go.GetComponent<UIButton>();
        Button button = go.GetComponent<Button>();
        if (uiButton != null || button != null)
        {
            // For example, the texts "Play" and "Continue" under a button give the label "Play /
            // Continue".
            string label = string.Join(" / ", Texts(go));
            // An object with only a UIButton and no Button counts as interactable.
            bool interactable = button == null || button.IsInteractable();
            bool isSelected = go == selected || (selected == null && uiButton != null && uiButton == selectedButton);
            sb.AppendLine(indent + "button " + go.name + (label.Length > 0 ? " \"" + label + "\"" : "")
                + (interactable ? "" : " (not interactable)") + (isSelected ? "  <- selected" : ""));
            // Returning here keeps the button's child texts out of the output, because they are
            // already in its label.
            return;
        }
        string text = TextOf(go);
        if (text != null)
        {
            sb.AppendLine(indent + "text \"" + text + "\"");
        }
        foreach (Transform child in t)
        {
            // The indent is passed on unchanged, so everything under a panel header prints at one
            // depth.
            Walk(sb, child, root, selected, selectedButton, indent);
        }
    }

    // The active, non-empty texts at go and below.
    private static List<string> Texts(GameObject go)
    {
        List<string> texts = new List<string>();
        foreach (Graphic graphic in go.GetComponentsInChildren<Graphic>())
        {
            string text = TextOf(graphic.gameObject);
            // Repeated strings are dropped, and the first occurrence keeps its place.
            if (text != null && !texts.Contains(text))
            {
                texts.Add(text);
            }
        }
        return texts;
    }

    private static string TextOf(GameObject go)
    {
        TMP_Text tmp = go.GetComponent<TMP_Text>();
        Text legacy = go.GetComponent<Text>();
        // An enabled TMP_Text wins over a legacy Text. If both are disabled, the result is null.
        string text = tmp != null && tmp.enabled ? tmp.text : legacy != null && legacy.enabled ? legacy.text : null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // For example, " Ready\r\nGo " becomes "Ready | Go".
        return text.Trim().Replace("\r", "").Replace("\n", " | ");
    }

    // ---- mission ----

    private static void PrintMission(StringBuilder sb)
    {
        GM gm = GM.Inst;
        // LM.Mission logs an error when there is none, so the field is read directly.
        MissionData mission = LM.Inst != null ? Private<MissionData>(LM.Inst, "mission") : null;
        // Nothing is printed about a mission until both GM and a loaded mission exist.
        if (gm == null || mission == null)
        {
            return;
        }
        // Only IsPlayingLevel is guarded by Try here. The completion and pause flags are read
        // directly.
        string state = Try(() => gm.IsPlayingLevel ? "playing" : "not playing")
            + (gm.IsLevelComplete ? ", complete (" + (gm.MissionSuccess ? "won" : "lost") + ")" : "")
            + (gm.IsPaused ? ", paused" : "");
        sb.AppendLine("mission: " + mission.name + " (scene " + mission.SceneName + "), " + state);
        MissionStep step = gm.CurrentStep;
        sb.AppendLine("step: " + (step != null ? step.name + " (" + step.GetType().Name + ")" + (step.IsComplete ? " complete" : "") : "none")
            + ", steps left " + Try(() => mission.MissionSteps.Count.ToString()));
        string team = Try(() => gm.TryGetCurrentTeam(out TeamData current) ? current.team + (gm.IsAITurn ? " (AI)" : " (player)") : "none");
        string actor = Try(() => gm.TryGetCurrentActor(out Actor current) && current != null ? current.name : "none");
        sb.AppendLine("turn: team " + team + ", actor " + actor + (gm.IsInspecting ? " (inspecting)" : ""));
        // Try also catches a missing UIM or Cursor, so the line shows "?" instead of throwing.
        sb.AppendLine("cursor: " + Try(() => { Vector3Int c = UIM.Inst.Cursor.CurrentCoordSelection; return "cell (" + c.x + "," + c.y + "," + c.z + ")"; }));
        if (gm.ReadOnlyTeams != null)
        {
            sb.AppendLine("teams: " + (gm.ReadOnlyTeams.Count == 0 ? "none" : string.Join(", ", gm.ReadOnlyTeams.Select(t => t.team + " EP " + Try(() => t.TryGetEp(out int ep) ? ep.ToString() : "?")))));
        }
        if (gm.Grid == null)
        {
            return;
        }
        // If GetActors throws, Try returns null, and the ?? turns that into an empty list.
        List<Actor> actors = Try(() => gm.Grid.GetActors(State.Active).ToList(), null) ?? new List<Actor>();
        sb.AppendLine("actors: " + actors.Count);
        // Null actors are removed, then the rest are ordered by the Team value and then by name,
        // ordinally. This keeps the output stable between frames.
        foreach (Actor a in actors.Where(a => a != null).OrderBy(a => (int)a.Team).ThenBy(a => a.name, StringComparer.Ordinal))
        {
            // Reading ActiveState can throw before an actor is placed, which prints " (no state
            // yet)" instead.
            sb.AppendLine("  " + a.name + " (" + a.actorClass + ") team " + a.Team + Try(() => ActorState(a), " (no state yet)"));
        }
    }

    private static string ActorState(Actor a)
    {
        Vector3Int c = a.ActiveState.coord;
        string hp = a.TryGetAttribute(out AtHP atHp) ? " HP " + atHp.HP + "/" + atHp.maxHp : "";
        string ap = a.TryGetAttribute(out AtAP atAp) ? " AP " + atAp.ap + "/" + atAp.maxAp : "";
        // For example, " cell (1,0,4) HP 3/5 AP 2/2". A missing HP or AP attribute is simply left
        // out.
        return " cell (" + c.x + "," + c.y + "," + c.z + ")" + hp + ap + (a.IsAlive() ? "" : " dead");
    }

    // ---- helpers ----

    // A private field's value, for state the game keeps without an accessor.
    private static T Private<T>(object target, string field) where T : class
    {
        // The lookup covers public and non-public instance fields on the runtime type. A missing
        // field, or a value of another type, gives null.
        FieldInfo info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        return info != null ? info.GetValue(target) as T : null;
    }

    private static string Try(Func<string> get)
    {
        // "?" is the fallback shown in place of any value that throws.
        return Try(get, "?");
    }

    // The game's accessors throw on half-set state (e.g. no turn order yet); the screen shows "?" instead.
    private static T Try<T>(Func<T> get, T fallback)
    {
        try
        {
            return get();
        }
        catch (Exception)
        {
            // Every exception is swallowed, so one bad accessor costs one value, not the whole
            // printout.
            return fallback;
        }
    }
}
