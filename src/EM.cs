/*
 * Gathers a level's scene objects when it starts (detail stubs, fog meshes, level boundaries,
 * environment reactions and the storm effect) and indexes each reaction by its integer grid
 * coordinate. TriggerEnvironmentReaction looks up every indexed coordinate within a range of a
 * point and hands the reactions there a falloff value. Those that accept join an active list that
 * OnUpdate ticks. ChangeReactionNode and RemoveFromActiveReactions keep the index and active list
 * in step as reactions move or finish. OnLevelStart must run first, since it rebuilds the lookups
 * the other methods read, and Cleanup disables active reactions and empties those lookups.
 */
using System;
using System.Collections.Generic;
using Syvebex.Common;
using UnityEngine;

public class EM
{
	public List<LevelBoundary> LevelBoundaries
	{
		get
		{
			return this.levelBoundaries;
		}
	}

	public DetailStub[] Details
	{
		get
		{
			return this.details;
		}
	}

	public void OnLevelStart()
	{
		// Re-queried at every level start, so the array reflects only the objects present in the
		// newly loaded scene.
		this.details = MonoBehaviour.FindObjectsOfType<DetailStub>();
		this.energonStormFX = MonoBehaviour.FindObjectOfType<EnergonStormFX>();
		if (this.energonStormFX != null)
		{
			// The storm effect starts each level hidden and is hidden again in OnLevelEnd.
			this.energonStormFX.SetActive(false);
		}
		this.nodeEnvironmentalEffects = new Dictionary<Vector3Int, List<EnvironmentReaction>>(Util.V3ICOMPARER);
		this.nameToFogMeshDict = new Dictionary<string, MeshRenderer>();
		this.activeReactions = new List<EnvironmentReaction>();
		this.fogMeshes = new List<FogMeshGenerator>(MonoBehaviour.FindObjectsOfType<FogMeshGenerator>());
		bool fogBackgroundSet = false;
		foreach (FogMeshGenerator fogMeshGenerator in this.fogMeshes)
		{
			fogMeshGenerator.Setup();
			MeshRenderer fogMeshRenderer = fogMeshGenerator.GetComponent<MeshRenderer>();
			if (fogMeshRenderer != null)
			{
				// Dictionary.Add throws if two fog generators with renderers share a GameObject
				// name.
				this.nameToFogMeshDict.Add(fogMeshGenerator.name, fogMeshRenderer);
				// Only the first fog generator that has a renderer sets the camera background
				// colour, so which one wins depends on the order FindObjectsOfType returns.
				if (!fogBackgroundSet)
				{
					CamM.Inst.SetBackgroundColor(fogMeshRenderer.sharedMaterial.color);
					fogBackgroundSet = true;
				}
			}
		}
		this.levelBoundaries = new List<LevelBoundary>(MonoBehaviour.FindObjectsOfType<LevelBoundary>());
		foreach (LevelBoundary levelBoundary in this.levelBoundaries)
		{
			levelBoundary.Setup();
		}
		EnvironmentReaction[] foundReactions = MonoBehaviour.FindObjectsOfType<EnvironmentReaction>();
		this.nodeEnvironmentalEffects.Clear();
		HashSet<EnvironmentReaction> seenReactions = new HashSet<EnvironmentReaction>();
		foreach (EnvironmentReaction environmentReaction in foundReactions)
		{
			// The set ensures each reaction runs OnLevelStart and is mapped only once, even if it
			// appears twice in foundReactions.
			if (seenReactions.Add(environmentReaction))
			{
				environmentReaction.OnLevelStart();
				// The reaction is filed under the grid coordinate ToVector3Int gives for its
				// current position; later lookups must use the same conversion to find it.
				Vector3Int reactionCoord = environmentReaction.transform.position.ToVector3Int();
				List<EnvironmentReaction> reactionsAtCoord;
				if (this.nodeEnvironmentalEffects.TryGetValue(reactionCoord, out reactionsAtCoord))
				{
					if (!reactionsAtCoord.Contains(environmentReaction))
					{
						reactionsAtCoord.Add(environmentReaction);
					}
				}
				else
				{
					this.nodeEnvironmentalEffects.Add(reactionCoord, new List<EnvironmentReaction>
					{
						environmentReaction
					});
				}
			}
		}
	}

	public void OnLevelEnd()
	{
		this.energonStormFX?.SetActive(false);
	}

	public void Cleanup()
	{
		// Walking backwards lets RemoveAt run without shifting entries that have not been visited
		// yet.
		for (int i = this.activeReactions.Count - 1; i >= 0; i--)
		{
			EnvironmentReaction environmentReaction = this.activeReactions[i];
			this.activeReactions.RemoveAt(i);
			environmentReaction.enabled = false;
		}
		this.activeReactions.Clear();
		this.nameToFogMeshDict.Clear();
		this.nodeEnvironmentalEffects.Clear();
		this.fogMeshes.Clear();
		this.energonStormFX = null;
	}

	public void OnUpdate()
	{
		if (this.activeReactions.Count > 0)
		{
			// Count is read on every pass, so reactions appended to the list during this loop are
			// also ticked in the same frame.
			for (int i = 0; i < this.activeReactions.Count; i++)
			{
				if (this.activeReactions[i].isEnabled)
				{
					this.activeReactions[i].OnUpdate();
				}
			}
		}
	}

	public void RemoveFromActiveReactions(EnvironmentReaction reactionToRemove, bool removeFromDict = false)
	{
		this.activeReactions.Remove(reactionToRemove);
		List<EnvironmentReaction> reactionsAtCoord;
		// The index entry is only removed when removeFromDict is true, and it is looked up by the
		// reaction's position now, so a reaction that has moved without ChangeReactionNode is not
		// found.
		if (removeFromDict && this.nodeEnvironmentalEffects.TryGetValue(reactionToRemove.transform.position.ToVector3Int(), out reactionsAtCoord))
		{
			reactionsAtCoord.Remove(reactionToRemove);
		}
	}

	public void TriggerEnvironmentReaction(Vector3Int coord, EM.ReactionType reactionType, float range = 0f)
	{
		foreach (KeyValuePair<Vector3Int, List<EnvironmentReaction>> keyValuePair in this.nodeEnvironmentalEffects)
		{
			// Example: range 4 and a key 1 unit from coord gives floatArg0 (4 - 1) / 4 = 0.75.
			// With the default range 0, only reactions at exactly coord match, and they receive
			// 0.1.
			float distance = Vector3.Distance(keyValuePair.Key, coord);
			if (distance <= range)
			{
				EM.EArgs eargs = new EM.EArgs
				{
					floatArg0 = ((range == 0f) ? 0.1f : ((range - distance) / range)),
					Vector3Arg0 = coord
				};
				foreach (EnvironmentReaction environmentReaction in keyValuePair.Value)
				{
					if (environmentReaction.TriggerReaction(reactionType, eargs))
					{
						// Only reactions whose TriggerReaction returns true are added to the list
						// that OnUpdate ticks.
						this.activeReactions.Add(environmentReaction);
					}
				}
			}
		}
	}

	public bool TryGetFogMesh(string fogMeshName, out MeshRenderer fogMeshRenderer)
	{
		return this.nameToFogMeshDict.TryGetValue(fogMeshName, out fogMeshRenderer);
	}

	public void FadeOutLevelEdge()
	{
		foreach (LevelBoundary levelBoundary in this.levelBoundaries)
		{
			levelBoundary.FadeOut(false, false);
		}
	}

	/// <summary>
	/// If oldNode is omitted it defaults to (0,0,0), so a reaction listed at the origin would be
	/// removed from there.
	/// </summary>
	public void ChangeReactionNode(EnvironmentReaction reaction, Vector3Int newNode, Vector3Int oldNode = default(Vector3Int))
	{
		if (this.nodeEnvironmentalEffects.ContainsKey(oldNode))
		{
			this.nodeEnvironmentalEffects[oldNode].Remove(reaction);
		}
		if (!this.nodeEnvironmentalEffects.ContainsKey(newNode))
		{
			this.nodeEnvironmentalEffects[newNode] = new List<EnvironmentReaction>();
		}
		// The Contains check keeps repeated calls with the same newNode from listing the reaction
		// twice.
		if (!this.nodeEnvironmentalEffects[newNode].Contains(reaction))
		{
			this.nodeEnvironmentalEffects[newNode].Add(reaction);
		}
	}

	public void FadeInLevelEdge()
	{
		foreach (LevelBoundary levelBoundary in this.levelBoundaries)
		{
			levelBoundary.FadeIn(false);
		}
	}

	private DetailStub[] details;

	private Dictionary<Vector3Int, List<EnvironmentReaction>> nodeEnvironmentalEffects = new Dictionary<Vector3Int, List<EnvironmentReaction>>();

	private List<LevelBoundary> levelBoundaries = new List<LevelBoundary>();

	private List<FogMeshGenerator> fogMeshes = new List<FogMeshGenerator>();

	public EnergonStormFX energonStormFX;

	private List<EnvironmentReaction> activeReactions = new List<EnvironmentReaction>();

	private Dictionary<string, MeshRenderer> nameToFogMeshDict = new Dictionary<string, MeshRenderer>();

	public enum ReactionType
	{
		NodeEntered,
		NodeHit,
		Explosion,
		MAX
	}

	/// <summary>
	/// floatArg0 carries the distance falloff from TriggerEnvironmentReaction and Vector3Arg0 the
	/// coordinate the trigger came from.
	/// </summary>
	public struct EArgs
	{
		public float floatArg0;

		public Vector3 Vector3Arg0;
	}
}
