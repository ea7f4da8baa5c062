/*
 * Runs a survival objective that completes when a turn limit of rounds has passed or when a target
 * actor's health drops to a set fraction, with both thresholds chosen by current difficulty.
 * OnLevelStartInternal prepares the sub-objective counter and the infinite spawner coordinates
 * from the mission scene; StartInternal resets the counter and queues the first spawns. OnTurnEnd
 * advances the round count, plays countdown barks and releases queued spawns, and EvaluateInternal
 * checks both win conditions.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using RoboRyanTron.SearchableEnum;

public class SurvivalStep : MissionStep
{
	[SerializeField]
	private DisplayString stepDescription = new DisplayString(2191);

	/// <summary>
	/// Indexed by the current difficulty cast to int, so it holds one entry per difficulty value
	/// from 0 to 2.
	/// </summary>
	[SerializeField] [HideInInspector]
	private SurvivalData[] difficultyDatas = new SurvivalData[3];

	[SearchableEnum]
	public PoolableActorType targetActor = PoolableActorType.None;
	[SerializeField, SearchableEnum]
	private SpawnTag spawnTag;
	[HideInInspector]
	public InfiniteSpawnData infiniteSpawnData = new InfiniteSpawnData();
	/// <summary>
	/// Computer actors killed during the current action, each recorded once and cleared at action
	/// end.
	/// </summary>
	private List<Actor> killedActors = new List<Actor>();


	[System.Serializable]
	public struct SurvivalData
	{
		[Range(0f, 1f), Tooltip("When Target Actor hits this % of health, the survival step is complete")]
		public float healthTargetPercentage;
		public int turnLimit;
	}

	private SurvivalData DiffData
	{
		get
		{
			return difficultyDatas[(int)GM.Inst.currentDifficulty];
		}
	}

    protected override void SkipInternal()
    {
        
    }

    protected override void OnLevelStartInternal()
	{
		subObjective.subObjective = SubObjective.Survive;
		// A negative turnLimit turns the turn-count win off.
		subObjective.max = DiffData.turnLimit;
		subObjective.count = 0;

		for (int i = 0; i < SceneManager.sceneCount; i++)
		{
			if (SceneManager.GetSceneAt(i).name == missionData.SceneName)
			{
                infiniteSpawnData.SetUpSpawnerCoords(SceneManager.GetSceneAt(i));
				return;
			}
		}

		Debug.LogError("Failed to setup Spawning for scene " + missionData.SceneName, missionData);
	}


	public override bool IsBlocking()
	{
		return false;
	}


	protected override void StartInternal()
	{
		subObjective.count = 0;
		infiniteSpawnData.SetUp();
		infiniteSpawnData.SetUpNextSpawns();

		// With no target actor and a negative turn limit, neither win check in EvaluateInternal
		// can pass.
		if (targetActor == PoolableActorType.None && DiffData.turnLimit < 0)
		{
			Debug.LogError("No win condition set for survival step, it will never complete");
		}

		UIM.Inst.UIMissionPanel.SetMissionDescription(stepDescription.LocalisationKey);
		UIM.Inst.UIMissionPanel.SetNewSubObjective(subObjective);

		TeamData td;
		if (GM.Inst.TryGetTeamData(Team.Player_1, out td))
		{
			BM.Inst.TryPlayBarkFromRandomActor(td.Actors, BarkType.Objective, (int)ObjectiveBarkType.Survive_Start);
		}
	}

	protected override void EvaluateInternal()
	{
		// The turn limit is checked first; the health check runs only when it has not been
		// reached.
		if (DiffData.turnLimit >= 0 && subObjective.count >= DiffData.turnLimit)
		{
			OnComplete();
		}
		else
		{
			Actor target;
			AtHP atHP;

			if (targetActor != PoolableActorType.None && GM.Inst.Grid.TryFindPooledActor(targetActor, State.Active, out target, spawnTag))
			{
				// Example: maxHp 40 and healthTargetPercentage 0.25 complete the step once the
				// target's HP is 10 or lower.
				if (target.TryGetAttribute(out atHP) && atHP.HP <= atHP.maxHp * DiffData.healthTargetPercentage)
				{
					OnComplete();
				}
			}
		}
	}

	protected override void OnComplete()
	{
		base.OnComplete();
		// The infinite spawner is told the step is over before the objective is marked complete on
		// the panel.
		infiniteSpawnData.OnStepComplete();
		subObjective.complete = true;
		UIM.Inst.UIMissionPanel.OnObjectiveComplete(subObjective);
	}

	public override void OnActionEnd(ActionData action)
	{
		killedActors.Clear();
	}

	public override void OnActorDamaged(Actor actor, bool killed, DamageSource source)
	{
		if(Util.Is(actor.Team, Team.Computer) && killed && !killedActors.Contains(actor))
		{
			killedActors.Add(actor);
		}
	}

	public override void OnTurnEnd(Team turnTeam)
	{
		infiniteSpawnData.OnTurnEnd(turnTeam);

		// Only the end of the round-ending team's turn counts as a survived round.
		if (turnTeam == CommonBase<CommonMission>.Inst.RoundEndTeam)
		{
			subObjective.count++;
			UIM.Inst.UIMissionPanel.UpdateSubObjective(subObjective);

			Util.ConditionalDebugLog(string.Format("{0} Turns left to survive", subObjective.max - subObjective.count));

			TeamData td;
			if (GM.Inst.TryGetTeamData(Team.Player_1, out td))
			{
				// Example: max 5 after the second round leaves 3, which plays the three-turns-left
				// bark; 1 and 0 have their own barks, and other values play none.
				switch (subObjective.max - subObjective.count)
				{
					case 3:
						BM.Inst.TryPlayBarkFromRandomActor(td.Actors, BarkType.Objective, (int)ObjectiveBarkType.Survive_3T_Left);
						break;
					case 1:
						BM.Inst.TryPlayBarkFromRandomActor(td.Actors, BarkType.Objective, (int)ObjectiveBarkType.Survive_OneTurnToGo);
						break;
					case 0:
						BM.Inst.TryPlayBarkFromRandomActor(td.Actors, BarkType.Objective, (int)ObjectiveBarkType.Survive_Last_Turn);
						break;
				}
			}
		}

		// Queued spawns are released after every turn end, not only at round end.
		infiniteSpawnData.SpawnQueuedUnits();
	}

	public override string ToString()
    {
        string s = "Survive for the turn Limit";
        if(targetActor != PoolableActorType.None)
            s += " (or until the target's health is lowered)";
        return s;
    }
}
