/*
 * Runs a timed horde mission step. Computer units are queued at free spawner coordinates according
 * to how many enemies the players have killed. Each queued unit is shown as a warning icon and
 * spawned when the configured spawn-after team ends its turn. Kills and shoves reported through
 * OnActorDamaged and OnActorShoved are gathered per action, turned into mission rewards in
 * OnActionEnd and then cleared, and any kill triggers SetUpNextSpawns to top up the queue. Player
 * units that die in the storm are tracked in playerActorsInStorm and teleported beside a living
 * teammate every arcadeRefreshRound round ends. The step never blocks, and within this class it
 * calls OnComplete only from OnTurnEnd, when the round limit is one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using RoboRyanTron.SearchableEnum;
using NaughtyAttributes;

public class TimedStep : MissionStep
{
    /// <summary>
    /// Pairs a kill threshold with an actor type: the type joins the spawnable pool once totalKills
    /// reaches kills.
    /// </summary>
    [Serializable]
    public struct KillActorPair
    {
        public int kills;
        [SearchableEnum]
        public PoolableActorType actor;
    }
    /// <summary>
    /// Pairs a kill threshold with how many computer units should be alive or queued once
    /// totalKills reaches it.
    /// </summary>
    [Serializable]
    public struct KillSpawnPair
    {
        public int kills;
        public int spawns;
    }
    /// <summary>
    /// Per-difficulty spawn tables, indexed by GM.Inst.currentDifficulty in SetUpNextSpawns; the
    /// array is created with three entries.
    /// </summary>
    [Serializable]
    public struct TimedDifficultyData
    {
        public List<KillSpawnPair> spawns;
        public List<KillActorPair> actors;
    }
    private List<Actor> spawnedActors = new List<Actor>();
    private List<Actor> playerActors = new List<Actor>();
    private int killCount;
    /// <summary>
    /// Computer kills since StartInternal; drives the spawn thresholds and the every-fifth-kill
    /// reward.
    /// </summary>
    private int totalKills;

    /// <summary>
    /// Shoves by a player unit on a non-friendly unit during the current action; reset in
    /// OnActionEnd.
    /// </summary>
    private int actionShoveCount;
    /// <summary>
    /// Set when any player unit dies; it withholds the no-deaths reward in OnComplete.
    /// </summary>
    private bool playerUnitKilled;
    /// <summary>
    /// Index into the current difficulty's spawns list, chosen by SetUpNextSpawns.
    /// </summary>
    private int maxSpawnsIdx;
    /// <summary>
    /// Starts at 1 and rises on each round-end turn; drives the storm revive cadence and ToString.
    /// </summary>
    private int playerTurnCounter = 1;

    [SerializeField, HideInInspector]
    private SpawnData spawnData = new SpawnData();

    [SerializeField, HideInInspector]
    private TimedDifficultyData[] difficultyDatas = new TimedDifficultyData[3];

    public SpawnData SpawnData { get { return spawnData; } }

    public override bool IsBlocking()
    {
        return false;
    }

    protected override void SkipInternal()
    {
    }

    protected override void StartInternal()
    {
        // Every spawner index starts out unused. SetUpNextSpawns removes each index it picks, so
        // two queued units never share a spawner.
        unusedSpawners.Clear();
        
        for (int i = 0; i < spawnData.SpawnerCoords.Count; ++i)
        {
            unusedSpawners.Add(i);
        }

        totalKills = 0;

        // The opening wave is queued and spawned at once rather than waiting for the spawn-after
        // team's turn to end.
        SetUpNextSpawns();

        SpawnQueuedUnits();
        
        UIM.Inst.UIMissionPanel.SetMissionHeader(664);
        UIM.Inst.UIMissionPanel.SetMissionDescription(321);

        playerUnitKilled = false;
        // Every active player unit starts unharmed; OnActorDamaged removes any unit that takes
        // damage.
        unharmedActors.Clear();
        GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Player, ref playerActors);
        foreach (var actor in playerActors)
        {
            unharmedActors.Add(actor);
        }

        Team team = Team.Player_1;
        // With more than one player in control, the objective bark comes from Player_2 about half
        // the time.
        if (IM.Inst.PlayersInControl > 1 && UnityEngine.Random.value > 0.5f) team = Team.Player_2;

        if (GM.Inst.TryGetTeamData(team, out var teamData))
        {
            BM.Inst.TryPlayBarkFromRandomActor(teamData.Actors, BarkType.Objective, (int)ObjectiveBarkType.Combat_Start);
        }

        playerActorsInStorm.Clear();
    }

    public override void OnActorDamaged(Actor actor, bool killed, DamageSource source)
    {
        if (actor.TryGetAttribute<AtTeam>(out var team))
        {
            // Any damage to a player unit, fatal or not, drops it from the unharmed set.
            if (unharmedActors.Contains(actor) && Util.Is(team.team, Team.Player))
            {
                unharmedActors.Remove(actor);
            }

            if (killed)
            {
                if (Util.Is(team.team, Team.Player))
                {
                    CommonBase<CommonSounds>.Inst.deactivated.TryPlay();
                    playerUnitKilled = true;

                    // Storm deaths are remembered so that OnTurnEnd can move the unit back beside
                    // its team.
                    if (source == DamageSource.Storm)
                    {
                        SetActorInStorm(actor, true); 
                    }

                }
                else if (Util.Is(team.team, Team.Computer) && !killedActors.Contains(actor))
                {
                    // killedActors stops the same computer unit from being counted twice within
                    // one action; it is cleared in OnActionEnd.
                    killedActors.Add(actor);
                    if (source == DamageSource.Impact)
                    {
                        GM.Inst.AddMissionReward(MissionReward.General_ImpactKill);
                    }
                    totalKills++;

                    // Rewards every fifth kill overall, for example the 5th, 10th and 15th.
                    if (totalKills % 5 == 0)
                    {
                        GM.Inst.AddMissionReward(MissionReward.General_FifthKill);
                    }

                }
            }
        }
    }

    public override void OnActorShoved(Actor attacker, Actor shoved)
    {
        if (Util.Is(attacker.Team, Team.Player) && !Util.IsFriend(shoved.Team, Team.Player))
        {
            actionShoveCount++;
        }
    }

    public override void OnActionEnd(ActionData action)
    {
        // Rewards are given per action: three kills in one action give Timed_Kill with a count of
        // 3 plus MultiKill, while two kills give DoubleKill instead.
        if(killedActors.Count > 0)
        {
            GM.Inst.AddMissionReward(MissionReward.Timed_Kill, killedActors.Count);
            if (killedActors.Count >= 3)
            {
                GM.Inst.AddMissionReward(MissionReward.General_MultiKill);
            }
            else if (killedActors.Count == 2)
            {
                GM.Inst.AddMissionReward(MissionReward.General_DoubleKill);
            }
        }

        if (actionShoveCount >= 3)
        {
            GM.Inst.AddMissionReward(MissionReward.General_MultiShove);
        }

        // Kills raise totalKills, which may unlock larger spawn counts or new actor types, so the
        // spawn queue is topped up.
        if (killedActors.Count > 0)
        {
            SetUpNextSpawns();
        }

        // A dead player unit not yet marked as a storm death is also marked when this action drew
        // the storm director's active icon and the unit's coordinate lies in the director's
        // current area.
        if(GM.Inst.Grid.TryFindPooledActor(PoolableActorType.EnergonStormDirector, State.Active, out var director))
        {
            foreach (var deadPlayer in playerActors)
            {
                if(!deadPlayer.IsAlive() && !IsActorInStorm(deadPlayer))
                {
                    foreach (var step in action.steps)
                    {
                        if(step.visualStep == VisualStep.DrawActiveIcon && step.actorValue == director && director.TryGetAbilityOfType<AbEnergonStormDirector>(out var ability) && ability.currentCoords.Contains(deadPlayer.ActiveState.coord))
                        {
                            SetActorInStorm(deadPlayer, true);
                            break;
                        }
                    }
                }
            }
        }

        // Per-action tallies are reset so the next action's rewards start from zero.
        killedActors.Clear();
        actionShoveCount = 0;
    }

    protected override void OnComplete()
    {
        base.OnComplete();
        int unharmedCount = 0;
        // Counts only unharmed units that still have HP above zero.
        foreach (var actor in unharmedActors)
        {
            if(actor.TryGetAttribute<AtHP>(out var hp) && hp.HP > 0)
            {
                unharmedCount++;
            }
        }
        
        GM.Inst.AddMissionReward(MissionReward.General_PlayerUnitNoDamage, unharmedCount);
        if (!playerUnitKilled) GM.Inst.AddMissionReward(MissionReward.General_NoPlayerUnitDeaths);
    }

    public override void OnTurnEnd(Team turnTeam)
    {
        // The timed-round-end team is checked first, so when it matches, the else branch does not
        // advance playerTurnCounter for that turn.
        if (turnTeam == CommonBase<CommonMission>.Inst.TimedRoundEndTeam)
        {
            if(MissionData.MissionFailConditions.RoundLimit == 1)
            {
                OnComplete();
            }
        }
        else if (turnTeam == CommonBase<CommonMission>.Inst.RoundEndTeam)
        {
            playerTurnCounter++;
            // With arcadeRefreshRound 3, the counter goes 1→2→3, so the revive runs on the second
            // round end and then on every third one after that.
            if(playerTurnCounter % CommonBase<CommonMission>.Inst.arcadeRefreshRound == 0)
            {
                // A single injected action chains one teleport step for each unit that died in the
                // storm.
                ActionData moveAction = ActionData.Create(null, default(Vector3Int), default(Vector3Int));
                ActionStep lastStep = null;
                foreach (var player in playerActorsInStorm)
                {
                    if(player.Item2 && GM.Inst.TryGetTeamData(player.Item1.Team, out var team))
                    {
                        // If nobody on the dead unit's own team is alive, the other player team is
                        // used to place it.
                        Team otherTeam = player.Item1.Team == Team.Player_1 ? Team.Player_2 : Team.Player_1;
                        if (!team.IsAlive() && !GM.Inst.TryGetTeamData(otherTeam, out team))
                        {
                            Util.ConditionalDebugLog("Failed to find backup revive team, skipping move before revive");
                            continue;
                        }

                        Vector3Int spawnCoord = Util.NULL_V3I;
                        // Uses the first living teammate for which a valid spawn coordinate is
                        // found near it.
                        foreach (var revived in team.Actors)
                        {
                            if (revived.IsAlive() && GM.Inst.Grid.TryFindValidSpawnCoord(revived.ActiveState.coord, out var node, State.Calc, false, 3))
                            {
                                spawnCoord = node.Coord;
                                break;
                            }
                        }

                        // The jump path runs from the unit's current coordinate to the chosen
                        // spawn coordinate.
                        List<Vector3Int> validCoord = new List<Vector3Int>(2);
                        validCoord.Add(player.Item1.ActiveState.coord);
                        validCoord.Add(spawnCoord);
                        var moveStep = ActionStep.CreateV3I(player.Item1, V3IStep.Jump, validCoord, null, AAnim.Teleport);
                        moveStep.onAnimStartBarkKey = 0;
                        // Each step is chained after the last step that was accepted, so one
                        // rejected step does not break the chain.
                        if (moveAction.TryAddNextStep(lastStep, moveStep) == StepAddResult.Success)
                        {
                            lastStep = moveStep;
                        }
                    }

                }
                if (moveAction.steps.Count > 0)
                    GM.Inst.InjectAction(moveAction, true);

                // The storm list is cleared only on revive rounds, so storm deaths build up until
                // then.
                playerActorsInStorm.Clear();
                GM.Inst.RefreshTeam(Team.Player, false, false);
            }
        }

        // This check is separate from the branches above, so queued units spawn whenever this team
        // ends its turn, even if it is also a round-end team.
        if (turnTeam == CommonBase<CommonMission>.Inst.SpawnAfterTeam)
        {
            SpawnQueuedUnits();
        }
    }

    private List<Actor> unharmedActors = new List<Actor>();
    private List<Actor> killedActors = new List<Actor>();

    /// <summary>
    /// Indices into spawnData.SpawnerCoords that are still free for queuing.
    /// </summary>
    private List<int> unusedSpawners = new List<int>();
    /// <summary>
    /// Units that are queued but not yet spawned; SetUpNextSpawns counts them against the target.
    /// </summary>
    private List<SpawnInfo> spawnInfos = new List<SpawnInfo>();
    private List<PoolableActorType> availableActors = new List<PoolableActorType>();

    /// <summary>
    /// Player units paired with a flag saying whether their death counts as a storm death.
    /// </summary>
    private List<(Actor, bool)> playerActorsInStorm = new List<(Actor, bool)>();

    /// <summary>
    /// Tops up the spawn queue to the count of the highest kill threshold reached and shows
    /// warnings for the newly queued entries only.
    /// </summary>
    public void SetUpNextSpawns()
    {
        List<KillSpawnPair> pairs = difficultyDatas[(int)GM.Inst.currentDifficulty].spawns;
        List<KillActorPair> actorPairs = difficultyDatas[(int)GM.Inst.currentDifficulty].actors;

        // Picks the last pair whose kills is at most totalKills and stops early on an exact match:
        // with kills 0, 5 and 10 and totalKills 7, the result is index 1.
        maxSpawnsIdx = -1;
        for (int i = 0; i < pairs.Count; ++i)
        {
            KillSpawnPair pair = pairs[i];
            if(pair.kills <= totalKills)
            {
                maxSpawnsIdx = i;
                if (pair.kills == totalKills) break;
            }
        }

        availableActors.Clear();
        // Every actor type whose threshold has been reached joins the random pool.
        foreach (var pair in actorPairs)
        {
            if(pair.kills <= totalKills)
            {
                availableActors.Add(pair.actor);
            }
        }

        // Counts the computer units still above zero HP.
        GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Computer, ref spawnedActors);
        int aliveAmount = 0;
        for (int i = 0; i < spawnedActors.Count; ++i)
        {
            if(spawnedActors[i].TryGetAttribute<AtHP>(out var hp) && hp.HP > 0)
            {
                aliveAmount++;
            }
        }

        // Target minus living units minus queued units: a target of 4 with 2 alive and 1 queued
        // gives 1 new spawn, and a zero or negative result queues nothing.
        int remainingSpawns = pairs[maxSpawnsIdx].spawns - aliveAmount - spawnInfos.Count;
        for (int i = 0; i < remainingSpawns; ++i)
        {
            // Stops early when spawners or actor types run out, logging an error and pausing the
            // editor.
            if(unusedSpawners.Count <= 0)
            {
                Debug.LogError("No spawners available for timed step");
                Debug.Break();
                break;
            }

            if(availableActors.Count <= 0)
            {
                Debug.LogError("No actors available for timed step");
                Debug.Break();
                break;
            }

            int unusedSpawnersCoordIdx = UnityEngine.Random.Range(0, unusedSpawners.Count);
            int availableActorIdx = UnityEngine.Random.Range(0, availableActors.Count);

            // Maps the local spawner index to its coordinate, then to that spawner's global ID for
            // the SpawnInfo.
            int globalSpawnerID = spawnData.SpawnerCoordToID[spawnData.SpawnerCoords[unusedSpawners[unusedSpawnersCoordIdx]]];
            spawnInfos.Add(new SpawnInfo(availableActors[availableActorIdx], unusedSpawners[unusedSpawnersCoordIdx], globalSpawnerID));

            // The index stays removed across later calls until SpawnQueuedUnits resets the list.
            unusedSpawners.RemoveAt(unusedSpawnersCoordIdx);
        }

        //Only display new spawn warnings
        for (int i = Mathf.Clamp(spawnInfos.Count - remainingSpawns, 0 , spawnInfos.Count); i < spawnInfos.Count; ++i)
        {
            // The start index is clamped: with 3 queued and remainingSpawns 1, only index 2 gets
            // icons, and a negative remainingSpawns starts past the end, so no icons are drawn.
            Vector3Int warnDir = spawnData.SpawnerCoords[spawnInfos[i].coordIdx];
            UIM.Inst.UIGridIcons.DrawIcon(warnDir, Icon.CountOne, 0, true, null, CommonGraphic.Danger, 1f, 0.15f, UIGridIcons.LifeSpan.UntilSpawn);
            UIM.Inst.UIGridIcons.DrawOverheadIcon(warnDir, Icon.Decepticon, null, 1.5f, 0.5f, 90f, 100, false, null, CommonGraphic.Decepticon, 1f, 0.15f, UIGridIcons.LifeSpan.UntilSpawn, new UIGridIcons.IconAnimData()
            {
                isLooping = true,
                floatArg0 = 3,
                v3Arg0 = warnDir + Vector3.up,
                v3Arg1 = new Vector3(0, 0.3f, 0),
                iconAnim = UIGridIcons.IconAnim.Bounce,
                billboard = UIGridIcons.Billboard.ToCamera
            });
        }
    }

    public void SpawnQueuedUnits()
    {
        // Spawns every queued unit, switches each warning to a zero-count icon, then empties the
        // queue and frees every spawner index.
        spawnData.SpawnAll(spawnInfos);
        foreach (var spawnInfo in spawnInfos)
        {
            Vector3Int spawnCoord = spawnData.SpawnerCoords[spawnInfo.coordIdx];
            UIM.Inst.UIGridIcons.DrawIcon(spawnCoord, Icon.CountZero, 0, true, null, CommonGraphic.Danger, 1f, 0.15f, UIGridIcons.LifeSpan.UntilSpawn);
        }

        spawnInfos.Clear();
        unusedSpawners.Clear();
        for (int i = 0; i < spawnData.SpawnerCoords.Count; ++i)
        {
            unusedSpawners.Add(i);
        }
    }

    protected override void OnLevelStartInternal()
    {
        spawnData.groupedSpawnMode = false;
        // The debug mission has no scene to read spawners from.
        if (missionData.name == "DEBUG_MISSION") return;
        
        // Searches the loaded scenes for the mission's scene and reads spawner coordinates from
        // it; if no scene matches, no coordinates are read and an error is logged.
        for (int i = 0; i < SceneManager.sceneCount; ++i)
        {
            if (SceneManager.GetSceneAt(i).name == missionData.SceneName)
            {
                spawnData.SetUpSpawnerCoords(SceneManager.GetSceneAt(i));
                return;
            }
        }
        
        Debug.LogError("Failed to setup Horde Wave Spawning for scene " + missionData.SceneName, missionData);
    }

    public override bool TryGetSpawnData(out SpawnData data)
    {
        data = SpawnData;
        return true;
    }

    private void SetActorInStorm(Actor actor, bool inStorm)
    {
        // Updates the flag on every entry for this actor. The ValueTuple returned by the list
        // indexer is a copy, so it must be written back. An entry is appended if none exists.
        bool foundActor = false;
        for (int i = 0; i < playerActorsInStorm.Count; ++i)
        {
            var stormActor = playerActorsInStorm[i];
            if (stormActor.Item1 == actor)
            {
                stormActor.Item2 = inStorm;
                playerActorsInStorm[i] = stormActor;
                foundActor = true;
            }
        }

        if(!foundActor)
            playerActorsInStorm.Add((actor, inStorm));
    }

    private bool IsActorInStorm(Actor actor)
    {
        // Returns the flag of the first entry for the actor, or false if the actor was never
        // tracked.
        foreach (var stormActor in playerActorsInStorm)
        {
            if (stormActor.Item1 == actor)
                return stormActor.Item2;
        }

        return false;
    }

    public override string ToString()
    {
        return $"Timed for {playerTurnCounter} turns";
    }

}
