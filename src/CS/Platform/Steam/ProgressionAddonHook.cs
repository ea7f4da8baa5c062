/*
 * Mirrors progression changes into Steam user stats. MultiUserProgression calls these methods for
 * each change. Each method looks up the game's code in a name dictionary, sets or clears the
 * matching Steam value, and then asks Steam to store the stats.
 */
using System.Collections.Generic;
using CS.Platform.Systems.Progression;
using CS.Platform.Systems.User;
using Steamworks;

namespace CS.Platform.Steam
{
    /// <summary>
    /// Passes achievement and statistic changes on to Steam's user stats, under the Steam names
    /// the dictionaries give for the game's codes; codes without a Steam name are not passed.
    /// </summary>
    public class ProgressionAddonHook : IProgressionAddon
    {
        private readonly IDictionary<string, string> _achievements;
        private readonly IDictionary<string, string> _statistics;

        public ProgressionAddonHook(IDictionary<string, string> achievements, IDictionary<string, string> statistics)
        {
            _achievements = achievements;
            _statistics = statistics;
            // Asks Steam for the current stats once, when the hook is created, before any change
            // is passed on.
            SteamUserStats.RequestCurrentStats();
        }

        public void AchievementChanged(LocalID user, string code, bool unlocked)
        {
            // A code with no Steam name is skipped without an error, and nothing is stored.
            if (_achievements.TryGetValue(code, out string name))
            {
                if (unlocked)
                {
                    SteamUserStats.SetAchievement(name);
                }
                else
                {
                    SteamUserStats.ClearAchievement(name);
                }
                // Stats are stored after every single change rather than in batches.
                SteamUserStats.StoreStats();
            }
        }

        public void StatisticChanged(LocalID user, string code, int value)
        {
            if (_statistics.TryGetValue(code, out string name))
            {
                // The int and float overloads share the statistics dictionary; the type of the
                // value picks which SetStat overload Steam receives.
                SteamUserStats.SetStat(name, value);
                SteamUserStats.StoreStats();
            }
        }

        public void StatisticChanged(LocalID user, string code, float value)
        {
            if (_statistics.TryGetValue(code, out string name))
            {
                SteamUserStats.SetStat(name, value);
                SteamUserStats.StoreStats();
            }
        }
    }
}
