/*
 * Forwards every achievement and statistic call to the settable ProgressionManager, so callers
 * need not check whether one is set. With none set, queries answer false and writes do nothing.
 * Core.Update calls Update once a frame, which pumps the manager.
 */
using CS.Platform.Systems.Progression;
using CS.Platform.Systems.User;

namespace CS.Platform
{
    /// <summary>
    /// Achievements and statistics, through the ProgressionManager; until one is set, nothing is
    /// unlocked and changes are dropped.
    /// </summary>
    public static class Progression
    {
        /// <summary>
        /// Set it before progression is used; changes made while it is null are lost, not queued.
        /// </summary>
        public static IProgressionManager ProgressionManager { get; set; }

        public static bool IsAchievementUnlocked(LocalID user, string code)
        {
            // False when there is no manager, so no achievement reads as unlocked.
            return ProgressionManager != null && ProgressionManager.IsAchievementUnlocked(user, code);
        }

        public static void SetAchievement(LocalID user, string code, bool unlocked)
        {
            ProgressionManager?.SetAchievement(user, code, unlocked);
        }

        public static void SetStatistic(LocalID user, string code, int value)
        {
            ProgressionManager?.SetStatistic(user, code, value);
        }

        public static void SetStatistic(LocalID user, string code, float value)
        {
            ProgressionManager?.SetStatistic(user, code, value);
        }

        public static void IncreaseStatistic(LocalID user, string code, int increase)
        {
            ProgressionManager?.IncreaseStatistic(user, code, increase);
        }

        public static void IncreaseStatistic(LocalID user, string code, float increase)
        {
            ProgressionManager?.IncreaseStatistic(user, code, increase);
        }

        public static void IncreaseStatisticMask(LocalID user, string code, int mask)
        {
            ProgressionManager?.IncreaseStatisticMask(user, code, mask);
        }

        /// <summary>
        /// Core.Update runs this after Storage.Update, so a save the manager queues here is handled
        /// by the storage queue on the following frame.
        /// </summary>
        internal static void Update()
        {
            ProgressionManager?.Update();
        }
    }
}
