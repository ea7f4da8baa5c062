/*
 * Runs a cube mission step in which teams fight over cube actors, and whoever holds a cube when
 * certain teams' turns end scores points, over a set number of rounds per set and sets per game.
 * On level start it reads spawner coordinates from the matching loaded scene. On start it records
 * where each cube-steal team actor spawned and builds its lists of free cubes and holders.
 * OnActionEnd keeps those lists current from each finished action's steps. OnTurnEnd scores
 * holders, advances rounds and sets, and between sets injects an action that respawns the cubes.
 * Tutorial prompts are gated on the team data captured in OnTurnStart.
 */
using System.Collections.Generic;
using RoboRyanTron.SearchableEnum;
using UnityEngine;
using UnityEngine.SceneManagement;

public class CubeStep : MissionStep
{
    /// <summary>
    /// Actors currently carrying a cube. Scoring in OnTurnEnd runs once per entry in this list, and
    /// FindCubeActors and the set reset rebuild or clear it.
    /// </summary>
    private List<Actor> currCubeHolders = new List<Actor>();
    /// <summary>
    /// Cube actors lying free on the grid, recognised by their named-bot attribute.
    /// </summary>
    private List<Actor> cubeActors = new List<Actor>();

    private int roundCounter;
    private int setCounter;
    /// <summary>
    /// Number of free cubes found when the step starts. OnActionEnd treats it as the expected total
    /// of free cubes plus holders.
    /// </summary>
    private int cubeCount;
    /// <summary>
    /// Accumulated reward points for computer holders; the player's score is kept separately as
    /// GM's mission points.
    /// </summary>
    private int computerScore;

    [SerializeField, HideInInspector]
    private SpawnData spawnData = new SpawnData();
    public SpawnData SpawnData => spawnData;
    public List<Actor> CurrentCubeHolders => currCubeHolders;
    public List<Actor> CubeActors => cubeActors;

    /// <summary>
    /// HUD flags saved at start so they can be restored when the game completes.
    /// </summary>
    private UIM.HideHUD prevHideHud;

    private bool tutorial_PlayerHasHeldCube;
    private bool tutorial_StunguardUsed;
    private bool tutorial_TackleUsed;
    /// <summary>
    /// Prompt queued for the player's next turn start; MAX means none is pending.
    /// </summary>
    private AutoTutorials.Tutorial tutorial_ShowNextPlayerTurnStart;
    /// <summary>
    /// Team data for the team whose turn started last. It stays null until the first OnTurnStart,
    /// and while null every tutorial prompt is blocked.
    /// </summary>
    private TeamData tutorial_CurrentTeamData;
    private AutoTutorials autoTutorial;

    protected override void SkipInternal() { }

    protected override void OnLevelStartInternal()
	{
        // Scans the loaded scenes for the one named by the mission data and takes the first match,
        // because the spawners are read from that scene.
        for (int i = 0; i < SceneManager.sceneCount; i++)
		{
            if (SceneManager.GetSceneAt(i).name == this.missionData.SceneName)
            {
                spawnData.SetUpSpawnerCoords(SceneManager.GetSceneAt(i));
                return;
            }
		}
        // Reached only when no loaded scene matched, so the spawner coordinates are left unset.
        Debug.LogError("Failed to setup Spawning for scene " + this.missionData.SceneName, missionData);
	}

    public override bool IsBlocking() { return false; }

    protected override void StartInternal()
    {
        // Saved before the Energon bit is OR'd in, so completion can restore the exact earlier
        // flags.
        prevHideHud = UIM.Inst.hideHudValues;
        UIM.Inst.hideHudValues |= UIM.HideHUD.Energon;

        // Round and set both count from 1; OnTurnEnd rolls the round back to 1 once it passes
        // RoundsPerSet.
        roundCounter = 1;
        setCounter = 1;
        computerScore = 0;
        tutorial_PlayerHasHeldCube = false;
        tutorial_StunguardUsed = false;
        tutorial_TackleUsed = false;
        tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.MAX;

        UIM.Inst.UIMissionPanel.SetMissionHeader((int)CommonMission.MissionLoc.CubeMissionHeader);
        UIM.Inst.UIMissionPanel.SetMissionDescription((int)CommonMission.MissionLoc.CubeMissionDescription);
        UIM.Inst.UIMissionPanel.SetCubeRound(roundCounter);
        UIM.Inst.UIMissionPanel.SetCubeSet(setCounter);
        UIM.Inst.UIMissionPanel.SetCubeScores(0, 0);


        // The spawn record is rebuilt on each start. It holds one entry per active actor on a
        // cube-steal team, with that actor's spawner index in SpawnerCoords and the spawner's
        // instance ID; the set reset and ResetBotPositions read these entries later.
        spawnData.SpawnInfos.Clear();
        foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active))
        {
            if (Util.Is(actor.Team, CommonMission.Inst.TeamsForCubeSteal))
            {
                int coordIdx = 0;
                int instID = 0;
                // An actor that is not on a spawner is logged as an error, and its entry keeps
                // index 0 and ID 0.
                if (spawnData.SpawnerCoords.Contains(actor.ActiveState.coord))
                {
                    instID = spawnData.SpawnerCoordToID[actor.ActiveState.coord];
                    // A linear search finds the coordinate's position in the list, because the
                    // dictionary only gives the ID.
                    for (int i = 0; i < spawnData.SpawnerCoords.Count; i++)
                    {
                        if (spawnData.SpawnerCoords[i] == actor.ActiveState.coord)
                        {
                            coordIdx = i;
                            break;
                        }
                    }
                }
                else
                {
                    Debug.LogError(string.Format("bot {0} is not on a spawner. Coord {1}", actor.displayName, actor.ActiveState.coord));
                }

                SpawnInfo spawnInfo = new SpawnInfo(actor.PoolableActorType, coordIdx, instID, actor.Team, actor.SpawnTag);
                spawnData.SpawnInfos.Add(spawnInfo);
            }
        }

        // The baseline counts only the free cubes, not the holders.
        FindCubeActors();
        cubeCount = CubeActors.Count;

        autoTutorial = GM.Inst.AutoTutorial;
        // Before the first OnTurnStart this shows nothing, because the team data is still null.
        TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial.Cube_Grab);
        tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.MAX;
    }

    public override void OnAbilityUsed(Ability ability)
    {
        // Exact runtime types are compared, so subclasses of these abilities do not match.
        System.Type type = ability.GetType();
        bool isPlayer = Util.Is(ability.Owner.Team, Team.Player);
        if (type == typeof(AbPass) && isPlayer)
        {
            // When the player passes, the pass prompt is shown again with its lock count raised.
            TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial.Cube_PassUsed, true);
        }
        else if (type == typeof(AbDualAbility) && isPlayer)
        {
            // Using the dual ability counts as using the stun guard. The prompt is dismissed and
            // locked, and the flag stops OnUnitChanged from offering it again.
            tutorial_StunguardUsed = true;
            autoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.Cube_StunGuard);
            autoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.Cube_StunGuard);
        }
    }

    public override void OnUnitChanged(Actor actor)
    {
        // Once both stun guard and tackle have been used, selection changes no longer trigger
        // prompts.
        if (tutorial_StunguardUsed && tutorial_TackleUsed)
        {
            return;
        }

        ActorAbilityData actorData;
        // Prompts start only from round 2, and only for player actors whose active ability data is
        // available.
        if (roundCounter < 2 || !Util.Is(actor.Team, Team.Player) || !GM.Inst.TryGetActorAbilityData(actor, State.Active, out actorData))
        {
            return;
        }

        SaveDataSettings settings = SLM.SaveDataSettings;

        // The stun guard prompt takes priority. The tackle prompt is considered only when the
        // actor lacks the dual ability or the stun guard was already used, and only while some
        // computer-team actor holds a cube.
        if (!tutorial_StunguardUsed && Util.HasAbilityInList(actorData.allAbilities[State.Active], typeof(AbDualAbility)))
        {
            TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial.Cube_StunGuard);
        }
        else if (!tutorial_TackleUsed && Util.HasAbilityInList(actorData.allAbilities[State.Active], typeof(AbTackle)))
        {
            foreach (Actor cubeHolder in currCubeHolders)
            {
                if (Util.Is(cubeHolder.Team, Team.Computer))
                {
                    TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial.Cube_Tackling);
                    break;
                }
            }
        }
    }

    public override void OnActionEnd(ActionData action)
    {
        // Actions that finish while the step is not running are ignored, so the cube lists are
        // tracked only during the mission.
        if (!IsRunning) { return; }

        foreach (ActionStep step in action.steps)
        {
            // Losing the holding-cube ability means this actor no longer carries a cube.
            if (step.abilityStep == AbilityStep.RemoveAnInstanceFromActor && step.abilityValue.GetType() == typeof(AbHoldingCube))
            {
                currCubeHolders.Remove(step.actorValue);
                // Only a loss caused by a tackle affects tutorials. A tackled computer holder
                // marks the tackle tutorial done, while any other tackled holder queues the
                // tackled prompt for the player's next turn start.
                if (action.abilitySource != null && action.abilitySource.GetType() == typeof(AbTackle))
                {
                    if (Util.Is(step.actorValue.Team, Team.Computer))
                    {
                        tutorial_TackleUsed = true;
                        autoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.Cube_Tackling);
                        autoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.Cube_Tackling);
                    }
                    else
                    {
                        tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.Cube_Tackled;
                    }
                }
            }
            else if (step.abilityStep == AbilityStep.AddAnInstanceToActor && step.abilityValue.GetType() == typeof(AbHoldingCube))
            {
                // Gaining the holding-cube ability means this actor now carries a cube.
                currCubeHolders.Add(step.actorValue);

                // A computer pickup queues the possession prompt. A player pickup retires the grab
                // prompt and then tries the keep prompt.
                if (Util.Is(step.actorValue.Team, Team.Computer))
                {
                    tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.Cube_CubePossession;
                }
                else if (Util.Is(step.actorValue.Team, Team.Player))
                {
                    autoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.Cube_Grab);
                    autoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.Cube_Grab);
                    // The flag is set only when the keep prompt actually showed, so a failed show
                    // is tried again on the next player pickup.
                    if (!tutorial_PlayerHasHeldCube && TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial.Cube_Keep, true))
                    {
                        tutorial_PlayerHasHeldCube = true;
                    }
                }
            }
            else if (step.pooledActorStep == PooledActorStep.AddToGrid && step.pooledActorValue.actorType == CommonMission.Inst.GetCubeType())
            {
                foreach (Actor actor in GM.Inst.Grid.GetActorsAtCoord(State.Active, step.pooledActorValue.coord))
                {
                    AtNamedBot namedBot;
                    if (actor.TryGetAttribute(out namedBot, State.Active) && namedBot.BotName == BaseActorType.Cube)
                    {
                        cubeActors.Add(actor);
                        currCubeHolders.Add(actor);
                        break;
                    }
                }
            }
            else if (step.actorStep == ActorStep.RemoveFromGrid && cubeActors.Contains(step.actorValue))
            {
                cubeActors.Remove(step.actorValue);
            }
        }
        // When free cubes plus holders no longer add up to the start count, both lists are rebuilt
        // from the grid. With cubeCount 2, for example, one free cube and one holder sum to 2 and
        // are kept, while two free cubes and one holder sum to 3 and trigger a rescan.
        if (cubeActors.Count + currCubeHolders.Count != cubeCount)
        {
            FindCubeActors();
        }
    }

    private void FindCubeActors()
    {
        // Both lists are rebuilt from the active grid. An actor that is a cube counts as free and
        // skips the holder check; any other actor with the holding-cube ability in its Calc-state
        // list counts as a holder.
        HashSet<Actor> allActors = GM.Inst.Grid.GetActors(State.Active);

        cubeActors.Clear();
        currCubeHolders.Clear();
        foreach (Actor actor in allActors)
        {
            AtNamedBot namedBot;
            if (actor.TryGetAttribute(out namedBot, State.Active) && namedBot.BotName == BaseActorType.Cube)
            {
                cubeActors.Add(actor);
                continue;
            }

            ActorAbilityData actorAbilityData;
            AbHoldingCube holdingCubeAbility;
            if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out actorAbilityData) && Util.HasAbilityInList(actorAbilityData.allAbilities[State.Calc], out holdingCubeAbility))
            {
                currCubeHolders.Add(actor);
            }
        }
    }

    public override void OnTurnStart(Team team)
    {
        // Captured for every team. TryShowTutorialIfTeamHasActionsRemaining checks the team, so
        // prompts stay blocked during non-player turns.
        GM.Inst.TryGetTeamData(team, out tutorial_CurrentTeamData);

        if (Util.Is(team, Team.Player))
        {
            // A queued prompt (tackled, possession or half time) wins over the grab reminder. It
            // is cleared after one attempt, whether or not it showed.
            if (tutorial_ShowNextPlayerTurnStart != AutoTutorials.Tutorial.MAX)
            {
                TryShowTutorialIfTeamHasActionsRemaining(tutorial_ShowNextPlayerTurnStart, true);
                tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.MAX;
            }
            else if (currCubeHolders.Count == 0)
            {
                TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial.Cube_Grab);
            }
        }
    }

    public override void OnTurnEnd(Team turnTeam)
    {
        // Each holder entry scores on its own. After CubePlayerScoreAfterTeam's turn, each player
        // holder earns a mission reward; after CubeComputerScoreAfterTeam's turn, each computer
        // holder adds reward points to computerScore.
        bool giveScore = false;
        foreach (Actor holder in currCubeHolders)
        {
            if (turnTeam == CommonMission.Inst.CubePlayerScoreAfterTeam && Util.Is(holder.Team, Team.Player))
            {
                GM.Inst.AddMissionReward(MissionReward.Cube_PlayerHoldingEndRound);
                giveScore = true;
            }
            else if (turnTeam == CommonMission.Inst.CubeComputerScoreAfterTeam && Util.Is(holder.Team, Team.Computer))
            {
                computerScore += CommonMission.Inst.rewardPoints[(int)MissionReward.CubeComputerCarryingEndRound];
            }
        }

        // The panel pulses once per turn end, however many player holders scored.
        if (giveScore)
        {
            UIM.Inst.UIMissionPanel.PulsePanel((int)CommonMission.MissionLoc.CubeWidgetText);
        }

        // Only the end of RoundEndTeam's turn advances the round. With RoundsPerSet 3, for
        // example, the round goes 1, 2, 3, then 4 exceeds 3, so the set increments and the round
        // returns to 1.
        if (turnTeam == CommonMission.Inst.RoundEndTeam)
        {
            roundCounter++;
            CommonSounds.Inst.newRound.TryPlay();
            if (roundCounter > CommonMission.Inst.RoundsPerSet)
            {
                setCounter++;
                roundCounter = 1;

                // In the end-of-set bonus, holders on any team other than the player add to the
                // computer score.
                foreach (Actor holder in currCubeHolders)
                {
                    // apply points at end of set 
                    if (Util.Is(holder.Team, Team.Player))
                    {
                        GM.Inst.AddMissionReward(MissionReward.Cube_PlayerHoldingEndSet);
                        UIM.Inst.UIMissionPanel.PulsePanel((int)CommonMission.MissionLoc.CubeWidgetText);
                    }
                    else
                    {
                        computerScore += CommonMission.Inst.rewardPoints[(int)MissionReward.CubeComputerCarryingEndSet];
                    }
                }

                // With SetsPerGame 2, the game completes when the second set ends and setCounter
                // reaches 3. The saved HUD flags are restored only on this path.
                if (setCounter > CommonMission.Inst.SetsPerGame)
                {
                    OnComplete();

                    UIM.Inst.hideHudValues = prevHideHud;
                }
                else
                {
                    // Between sets, the half-time prompt is queued and one injected action resets
                    // the cubes.
                    tutorial_ShowNextPlayerTurnStart = AutoTutorials.Tutorial.Cube_HalfTime;

                    ActionData resetData = ActionData.Create(null, default, default);
                    // appliedStep tracks the last step added successfully. Each new step chains
                    // after it, and a step that fails to add is skipped without breaking the
                    // chain.
                    ActionStep appliedStep = null;

                    // Cube fade out and other anim 
                    ActionStep fadeCubeStep = new ActionStep(null, ActionTrigger.Create(ActionTrigger.TriggerType.InLine), AAnim.CubeStartFade, default, null);
                    resetData.TryAddNextStep(appliedStep, fadeCubeStep);
                    appliedStep = fadeCubeStep;

                    // Free cubes are removed from the grid first and each holder's cube ability
                    // instance next, so every cube leaves play before new ones are added.
                    foreach (Actor cube in cubeActors)
                    {
                        ActionStep remove_Cube = ActionStep.CreateActor(cube, ActorStep.RemoveFromGrid);
                        if (resetData.TryAddNextStep(appliedStep, remove_Cube) == StepAddResult.Success)
                        {
                            appliedStep = remove_Cube;
                        }
                    }
                    // The lists are emptied now, before the injected action runs. If that action
                    // reports through OnActionEnd, its AddToGrid steps re-add the respawned cubes
                    // there.
                    cubeActors.Clear();

                    // remove cubes from timeline
                    foreach (Actor holder in currCubeHolders)
                    {
                        ActorAbilityData actorAbilityData;
                        AbHoldingCube holdingCubeAbility;
                        // A holder's cube is removed only when a holding-cube instance is found
                        // among its non-global active abilities.
                        if (GM.Inst.TryGetActorAbilityData(holder, State.Active, out actorAbilityData) &&
                            Util.HasAbilityInList(actorAbilityData.nonGlobalAbilities[State.Active], out holdingCubeAbility))
                        {
                            ActionStep remove_Cube = ActionStep.CreateAbility(holder, AbilityStep.RemoveAnInstanceFromActor, holdingCubeAbility);
                            if (resetData.TryAddNextStep(appliedStep, remove_Cube) == StepAddResult.Success)
                            {
                                appliedStep = remove_Cube;
                            }
                        }
                    }
                    currCubeHolders.Clear();

                    // add cubes back to grid 
                    // fade in cube VFX
                    PoolableActorType cubeType = CommonMission.Inst.GetCubeType();
                    // A cube is added back at the recorded spawner coordinate of each cube-type
                    // spawn entry from StartInternal.
                    foreach (SpawnInfo spawnInfo in spawnData.SpawnInfos)
                    {
                        if (spawnInfo.actorType == cubeType)
                        {
                            PooledActorData pooledActorData = new PooledActorData()
                            {
                                actorType = cubeType,
                                coord = spawnData.SpawnerCoords[spawnInfo.coordIdx]
                            };

                            ActionStep add_Cube = ActionStep.CreatePooledActor(null, PooledActorStep.AddToGrid, pooledActorData);
                            if (resetData.TryAddNextStep(appliedStep, add_Cube) == StepAddResult.Success)
                            {
                                appliedStep = add_Cube;
                            }
                        }
                    }

                    // start cube fade in 
                    ActionStep fadeInStep = new ActionStep(null, ActionTrigger.Create(ActionTrigger.TriggerType.InLine), AAnim.CubeEndFade, default, null);
                    resetData.TryAddNextStep(appliedStep, fadeInStep);

                    // The fade-out, removal, respawn and fade-in sequence is handed to GM as a
                    // single action.
                    GM.Inst.InjectAction(resetData);
                }
            }
        }

        // The UI refresh is skipped once OnComplete has run. The player's score shown is GM's
        // mission points.
        if (!IsComplete)
        {
            UIM.Inst.UIMissionPanel.SetCubeSet(setCounter);
            UIM.Inst.UIMissionPanel.SetCubeRound(roundCounter);
            UIM.Inst.UIMissionPanel.SetCubeScores(GM.Inst.GetMissionPoints(), computerScore);
            UIM.Inst.UICameraFade.SetCubeScore(GM.Inst.GetMissionPoints(), computerScore);
            UIM.Inst.UICountdown.ShowCountdown(roundCounter, 1.5f);
        }
    }

    /// <summary>
    /// Teleports each recorded actor back to its spawner. The actor is found by pooled type and
    /// spawn tag, and the spawner by its instance ID; entries whose actor or node is not found are
    /// skipped.
    /// </summary>
    public void ResetBotPositions()
    {
        foreach (SpawnInfo bot in spawnData.SpawnInfos)
        {
            Actor actor;
            if (GM.Inst.Grid.TryFindPooledActor(bot.actorType, State.Active, out actor, bot.spawnTag))
            {
                Vector3Int spawnerCoord = spawnData.GetSpawnerFromID(bot.spawnerInstID);

                Node node;
                if (GM.Inst.Grid.TryGetNodeAtCoord(spawnerCoord, out node))
                {
                    // Any movement routine is stopped before the transform is set. The grid node
                    // and accessible areas are then updated to match the new position.
                    actor.Avatar.StopMovementRoutines();
                    actor.transform.position = (Vector3)node.Coord;

                    actor.SetNode(State.Active, node);
                    actor.UpdateAccessibleAreasDictionaries();
                    actor.Avatar.RefreshIdle(0, null, false, false);
                }
            }
        }
    }

    public override bool StepFailed()
    {
        // The step fails only after completion, and only if the computer strictly outscores the
        // player; a tie counts as success.
        return IsComplete && computerScore > GM.Inst.GetMissionPoints();
    }

    /// <summary>
    /// The checks run in order and short-circuit. The tutorial is asked to show only during a
    /// player turn in which at least one actor has unused AP, and the result says whether the
    /// prompt was shown.
    /// </summary>
    private bool TryShowTutorialIfTeamHasActionsRemaining(AutoTutorials.Tutorial tutorial, bool incrementLock = false)
    {
        return tutorial_CurrentTeamData != null &&
            Util.Is(tutorial_CurrentTeamData.team, Team.Player) &&
            tutorial_CurrentTeamData.GetActorsWithUnusedAp().Count > 0 &&
            autoTutorial.TryShowTutorial(tutorial, incrementLock);
    }

    public override string ToString() 
    {
        // With SetsPerGame 2 and RoundsPerSet 3, for example, this gives "Play Cube for 2 Sets of
        // 3 rounds".
        return string.Format("Play Cube for {0} Sets of ", CommonMission.Inst.SetsPerGame) +
            string.Format("{0} rounds", CommonMission.Inst.RoundsPerSet);
    }

    /// <summary>
    /// Checks the actor's active ability list, and returns false when its ability data is
    /// unavailable.
    /// </summary>
    public static bool IsActorHoldingCube(Actor actor)
    {
        ActorAbilityData actorAbilityData;
        if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out actorAbilityData) &&
            Util.HasAbilityInList(actorAbilityData.allAbilities[State.Active], typeof(AbHoldingCube)))
        {
            return true;
        }
        return false;
    }
}
