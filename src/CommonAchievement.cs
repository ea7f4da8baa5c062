/*
 * Keeps per-achievement localisation data (icon, name and description keys) in step with the
 * string constants declared on AchievementInformation. Rebuild, an inspector button from
 * NaughtyAttributes, drops entries whose code no longer exists and appends placeholders for new
 * codes. Initialise builds the code-to-data dictionary that TryGetAchievementData reads, so
 * lookups before it runs find nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NaughtyAttributes;
using UnityEngine;

[CreateAssetMenu(fileName = "CommonAchievement", menuName = "RID/Tools/Common Achievement", order = 1)]
public class CommonAchievement : CommonBase<CommonAchievement>
{
    public List<AchievementLocData> AchievementLocData {get {return achievementLocData;} }
    
    [SerializeField]
    private List<AchievementLocData> achievementLocData = new List<AchievementLocData>();
    private Dictionary<string, AchievementLocData> achievementLocDict = new Dictionary<string, AchievementLocData>();

    [SerializeField] private Sprite missingIcon;

    [Button("Rebuild")]
    private void Rebuild()
    {
        // Reads the public static fields; GetRawConstantValue throws InvalidOperationException for
        // a static field that is not const, and a non-string constant becomes null through "as".
        List<string> sourceAchievementIds = typeof(AchievementInformation).GetFields(BindingFlags.Static | BindingFlags.Public).Select(x => x.GetRawConstantValue() as string).ToList();

        // Iterating backwards lets RemoveAt run without shifting entries not yet visited.
        for (int i = achievementLocData.Count - 1; i >= 0; i--)
        {
            AchievementLocData existing = achievementLocData[i];
            if (!sourceAchievementIds.Contains(existing.achCode))
            {
                achievementLocData.RemoveAt(i);
                Util.ConditionalDebugLog(existing.achCode + " not found in current Achievement list! Removing!");
                continue;
            }
        }

        foreach (string sourceAchievementId in sourceAchievementIds)
        {
            bool alreadyContains = false;

            foreach (AchievementLocData existing in achievementLocData)
            {
                if (existing.achCode == sourceAchievementId)
                {
                    alreadyContains = true;
                    break;
                }
            }

            if (!alreadyContains)
            {
                // Keys of -1 and the missingIcon sprite mark the entry as a placeholder to fill
                // in.
                achievementLocData.Add(new AchievementLocData()
                {
                    achCode = sourceAchievementId,
                    icon = missingIcon ?? null,
                    nameKey = -1,
                    descKey = -1
                });
            }
        }
    }

	protected override void Initialise()
	{
        achievementLocDict.Clear();

	    foreach (var ald in achievementLocData)
	    {
	        // When codes are duplicated, the first entry in the list wins.
	        if(!achievementLocDict.ContainsKey(ald.achCode))
	        	achievementLocDict.Add(ald.achCode, ald);
	    }
	}

    public bool TryGetAchievementData(string achCode, out AchievementLocData achLocData)
	{
		return achievementLocDict.TryGetValue(achCode, out achLocData);
	}
}
