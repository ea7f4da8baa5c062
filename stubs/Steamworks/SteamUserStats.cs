// Stand-in for Steamworks.NET (Steamworks): stats and achievements, kept in memory.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUserStats
    {
        private static readonly HashSet<string> achievements = new HashSet<string>();
        private static readonly Dictionary<string, int> intStats = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> floatStats = new Dictionary<string, float>();

        public static bool RequestCurrentStats()
        {
            SteamAPI.Post(new UserStatsReceived_t { m_eResult = EResult.k_EResultOK, m_steamIDUser = SteamUser.GetSteamID() });
            return true;
        }

        public static bool StoreStats()
        {
            SteamAPI.Post(new UserStatsStored_t { m_eResult = EResult.k_EResultOK });
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            achievements.Add(pchName);
            return true;
        }

        public static bool ClearAchievement(string pchName)
        {
            achievements.Remove(pchName);
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = achievements.Contains(pchName);
            return true;
        }

        public static bool GetStat(string pchName, out int pData)
        {
            intStats.TryGetValue(pchName, out pData);
            return true;
        }

        public static bool GetStat(string pchName, out float pData)
        {
            floatStats.TryGetValue(pchName, out pData);
            return true;
        }

        public static bool SetStat(string pchName, int nData)
        {
            intStats[pchName] = nData;
            return true;
        }

        public static bool SetStat(string pchName, float fData)
        {
            floatStats[pchName] = fData;
            return true;
        }
    }
}
