/*
 * Watches statistic changes and, for each link whose statistic matches the changed code and whose
 * condition the new value meets, unlocks the link's achievement for that user unless it is already
 * unlocked; achievement changes are ignored.
 */
using System.Collections.Generic;
using CS.Platform.Systems.User;

namespace CS.Platform.Systems.Progression
{
    /// <summary>
    /// Unlocks the linked achievements when a statistic changes.
    /// </summary>
    public class ProgressionLinkAddon : IProgressionAddon
    {
        private readonly IList<AchievementLink> _links;

        public ProgressionLinkAddon(IList<AchievementLink> links)
        {
            _links = links;
        }

        public void AchievementChanged(LocalID user, string code, bool unlocked)
        {
        }

        public void StatisticChanged(LocalID user, string code, int value)
        {
            // Integer values go through the float overload, so links are checked the same way for
            // both kinds of value.
            StatisticChanged(user, code, (float)value);
        }

        public void StatisticChanged(LocalID user, string code, float value)
        {
            foreach (AchievementLink link in _links)
            {
                if (link.statistic == code && link.IsMet(value) && !CS.Platform.Progression.IsAchievementUnlocked(user, link.achievement))
                {
                    CS.Platform.Progression.SetAchievement(user, link.achievement, true);
                }
            }
        }
    }
}
