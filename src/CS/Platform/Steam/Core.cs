using System;
using Steamworks;

namespace CS.Platform.Steam
{
    /// <summary>
    /// Steam as the platform: starts the Steam API and pumps its callbacks each frame.
    /// </summary>
    public class Core : IPlatformCore
    {
        public ulong AppId { get; }

        public Core(ulong appId)
        {
            AppId = appId;
        }

        public bool Initialize()
        {
            return SteamAPI.Init();
        }

        public void Update()
        {
            SteamAPI.RunCallbacks();
        }

        public void Terminate()
        {
            SteamAPI.Shutdown();
        }

        /// <summary>
        /// Inside this namespace "Core" names this class, so the Steam systems reach the
        /// platform's off-thread updates through these.
        /// </summary>
        public static void AddOffThreadUpdate(Action update)
        {
            global::CS.Platform.Core.AddOffThreadUpdate(update);
        }

        public static void RemoveOffThreadUpdate(Action update)
        {
            global::CS.Platform.Core.RemoveOffThreadUpdate(update);
        }
    }
}
