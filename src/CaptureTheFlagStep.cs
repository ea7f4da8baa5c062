/*
 * Runs a capture-the-flag mission step between a player side and a computer side. Each evaluation
 * scans both sides' destination areas for flag carriers: a carrier of its own side's flag returns
 * it to that side's deposit coordinate, and a carrier of the enemy flag scores a point and
 * re-spawns that flag at the enemy deposit. OnLevelStartInternal binds the areas by name and fills
 * spawn coordinates, and StartInternal resets scores and UI; both must run before any evaluation
 * or drawing. Turn, damage and action callbacks share counters for rewards, respawn queues and
 * pending tutorials. The step completes when a score reaches flagPointsToWin or, with a round
 * limit of 1, at the end of the round.
 */
using System.Collections.Generic;
using UnityEngine;


public class CaptureTheFlagStep : MissionStep
{
    /// <summary>
    /// Last known coordinate of a computer-team flag, or Util.NULL_V3I when none was found.
    /// FindEnemyFlag refreshes it at start and after every action, and the UI marker and proximity
    /// barks read it.
    /// </summary>
    Vector3Int enemyFlagCoord = Util.NULL_V3I;
    /// <summary>
    /// Filled by SetUpSpawnerCoords at level start and indexed by SpawnInfo.coordIdx when respawns
    /// are queued.
    /// </summary>
    [SerializeField, HideInInspector] SpawnData spawnData = new SpawnData();
    /// <summary>
    /// The computer flag is placed at this deposit whenever it is returned or captured, since both
    /// cases spawn it at decepticonBase.depositCoord.
    /// </summary>
    public Vector3Int DecepticonFlagSpawn { get { return decepticonBase.depositCoord; } }
    public DestinationArea DecepticonArea { get { return decepticonArea; } }
    public SpawnData SpawnData { get { return spawnData; } }

    /// <summary>
    /// Throughout, Team.Player maps to autobotBase and any other team maps to decepticonBase.
    /// </summary>
    [SerializeField, HideInInspector] ZoneBase autobotBase;
    [SerializeField, HideInInspector] ZoneBase decepticonBase;

    /// <summary>
    /// Matched against the names of GM.Inst.DestinationAreas at level start. A name that matches
    /// nothing leaves its area null.
    /// </summary>
    [SerializeField] string autobotBaseName;
    [SerializeField] string decepticonBaseName;

    private DestinationArea autobotArea;
    private DestinationArea decepticonArea;

    /// <summary>
    /// Raised only by OnPointScored and compared against difficultyData.flagPointsToWin.
    /// </summary>
    private int autobotScore = 0;
    private int decepticonScore = 0;

    /// <summary>
    /// Starts as every active player actor and loses an actor on its first damage. killedActors
    /// collects computer deaths within one action and is cleared in OnActionEnd.
    /// </summary>
    private List<Actor> unharmedActors = new List<Actor>();
    private List<Actor> killedActors = new List<Actor>();

    /// <summary>
    /// Set by EvaluateTeamArea when any actor of that side holds a flag. DrawMissionAreas and
    /// TryGetMissionAreaUIData read them.
    /// </summary>
    private bool drawAutobotZone = false;
    private bool drawDecepticonZone = false;

    /// <summary>
    /// Counts player shoves of non-friendly units within the current action. OnActionEnd resets it.
    /// </summary>
    private int actionShoveCount = 0;

    private List<Actor> playerActors = new List<Actor>();

    /// <summary>
    /// Any player death sets playerUnitKilled, which withholds the no-deaths reward. totalKills
    /// counts computer deaths for the every-fifth-kill reward.
    /// </summary>
    bool playerUnitKilled = false;
    int totalKills = 0;

    /// <summary>
    /// Counts finished rounds. Every arcadeRefreshRound-th round refreshes the player team.
    /// </summary>
    int refreshCounter = 0;

    // Tutorials to show on next appropriate events
    AutoTutorials.Tutorial tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.MAX;
    /// <summary>
    /// Tutorial.MAX is the sentinel for nothing pending. Each slot goes back to MAX once it has
    /// been consumed, whether or not the tutorial showed.
    /// </summary>
    AutoTutorials.Tutorial tutorial_ShowOnActionEnd = AutoTutorials.Tutorial.MAX;

    /// <summary>
    /// Picked by current difficulty in StartInternal. It supplies the points to win and both
    /// respawn timers.
    /// </summary>
    CommonMission.ZoneDifficultyData difficultyData;

    List<Actor> teamActors = new List<Actor>();
    /// <summary>
    /// Replaced at every turn start. While it is null, before the first turn,
    /// TryShowTutorialIfTeamHasActionsRemaining shows nothing.
    /// </summary>
    TeamData tutorial_CurrentTeamData;

    AutoTutorials autoTutorial;

    /// <summary>
    /// Player actors that already played the proximity bark this turn. It is cleared at every turn
    /// start.
    /// </summary>
    HashSet<Actor> closeBarkActors = new HashSet<Actor>();

    protected override void SkipInternal()
    {

    }

    /// <summary>
    /// Initializes both bases and binds the destination areas. Unless the mission is named
    /// DEBUG_MISSION, it also reads spawner coordinates from the first loaded scene whose name
    /// equals missionData.SceneName.
    /// </summary>
    protected override void OnLevelStartInternal()
    {
        autobotBase.Initialize();
        decepticonBase.Initialize();

        // Because of the else-if, an area whose name equals both names binds only to autobotArea.
        // When names repeat, the last matching area wins.
        foreach (DestinationArea area in GM.Inst.DestinationAreas)
        {
            if (area.name == this.autobotBaseName)
            {
                this.autobotArea = area;
                Util.ConditionalDebugLog("Using DestinationArea: " + this.autobotArea.name);
            }
            else if (area.name == this.decepticonBaseName)
            {
                this.decepticonArea = area;
                Util.ConditionalDebugLog("Using DestinationArea: " + this.decepticonArea.name);
            }
        }

        // This only logs, and the method carries on with the missing area still null.
        if (this.autobotArea == null || this.decepticonArea == null)
        {
            Debug.LogError("Failed to find all bases for CTF");
        }

        if (missionData.name == "DEBUG_MISSION") return;

        // Scans every loaded scene and stops at the first name match. With no match, spawner
        // coordinates are never set up.
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
        {
            if (UnityEngine.SceneManagement.SceneManager.GetSceneAt(i).name == missionData.SceneName)
            {
                spawnData.SetUpSpawnerCoords(UnityEngine.SceneManagement.SceneManager.GetSceneAt(i));
                return;
            }
        }
    }

    /// <summary>
    /// Resets per-run counters and the UI, snapshots the active player actors as unharmed, locates
    /// the enemy flag and plays an opening objective bark.
    /// </summary>
    protected override void StartInternal()
    {
        autobotScore = 0;
        decepticonScore = 0;

        totalKills = 0;
        refreshCounter = 0;

        // The difficulty enum value is used as the index, so zoneDiffData must be ordered the same
        // way as Difficulty.
        difficultyData = CommonMission.Inst.zoneDiffData[(int)GM.Inst.currentDifficulty];

        UIM.Inst.UIMissionPanel.SetMissionHeader(662);
        UIM.Inst.UIMissionPanel.SetMissionDescription(315);
        UIM.Inst.UIMissionPanel.SetMissionDescriptionValue(difficultyData.flagPointsToWin.ToString());
        UIM.Inst.UIMissionPanel.FlagBack.SetActive(true);
        UIM.Inst.UIMissionPanel.ScorePanelAutobotsLeft.SetMaxValue(difficultyData.flagPointsToWin);
        UIM.Inst.UIMissionPanel.ScorePanelDecepticonsLeft.SetMaxValue(difficultyData.flagPointsToWin);
        UIM.Inst.UIMissionPanel.ScorePanelAutobotsLeft.ShowIcons(true);
        UIM.Inst.UIMissionPanel.ScorePanelDecepticonsLeft.ShowIcons(true);

        unharmedActors.Clear();
        // GetActorsInTeam writes the active player-team actors into the reused playerActors list.
        GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Player, ref playerActors);

        foreach (Actor actor in playerActors)
        {
            unharmedActors.Add(actor);
        }

        autoTutorial = GM.Inst.AutoTutorial;
        tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.MAX;
        tutorial_ShowOnActionEnd = AutoTutorials.Tutorial.MAX;

        // The flag is located here so the UI marker has a target before the first action ends.
        FindEnemyFlag();

        // Player_1 barks by default. With more than one player in control, Random.value > 0.5
        // hands the bark to Player_2, about half the time.
        Team barkingTeam = Team.Player_1;
        if (IM.Inst.PlayersInControl > 1 && (UnityEngine.Random.value > 0.5f))
        {
            barkingTeam = Team.Player_2;
        }
        if (GM.Inst.TryGetTeamData(barkingTeam, out TeamData barkingData))
        {
            BM.Inst.TryPlayBarkFromRandomActor(barkingData.Actors, BarkType.Objective, 1);
        }
    }

    public override bool IsBlocking()
    {
        return false;
    }

    /// <summary>
    /// The player area is checked before the computer area, so within one evaluation a player
    /// capture is scored first.
    /// </summary>
    protected override void EvaluateInternal()
    {
        EvaluateTeamArea(Team.Player);
        EvaluateTeamArea(Team.Computer);
    }

    /// <summary>
    /// Any pending player tutorial shows only at a player turn start, and the slot is cleared even
    /// if the actions gate refuses. closeBarkActors is cleared at every team's turn start.
    /// </summary>
    public override void OnTurnStart(Team team)
    {
        // Update Team Data
        GM.Inst.TryGetTeamData(team, out tutorial_CurrentTeamData);

        // Check for pending player tutorial
        if (team.Is(Team.Player) && tutorial_ShowNextPlayerTurnStart != AutoTutorials.Tutorial.MAX)
        {
            TryShowTutorialIfTeamHasActionsRemaining(tutorial_ShowNextPlayerTurnStart, true);
            tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.MAX;
        }

        closeBarkActors.Clear();
    }

    /// <summary>
    /// Scans each coordinate of the side's own destination area. An active actor of that side
    /// holding a flag either returns its own flag to baseOfTeam, or scores and re-spawns the enemy
    /// flag at baseOfOtherTeam. Any break ends the scan of that coordinate's remaining actors. An
    /// AbFlag actor belonging to this side that stands in the area adopts its coordinate as its
    /// spawn. Afterwards the side's draw flag records whether any of its actors holds a flag.
    /// </summary>
    public void EvaluateTeamArea(Team team)
    {
        // Team.Player selects the player area, and any other value selects the computer area.
        Dictionary<Vector3Int, CoordTargetInfo>.KeyCollection coordKeys = team == Team.Player ? this.autobotArea.GetArea().Keys : this.decepticonArea.GetArea().Keys;
        // Team.Player maps to Team.Computer, and every other value maps to Team.Player.
        Team otherTeam = (Team)(team == Team.Player ? Team.Computer : Team.Player);
        ZoneBase baseOfTeam = team == Team.Player ? this.autobotBase : this.decepticonBase;
        ZoneBase baseOfOtherTeam = otherTeam == Team.Player ? this.autobotBase : this.decepticonBase;

        foreach (Vector3Int coord in coordKeys)
        {
            List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(State.Active, coord);

            foreach (Actor actor in actors)
            {
                if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out ActorAbilityData abData))
                {
                    // Team membership is a bitwise overlap, so matching any bit of team is enough.
                    // Actors that fail this check still reach the AbFlag check below.
                    if (actor.TryGetAttribute(out AtTeam atTeam, State.Active) && ((atTeam.team & team) != Team.None) && Util.HasAbilityInList(abData.nonGlobalAbilities[State.Active], out AbHoldingFlag abFlag))
                    {
                        if ((abFlag.FlagTeam & team) != Team.None)
                        {
                            // returning flag
                            autoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.CTF_ReturningFlagAuto);
                            autoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.CTF_ReturningFlagAuto);

                            // Remove Flag from reciever
                            ActionData ad = ActionData.Create(actor, actor.CalcState.coord, actor.CalcState.coord);
                            abFlag.SpawnFlagStep(ad, null, baseOfTeam.depositCoord);
                            CommonSounds.Inst.returnItem.TryPlay();
                            GM.Inst.InjectAction(ad);
                            // Stops after one carrier per coordinate. The AbFlag spawn update
                            // below is skipped for this actor and for the rest of this coordinate.
                            break;
                        }
                        else if ((abFlag.FlagTeam & otherTeam) != Team.None)
                        {
                            // capturing flag
                            this.OnPointScored(team);

                            // Remove Flag from reciever
                            ActionData ad = ActionData.Create(actor, actor.CalcState.coord, actor.CalcState.coord);
                            // If this capture just completed the mission, the flag is not spawned
                            // again.
                            if (!IsComplete)
                            {
                                abFlag.SpawnFlagStep(ad, null, baseOfOtherTeam.depositCoord);
                            }

                            // Finds the step that removes AbHoldingFlag and attaches a bark key to
                            // it. A player capture asks the carrier for bark 17. A computer
                            // capture asks a player team for bark 2, the same random choice
                            // between Player_1 and Player_2 as at start.
                            foreach (ActionStep step in ad.steps)
                            {
                                if (step.abilityStep == AbilityStep.RemoveAnInstanceFromActor && step.abilityValue is AbHoldingFlag)
                                {
                                    // If the player bark lookup fails, the computer branch is
                                    // skipped because team is not Computer, so the scan moves to
                                    // the next step.
                                    if (team.Is(Team.Player) && BM.Inst.TryGetBarkForActor(step.actorValue, BarkType.Objective, 17, out step.onApplyBarkKey))
                                    { 
                                        break;
                                    }
                                    else if (team.Is(Team.Computer))
                                    {
                                        Team otherp = Team.Player_1;
                                        if (IM.Inst.PlayersInControl > 1 && (UnityEngine.Random.value > 0.5f))
                                        {
                                            otherp = Team.Player_2;
                                        }
                                        if (GM.Inst.TryGetTeamData(otherp, out TeamData other))
                                        {
                                            foreach (Actor noticer in other.Actors)
                                            {
                                                // The first living actor whose lookup succeeds
                                                // supplies the key. The out argument overwrites
                                                // step.onApplyBarkKey on every attempt, including
                                                // failed ones.
                                                if (noticer.IsAlive(State.Active) && BM.Inst.TryGetBarkForActor(noticer, BarkType.Objective, 2, out step.onApplyBarkKey))
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            GM.Inst.InjectAction(ad);
                            break;
                        }
                        else
                        {
                            // The carrier holds a flag of neither side, so the scan of this
                            // coordinate stops.
                            break;
                        }
                    }

                    // Tell flag it's in its correct position
                    if (Util.HasAbilityInList(abData.nonGlobalAbilities[State.Active], out AbFlag abFlag2))
                    {
                        // Only a flag that belongs to this area's own side takes its current
                        // coordinate as its spawn.
                        if (abFlag2.FlagTeam.Is(team))
                        {
                            abFlag2.SetCurrentCoordAsSpawn();
                        }
                    }
                }
            }
        }

        // Reuses the teamActors buffer. hasFlag becomes true if any active actor of the side holds
        // any flag, its own or the enemy's.
        GM.Inst.Grid.GetActorsInTeam(State.Active, team, ref teamActors);
        bool hasFlag = false;
        foreach (Actor actor in teamActors)
        {
            if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out ActorAbilityData abData) && 
                Util.HasAbilityInList(abData.nonGlobalAbilities[State.Active], out AbHoldingFlag abFlag))
            {
                hasFlag = true;
                break;
            }
        }

        if (team == Team.Player)
        {
            drawAutobotZone = hasFlag;
        }
        else
        {
            drawDecepticonZone = hasFlag;
        }
    }

    /// <summary>
    /// Player checks the player area. Any other team checks the computer area.
    /// </summary>
    public bool IsCoordInTeamZone(Team team, Vector3Int coord)
    {
        Dictionary<Vector3Int, CoordTargetInfo> area = team == Team.Player ? this.autobotArea.GetArea() : this.decepticonArea.GetArea();
        return area.ContainsKey(coord);
    }

    /// <summary>
    /// At the end of RoundEndTeam's turn, a round limit of 1 completes the mission. Otherwise the
    /// round count grows: with arcadeRefreshRound 3, rounds 3, 6 and 9 refresh the player team.
    /// </summary>
    public override void OnTurnEnd(Team turnTeam)
    {
        if (turnTeam == CommonMission.Inst.RoundEndTeam)
        {
            if (MissionData.MissionFailConditions.RoundLimit == 1)
            {
                OnMissionComplete();
            }
            else
            {
                refreshCounter++;

                if (refreshCounter % CommonMission.Inst.arcadeRefreshRound == 0)
                {
                    GM.Inst.RefreshTeam(Team.Player, false, false);
                }
            }
        }

        // Once the step is complete, respawn queues stop advancing.
        if (IsComplete)
        {
            return;
        }

        // Both bases advance their respawns after SpawnAfterTeam's turn, each with its own icon.
        if (turnTeam == CommonMission.Inst.SpawnAfterTeam)
        {
            autobotBase.UpdateRespawns(Icon.Autobot);
            decepticonBase.UpdateRespawns(Icon.Decepticon);
        }
    }

    /// <summary>
    /// Completes the step first and then grants the rewards. It can be reached from the round limit
    /// or from a winning score.
    /// </summary>
    public void OnMissionComplete()
    {
        OnComplete();

        // The no-flag-lost reward needs the computer side to have scored nothing.
        if (decepticonScore == 0)
        {
            GM.Inst.AddMissionReward(MissionReward.CTF_WinNoFlagLost, 1);
        }

        int alivePlayerUnits = 0;

        // Only actors never damaged and still above 0 HP are counted. That count is the amount for
        // both the no-damage and the no-deaths rewards.
        foreach (Actor pa in unharmedActors)
        {
            if (pa.TryGetAttribute(out AtHP atHP, State.Active) && atHP.HP > 0)
            {
                alivePlayerUnits++;
            }
        }

        GM.Inst.AddMissionReward(MissionReward.General_PlayerUnitNoDamage, alivePlayerUnits);

        if (!playerUnitKilled)
        {
            GM.Inst.AddMissionReward(MissionReward.General_NoPlayerUnitDeaths, alivePlayerUnits);
        }
    }

    /// <summary>
    /// Failure is judged only after completion: the computer reached the target or is strictly
    /// ahead. For example, 1–2 fails, while 2–2 at the round limit does not.
    /// </summary>
    public override bool StepFailed()
    {
        return IsComplete && (decepticonScore >= difficultyData.flagPointsToWin || decepticonScore > autobotScore);
    }

    /// <summary>
    /// Plays the capture sting and updates the side's score, reward and panel, completing the
    /// mission when the score reaches flagPointsToWin. With a target of 3, the third capture
    /// completes it. The Player bit is tested before the Computer bit.
    /// </summary>
    private void OnPointScored(Team team)
    {
        GM.Inst.SM.PlayCapturePointCapturedSting(team.Is(Team.Player));
        UIM.Inst.UIMissionPanel.PulsePanel(3);

        if ((team & Team.Player) != Team.None)
        {
            autobotScore++;

            GM.Inst.AddMissionReward(MissionReward.CTF_FlagCaptured, 1);

            UIM.Inst.UIMissionPanel.ScorePanelAutobotsLeft.SetValues(autobotScore);
            if (autobotScore >= difficultyData.flagPointsToWin)
            {
                OnMissionComplete();
            }
            else
            {
                // Captures short of the target offer the capturing tutorial. It shows only when
                // the player still has actions left.
                TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial.CTF_CapturingFlag, true);
            }

            // Every player capture, the winning one included, locks and dismisses the
            // computer-returning-flag tutorial.
            autoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.CTF_ReturningFlagDec);
            autoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.CTF_ReturningFlagDec);
        }
        else if ((team & Team.Computer) != Team.None)
        {
            decepticonScore++;

            GM.Inst.AddMissionReward(MissionReward.CTF_FlagLost, 1);

            UIM.Inst.UIMissionPanel.ScorePanelDecepticonsLeft.SetValues(decepticonScore);
            if (decepticonScore >= difficultyData.flagPointsToWin)
            {
                OnMissionComplete();
            }
        }

        Util.ConditionalDebugLog($"[CTF] Autobot: {autobotScore} | Decepticon: {decepticonScore}");
    }

    /// <summary>
    /// Handles damage to any actor with a team attribute. Carriers are detected through
    /// allAbilities, not just nonGlobalAbilities. A kill of a poolable actor queues a respawn at
    /// its side's base and updates kill rewards. Non-lethal damage to a carrier during the
    /// computer's turn queues the vulnerable tutorial.
    /// </summary>
    public override void OnActorDamaged(Actor actor, bool killed, DamageSource source)
    {
        if (actor.TryGetAttribute(out AtTeam atTeam, State.Active))
        {
            bool holdingFlag = false;
            if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out ActorAbilityData abData))
            {
                if (Util.HasAbilityInList(abData.allAbilities[State.Active], typeof(AbHoldingFlag)))
                {
                    holdingFlag = true;
                }
            }

            // Both lethal and non-lethal damage remove a player actor from the unharmed set.
            if (unharmedActors.Contains(actor) && (atTeam.team & Team.Player) != Team.None)
            {
                unharmedActors.Remove(actor);
            }

            if (killed)
            {
                if (holdingFlag)
                {
                    // Show a tutorial later on, since it only shows when flag is dropped
                    AutoTutorials.Tutorial tut = AutoTutorials.Tutorial.MAX;

                    // Difficulties other than Easy, Medium and Hard leave MAX, so no tutorial is
                    // queued.
                    switch (GM.Inst.currentDifficulty)
                    {
                        case Difficulty.Easy:       
                            tut = AutoTutorials.Tutorial.CTF_DestroyedEasy; 
                            break;
                        case Difficulty.Medium:     
                            tut = AutoTutorials.Tutorial.CTF_DestroyedMedium;   
                            break;
                        case Difficulty.Hard:       
                            tut = AutoTutorials.Tutorial.CTF_DestroyedHard; 
                            break;
                    }

                    if (tut != AutoTutorials.Tutorial.MAX && GM.Inst.TryGetCurrentTeam(out TeamData currTeam))
                    {
                        // During the player's turn the tutorial waits for the action to end.
                        // Otherwise it waits for the next player turn start, overwriting any
                        // tutorial already pending there.
                        if (currTeam.team.Is(Team.Player))
                        {
                            tutorial_ShowOnActionEnd = tut;
                        }
                        else
                        {
                            tutorial_ShowNextPlayerTurnStart = tut;
                        }
                    }
                }

                // Actors without a poolable prefab get no respawn and no kill rewards.
                if (actor.TryGetPoolableActorPrefab(out PoolableActorPrefab pap))
                {
                    RespawnData rd = new RespawnData();
                    rd.actorType = pap.pooledActorType;
                    rd.team = actor.Team;

                    if ((atTeam.team & Team.Player) != Team.None)
                    {
                        rd.roundsRemaining = difficultyData.autobotRespawnTimer;

                        // The base picks the spawn slot, and the slot's coordIdx selects the world
                        // coordinate from spawnData.SpawnerCoords.
                        int respawnIdx = autobotBase.GetSpawnIndex();
                        SpawnInfo info = autobotBase.spawnInfos[respawnIdx];

                        rd.spawnIdx = respawnIdx;
                        rd.coord = spawnData.SpawnerCoords[info.coordIdx];

                        autobotBase.AddRespawn(rd);
                        playerUnitKilled = true;
                        GM.Inst.AddMissionReward(MissionReward.CTF_PlayerUnitDeath, 1);
                        CommonSounds.Inst.deactivated.TryPlay();
                    }
                    else
                    {
                        rd.roundsRemaining = difficultyData.decepticonRespawnTimer;

                        int respawnIdx = decepticonBase.GetSpawnIndex();
                        SpawnInfo info = decepticonBase.spawnInfos[respawnIdx];

                        rd.spawnIdx = respawnIdx;
                        rd.coord = spawnData.SpawnerCoords[info.coordIdx];

                        decepticonBase.AddRespawn(rd);
                        killedActors.Add(actor);

                        if (source == DamageSource.Impact)
                        {
                            GM.Inst.AddMissionReward(MissionReward.General_ImpactKill, 1);
                        }

                        totalKills++;

                        // Fires on kills 5, 10, 15 and so on.
                        if (totalKills % 5 == 0)
                        {
                            GM.Inst.AddMissionReward(MissionReward.General_FifthKill, 1);
                        }
                    }
                }
            }
            else
            {
                // Tutorial for damaged flag carriers
                if (holdingFlag && GM.Inst.TryGetCurrentTeam(out TeamData data) && data.team.Is(Team.Computer))
                {
                    // Overwrites any tutorial already pending for the next player turn.
                    tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.CTF_Vulnerable;
                }
            }
        }
    }

    public override void OnActorShoved(Actor attacker, Actor shoved)
    {
        // Counts a shove only when a player unit shoves a unit that is not friendly to the player.
        if (attacker.Team.Is(Team.Player) && !shoved.Team.IsFriend(Team.Player))
        {
            actionShoveCount++;
        }
    }

    /// <summary>
    /// Choosing an attack or ultimate with a flag carrier offers the holding-flag tutorial, subject
    /// to the actions gate.
    /// </summary>
    public override void OnAbilitySelected(Ability ability)
    {
        if (ability != null && ability.Owner != null)
        {
            if (ability.IsAttack() || ability.IsUltimate())
            {
                if (ability.Owner.TryGetAbilityOfType(out AbHoldingFlag abFlag, State.Active))
                {
                    TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial.CTF_HoldingFlag, true);
                }
            }
        }
    }

    /// <summary>
    /// Grants per-action kill and shove rewards and then resets their counters. It dismisses the
    /// holding-flag tutorial when a player actor lost AbHoldingFlag, checked by exact type, and
    /// re-locates the enemy flag. It then consumes any pending action-end tutorial.
    /// </summary>
    public override void OnActionEnd(ActionData action)
    {
        // Three or more kills give MultiKill and exactly two give DoubleKill. One kill gives
        // neither.
        if (killedActors.Count >= 3)
        {
            GM.Inst.AddMissionReward(MissionReward.General_MultiKill, 1);
        }
        else if (killedActors.Count == 2)
        {
            GM.Inst.AddMissionReward(MissionReward.General_DoubleKill, 1);
        }

        if (actionShoveCount >= 3)
        {
            GM.Inst.AddMissionReward(MissionReward.General_MultiShove, 1);
        }

        killedActors.Clear();
        actionShoveCount = 0;

        foreach (ActionStep step in action.steps)
        {
            if (step.abilityStep == AbilityStep.RemoveAnInstanceFromActor)
            {
                if (step.actorValue != null && step.actorValue.Team.Is(Team.Player) && step.abilityValue != null && step.abilityValue.GetType() == typeof(AbHoldingFlag))
                {
                    autoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.CTF_HoldingFlag);
                }
            }
        }

        FindEnemyFlag();

        // Check for pending tutorial
        if (tutorial_ShowOnActionEnd != AutoTutorials.Tutorial.MAX)
        {
            TryShowTutorialIfTeamHasActionsRemaining(tutorial_ShowOnActionEnd, true);
            tutorial_ShowOnActionEnd = AutoTutorials.Tutorial.MAX;
        }
    }

    /// <summary>
    /// Always succeeds and hands out the same SpawnData instance this step keeps.
    /// </summary>
    public override bool TryGetSpawnData(out SpawnData data)
    {
        data = this.SpawnData;
        return true;
    }

    /// <summary>
    /// Appends every CTF ability in array order without clearing the caller's list.
    /// </summary>
    public override void AbilitiesToAdd(ref List<Ability> abilities)
    {
        for (int i = 0; i < CommonMission.Inst.CTFAbilities.Length; i++)
        {
            abilities.Add(CommonMission.Inst.CTFAbilities[i]);
        }
    }

    /// <summary>
    /// Draws each side's perimeter only while one of its actors carries a flag. The pointer goes to
    /// the player deposit when a player carries a flag. Otherwise any pointer that is shown is
    /// hidden.
    /// </summary>
    public override void DrawMissionAreas()
    {
        if (drawAutobotZone == true)
        {
            UIDrawPerimeter.DrawPerimeter(this.autobotArea.GetArea(), CommonGraphic.Autobot);

            if (!UIM.Inst.Pointer.IsShown)
            {
                UIM.Inst.Pointer.Show(autobotBase.depositCoord, CommonGraphic.Autobot);
            }
        }
        else if (UIM.Inst.Pointer.IsShown)
        {
            UIM.Inst.Pointer.Hide();
        }

        if (drawDecepticonZone == true)
        {
            UIDrawPerimeter.DrawPerimeter(this.decepticonArea.GetArea(), CommonGraphic.Decepticon);
        }
    }

    /// <summary>
    /// The sprite is always the flag. The known enemy flag position comes first, then the player
    /// deposit while a player carries a flag. Otherwise it reports Util.NULL_V3I and returns false.
    /// </summary>
    public override bool TryGetMissionAreaUIData(out Vector3 position, out Sprite sprite)
    {
        sprite = CommonGraphics.Inst.flagSprite;

        if (enemyFlagCoord != Util.NULL_V3I)
        {
            position = enemyFlagCoord;
            return true;
        }
        else if (drawAutobotZone)
        {
            position = autobotBase.depositCoord;
            return true;
        }

        position = Util.NULL_V3I;
        return false;
    }

    public override string ToString()
    {
        return "Capture the Flag between " + this.autobotBaseName + " and " + this.decepticonBaseName;
    }

    // Utility
    // Find the enemy flag, checking its last known coord first. That's the player's next target
    private void FindEnemyFlag()
    {
        // Looks at the last known coordinate first, then at every active actor. The first
        // computer-team AbFlag found wins, and finding none resets the coordinate to
        // Util.NULL_V3I.
        foreach (Actor actor in GM.Inst.Grid.GetActorsAtCoord(State.Active, enemyFlagCoord))
        {
            if (actor.TryGetAbilityOfType(out AbFlag flag, State.Active) && flag.FlagTeam.Is(Team.Computer))
            {
                enemyFlagCoord = actor.ActiveState.coord;
                return;
            }
        }

        foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active))
        {
            if (actor.TryGetAbilityOfType(out AbFlag flag, State.Active) && flag.FlagTeam.Is(Team.Computer))
            {
                enemyFlagCoord = actor.ActiveState.coord;
                return;
            }
        }

        enemyFlagCoord = Util.NULL_V3I;
    }

    /// <summary>
    /// Shows the tutorial only during a player turn when some actor has unused AP or the team has
    /// more than 50 EP. For example, EP 50 with no AP left shows nothing, while EP 51 shows it.
    /// When it shows, it returns the auto-tutorial result.
    /// </summary>
    private bool TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial tutorial, bool incrementLock = false)
    {
        // We want to double-check the tutorial is showing at a point where it makes sense to,
        // so we run a check to verify the current team is the player and has actions remaining
        // that may be spent.
        if (tutorial_CurrentTeamData != null && tutorial_CurrentTeamData.team.Is(Team.Player))
        {
            bool shouldShowTutorial = false;

            List<Actor> friendlies = tutorial_CurrentTeamData.GetActorsWithUnusedAp(true);
            if (friendlies.Count > 0)
            {
                shouldShowTutorial = true;
            }
            else if (tutorial_CurrentTeamData.TryGetEp(out int ep, State.Active) && ep > 50)
            {
                shouldShowTutorial = true;
            }

            if (shouldShowTutorial)
            {
                return autoTutorial.TryShowTutorial(tutorial, incrementLock);
            }
        }

        return false;
    }

    /// <summary>
    /// For a newly selected player unit, dismisses the holding-flag tutorial if the unit carries no
    /// flag. Unless the unit already barked this turn, it plays bark 6 when the known enemy flag is
    /// inside the unit's accessible area. With no enemy flag on the grid, a carrier instead barks
    /// when its accessible area overlaps the player's destination area.
    /// </summary>
    public override void OnUnitChanged(Actor actor)
    {
        if (actor.Team.Is(Team.Player))
        {
            bool hasFlag = actor.TryGetAbilityOfType(out AbHoldingFlag hf, State.Active);
            if (!hasFlag)
            {
                autoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.CTF_HoldingFlag);
            }

            if (closeBarkActors.Contains(actor))
            {
                return;
            }

            int barkKey = -1;

            if (enemyFlagCoord != Util.NULL_V3I)
            {
                if (actor.ActiveState.accessibleArea.ContainsKey(enemyFlagCoord))
                {
                    if (BM.Inst.TryGetBarkForActor(actor, BarkType.Objective, 6, out barkKey))
                    {
                        CommonVO.Inst.TryPlayBark(barkKey, actor);
                        closeBarkActors.Add(actor);
                    }
                }
            }
            else
            {
                // RARE: Check if your unit can reach your flag

                if (hasFlag)
                {
                    var thisMoveArea = actor.ActiveState.accessibleArea;
                    var spawnAccessibleArea = autobotArea.GetArea();

                    // Checks every reachable coordinate against the player area, and any shared
                    // coordinate triggers the bark attempt.
                    foreach (var accessiblePair in thisMoveArea)
                    {
                        if (spawnAccessibleArea.ContainsKey(accessiblePair.Key))
                        {
                            if (BM.Inst.TryGetBarkForActor(actor, BarkType.Objective, 6, out barkKey))
                            {
                                CommonVO.Inst.TryPlayBark(barkKey, actor);
                                closeBarkActors.Add(actor);
                            }
                        }
                    }
                }
            }
        }
    }
}
