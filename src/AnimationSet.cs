/*
 * Animation set asset that maps AnimClip ids to AnimationInfo and picks idle animations by
 * weighted chance. The serialized rawAnimSet list must be turned into a dictionary by
 * PopulateAnimDictionary before TryGetAnimationInfo can look anything up. OnValidate sets the
 * Inspector labels, recomputes the passive and active weight totals, and validates every non-null
 * AnimationInfo. The idle pickers depend on those totals.
 */
using System.Collections.Generic;
using UnityEngine;
using RoboRyanTron.SearchableEnum;

[CreateAssetMenu(fileName = "New Animation Set", menuName = "RID/Animation/Animation Set", order = 0)]
public partial class AnimationSet : ScriptableObject
{
	[System.Serializable]
	public class AnimationIdInfo
	{
		//We have to do this in most cases because unity doesn't serialize dictionaries
		[HideInInspector] public string editorName;
		[SearchableEnum] public AnimClip animId;
		public AnimationInfo info;
	}

	[SerializeField] private List<AnimationIdInfo> rawAnimSet = new List<AnimationIdInfo>();

	public float incidentalIdleChance = 10f;

	[System.Serializable]
	public class AnimChance
	{
		[HideInInspector] public string editorName;
		[SearchableEnum] public AnimClip animId;
		public float chance;
	}

	[SerializeField] private List<AnimChance> passiveIdles = new List<AnimChance>();
	[SerializeField] private List<AnimChance> activeIdles = new List<AnimChance>();

	[SerializeField] float coverLeanTime = 0.8f;
	public float CoverLeanTime => coverLeanTime;

	/// <summary>
	/// Stays null until PopulateAnimDictionary runs.
	/// </summary>
	Dictionary<AnimClip, AnimationInfo> animDictionary;

	public void PopulateAnimDictionary()
	{
		animDictionary = new Dictionary<AnimClip, AnimationInfo>();
		foreach (AnimationIdInfo animIdInfo in rawAnimSet)
		{
			// For a duplicate id the first entry is kept, and each later one only logs an error.
			if (animDictionary.ContainsKey(animIdInfo.animId))
			{
				Debug.LogError($"Animation Set {name} has multiple {animIdInfo.animId} Animation Keys", this);
				continue;
			}
			animDictionary.Add(animIdInfo.animId, animIdInfo.info);
		}
	}

	public AnimationInfo[] GetAllAnimationInfos()
	{
		var result = new List<AnimationInfo>();
		foreach (var animIdInfo in rawAnimSet)
		{
			if (animIdInfo == null)
				Debug.LogError($"{name} has a null Animation Info", this);
			result.Add(animIdInfo.info);
		}
		return result.ToArray();
	}

	public bool TryGetAnimationInfo(AnimClip anim, out AnimationInfo info)
	{
		return animDictionary.TryGetValue(anim, out info);
	}

	public void OnValidate()
	{
		var infos = GetAllAnimationInfos();

		foreach (var animIdInfo in rawAnimSet)
		{
			animIdInfo.editorName = animIdInfo.animId.ToString();
			if (animIdInfo.info.clip == null)
			{
				animIdInfo.editorName += " [NULL CLIP]";
			}
		}

		passiveValuesTotal = 0f;
		foreach (var animIdInfo in passiveIdles)
		{
			animIdInfo.editorName = $"[{animIdInfo.chance}]\t{animIdInfo.animId}";
			passiveValuesTotal += animIdInfo.chance;
		}

		activeValuesTotal = 0f;
		foreach (var animIdInfo in activeIdles)
		{
			animIdInfo.editorName = $"[{animIdInfo.chance}]\t{animIdInfo.animId}";
			activeValuesTotal += animIdInfo.chance;
		}

		foreach (AnimationInfo animInfo in infos)
		{
			if (animInfo == null)
				continue;

			animInfo.Validate();
		}
	}

	/// <summary>
	/// Set only in OnValidate, so the pickers draw against whatever totals that last computed.
	/// </summary>
	float passiveValuesTotal, activeValuesTotal;
	public bool TryGetPassiveIdle(out AnimClip animId)
	{
		// Weighted pick: with chances 10 and 30 the total is 40, so a roll of 25 passes cumulative
		// 10, stops at 40 and returns the second id.
		float randomVal = UnityEngine.Random.Range(0f, passiveValuesTotal);
		float cumulative = 0f;
		animId = AnimClip.None;

		foreach (AnimChance animIdInfo in passiveIdles)
		{
			cumulative += animIdInfo.chance;
			if (randomVal <= cumulative)
			{
				animId = animIdInfo.animId;
				return true;
			}
		}
		// Reached when the list is empty, leaving animId as None.
		return false;
	}

	public bool TryGetActiveIdle(out AnimClip animId)
	{
		// Works the same way as TryGetPassiveIdle, but over activeIdles and activeValuesTotal.
		float randomVal = UnityEngine.Random.Range(0f, activeValuesTotal);
		float cumulative = 0f;
		animId = AnimClip.None;

		foreach (AnimChance animIdInfo in activeIdles)
		{
			cumulative += animIdInfo.chance;
			if (randomVal <= cumulative)
			{
				animId = animIdInfo.animId;
				return true;
			}
		}
		return false;
	}
}
