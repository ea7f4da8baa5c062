namespace CS.Platform.Systems.Progression
{
    /// <summary>
    /// The Steam names of the achievements.
    /// </summary>
    public class AchievementInformation : PlatformNameInformation
    {
    }
}
