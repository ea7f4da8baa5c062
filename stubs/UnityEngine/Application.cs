// Stand-in for the Unity engine (UnityEngine): Application (paths, quit request, log event).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        // Backing folders; the host may set these before booting (defaults under the OS temp folder).
        public static string DataPathRoot = Path.Combine(Path.GetTempPath(), "game-data");
        public static string PersistentDataPathRoot = Path.Combine(Path.GetTempPath(), "game-persistent");

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static string dataPath
        {
            get { return DataPathRoot; }
        }

        public static string persistentDataPath
        {
            get { return PersistentDataPathRoot; }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(DataPathRoot, "StreamingAssets"); }
        }

        public static bool isPlaying
        {
            get { return true; }
        }

        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            // Unity ends the player later, after the frame; here Quit only sets the engine's flag
            // and raises quitting at once.
            Engine.QuitRequested = true;
            if (quitting != null)
            {
                quitting();
            }
        }

        public static void Quit(int exitCode)
        {
            // The exit code is ignored here, unlike Unity, where a standalone player exits with
            // it.
            Quit();
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (logMessageReceived != null)
            {
                logMessageReceived(condition, stackTrace, type);
            }
        }

        internal static void ResetState()
        {
            logMessageReceived = null;
            quitting = null;
            targetFrameRate = -1;
        }
    }
}
