namespace CS.Platform.Systems.Progression
{
    /// <summary>
    /// The Steam names of the statistics.
    /// </summary>
    public class StatisticInformation : PlatformNameInformation
    {
    }
}
