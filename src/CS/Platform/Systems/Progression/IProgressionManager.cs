using CS.Platform.Systems.User;

namespace CS.Platform.Systems.Progression
{
    /// <summary>
    /// Achievements and statistics per local user.
    /// </summary>
    public interface IProgressionManager
    {
        bool IsAchievementUnlocked(LocalID user, string code);
        void SetAchievement(LocalID user, string code, bool unlocked);
        void SetStatistic(LocalID user, string code, int value);
        void SetStatistic(LocalID user, string code, float value);
        void IncreaseStatistic(LocalID user, string code, int increase);
        void IncreaseStatistic(LocalID user, string code, float increase);
        /// <summary>
        /// Sets the bits of mask in an int statistic.
        /// </summary>
        void IncreaseStatisticMask(LocalID user, string code, int mask);
        void Update();
    }
}
