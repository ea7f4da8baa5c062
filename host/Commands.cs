using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Rewired;

/// <summary>
/// The typed commands, one a line:
///   &lt;Action&gt;             press a RewiredConsts.Action (any case) for one frame, then run that frame
///   &lt;Action&gt; &lt;value&gt;     set an axis action to value for one frame, then run that frame
///   p2 ...               the same for player 2 (Rewired player 1); "pad ..." presses on the gamepad
///                        instead of the keyboard (both prefixes may be combined: "p2 pad UISelect")
///   wait [N]             run N frames (default 1)
///   screen               print what a player would see
///   unplug               unplug the gamepad (Rewired's ControllerDisconnectedEvent), then run a frame
///   quit                 end the run
/// Empty lines and lines starting with '#' do nothing.
/// </summary>
public static class Commands
{
    private static Dictionary<string, int> actions;

    /// <summary>RewiredConsts.Action: constant name -> action id (names compared case-insensitively).</summary>
    public static IReadOnlyDictionary<string, int> Actions
    {
        get
        {
            if (actions == null)
            {
                Dictionary<string, int> found = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (FieldInfo info in typeof(RewiredConsts.Action).GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (info.IsLiteral && info.FieldType == typeof(int))
                    {
                        found[info.Name] = (int)info.GetRawConstantValue();
                    }
                }
                actions = found;
            }
            return actions;
        }
    }

    public static string Execute(HostRunner runner, string line)
    {
        string[] words = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#", StringComparison.Ordinal))
        {
            return string.Empty;
        }
        string verb = words[0].ToLowerInvariant();
        if (verb == "quit" && words.Length == 1)
        {
            runner.RequestQuit();
            return string.Empty;
        }
        if (verb == "screen" && words.Length == 1)
        {
            return runner.Screen();
        }
        if (verb == "unplug" && words.Length == 1)
        {
            ReInput.RaiseControllerDisconnected(ReInput.controllers.Joysticks[0]);
            runner.Frame();
            return string.Empty;
        }
        if (verb == "wait" && words.Length <= 2)
        {
            int count = 1;
            if (words.Length == 2 && (!int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 0))
            {
                return Unknown(line);
            }
            runner.Frames(count);
            return string.Empty;
        }

        int player = 0;
        ControllerType source = ControllerType.Keyboard;
        int index = 0;
        for (; index < words.Length - 1; index++)
        {
            string prefix = words[index].ToLowerInvariant();
            if (prefix == "p2")
            {
                player = 1;
            }
            else if (prefix == "pad")
            {
                source = ControllerType.Joystick;
            }
            else
            {
                break;
            }
        }
        int actionId;
        if (!Actions.TryGetValue(words[index], out actionId) || words.Length - index > 2)
        {
            return Unknown(line);
        }
        if (words.Length - index == 2)
        {
            float value;
            if (!float.TryParse(words[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return Unknown(line);
            }
            InputTable.SetAxis(player, actionId, value, source);
        }
        else
        {
            InputTable.Press(player, actionId, source);
        }
        runner.Frame();
        return string.Empty;
    }

    private static string Unknown(string line)
    {
        return "unknown command: " + line.Trim();
    }
}
