/*
 * Runs a zone-capture mission: both sides contest capture points, killed units return after a
 * per-difficulty number of rounds, and mission rewards are counted along the way.
 * OnLevelStartInternal prepares both ZoneBase pools and the spawner coordinates. StartInternal
 * then finds the capture points among active actors, pre-captures those on a deposit coordinate
 * and sets up the score panel. Kills queue respawns on the killed side's base, and OnTurnEnd
 * completes the step on the last round or otherwise counts the respawns down. Per-action kill and
 * shove counts become rewards and are reset in OnActionEnd.
 */
using System.Collections.Generic;
using UnityEngine;

public class ZoneCaptureStep : MissionStep
{
#pragma warning disable 414
    /// <summary>
    /// Filled in StartInternal from active actors; cleared at each level start.
    /// </summary>
    List<AbCapturePoint> capturePoints = new List<AbCapturePoint>();
    #region Serialized Fields
    [SerializeField, HideInInspector]
    private SpawnData spawnData = new SpawnData();
    public SpawnData SpawnData => spawnData;

    /// <summary>
    /// Base for units friendly to the Player; they respawn here.
    /// </summary>
    [SerializeField, HideInInspector]
    ZoneBase autobotBase;

    [SerializeField, HideInInspector]
    ZoneBase decepticonBase;
    #endregion
    #region Local Data
    /// <summary>
    /// Per-action counter, reset in OnActionEnd.
    /// </summary>
    int actionShoveCount = 0;
    /// <summary>
    /// Counts computer-side kills over the whole mission and drives the every-fifth-kill reward.
    /// </summary>
    int totalKills = 0;
    /// <summary>
    /// Set when any Player-friendly unit dies; blocks the no-deaths reward.
    /// </summary>
    bool playerUnitKilled = false;

    /// <summary>
    /// Player actors present at start that have not been damaged since.
    /// </summary>
    List<Actor> unharmedActors = new List<Actor>();
    List<Actor> killedActors = new List<Actor>();
    List<Actor> playerActors = new List<Actor>();
    /// <summary>
    /// Rounds ended, used to space out arcade team refreshes.
    /// </summary>
    int refreshCounter;
    #endregion
    protected override void SkipInternal()
    {
        // Nothing to do
    }

    protected override void OnLevelStartInternal()
    {
        capturePoints.Clear();

        // Check round limit validation
        if (MissionData.MissionFailConditions.RoundLimit <= 0)
        {
            Debug.LogError("Gamemode does not have turn limit, this will be inifinite dont do it!!");
        }

        // Both bases build their free-spawn pools here, before any kill can reserve an index.
        autobotBase.Initialize();
        decepticonBase.Initialize();

        Util.ConditionalDebugLog(string.Format("Total capture points {0}", capturePoints.Count));

        // The debug mission skips spawner setup, leaving the coordinates as serialized.
        if (missionData.name == "DEBUG_MISSION")
        {
            return; // No Spawing for Debug Mission
        }

        // Set up Spawner Coords (Loop through all loaded scenes look for mission scene.
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
        {
            // Uses the first loaded scene whose name matches the mission's scene and stops; no
            // match only logs.
            if (UnityEngine.SceneManagement.SceneManager.GetSceneAt(i).name == missionData.SceneName)
            {
                spawnData.SetUpSpawnerCoords(UnityEngine.SceneManagement.SceneManager.GetSceneAt(i));
                return;
            }
        }
        Debug.LogError("Failed to setup Spawning for scene " + missionData.SceneName, missionData);
    }

    protected override void StartInternal()
    {
        foreach (Actor a in GM.Inst.Grid.GetActors(State.Active))
        {
            ActorAbilityData data;
            AbCapturePoint cp;
            // Only actors whose active abilities include an AbCapturePoint count. A point already
            // in the list is logged but added again, so it is counted twice.
            if (GM.Inst.TryGetActorAbilityData(a, State.Active, out data) && Util.HasAbilityInList(data.allAbilities[State.Active], out cp))
            {
                if (capturePoints.Contains(cp))
                {
                    Util.ConditionalDebugLog(string.Format("{0} CP is already in list", a.name), a.gameObject);
                }
                capturePoints.Add(cp);
                // Handles any capture points that are already captured
                if (a.ActiveState.coord == autobotBase.depositCoord)
                {
                    // A point on the Player base's deposit starts owned by the Player; one on the
                    // computer base's deposit starts owned by the Computer.
                    cp.ForceCapture(Team.Player);
                }
                else if (a.ActiveState.coord == decepticonBase.depositCoord)
                {
                    cp.ForceCapture(Team.Computer);
                }
            }
        }
        totalKills = 0;
        refreshCounter = 0;
        UIM.Inst.UIMissionPanel.SetMissionHeader((int)TextID.Text_Game_MissionZone);
        UIM.Inst.UIMissionPanel.SetMissionDescription((int)TextID.Text_Game_MissionZoneDescription);
        UIM.Inst.UIMissionPanel.ScorePanelOre.Show(true, true);
        // The panel maximum is the number of capture points found above.
        UIM.Inst.UIMissionPanel.ScorePanelOre.SetMaxValue(capturePoints.Count, 1, 1);
        UIM.Inst.UIMissionPanel.ScorePanelOre.ShowIcons(true, true);
        UIM.Inst.UIMissionPanel.OreBack.SetActive(true);

        unharmedActors.Clear();
        // Snapshot of the Player team at start; OnActorDamaged removes any that take damage.
        GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Player, ref playerActors);
        foreach (Actor actor in playerActors)
        {
            unharmedActors.Add(actor);
        }

        // Play a bark from any of the players, but we only use randomness if it's arcode mode and we have two players.
        Team teamToBarkFrom = Team.Player_1;
        GameMode gameMode;
        // Player_2 barks instead only in arcade mode with more than one controlling player, and
        // then half the time.
        if (LM.Inst.TryGetCurrentGameMode(out gameMode))
        {
            if (gameMode.IsArcade() &&
                IM.Inst.PlayersInControl > 1 &&
                UnityEngine.Random.value > 0.5f)
            {
                teamToBarkFrom = Team.Player_2;
            }
        }

        TeamData playerData;
        if (GM.Inst.TryGetTeamData(teamToBarkFrom, out playerData))
        {
            BM.Inst.TryPlayBarkFromRandomActor(playerData.Actors, BarkType.Objective, 1);
        }
    }

    /// <summary>
    /// Rebuilds the computer base's entries from every spawner whose instance ID no Player base
    /// entry uses, each with actor None, team None and untagged. Example: five spawners, two used
    /// by the Player base, yield three entries. A coordinate missing from SpawnerCoords gives
    /// coordIdx -1.
    /// </summary>
    public void RefreshDecepticonSpawns()
    {
        decepticonBase.spawnInfos.Clear();
        foreach (KeyValuePair<Vector3Int, int> kp in spawnData.SpawnerCoordToID)
        {
            bool exists = false;
            for (int i = 0; i < autobotBase.spawnInfos.Count; i++)
            {
                if (autobotBase.spawnInfos[i].spawnerInstID == kp.Value)
                {
                    exists = true;
                    break;
                }
            }
            if (!exists)
            {
                int coordIdx = -1;
                for (int i = 0; i < spawnData.SpawnerCoords.Count; i++)
                {
                    if (spawnData.SpawnerCoords[i] == kp.Key)
                    {
                        coordIdx = i;
                        break;
                    }
                }
                SpawnInfo info = new SpawnInfo(PoolableActorType.None, coordIdx, kp.Value, Team.None, SpawnTag.Untagged);
                decepticonBase.spawnInfos.Add(info);
            }
        }
    }

    #region Display
    public override bool IsBlocking()
    {
        return false; // There is no cutscene to block it
    }

    public override void OnZoneCaptured()
    {
        // Points owned by neither side add to neither count.
        int playerCaptures = 0;
        int computerCaptures = 0;
        foreach (AbCapturePoint cp in capturePoints)
        {
            if (cp.TeamOwner.Is(Team.Player))
            {
                playerCaptures++;
            }
            else if (cp.TeamOwner.Is(Team.Computer))
            {
                computerCaptures++;
            }
        }
        UIM.Inst.UIMissionPanel.PulsePanel(3);
        UIM.Inst.UIMissionPanel.ScorePanelOre.SetValues(playerCaptures, computerCaptures);
    }
    #endregion
    #region Checks
    public override void OnActorDamaged(Actor actor, bool killed, DamageSource source)
    {
        // Difficulty data is indexed by the difficulty enum's integer value, so the table needs an
        // entry for each.
        CommonMission.ZoneDifficultyData data = CommonBase<CommonMission>.Inst.zoneDiffData[(int)GM.Inst.currentDifficulty];

        AtTeam team;
        if (actor.TryGetAttribute<AtTeam>(out team))
        {
            if (unharmedActors.Contains(actor) && team.team.Is(Team.Player))
            {
                unharmedActors.Remove(actor);
            }

            PoolableActorPrefab prefab;
            if (killed && actor.TryGetPoolableActorPrefab(out prefab))
            {
                // Respawn records copy the killed actor's pooled type and team so the same unit
                // returns.
                RespawnData respawnData = new RespawnData()
                {
                    actorType = prefab.pooledActorType,
                    team = actor.Team
                };
                // Friends of the Player respawn at the Player base on its timer; everyone else
                // respawns at the computer base.
                if (team.team.IsFriend(Team.Player))
                {
                    respawnData.roundsRemaining = data.autobotRespawnTimer;

                    // The spawn slot is reserved now and the respawn coordinate is fixed from it,
                    // so a later kill cannot pick the same slot until this respawn succeeds.
                    int spawnIdx = autobotBase.GetSpawnIndex();
                    SpawnInfo info = autobotBase.spawnInfos[spawnIdx];
                    respawnData.spawnIdx = spawnIdx;
                    respawnData.coord = spawnData.SpawnerCoords[info.coordIdx];
                    autobotBase.AddRespawn(respawnData);
                    playerUnitKilled = true;
                    GM.Inst.AddMissionReward(MissionReward.Ore_PlayerUnitDeath, 1);
                    CommonBase<CommonSounds>.Inst.deactivated.TryPlay();
                }
                else
                {
                    respawnData.roundsRemaining = data.decepticonRespawnTimer;

                    int spawnIdx = decepticonBase.GetSpawnIndex();
                    SpawnInfo info = decepticonBase.spawnInfos[spawnIdx];
                    respawnData.spawnIdx = spawnIdx;
                    respawnData.coord = spawnData.SpawnerCoords[info.coordIdx];
                    decepticonBase.AddRespawn(respawnData);
                    killedActors.Add(actor);
                    // Increment Obj Combat stats
                    if (source == DamageSource.Impact)
                        GM.Inst.AddMissionReward(MissionReward.General_ImpactKill, 1);

                    // Example: the fifth, tenth and fifteenth computer-side kills each give one
                    // FifthKill reward.
                    totalKills++;

                    // Add stats based on killed
                    if (totalKills % 5 == 0)
                        GM.Inst.AddMissionReward(MissionReward.General_FifthKill, 1);
                }
            }
        }
    }

    public override void OnTurnEnd(Team turnTeam)
    {
        // Round bookkeeping happens once per round, on the turn of the team that closes it.
        if (turnTeam == CommonBase<CommonMission>.Inst.RoundEndTeam)
        {
            // == 1 because Arcade  get MissionData mod applied after we read this data
            if (MissionData.MissionFailConditions.RoundLimit == 1)
            {
                Team teamToBarkFrom = Team.Player_1;
                GameMode gameMode;
                if (LM.Inst.TryGetCurrentGameMode(out gameMode))
                {
                    if (gameMode.IsArcade() &&
                        IM.Inst.PlayersInControl > 1 &&
                        UnityEngine.Random.value > 0.5f)
                    {
                        teamToBarkFrom = Team.Player_2;
                    }
                }

                TeamData playerData;
                if (GM.Inst.TryGetTeamData(teamToBarkFrom, out playerData))
                {
                    BM.Inst.TryPlayBarkFromRandomActor(playerData.Actors, BarkType.Objective, 3);
                }
                OnComplete();
            }
            else
            {
                // special handling in Arcade for respawning
                refreshCounter++;
                // arcadeRefreshRound must be non-zero; with 3, the Player team refreshes after
                // rounds 3, 6, 9 and so on.
                if (refreshCounter % CommonBase<CommonMission>.Inst.arcadeRefreshRound == 0)
                {
                    GM.Inst.RefreshTeam(Team.Player, false);
                }
            }
        }


        // Once complete, no more respawns are processed.
        if (IsComplete)
        {
            return;
        }

        // Both sides count down on the same turn, Player base first, so their spawn actions are
        // injected in that order.
        if (turnTeam == CommonBase<CommonMission>.Inst.SpawnAfterTeam)
        {
            autobotBase.UpdateRespawns(Icon.Autobot);
            decepticonBase.UpdateRespawns(Icon.Decepticon);
        }
    }

    protected override void OnComplete()
    {
        base.OnComplete();
        // Check if player actors have not been damaged
        int unharmedCount = 0;
        // Only actors never damaged and still alive count.
        foreach (Actor actor in unharmedActors)
        {
            AtHP hp;
            if (actor.TryGetAttribute(out hp) && hp.HP > 0)
            {
                unharmedCount++;
            }
        }
        GM.Inst.AddMissionReward(MissionReward.General_PlayerUnitNoDamage, unharmedCount);

        // Check if any playerUnits were killed
        if (!playerUnitKilled)
        {
            GM.Inst.AddMissionReward(MissionReward.General_NoPlayerUnitDeaths, 1);
        }

        // Count captured zones
        unharmedCount = 0;
        // Stays true when every point is Player-owned, including when there are no capture points.
        bool allCapturePointsCaptured = true;
        foreach (AbCapturePoint cp in capturePoints)
        {
            if (cp.TeamOwner.Is(Team.Player))
            {
                unharmedCount++;
            }
            else
            {
                allCapturePointsCaptured = false;
            }
        }
        GM.Inst.AddMissionReward(MissionReward.Ore_ZoneCaptured, unharmedCount);

        // Capture all Zones
        if (allCapturePointsCaptured)
        {
            GM.Inst.AddMissionReward(MissionReward.Ore_AllZonesCaptured, 1);
        }
    }

    public override void OnActorShoved(Actor attacker, Actor shoved)
    {
        // Counts shoves by Player units on non-friendly targets within the current action.
        if (attacker.Team.Is(Team.Player) && !shoved.Team.IsFriend(Team.Player))
        {
            actionShoveCount++;
        }
    }

    /// <summary>
    /// Kill rewards are exclusive: three or more kills in one action give MultiKill only, and
    /// exactly two give DoubleKill. The per-action list and counter then reset.
    /// </summary>
    public override void OnActionEnd(ActionData action)
    {
        // Killed Actor stat checker
        if (killedActors.Count >= 3)
            GM.Inst.AddMissionReward(MissionReward.General_MultiKill, 1);
        else if (killedActors.Count == 2)
            GM.Inst.AddMissionReward(MissionReward.General_DoubleKill, 1);

        if (actionShoveCount >= 3)
            GM.Inst.AddMissionReward(MissionReward.General_MultiShove, 1);

        // Clear local cache
        killedActors.Clear();
        actionShoveCount = 0;
    }
    #endregion
    /// <summary>
    /// Appends every energon capture ability to the caller's list without removing duplicates.
    /// </summary>
    public override void AbilitiesToAdd(ref List<Ability> abilities)
    {
        // Add Energon Capture abilities
        for (int i = 0; i < CommonMission.Inst.EnergonCaptureAbilities.Length; i++)
        {
            abilities.Add(CommonBase<CommonMission>.Inst.EnergonCaptureAbilities[i]);
        }
    }

    public override string ToString()
    {
        return "Zone Capture";
    }

} // class ZoneCaptureStep
