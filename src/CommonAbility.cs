/*
 * Shared ability tuning: the range for facing enemies in cover, grenade bounce settings, and
 * arrays indexed by StatusChance and ShoveStrength enum values. The getters check only the upper
 * bound, so idx must be non-negative. An index past the end logs an error and returns 0, or a
 * zero-distance Free range.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "CommonAbility", menuName = "RID/Tools/CommonAbility", order = 1)]
public class CommonAbility : CommonBase<CommonAbility>
{
	[HeaderAttribute("Cover")]
	public float faceEnemyInCoverRange = 10f;
	
	[HeaderAttribute("Grenade")]
	[Tooltip("Percent of reduction to bounce height&time")]
	[Range(0,1)]
	public float bounceFactor = 0.65f;
	public BounceData[] bounceDatas;

	[System.Serializable]
	public struct BounceData
	{
		public int maxRange;
		public int bounceNumber;
		public float bounceHeight;
		public float bounceTime;
	}

	[HideInInspector]
	public int[] statusChance;
	[HideInInspector]
	public int[] shoveStrength;
	[HideInInspector]
	public Ability.RangeData[] rangeData;

	public int GetStatusChance(int idx)
	{
		if (idx < statusChance.Length)
		{
			return statusChance[idx];
		}

		Debug.LogError(string.Format("no status chance for {0} set", (StatusChance)idx));
		return 0;
	}

	public int GetShoveDistance(int idx)
	{
		if (idx < shoveStrength.Length)
		{
			return shoveStrength[idx];
		}

		Debug.LogError(string.Format("no shove strength for {0} set", (ShoveStrength)idx));
		return 0;
	}

	public Ability.RangeData GetRangeData(int idx)
	{
		if (idx < rangeData.Length)
		{
			return rangeData[idx];
		}

		Debug.LogError(string.Format("no shove strength for {0} set", (ShoveStrength)idx));
		return new Ability.RangeData()
		{
			distance = 0,
			mode = RangeMode.Free
		};
	}

	/// <summary>
	/// Assumes bounceDatas is sorted by ascending maxRange and has at least one entry. It returns
	/// the first entry whose maxRange ≥ range, and the last entry when range exceeds them all. With
	/// maxRanges 3, 6 and 10, a range of 5 gives the second entry and 12 gives the last.
	/// </summary>
	public BounceData GetBounceDataForRange(int range)
	{
		for (int i = 0; i < bounceDatas.Length; i++)
		{
			if (range <= bounceDatas[i].maxRange)
			{
				return bounceDatas[i];
			}
		}

		return bounceDatas[bounceDatas.Length - 1];
	}
}
