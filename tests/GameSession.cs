using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One player's disk (a fresh temporary folder) and the program started on it through the host,
/// driven by the same typed commands a player uses. The game keeps static state for the life of
/// its process, so each start loads the game's assemblies afresh, as a new process would.
/// </summary>
public sealed class GameSession : IDisposable
{
    public readonly string Folder;
    private Process process;

    public GameSession()
    {
        Folder = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Boot();
    }

    /// <summary>The HostRunner of the running program (dynamic: it lives in that program's load context).</summary>
    public dynamic Host => process.Runner;

    /// <summary>Starts the program (again) on the same disk.</summary>
    public void Boot()
    {
        process?.Unload();
        process = new Process();
        process.Runner = Activator.CreateInstance(process.LoadFromAssemblyName(new AssemblyName("Host")).GetType("HostRunner"), Path.Combine(Folder, "GameData"));
    }

    /// <summary>A static member of a type of the running program, e.g. a stand-in's test switch.</summary>
    public Type TypeOf(string assembly, string type) => process.LoadFromAssemblyName(new AssemblyName(assembly)).GetType(type, true);

    /// <summary>Runs each command line in turn; returns what the last one printed.</summary>
    public string Run(params string[] commands)
    {
        string output = "";
        foreach (string command in commands)
        {
            Assert.False((bool)Host.Quit, "the game quit before: " + command);
            output = Host.Run(command);
        }
        return output;
    }

    public string Screen() => Host.Screen();

    /// <summary>Runs frames until the screen shows text, failing after maxFrames.</summary>
    public string WaitFor(string text, int maxFrames = 900)
    {
        for (int i = 0; i < maxFrames && !(bool)Host.Quit; i += 10)
        {
            string screen = Screen();
            if (screen.Contains(text))
            {
                return screen;
            }
            Host.Frames(10);
        }
        Assert.Fail("never shown: " + text + "\n" + Screen() + "\n" + Errors());
        return null;
    }

    /// <summary>Gives a command (and 10 frames) until the screen shows text; the first press from a new device only switches the prompts.</summary>
    public string PressUntil(string command, string text, int tries = 5)
    {
        for (int i = 0; i < tries && !Screen().Contains(text); i++)
        {
            Run(command, "wait 10");
        }
        return WaitFor(text, 10);
    }

    /// <summary>From a first start: the language menu, then the start menu's buttons.</summary>
    public string ToStartMenu()
    {
        WaitFor("[LanguageMenu]");
        PressUntil("pad UISelect", "Press any button");
        return PressUntil("pad UISelect", "New Game");
    }

    /// <summary>The exceptions the engine caught from the game's code.</summary>
    public string Errors() => string.Join("\n", (System.Collections.Generic.IEnumerable<object>)TypeOf("Stubs", "UnityEngine.Engine").GetField("CaughtExceptions").GetValue(null));

    public void Dispose()
    {
        process.Unload();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>The game's, the stand-ins' and the host's assemblies, loaded apart from every other start.</summary>
    private sealed class Process : AssemblyLoadContext
    {
        public object Runner;

        public Process() : base(isCollectible: true)
        {
        }

        protected override Assembly Load(AssemblyName name)
        {
            string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return name.Name != "Tests" && File.Exists(path) && !name.Name.StartsWith("xunit") ? LoadFromAssemblyPath(path) : null;
        }
    }

    /// <summary>A public static property of one of the game's classes, e.g. Static("SLM", "SaveDataGame") (dynamic: it lives in the running program).</summary>
    public dynamic Static(string type, string property) => TypeOf("Game", type).GetProperty(property, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);

    /// <summary>A value of one of the game's enums, e.g. Enum("DLCID", "CubeMode").</summary>
    public object Enum(string type, string name) => System.Enum.Parse(TypeOf("Game", type), name);

    /// <summary>
    /// Gives the open slot's save the campaign's missions before the one whose asset is named
    /// mission as complete (through the game's save data), so Mission Select offers that mission.
    /// </summary>
    public void CompleteMissionsBefore(string mission)
    {
        dynamic progression = Static("CommonProgressionData", "Inst");
        for (int i = 0; i < (int)progression.MissionCount; i++)
        {
            if (progression.GetMissionDataAtIndex(i).name == mission)
            {
                Static("SLM", "SaveDataGame").TrySetHighestMissionIndex(i - 1);
                return;
            }
        }
        Assert.Fail("no campaign mission " + mission);
    }

    /// <summary>Moves down the open menu until the button showing label is selected, then presses it until the screen shows then.</summary>
    public string Choose(string label, string then)
    {
        PressUntil("pad UISelectAxisY -1", "\"" + label + "\"  <- selected", 12);
        return PressUntil("pad UISelect", then);
    }

    /// <summary>From the start menu's buttons: New Game in a slot, through the autosave notice, to the slot's menu.</summary>
    public string NewGame(string slot)
    {
        Choose("New Game", "New Game: choose a slot");
        Choose(slot, "The game saves automatically.");
        return PressUntil("pad UISelect", "Mission Select");
    }

    /// <summary>After a start: Load Game on the start menu, to its slots.</summary>
    public string LoadGame()
    {
        WaitFor("Press any button");
        PressUntil("pad UISelect", "Load Game");
        return Choose("Load Game", "Load Game: choose a slot");
    }

    /// <summary>In a mission: flicks the stick one cell at a time until the world cursor is on (x, z).</summary>
    public void CursorTo(int x, int z)
    {
        for (int i = 0; i < 24; i++)
        {
            dynamic coord = Static("UIM", "Inst").Cursor.CurrentCoordSelection;
            if ((int)coord.x == x && (int)coord.z == z)
            {
                return;
            }
            Run((int)coord.x != x ? "pad SelectAxisX " + Math.Sign(x - (int)coord.x) : "pad SelectAxisY " + Math.Sign(z - (int)coord.z), "wait 20");
        }
        Assert.Fail("the cursor never reached " + x + "," + z);
    }
}
