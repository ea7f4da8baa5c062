using CS.Platform.Systems.User;

namespace CS.Platform.Systems.Progression
{
    /// <summary>
    /// Told of every change the progression manager makes. Registered with Core.AddAddon.
    /// </summary>
    public interface IProgressionAddon
    {
        void AchievementChanged(LocalID user, string code, bool unlocked);
        void StatisticChanged(LocalID user, string code, int value);
        void StatisticChanged(LocalID user, string code, float value);
    }
}
