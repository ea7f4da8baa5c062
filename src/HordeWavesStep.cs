/*
 * Runs a horde-survival mission step. At start it prepares and spawns the first wave.
 * EvaluateInternal then marks the wave complete and prepares the next one, and OnTurnEnd counts
 * rounds down and spawns that prepared wave once turnsBetweenWaves rounds have passed.
 * SetUpNextWave fills spawnData.SpawnInfos with random actor and spawner pairs, and SpawnWave
 * consumes and clears them, while currentNumSpawns tracks live spawned AI against spawnLimit.
 * Damage, shove and action-end callbacks grant mission rewards and complete the step when no
 * active player actor is alive, and the tutorial_ fields queue auto-tutorials for the next player
 * turn start and dismiss them after a later player action.
 */
using System.Collections.Generic;
using UnityEngine;
using RoboRyanTron.SearchableEnum;

public class HordeWavesStep : MissionStep
{
    private const bool HEALING_EVERY_X_ROUNDS_ENABLED = false;

    //NOTE Spawning before a wipe ensures that AI will spawn if the wave kills all Actors
    public bool spawnWaveBeforePreviousWipe = true;

    /// <summary>
    /// Holds the spawner coordinates set up at level start and the per-wave SpawnInfos list that
    /// SetUpNextWave fills and SpawnWave empties; TryGetSpawnData hands it out.
    /// </summary>
    [SerializeField, HideInInspector] private SpawnData spawnData = new SpawnData { groupedSpawnMode = false };
    /// <summary>
    /// Each entry's waveIdx is the first wave number it applies to; SetUpNextWave reads
    /// waveInfos[0] when no entry qualifies, so the list needs at least one entry.
    /// </summary>
    [SerializeField, HideInInspector] private List<WaveInfo> waveInfos = new List<WaveInfo>();

    /// <summary>
    /// Cap on AI spawned by this step that are still alive; SpawnWave refuses a whole wave rather
    /// than spawning part of it.
    /// </summary>
    [SerializeField] private int spawnLimit = 12;
    /// <summary>
    /// Rounds to wait after a wave is marked complete before the next spawns, counted through
    /// turnsSinceLastWave.
    /// </summary>
    [SerializeField] private int turnsBetweenWaves;

    /// <summary>
    /// Becomes 1 on the first SetUpNextWave after level start and rises by one per prepared wave.
    /// </summary>
    private int waveCounter;
    private int turnsSinceLastWave;
    private int refreshCounter;
    /// <summary>
    /// Index into waveInfos picked by SetUpNextWave and read again by SpawnWave for the commander
    /// check.
    /// </summary>
    private int activeWaveIndex;

    /// <summary>
    /// True from the moment a wave is marked complete until the next spawn; it gates the countdown
    /// in OnTurnEnd and keeps EvaluateInternal from repeating.
    /// </summary>
    private bool shownWaveComplete;
    /// <summary>
    /// Shoves of non-friendly actors by player actors during the current action, reset in
    /// OnActionEnd.
    /// </summary>
    private int actionShoveCount;

    /// <summary>
    /// Goes up by a wave's size on spawn and down by one per unique AI kill.
    /// </summary>
    private int currentNumSpawns;
    /// <summary>
    /// Running count of AI kills; every fifth grants a reward.
    /// </summary>
    private int totalKills;

    /// <summary>
    /// Scratch lists of indices into SpawnerCoords and the current wave's actors that are still
    /// unpicked while a wave is built.
    /// </summary>
    private List<int> unusedSpawners = new List<int>();
    private List<int> unusedActors = new List<int>();
    /// <summary>
    /// AI actors killed during the current action; it stops double counting and drives the double
    /// and multi kill rewards.
    /// </summary>
    private List<Actor> killedActors = new List<Actor>();
    private List<Actor> hordeActors = new List<Actor>();
    /// <summary>
    /// Reused buffer refilled by GetActorsInTeam before each use.
    /// </summary>
    private List<Actor> playerActors = new List<Actor>();

    /// <summary>
    /// Set when damage to an AI actor happens on a player team's turn, and reset at Player_1's turn
    /// start.
    /// </summary>
    private bool tutorial_AttackAIThisTurn;
    private bool tutorial_ShownNextWavePrompt;
    /// <summary>
    /// Tutorial to show at the next player turn start; Tutorial.MAX means none is queued.
    /// </summary>
    private AutoTutorials.Tutorial tutorial_ShowNextPlayerTurnStart;
    /// <summary>
    /// Tutorial already shown and waiting to be dismissed by a player action; Tutorial.MAX means
    /// none.
    /// </summary>
    private AutoTutorials.Tutorial tutorial_TutorialToDismiss;
    /// <summary>
    /// Team of the turn that most recently started, read by
    /// TryShowTutorialIfTeamHasActionsRemaining.
    /// </summary>
    private TeamData tutorial_CurrentTeamData;
    private AutoTutorials autoTutorial;

    public SpawnData SpawnData => spawnData;
    public int SpawnLimit => spawnLimit;

    protected override void SkipInternal() { }
    public override bool IsBlocking() => false;

    protected override void StartInternal()
    {
        UIM.Inst.UIMissionPanel.SetMissionHeader(MissionPanelLabel.HORDE);
        UIM.Inst.UIMissionPanel.SetMissionDescription(MissionPanelLabel.Horde_Description);
        UIM.Inst.UIMissionPanel.SetClearAreaArcadeLabel(MissionPanelLabel.Horde_Mission);

        // waveCounter is not reset here; OnLevelStartInternal does that, so the first
        // SetUpNextWave below yields wave 1.
        turnsSinceLastWave = 0;
        refreshCounter = 0;
        totalKills = 0;
        currentNumSpawns = 0;

        // The first wave spawns at once without a countdown.
        SetUpNextWave();
        SpawnWave();

        tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.MAX;
        tutorial_TutorialToDismiss = AutoTutorials.Tutorial.MAX;
        tutorial_ShownNextWavePrompt = false;
        tutorial_AttackAIThisTurn = false;
        autoTutorial = GM.Inst.AutoTutorial;

        // With more than one player in control, the combat-start bark comes from Player_1 or
        // Player_2 at even odds.
        Team p1OrP2 = Team.Player_1;
        if (IM.Inst.PlayersInControl > 1 && Random.value > 0.5f)
        {
            p1OrP2 = Team.Player_2; 
        }

        if (GM.Inst.TryGetTeamData(p1OrP2, out TeamData teamData))
        {
            BM.Inst.TryPlayBarkFromRandomActor(teamData.Actors, BarkType.Objective, (int)ObjectiveBarkType.Combat_Start);
        }
    }

    protected override void EvaluateInternal()
    {
        if (!shownWaveComplete)
        {
            //Wave is complete when a wipe happens before the wave spawns OR when the special AI wipes
            bool waveComplete = spawnWaveBeforePreviousWipe || (GM.Inst.TryGetTeamData(Team.Computer_1, out TeamData aiTeam) && !aiTeam.IsAlive(State.Active));
            // With spawnWaveBeforePreviousWipe true, the wave counts as complete on the first
            // evaluation after it spawns, so the countdown runs while its AI still fight;
            // otherwise it waits until no active Computer_1 actor is alive.
            if (waveComplete)
            {
                shownWaveComplete = true;
                Util.ConditionalDebugLog($"Wave {waveCounter} Complete");

                GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Player, ref playerActors);
                // The next wave is prepared now and waveCounter advances, but the spawn happens
                // later in OnTurnEnd.
                SetUpNextWave();
                tutorial_ShownNextWavePrompt = false;

                // If a player team is acting and still has actions, the tutorial shows now and
                // waits for dismissal; otherwise it is queued for the next player turn start.
                if (TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial.Horde_Wave, true))
                {
                    tutorial_TutorialToDismiss = AutoTutorials.Tutorial.Horde_Wave;
                }
                else
                {
                    tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.Horde_Wave;
                }
            }
        }
    }

    protected override void OnLevelStartInternal()
    {
        // Reset here rather than in StartInternal so the first prepared wave is numbered 1.
        waveCounter = 0;

        //Not a Scene if Debug Mission; ignore
        if (missionData.name == "DEBUG_MISSION") { return; }

        //Note: We wait in level start to give GridManager a chance to run its Awake/Start, which sets up map coordinates
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
        {
            // Spawner coordinates come from the first loaded scene whose name matches the
            // mission's scene.
            if (UnityEngine.SceneManagement.SceneManager.GetSceneAt(i).name == missionData.SceneName)
            {
                spawnData.SetUpSpawnerCoords(UnityEngine.SceneManagement.SceneManager.GetSceneAt(i));
                return;
            }
        }

        // Reached only when no loaded scene has that name.
        Debug.LogError($"Failed to setup Horde Wave Spawning for scene {missionData.SceneName}", missionData);
    }

    private void SetUpNextWave()
    {
        waveCounter++;

        //Get the wave info with the lowest difference of count - index, indicating the most recent wave to have had its date pass
        int lowestIdx = 0; int lowestDiff = int.MaxValue;
        // Example: waveIdx values 1, 3 and 6 with waveCounter 5 give diffs 4 and 2, and 6 is
        // skipped for being above the counter, so the entry with waveIdx 3 is used.
        for (int i = 0; i < waveInfos.Count; i++)
        {
            int waveInfoIndex = waveInfos[i].waveIdx;
            int diff = waveCounter - waveInfoIndex;
            if (waveInfoIndex <= waveCounter && diff < lowestDiff)
            {
                lowestIdx = i;
                lowestDiff = diff;
                if (lowestDiff == 0) { break; } //Hard-Coded diff 0 means that this wave index exactly, skip other loops
            }
        }

        activeWaveIndex = lowestIdx;
        WaveInfo currentWave = waveInfos[activeWaveIndex];

        // Clearing SpawnInfos also drops any entries left from a wave that SpawnWave refused.
        unusedActors.Clear();
        unusedSpawners.Clear();
        spawnData.SpawnInfos.Clear();

        //Get Actor Indexes valid for this difficulty
        for (int i = 0; i < currentWave.actors.Count; i++)
        {
            // Only actor entries listed for the current difficulty can be picked.
            if (currentWave.actors[i].difficulties.Contains(GM.Inst.currentDifficulty))
            {
                unusedActors.Add(i);
            }
        }

        //Get all Map Spawns
        for (int i = 0; i < spawnData.SpawnerCoords.Count; i++)
        {
            unusedSpawners.Add(i);
        }

        //Pick maxActors actor/spawn combos for this wave
        int maxActorsForDifficulty = currentWave.maxActors[(int)GM.Inst.currentDifficulty];
        for (int i = 0; i < maxActorsForDifficulty; i++)
        {
            // Each actor entry and each spawner is used at most once per wave, so the wave size is
            // capped by the shorter list, and the loop logs and stops early when one runs out.
            if (unusedActors.Count == 0)
            {
                UnityEngine.Debug.LogError($"Not enough actors for horde wave {activeWaveIndex}");
                break;
            }

            if (unusedSpawners.Count == 0)
            {
                UnityEngine.Debug.LogError($"Not enough spawners for horde wave {activeWaveIndex}");
                break;
            }

            // The integer Random.Range excludes its upper bound, so both picks are valid list
            // positions.
            int actorIdx = UnityEngine.Random.Range(0, unusedActors.Count);
            int spawnIdx = UnityEngine.Random.Range(0, unusedSpawners.Count);

            // Converts the chosen spawner's coordinate to its ID through SpawnerCoordToID.
            int spawnerCoordID = spawnData.SpawnerCoordToID[spawnData.SpawnerCoords[unusedSpawners[spawnIdx]]];

            spawnData.SpawnInfos.Add(new SpawnInfo(currentWave.actors[unusedActors[actorIdx]].actor, unusedSpawners[spawnIdx], spawnerCoordID, Team.None));

            // Removing the picked entries prevents reuse within this wave.
            unusedActors.RemoveAt(actorIdx);
            unusedSpawners.RemoveAt(spawnIdx);
        }

        Util.ConditionalDebugLog($"Wave {waveCounter} Set Up");
    }

    private void SpawnWave()
    {
        // Example: limit 12 with 10 alive and 3 infos gives 2 < 3, so nothing spawns and the infos
        // and shownWaveComplete stay as they are; OnTurnEnd then resets the count and tries again
        // after another countdown.
        if (spawnLimit - currentNumSpawns < spawnData.SpawnInfos.Count)
        {
            Debug.LogError("Can't spawn wave, unit limit reached");
            return;
        }

        // Counted before spawning, and reduced again per kill in OnActorDamaged.
        currentNumSpawns += spawnData.SpawnInfos.Count;

        spawnData.groupedSpawnMode = false;
        spawnData.SpawnAll(false);
        UIM.Inst.UIMissionPanel.SetClearAreaArcadeLabelValue(waveCounter.ToString());
        // The milestone reward starts from the second wave.
        if (waveCounter > 1)
        {
            GM.Inst.AddMissionReward(MissionReward.Horde_StartMilestoneWave, 1);
        }

        // Sets the objective's pip count to this wave's size before the list is cleared.
        UIM.Inst.UIMissionPanel.SetGrudgePipMax(spawnData.SpawnInfos.Count);
        spawnData.SpawnInfos.Clear();
        // Reopens EvaluateInternal's completion check for the new wave.
        shownWaveComplete = false;

        WaveInfo waveInfo = waveInfos[activeWaveIndex];
        // commanderWave holds per-difficulty flags; when it is null or empty, no wave is a
        // commander wave.
        if (waveInfo.commanderWave != null && waveInfo.commanderWave.Length != 0 && waveInfo.commanderWave[(int)GM.Inst.currentDifficulty])
        {
            tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.Horde_Commander;
        }
    }

    public override void OnTurnStart(Team team)
    {
        // Stored for every team; the tutorial helper rejects non-player teams.
        GM.Inst.TryGetTeamData(team, out tutorial_CurrentTeamData);

        if (Util.Is(team, Team.Player) && tutorial_ShowNextPlayerTurnStart != AutoTutorials.Tutorial.MAX)
        {
            // Every queued tutorial except the commander one asks for incrementLock.
            TryShowTutorialIfTeamHasActionsRemaining(tutorial_ShowNextPlayerTurnStart, tutorial_ShowNextPlayerTurnStart != AutoTutorials.Tutorial.Horde_Commander);

            // Records that the next-wave prompt was shown, so OnTurnEnd does not queue it again in
            // this countdown.
            tutorial_ShownNextWavePrompt = tutorial_ShowNextPlayerTurnStart == AutoTutorials.Tutorial.Horde_NextWave;
            tutorial_TutorialToDismiss = tutorial_ShowNextPlayerTurnStart;
            tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.MAX;
        }

        // The attack flag covers one round, beginning at Player_1's turn.
        if (team == Team.Player_1)
        {
            tutorial_AttackAIThisTurn = false;
        }
    }

    public override void OnTurnEnd(Team turnTeam)
    {
        if (shownWaveComplete)
        {
            // Read before the increment. Example: with turnsBetweenWaves 2, RoundEndTeam's turn
            // ends see 2 (CountTwo icon), then 1 (CountOne icon), then 0, which spawns at
            // SpawnAfterTeam's turn end.
            int turnsUntilSpawn = turnsBetweenWaves - turnsSinceLastWave;
            Util.ConditionalDebugLog($"{turnsUntilSpawn} Turns until enemy spawn");

            // Only RoundEndTeam's turn end advances the count, so it rises once per round.
            if (turnTeam == CommonMission.Inst.RoundEndTeam)
            {
                turnsSinceLastWave++;
            }

            if (turnsUntilSpawn > 0)
            {
                Icon icon = Icon.MAX;

                if (turnsUntilSpawn == 2)
                {
                    icon = Icon.CountTwo;
                }
                else if (turnsUntilSpawn == 1)
                {
                    icon = Icon.CountOne;
                    // The next-wave prompt is queued only once per countdown and only when no
                    // other tutorial is waiting.
                    if (!tutorial_ShownNextWavePrompt && tutorial_ShowNextPlayerTurnStart == AutoTutorials.Tutorial.MAX)
                    {
                        tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.Horde_NextWave;
                    }
                }

                if (icon != Icon.MAX)
                {
                    spawnData.DrawIcons(icon, Icon.Decepticon);
                }
            }
            else if (turnTeam == CommonMission.Inst.SpawnAfterTeam)
            {
                // With no turns left, only SpawnAfterTeam's turn end spawns; other teams' turn
                // ends do nothing.
                spawnData.DrawIcons(Icon.CountZero, Icon.MAX);
                SpawnWave();
                // Reset even when SpawnWave refused the wave, which restarts the countdown.
                turnsSinceLastWave = 0;
            }
        }
        else if (turnTeam == Team.Player_2 && !tutorial_AttackAIThisTurn && tutorial_ShowNextPlayerTurnStart == AutoTutorials.Tutorial.MAX)
        {
            // Outside a countdown, if Player_2's turn ends with no player damage to an AI this
            // round, the Fightback tutorial is queued.
            tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.Horde_Fightback;
        }
    }

    public override void OnActorDamaged(Actor actor, bool killed, DamageSource source)
    {
        // Damage to any Computer actor during a player team's turn marks the round as having
        // attacked the AI.
        if (GM.Inst.TryGetCurrentTeam(out TeamData currentActingTeam) && Util.Is(currentActingTeam.team, Team.Player))
        {
            tutorial_AttackAIThisTurn |= Util.Is(actor.Team, Team.Computer);
        }

        if (killed)
        {
            if (Util.Is(actor.Team, Team.Computer))
            {
                // A repeated kill report for the same actor within one action is ignored.
                if (!killedActors.Contains(actor))
                {
                    // Frees one slot under spawnLimit and updates the objective display.
                    currentNumSpawns--;
                    killedActors.Add(actor);
                    UIM.Inst.UIMissionPanel.UpdateGrudgeObj(currentNumSpawns);
                    if (source == DamageSource.Impact)
                    {
                        GM.Inst.AddMissionReward(MissionReward.General_ImpactKill, 1);
                    }

                    totalKills++;
                    // Rewards on the 5th, 10th, 15th kill and so on.
                    if (totalKills % 5 == 0)
                    {
                        GM.Inst.AddMissionReward(MissionReward.General_FifthKill, 1);
                    }
                }
            }
            else if (Util.Is(actor.Team, Team.Player))
            {
                CommonSounds.Inst.deactivated.TryPlay();
                // The list is re-queried after the death; if it is empty or holds no one alive,
                // lose stays true.
                GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Player, ref playerActors);

                bool lose = true;
                for (int i = 0; i < playerActors.Count; i++)
                {
                    if (playerActors[i].IsAlive(State.Active))
                    {
                        lose = false;
                        break;
                    }
                }

                if (lose)
                {
                    // Completing the step is how a full player wipe ends it.
                    OnComplete();
                }
            }
        }
    }
    public override void OnActorShoved(Actor attacker, Actor shoved)
    {
        // Counts only shoves by player actors against actors not friendly to the player.
        if (Util.Is(attacker.Team, Team.Player) && !Util.IsFriend(shoved.Team, Team.Player))
        {
            actionShoveCount++;
        }
    }
    public override void OnActionEnd(ActionData action)
    {
        // Three or more AI kills in one action give the multi-kill reward, and exactly two give
        // the double kill.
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
        // Clearing here limits kill deduplication and kill counting to a single action.
        killedActors.Clear();

        actionShoveCount = 0;

        if (tutorial_TutorialToDismiss != AutoTutorials.Tutorial.MAX //Tutorial is waiting to be dismissed
            && action.TryGetCaster(out Actor actor)
            && Util.Is(actor.Team, Team.Player) //By a Player
            && !action.HasActorStep(ActorStep.SetAsCurrentActor, actor) //not just by swapping units
            && !UIM.Inst.UITutorialPanel.IsAnimating) //Tutorial is no longer animating (in case it opens and closes)
        {
            // Each waiting tutorial is dismissed once and then forgotten.
            GM.Inst.AutoTutorial.TryDismissTutorial(tutorial_TutorialToDismiss);
            tutorial_TutorialToDismiss = AutoTutorials.Tutorial.MAX;
        }
    }

    public override bool TryGetSpawnData(out SpawnData data)
    {
        // Always reports spawn data, so callers can draw or use this step's spawners.
        data = SpawnData;
        return true;
    }

    private bool TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial tutorial, bool incrementLock = false)
    {
        // A tutorial shows only on a player team's turn when some actor has unused AP or the team
        // has EP above 50.
        if (tutorial_CurrentTeamData != null && Util.Is(tutorial_CurrentTeamData.team, Team.Player))
        {
            if (tutorial_CurrentTeamData.GetActorsWithUnusedAp(true).Count > 0
                || (tutorial_CurrentTeamData.TryGetEp(out int ep) && ep > 50))
            {
                return autoTutorial.TryShowTutorial(tutorial, incrementLock);
            }
        }

        return false;
    }
    public override string ToString()
    {
        // The null-conditional leaves the count blank when waveInfos is null.
        return $"Horde with {waveInfos?.Count} waves";
    }
}
