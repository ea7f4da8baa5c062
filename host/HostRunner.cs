using System.IO;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Boots the game the way the engine would: a data folder, the scene builders, the boot scene; then
/// runs frames and typed commands (see Commands). Program and the tests both drive the game through it.
/// </summary>
public class HostRunner
{
    private bool quitCommand;

    /// <summary>Boots with the data folder "GameData" under the current directory (saves go to "Saves" beside it).</summary>
    public HostRunner()
        : this(null)
    {
    }

    /// <summary>
    /// Boots with dataFolder as Application.dataPath (null: "GameData" under the current directory).
    /// Saves land in "Saves" beside it (CPM takes the parent of dataPath). No frame runs yet.
    /// </summary>
    public HostRunner(string dataFolder)
    {
        if (string.IsNullOrEmpty(dataFolder))
        {
            dataFolder = Path.Combine(Directory.GetCurrentDirectory(), "GameData");
        }
        DataFolder = Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Engine.Reset();
        // Drops input left over from an earlier boot in this process (pressed, released, axes).
        InputTable.EndFrame();
        InputTable.EndFrame();
        Application.DataPathRoot = DataFolder;
        // The platform's cloud copy of the saves sits beside them, so one data folder is one player's disk.
        Steamworks.SteamRemoteStorage.Folder = Path.Combine(Path.GetDirectoryName(DataFolder), "SteamCloud");
        Scenes.Register();
        SceneManager.LoadScene(Scenes.Boot);
    }

    public string DataFolder { get; }

    /// <summary>True once the game asked to quit (Application.Quit) or a "quit" command ran.</summary>
    public bool Quit
    {
        get { return Engine.QuitRequested || quitCommand; }
    }

    /// <summary>One engine frame with the input set so far; then the input table moves to the next frame.</summary>
    public void Frame()
    {
        Engine.Frame();
        InputTable.EndFrame();
    }

    /// <summary>Runs up to count frames; stops early when the game quits.</summary>
    public void Frames(int count)
    {
        for (int i = 0; i < count && !Engine.QuitRequested; i++)
        {
            Frame();
        }
    }

    /// <summary>Executes one command line (see Commands) and returns what it printed ("" for none).</summary>
    public string Run(string command)
    {
        return Commands.Execute(this, command);
    }

    /// <summary>What a player would see now, as text.</summary>
    public string Screen()
    {
        return ScreenPrinter.Print();
    }

    internal void RequestQuit()
    {
        quitCommand = true;
    }
}
