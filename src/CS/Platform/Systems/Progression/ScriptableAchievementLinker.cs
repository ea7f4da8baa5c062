using System.Collections.Generic;
using UnityEngine;

namespace CS.Platform.Systems.Progression
{
    /// <summary>
    /// The achievements that unlock from statistics, as data.
    /// </summary>
    public class ScriptableAchievementLinker : ScriptableObject
    {
        [SerializeField]
        private List<AchievementLink> _links = new List<AchievementLink>();

        public IList<AchievementLink> Link
        {
            get { return _links; }
        }
    }
}
