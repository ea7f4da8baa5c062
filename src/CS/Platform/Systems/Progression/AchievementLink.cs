using System;

namespace CS.Platform.Systems.Progression
{
    /// <summary>
    /// Unlocks achievement once statistic reaches target, or, for a mask, once the statistic
    /// holds every bit of target.
    /// </summary>
    [Serializable]
    public class AchievementLink
    {
        public string statistic;
        public string achievement;
        public int target;
        public bool mask;

        public bool IsMet(float value)
        {
            return mask ? ((int)value & target) == target : value >= target;
        }
    }
}
