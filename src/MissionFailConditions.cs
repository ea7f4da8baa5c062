/*
 * Tracks the mission's lose conditions: a round countdown, the death of both player teams, the
 * death of any protected actor type, and, optionally, a detonation flag. OnLevelStart resets the
 * state for each level. OnActionComplete and OnTurnComplete return true when the mission is lost.
 * SetDefendTarget adds or clears protected types and mirrors them in the mission panel's Defend
 * sub-objective.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MissionFailConditions
{
	[SerializeField]
	private int roundLimitMax = -1;
	[SerializeField]
	private bool stopDetonation;

	private bool hasDefendTarget;
	private HashSet<PoolableActorType> defendTargetTypes = new HashSet<PoolableActorType>();
	private SubObjectiveData defendTargetObjectiveData;

	public int RoundLimitMax { get { return roundLimitMax; } }
	public int RoundLimit { get; private set; }

	private List<Actor> playerActors = new List<Actor>();
	public bool HasDetonated { get; set; }

	public void OnLevelStart()
	{
		RoundLimit = roundLimitMax;
		hasDefendTarget = false;
		defendTargetTypes.Clear();

		defendTargetObjectiveData = default(SubObjectiveData);
		defendTargetObjectiveData.subObjective = SubObjective.Defend;

		HasDetonated = false;
	}

	public bool OnActionComplete()
	{
		if (!AreAutobotsAlive()) { return true; }

		if (hasDefendTarget)
		{
			GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Player, ref playerActors);

			foreach (Actor playerActor in playerActors)
			{
				AtHP atHP;
				PoolableActorPrefab poolableActorPrefab;

				// Loss when a player actor whose pooled type is protected has HP at or below zero;
				// actors lacking a pooled prefab or an HP attribute are skipped.
				if (playerActor.TryGetPoolableActorPrefab(out poolableActorPrefab) && defendTargetTypes.Contains(poolableActorPrefab.pooledActorType) && playerActor.TryGetAttribute<AtHP>(out atHP, State.Active) && atHP.HP <= 0) { return true; }
			}
		}

		// HasDetonated is only reset in this class and is set through its public setter.
		if (stopDetonation) { return HasDetonated; }

		return false;
	}

	public bool OnTurnComplete(Team team)
	{
		if (team == CommonMission.Inst.RoundEndTeam)
		{
			// RoundLimit counts rounds left including the current one: with a max of 3, the first
			// two round ends take it to 2 and then 1, and the third returns true.
			if (RoundLimit == 1) { return true; }
			else if (RoundLimit > 1)
			{
				Util.ConditionalDebugLog("[MISSION] " + RoundLimit.ToString() + " turns remaining");
				--RoundLimit;
			}
		}

		return false;
	}

	private bool AreAutobotsAlive()
	{
		return GM.Inst.IsTeamAlive(Team.Player_1) || GM.Inst.IsTeamAlive(Team.Player_2);
	}

	public void SetDefendTarget(PoolableActorType defendTarget)
	{
		if (defendTarget != PoolableActorType.None)
		{
			if (defendTargetTypes.Add(defendTarget))
			{
				hasDefendTarget = true;

				defendTargetObjectiveData = new SubObjectiveData()
				{
					actor = defendTarget,
					subObjective = SubObjective.Defend,
				};

				// The first protected type creates the sub-objective; later types update it with
				// the newest type.
				if (defendTargetTypes.Count == 1) { UIM.Inst.UIMissionPanel.SetNewSubObjective(defendTargetObjectiveData);  }
				else                              { UIM.Inst.UIMissionPanel.UpdateSubObjective(defendTargetObjectiveData); }
			}
			else { Debug.LogError($"Trying to add duplicate defend target {defendTarget}"); }
		}
		else
		{
			// Passing None clears every protected type and reports the Defend sub-objective as
			// complete.
			defendTargetTypes.Clear();
			hasDefendTarget = false;

			defendTargetObjectiveData.complete = true;
			UIM.Inst.UIMissionPanel.OnObjectiveComplete(defendTargetObjectiveData);
		}
	}

	public bool IsActorDefendTarget(PoolableActorType actorType)
	{
		return hasDefendTarget && defendTargetTypes.Contains(actorType);
	}
}
