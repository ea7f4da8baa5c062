// Stand-in for Steamworks.NET (Steamworks): the app and its DLC; nothing is owned unless a test fills OwnedDlc.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamApps
    {
        /// <summary>Test-only: the app ids the local user owns. Empty by default (unpaid).</summary>
        public static HashSet<uint> OwnedDlc { get; set; } = new HashSet<uint>();

        public static bool BIsDlcInstalled(AppId_t appID)
        {
            return OwnedDlc.Contains(appID.m_AppId);
        }
    }
}
