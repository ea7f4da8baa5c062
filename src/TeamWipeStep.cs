/*
 * Runs an objective that finishes when a given team has no active actors left, while tracking
 * kills, shoves and damage to hand out mission rewards. Killing an actor whose type appears in the
 * difficulty-filtered replacement list queues a replacement spawn at action end. Queued spawns are
 * released when the spawn-after team ends its turn, or in EvaluateInternal when the team is wiped,
 * so completion waits until every queued wave is gone too. Per-action kill and shove counts build
 * up in OnActorDamaged and OnActorShoved until OnActionEnd clears them. The threat level parameter
 * changes at most once per start, on the first released wave or on skip.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using RoboRyanTron.SearchableEnum;

public class TeamWipeStep : MissionStep
{
    [SerializeField]
    private Team team;
    [SerializeField]
    private DisplayString stepDescription = new DisplayString(2582);
    [SerializeField, HideInInspector]
    private bool changeThreatLevel = false;
    [SerializeField, HideInInspector]
    private float newThreatLevel = 0f;

    private bool threatLevelChanged = false;

    /// <summary>
    /// Each entry pairs a pooled actor type with the spawn that replaces one kill of that type.
    /// </summary>
    [SerializeField, HideInInspector]
    private ReplaceActorData[] replaceActors;
    [SerializeField, HideInInspector]
    private SpawnData spawnData = new SpawnData();

    /// <summary>
    /// Replacement entries still available this run; each is removed when used, so it fires once.
    /// </summary>
    private List<ReplaceActorData> remainingReplacementActors = new List<ReplaceActorData>();
    /// <summary>
    /// Spawn requests waiting for SpawnQueuedUnits.
    /// </summary>
    private List<SpawnInfo> spawnInfos = new List<SpawnInfo>();
    private List<Actor> playerActors = new List<Actor>();
    /// <summary>
    /// Player actors that have taken no damage since start; those still alive at completion count
    /// toward the no-damage reward.
    /// </summary>
    private List<Actor> unharmedActors = new List<Actor>();
    /// <summary>
    /// Team members killed in the current action, cleared at action end after replacements are
    /// queued.
    /// </summary>
    private List<Actor> killedActors = new List<Actor>();

    private int totalKills;
    private int actionShoveCount = 0;
    private bool playerUnitKilled = false;
    private int refreshCounter;
    
    [System.Serializable]
    public struct ReplaceActorData
	{
        [SearchableEnum] public PoolableActorType oldActor;
        public SpawnInfo newSpawn;
	}

    public SpawnData SpawnData
    {
        get { return spawnData; }
    }

    public TeamWipeStep.ReplaceActorData[] _replaceActors
    {
        get { return replaceActors; }
    }

    protected override void OnLevelStartInternal()
    {

        subObjective.subObjective = this.MissionData.gameMode == GameMode.Campaign ? SubObjective.Kill : SubObjective.DefeatTeam;

		remainingReplacementActors.Clear();
		playerActors.Clear();
		killedActors.Clear();
		spawnInfos.Clear();

		// These four lists are cleared even for the debug mission, which skips the scene search.
		if(missionData.name == "DEBUG_MISSION")
        {
            return;
        }

        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            if (SceneManager.GetSceneAt(i).name == missionData.SceneName)
            {
                spawnData.SetUpSpawnerCoords(SceneManager.GetSceneAt(i));
                return;
            }
        }

        Debug.LogError("Failed to setup Spawning for scene " + missionData.SceneName, missionData);
    }

    protected override void StartInternal()
    {
		remainingReplacementActors.Clear();
		// Only replacements whose spawn is enabled for the current difficulty take part.
		for (int i = 0; i < replaceActors.Length; i++)
		{
			if (replaceActors[i].newSpawn.enabledDifficulties.Contains(GM.Inst.currentDifficulty))
			{
				remainingReplacementActors.Add(replaceActors[i]);
			}
		}
    
		TeamData td;
        if (GM.Inst.TryGetTeamData(team, out td))
        {
            // Both count and max start at the team's actor count when the step begins.
            subObjective.count = td.Actors.Count;
            subObjective.max = subObjective.count;

		 	if (this.MissionData.gameMode != GameMode.Campaign)
            	UIM.Inst.UIMissionPanel.SetMissionHeader(1838);

            UIM.Inst.UIMissionPanel.SetMissionDescription(stepDescription.LocalisationKey);
            UIM.Inst.UIMissionPanel.SetNewSubObjective(subObjective);
			GM.Inst.SM.OpponentsToDefeat = subObjective.max;
        }

		playerUnitKilled = false;
		totalKills = 0;
		refreshCounter = 0;
		unharmedActors.Clear();
		GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Player, ref playerActors);
		foreach(Actor a in playerActors)
        {
			unharmedActors.Add(a);
        }

		Team barkTeam = Team.Player_1;
		// In arcade modes with more than one player in control, a random draw above 0.5 lets
		// player two's actors bark instead.
		if(LM.Inst.TryGetCurrentGameMode(out GameMode gameMode) && gameMode.IsArcade() && IM.Inst.PlayersInControl > 1 && Random.value > 0.5f)
        {
			barkTeam = Team.Player_2;
		}

		TeamData td2;
		if (GM.Inst.TryGetTeamData(barkTeam, out td2))
		{
			BM.Inst.TryPlayBarkFromRandomActor(td2.Actors, BarkType.Objective, (int)ObjectiveBarkType.Wipe_Start);
		}
		threatLevelChanged = false;
	}

	protected override void OnComplete()
	{
		base.OnComplete();

        int numUnharmed = 0;

        foreach (Actor a in unharmedActors)
        {
            AtHP atHP;
            if (a.TryGetAttribute(out atHP) && atHP.HP > 0)
            {
                numUnharmed++;
            }
        }

        GM.Inst.AddMissionReward(MissionReward.General_PlayerUnitNoDamage, numUnharmed);

		if (!playerUnitKilled)
		{
			GM.Inst.AddMissionReward(MissionReward.General_NoPlayerUnitDeaths, 1);
		}
	}

	public override bool IsBlocking()
	{
		return false;
	}

	protected override void SkipInternal()
    {
		ChangeThreatLevel();

		TeamData td;
        if(!GM.Inst.TryGetTeamData(team, out td))
        {
            Debug.LogError("Can't kill inactive Team " + team.ToString());
            return;
        }

        // Each kill is a ModifyHP step of minus max HP, chained after the previous one into a
        // single injected action with visuals ignored.
        ActionData actionData = ActionData.Create(null, default, default);
        ActionStep lastStep = null;

        foreach(Actor a in td.Actors)
        {
            AtTeam atTeam;
            AtHP atHP;
            // Only actors whose team attribute equals the step's team exactly and that have an HP
            // attribute are killed.
            if (a.ActiveState.TryGetAttribute(out atTeam) && atTeam.team == team && a.ActiveState.TryGetAttribute(out atHP))
            {
                ActionStep currentStep = ActionStep.CreateInt(a, IntStep.ModifyHP, -atHP.maxHp);
                currentStep.visualStep = VisualStep.IgnoreVisualStep;
                actionData.TryAddNextStep(lastStep, currentStep);
                lastStep = currentStep;
            }
        }
        GM.Inst.InjectAction(actionData, true);
	}

	protected override void EvaluateInternal()
	{
        TeamData td;
		if(GM.Inst.TryGetTeamData(team, out td))
		{
            if(!td.IsAlive(State.Active))
            {
				// A wiped team with queued spawns brings in the next wave instead of completing.
				if (spawnInfos.Count > 0)
				{
					SpawnQueuedUnits();
					return;
				}

                OnComplete();
            }
            // The panel then gets the team's current actor count as both count and max.
            subObjective.count = td.Actors.Count;
            subObjective.max = subObjective.count;
			UIM.Inst.UIMissionPanel.UpdateSubObjective(subObjective);
		}
	}

	public override void OnActorDamaged(Actor actor, bool killed, DamageSource source)
    {
        // Any damage to a player actor, fatal or not, removes it from the unharmed set.
        if (unharmedActors.Contains(actor) && Util.Is(actor.Team, Team.Player))
        {
            unharmedActors.Remove(actor);
        }

        if (killed)
        {
            if (Util.Is(actor.Team, Team.Player))
            {
                playerUnitKilled = true;
                if (this.MissionData.gameMode != GameMode.Campaign)
                    CommonBase<CommonSounds>.Inst.deactivated.TryPlay();
            }
			
            // Team membership here is a bitwise overlap, and each actor counts once per action.
            if ((actor.Team & team) != Team.None && !killedActors.Contains(actor))
            {
                killedActors.Add(actor);

				if (source == DamageSource.Impact)
                {
                    GM.Inst.AddMissionReward(MissionReward.General_ImpactKill, 1);
                }
					
				totalKills++;
				// Example: the fifth and tenth kills each earn a fifth-kill reward.
				if (totalKills % 5 == 0)
				{
					GM.Inst.AddMissionReward(MissionReward.General_FifthKill, 1);
				}

                TeamData td;
                // The success bark plays only when the team is dead in the calculated state,
                // nothing is queued or left to replace, and this action has killed exactly one
                // actor.
                if (GM.Inst.TryGetTeamData(team, out td) && !td.IsAlive(State.Calc) && spawnInfos.Count == 0 && remainingReplacementActors.Count == 0)
                {
                    TeamData playerTd;
                    if (GM.Inst.TryGetTeamData(Team.Player_1, out playerTd) && killedActors.Count == 1)
                    {
                        List<Actor> actors = playerTd.Actors;
                        BM.Inst.TryPlayBarkFromRandomActor(actors, BarkType.Objective, (int)ObjectiveBarkType.Wipe_Success);
                    }
                }
            }
        }
    }

    public override void OnActorShoved(Actor attacker, Actor shoved)
	{
		// Counts shoves by player actors against targets not friendly to the player.
		if(Util.Is(attacker.Team, Team.Player) && !Util.IsFriend(shoved.Team, Team.Player))
		{
			actionShoveCount++;
		}
	}

    public override void OnActionEnd(ActionData action)
    {
        if(killedActors.Count > 0)
        {
			// The kill reward scales with the kill count, and three or more kills give a
			// multi-kill rather than a double-kill.
			GM.Inst.AddMissionReward(MissionReward.Grudge_BossKill, killedActors.Count);

			if (killedActors.Count >= 3)
			{
				GM.Inst.AddMissionReward(MissionReward.General_MultiKill, 1);
			}
			else if (killedActors.Count == 2)
			{
				GM.Inst.AddMissionReward(MissionReward.General_DoubleKill, 1);
			}
		}

		if(actionShoveCount >= 3)
		{
			GM.Inst.AddMissionReward(MissionReward.General_MultiShove, 1);
		}

        foreach (Actor a in killedActors)
        {
            for (int i = 0; i < remainingReplacementActors.Count; i++)
            {
                // Each killed actor uses only the first matching replacement; two entries for one
                // type and one kill queue just the first.
                if (remainingReplacementActors[i].oldActor == a.PoolableActorType)
                {
                    spawnInfos.Add(remainingReplacementActors[i].newSpawn);
                    remainingReplacementActors.RemoveAt(i);
                    break;
                }
            }
        }
        killedActors.Clear();
		actionShoveCount = 0;
	}

    public override void OnTurnEnd(Team turnTeam)
    {
		if (this.MissionData.gameMode != GameMode.Campaign && turnTeam == CommonBase<CommonMission>.Inst.RoundEndTeam)
        {
			refreshCounter++;
            // Example: with arcadeRefreshRound 3, the player team is refreshed on rounds 3, 6 and
            // 9.
            if(refreshCounter % CommonBase<CommonMission>.Inst.arcadeRefreshRound == 0)
            {
                GM.Inst.RefreshTeam(Team.Player);
            }
			

			GM.Inst.AddMissionReward(MissionReward.Grudge_RoundEnd, 1);
		}

        if(turnTeam == CommonBase<CommonMission>.Inst.SpawnAfterTeam)
            SpawnQueuedUnits();
    }

    public void SpawnQueuedUnits()
    {
        spawnData.SpawnAll(spawnInfos);
        // The threat level changes only when something was actually queued.
        if(spawnInfos.Count > 0)
            ChangeThreatLevel();
        spawnInfos.Clear();
    }

    public override string ToString()
    {
        return string.Format("Wait for {0} to lose", team);
    }

    private void ChangeThreatLevel()
    {
        // threatLevelChanged is reset in StartInternal, so each run of the step changes the threat
        // level at most once.
        if (changeThreatLevel && !threatLevelChanged)
        {
            GM.Inst.SM.SetTrackParameter(EventParameter.ThreatLevel, newThreatLevel);
            threatLevelChanged = true;
        }
    }
}
