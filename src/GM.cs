/*
 * Runs a turn-based grid mission through one scene-wide instance. OnLMAwake builds the grid,
 * pools, ability links and per-state ability tables once. StartLevel resets them and launches
 * GameLogicRoutine, which then owns the flow until IsLevelComplete. That coroutine first plays the
 * mission steps, or skips them up to a checkpoint. It then rotates through teamOrder, letting AIM
 * or player input choose actions and running each one through RunActionRoutine. Actions queued
 * with InjectAction run ahead of new decisions, IsLogicDirtyFlag wakes the waiting loop to
 * re-evaluate, and data is kept apart for the Active and Calc states.
 */
using Syvebex.Common;
using FMOD.Studio;
using Rewired;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Object = UnityEngine.Object;

public class GM : MonoBehaviour
{
    /// <summary>
    /// Assigned in OnLMAwake, so static callers see no instance until that has run.
    /// </summary>
    public static GM Inst { get; private set; }

    public Grid Grid { get; private set; }
    public EM EM { get; private set; }

    public SM SM { get; private set; }

    public AIM AIM { get; private set; }

    /// <summary>
    /// Set to true in OnLMAwake; when false, teams in aiTeams fall through to the player-input
    /// branch of GameLogicRoutine instead of AIM.
    /// </summary>
    public bool AIEnabled { get; set; }

    /// <summary>
    /// Membership is tested with List.Contains on the exact Team value, so a combined flag value
    /// only matches if it is listed as that same value.
    /// </summary>
    [SerializeField] public List<Team> aiTeams;
    /// <summary>
    /// One TeamData per distinct Team value, added by OnActorAddedToGrid and emptied in StartLevel
    /// and StopMission.
    /// </summary>
    private List<TeamData> teams = new List<TeamData>();

    /// <summary>
    /// Returns the list instance itself, so callers see teams added later in the mission.
    /// </summary>
    public List<TeamData> ReadOnlyTeams => teams;
    /// <summary>
    /// Unlike the AI checks in Update and GameLogicRoutine, this does not look at AIEnabled.
    /// </summary>
    public bool IsAITurn => TryGetCurrentTeam(out var team) && aiTeams.Contains(team.team);
    /// <summary>
    /// Seeds Unity's global random generator from mission and turn counters only, so equal counters
    /// give the same sequence. Example: hash 100, actor index 1, team index 2, 3 turns and 4
    /// actions give (100 + 1 + 2) * (3 + 4) = 721. With no turns or actions yet, the second factor
    /// is 0 and so is the seed.
    /// </summary>
    public void SetRandomSeed()
    {
        UnityEngine.Random.InitState((missionHash + currentActorIndex + currentTeamIndex) * (turnCount + actionCount));
    }
    /// <summary>
    /// Raised when actions are queued, when a mission step check finishes and when the level ends;
    /// the player wait loop in GameLogicRoutine exits on it and clears it, so it works as a
    /// one-shot wake-up for the turn loop.
    /// </summary>
    public bool IsLogicDirtyFlag { get; private set; }

    /// <summary>
    /// Index into teamOrder; GameLogicRoutine starts it at -1 so the first advance lands on 0, and
    /// any value outside the array makes TryGetCurrentTeam fail.
    /// </summary>
    private int currentTeamIndex;
    /// <summary>
    /// Index into the current TeamData's Actors list, not into teamOrder; it is reset to 0 whenever
    /// a new team's turn begins.
    /// </summary>
    private int currentActorIndex;
    /// <summary>
    /// Turn rotation; an entry is passed over when no TeamData matches it or its team is not alive
    /// in the Active state.
    /// </summary>
    private Team[] teamOrder = { Team.Player_1, Team.Player_2, Team.Computer_1, Team.Computer_2, Team.Cube };

    /// <summary>
    /// Set when a mission is stopped rather than finished; EndLevel then forces MissionSuccess to
    /// false and skips both SM.OnLevelEnd and the results screen.
    /// </summary>
    private bool earlyMissionEnd;
    
    /// <summary>
    /// Selection mode and ability slot of the current actor; reset to DefaultMoveAction whenever
    /// the current actor changes or an action completes.
    /// </summary>
    private Selector.SelectionModeIndex selectionModeIndex;

    private Func<bool> isLogicDirty;

    /// <summary>
    /// While true, TryGetCurrentActor and TryGetCurrentTeam report the inspected actor and its team
    /// instead of the turn order.
    /// </summary>
    private bool inspectionMode;
    public bool IsInspecting => inspectionMode;
    private Actor inspectedActor;
    public Actor InspectedActor => inspectedActor;

    /// <summary>
    /// Actions waiting to run ahead of the next decision; filled by InjectAction and
    /// InjectAutoPlayAction and drained only by RunInjectedActionsRoutine.
    /// </summary>
    private Queue<ActionData> injectedActions = new Queue<ActionData>();

    /// <summary>
    /// The routine check covers the last action after it has been dequeued but is still playing,
    /// when the queue already reads empty.
    /// </summary>
    public bool IsProcessingInjectedActions => injectedActions.Count > 0 || runInjectedActionsRoutine.IsRunning;
    private bool isSkippingToCheckpoint;
    public bool IsRunningAction => runActionRoutine.IsRunning;
    public bool IsSkippingToCheckpoint => isSkippingToCheckpoint;

    /// <summary>
    /// turnCount grows once per ended team turn and actionCount once per finished action; both feed
    /// SetRandomSeed.
    /// </summary>
    private int turnCount;
    private int actionCount;

    public bool MissionSuccess { get; private set; }

    private bool isPaused;
    public bool IsPaused => isPaused;

    /// <summary>
    /// Set by RequestMissionStop while the game loop runs; GameLogicRoutine and
    /// CheckMissionStepsRoutine poll it, and StopMission clears it at the end.
    /// </summary>
    private bool missionStopRequested;
    public bool MissionStopRequested => missionStopRequested;
    /// <summary>
    /// isFastForward records whether the doubled time scale is applied, so TM is only called on
    /// changes; canFastForward is recomputed every Update.
    /// </summary>
    private bool isFastForward;
    private bool canFastForward;
    public bool CanFastForward => canFastForward && !isPaused;

    public AutoTutorials AutoTutorial { get; private set; }

    /// <summary>
    /// Serialized source of ability links and poolable prefabs, read once in OnLMAwake.
    /// </summary>
    [SerializeField] private CachedActors cachedActors;
    /// <summary>
    /// One pool per entry of cachedActors.pooledActorPrefabs at the same index, all created in
    /// OnLMAwake.
    /// </summary>
    private PoolableActorPrefabPool[] pooledActorPrefabPools;
    private PoolUpdateRunner updateRunner;
    /// <summary>
    /// Maps a poolable type to its first index in cachedActors.pooledActorPrefabs; later duplicates
    /// are logged and left out of the map.
    /// </summary>
    private readonly Dictionary<PoolableActorType, int> indexByType = new Dictionary<PoolableActorType, int>();
    /// <summary>
    /// Sum of maxNum over every pool created by SetupPooledActorPool.
    /// </summary>
    private uint totalPossiblePooledActors;
    private ConstArray<PoolableActorPrefab> pooledActorsToDisable;

    /// <summary>
    /// Mission step in progress; null between steps, which is what CheckMissionStepsRoutine uses to
    /// decide to fetch the next one.
    /// </summary>
    private MissionStep currentStep;
    /// <summary>
    /// Set by EndLevel and cleared by StartLevel; both the team loop and the decision loop end once
    /// it is true.
    /// </summary>
    public bool IsLevelComplete { get; private set; }

    /// <summary>
    /// Per-reward counts for non-campaign missions, indexed by MissionReward and zeroed in
    /// StartLevel; points come from multiplying by the configured reward points.
    /// </summary>
    private int[] missionRewards = new int[(int)MissionReward.MAX];

    /// <summary>
    /// Taken from the checkpoint when skipping; it also indexes the refresh tables in RefreshTeam
    /// and keys the arcade score in EndLevel.
    /// </summary>
    public Difficulty currentDifficulty;
    public GameObject PooledActorPrefabParent {get; private set;}

    public MissionData CurrentMission => LM.Inst.Mission;
    public MissionStep CurrentStep => currentStep;

    /// <summary>
    /// Number of mission steps already skipped while fast-forwarding to a checkpoint.
    /// </summary>
    private int currentSkipIdx;

    /// <summary>
    /// Seconds without progress, compared with the CommonMission thresholds to raise the EndTurn
    /// and ChangeBot tutorials.
    /// </summary>
    private float inactionTimer;
    private float changeBotTimer;

    /// <summary>
    /// ActorAbilityLink per poolable actor type; for a duplicate type the first link is kept.
    /// </summary>
    private Dictionary<PoolableActorType, ActorAbilityLink> actorAbilityLinks = new Dictionary<PoolableActorType, ActorAbilityLink>();
    /// <summary>
    /// Both are found in the scene once per level by StartLevel.
    /// </summary>
    private JumpPoints jumpPoints;
    private DestinationArea[] destinationAreas;
    public JumpPoints JumpPoints => jumpPoints;
    public DestinationArea[] DestinationAreas => destinationAreas;
    /// <summary>
    /// True while GameLogicRoutine runs; Update returns at once otherwise.
    /// </summary>
    public bool IsPlayingLevel => gameLogicRoutine.IsRunning;
    /// <summary>
    /// Maps the six ability-select input ids to ability slots 0 to 5 for
    /// Selector.GetSelectedActionAtIndex.
    /// </summary>
    private static Dictionary<int, int> hotkeyLookup = new Dictionary<int, int>()
    {
        { RewiredConsts.Action.AbilitySelect1, 0 },
        { RewiredConsts.Action.AbilitySelect2, 1 },
        { RewiredConsts.Action.AbilitySelect3, 2 },
        { RewiredConsts.Action.AbilitySelect4, 3 },
        { RewiredConsts.Action.AbilitySelect5, 4 },
        { RewiredConsts.Action.AbilitySelect6, 5 }
    };

    /// <summary>
    /// UI menus taken off the stack on pause, stored top first so popping restores them bottom
    /// first.
    /// </summary>
    private Stack<UIMenu> previousStack = new Stack<UIMenu>();

    private Routine gameLogicRoutine = new Routine();

    /// <summary>
    /// Last values drawn by DrawPreselection; redraws happen only when one of them changes.
    /// </summary>
    private int cacheMoveCost;
    private Vector3Int cacheStartCoord;
    private Vector3Int cacheTargetCoord;
    private Ability cacheAbility;
    private Dictionary<Vector3Int, CoordTargetInfo> cacheRange;
    
    /// <summary>
    /// Mission hash captured in StartLevel and mixed into SetRandomSeed.
    /// </summary>
    private int missionHash;

    /// <summary>
    /// Ability data per actor, kept separately for each State; Calc is a working copy rebuilt from
    /// Active by ResetActorAbilityDataCalcState.
    /// </summary>
    private StateWrapper<Dictionary<Actor, ActorAbilityData>> actorAbilityData = new StateWrapper<Dictionary<Actor, ActorAbilityData>>();

    private Routine runInjectedActionsRoutine = new Routine();
    /// <summary>
    /// Reused scratch list so RunActionRoutine calls each actor's non-global OnActionEnd at most
    /// once per action.
    /// </summary>
    private List<Actor> actionEndCheckedActors = new List<Actor>();
    private Routine runActionRoutine = new Routine();
    private Routine checkMissionStepsRoutine = new Routine();
    /// <summary>
    /// Reused snapshot set for StopMission, which removes actors from the grid while walking them.
    /// </summary>
    private HashSet<Actor> cleanupHashSet = new HashSet<Actor>();

    /// <summary>
    /// Abilities that can block grid coordinates, one set per State, queried by IsBlockingCoord.
    /// </summary>
    private StateWrapper<HashSet<Ability>> isBlockingCoordGlobalAbilities = new StateWrapper<HashSet<Ability>>();

    /// <summary>
    /// Inputs that wake the player wait loop in GameLogicRoutine; its LastInputID then selects the
    /// switch case. OnLMAwake sets immediateInputOnly on it.
    /// </summary>
    private IM.InputListener turnInterruptInputs = new IM.InputListener(InputState.Down,
        RewiredConsts.Action.Undo, RewiredConsts.Action.NextActor, RewiredConsts.Action.PreviousActor, RewiredConsts.Action.EndTurn,
        RewiredConsts.Action.PreviousAction, RewiredConsts.Action.NextAction, RewiredConsts.Action.AbilitySelect1, RewiredConsts.Action.AbilitySelect2,
        RewiredConsts.Action.AbilitySelect3, RewiredConsts.Action.AbilitySelect4, RewiredConsts.Action.AbilitySelect5, RewiredConsts.Action.AbilitySelect6,
        RewiredConsts.Action.SelectWorld, RewiredConsts.Action.SelectExternal, RewiredConsts.Action.Info);
    private IM.InputListener gameInterruptInputs;
    /// <summary>
    /// Request to end the current turn, set by the EndTurn input, OnInputEndTurn, the AI finishing,
    /// a dead team or auto end turn, and cleared once the request has been handled.
    /// </summary>
    private bool beginEndOfTurn;
    
    /// <summary>
    /// Reused list filled by Grid.GetActorsInTeam in RefreshTeam.
    /// </summary>
    private List<Actor> refreshActors = new List<Actor>();
    

    #region Scene Logic
    /// <summary>
    /// Finds the TeamData whose team value contains every flag bit of teamOrder[currentTeamIndex];
    /// the first match in teams wins. During inspection it returns the inspected actor's team
    /// instead, which goes through the exact matching of TryGetTeamData.
    /// </summary>
    public bool TryGetCurrentTeam(out TeamData currentTeam)
    {
        if (inspectionMode)
        {
            return TryGetTeamData(inspectedActor.Team, out currentTeam);
        }
        
        if (currentTeamIndex >= 0 && currentTeamIndex < teamOrder.Length)
        {
            var targetTeam = teamOrder[currentTeamIndex];

            for (int i = 0; i < teams.Count; i++)
            {
                if ((teams[i].team & targetTeam) == targetTeam)
                {
                    currentTeam = teams[i];
                    return true;
                }
            }
        }

        currentTeam = null;
        return false;
    }

    /// <summary>
    /// Walks teamOrder from the entry after currentTeamIndex, wrapping to 0, and returns the first
    /// team that is not a friend of ignoreTeam, has TeamData and is alive in Active. Example with
    /// currentTeamIndex 1 of 5 entries: indices 2, 3, 4, 0, then 1 are tried, so the current team
    /// comes last. currentTeamIndex itself is left unchanged.
    /// </summary>
    public bool TryGetNextTeam(out Team nextTeam, Team ignoreTeam = Team.None)
    {
        int nextTeamIndex = currentTeamIndex + 1;
        int checkTeamIndex = nextTeamIndex;
        
        do
        {
            if (nextTeamIndex >= teamOrder.Length)
            {
                nextTeamIndex = 0;
            }

            nextTeam = teamOrder[nextTeamIndex];
            if (!Util.IsFriend(nextTeam, ignoreTeam) && TryGetTeamData(nextTeam, out TeamData teamData) && teamData.IsAlive(State.Active))
            {
                return true;
            }

            nextTeamIndex++;
        } while (nextTeamIndex != checkTeamIndex);

        Debug.LogError("Failed to find valid next team!");
        nextTeam = Team.None;
        return false;
    }
    
    /// <summary>
    /// In inspection the inspected actor is returned even if it belongs to another team; otherwise
    /// currentActorIndex must fall within the current team's Actors.
    /// </summary>
    public bool TryGetCurrentActor(out Actor currentActor)
    {
        if (inspectionMode)
        {
            currentActor = inspectedActor;
            return true;
        }
        
        if (currentActorIndex >= 0 && TryGetCurrentTeam(out TeamData teamData))
        {
            List<Actor> targetActors = teamData.Actors;
            if (currentActorIndex < targetActors.Count)
            {
                currentActor = targetActors[currentActorIndex];
                return true;
            }
        }

        currentActor = null;
        return false;
    }

    /// <summary>
    /// currentAbility is set to null first so it is defined when there is no current actor and the
    /// &amp;&amp; stops early.
    /// </summary>
    public bool TryGetSelectedAbility(out Ability currentAbility)
    {
        currentAbility = null;
        return TryGetCurrentActor(out Actor actor) && actor.TryGetSelectionAbility(selectionModeIndex, out currentAbility);
    }

    /// <summary>
    /// True only in Attack or Ultimate mode with a selected ability whose TargettingMode stat is
    /// None; RefreshSelectedAction aims such abilities at the caster's own coordinate.
    /// </summary>
    public bool IsSelectingAbilityWithNoTargettingMode()
    {
        if ((selectionModeIndex.mode == Selector.SelectionMode.Attack || selectionModeIndex.mode == Selector.SelectionMode.Ultimate) &&
            TryGetSelectedAbility(out var ability) && ability.TryGetStat(Ability.Stat.TargettingMode, out TargetMode targettingMode))
        {
            return targettingMode == TargetMode.None;
        }

        return false;
    }

    /// <summary>
    /// Calc is emptied and every Active pair is added back, so Calc ends with the same keys and
    /// values as Active.
    /// </summary>
    public void ResetActorAbilityDataCalcState()
    {
        actorAbilityData[State.Calc].Clear();
        foreach (var dataPair in actorAbilityData[State.Active])
        {
            actorAbilityData[State.Calc].Add(dataPair.Key, dataPair.Value);
        }   
    }
    
    
    /// <summary>
    /// Looks up the dictionary of the given state; Active and Calc are separate tables, so data
    /// added to one is not visible in the other.
    /// </summary>
    public bool TryGetActorAbilityData(Actor actor, State state, out ActorAbilityData abilityData)
    {
        if (actor == null)
        {
            Debug.LogError("Actor is null");
        }
        
        return actorAbilityData[state].TryGetValue(actor, out abilityData);
    }

    /// <summary>
    /// An actor already present in that state logs an error and returns false instead of replacing
    /// the entry.
    /// </summary>
    public bool TryAddActorAbilityData(Actor actor, State state, ActorAbilityData abilityData)
    {
        if (actorAbilityData[state].ContainsKey(actor))
        {
            Debug.LogError($"Attempt to add duplicate Actor {actor.name}", actor);
            return false;
        }
        
        actorAbilityData[state].Add(actor, abilityData);
        return true;
    }

    public bool TryRemoveActorAbilityData(Actor actor, State state)
    {
        return actorAbilityData[state].Remove(actor);
    }

    public bool TryGetActorAbilityLink(PoolableActorType poolableActorType, out ActorAbilityLink actorLink)
    {
        return actorAbilityLinks.TryGetValue(poolableActorType, out actorLink);
    }
    #endregion
    #region Setup
    /// <summary>
    /// Builds the persistent parts of the scene before any level starts. indexByType is filled
    /// before the pools are set up, because GetPool falls back on it; the per-state sets and
    /// dictionaries are created here so later indexing by State finds them; isLogicDirty is bound
    /// to the live flag.
    /// </summary>
    public void OnLMAwake()
    {
        Inst = this;
        AutoTutorial = new AutoTutorials();

        PooledActorPrefabParent = new GameObject("PAP_Parent");
        PooledActorPrefabParent.transform.SetParent(transform);
        // Each link is initialised and loaded once; a second link with the same ActorType is
        // logged and left out.
        foreach (var link in cachedActors.rawActorAbilityLinks)
        {
            if (!actorAbilityLinks.ContainsKey(link.ActorType))
            {
                link.OnLMAwake();
                link.LoadOrDefaultCurrentAbilities();
                actorAbilityLinks.Add(link.ActorType, link);
            }
            else
            {
                Debug.LogError($"Duplicate ActorAbilityLink found for {link.ActorType}");
            }
        }

        // Duplicate pooled types keep their first index here, yet SetupPooledActorPools still
        // builds a pool for every entry.
        var count = cachedActors.pooledActorPrefabs.Count;
        for (var i = 0; i < count; i++)
        {
            if (indexByType.ContainsKey(cachedActors.pooledActorPrefabs[i].pooledActorType))
            {
                Debug.LogError("There are multiple Poolable Prefabs with enum type " + 
                               cachedActors.pooledActorPrefabs[i].pooledActorType, cachedActors.pooledActorPrefabs[i].gameObject);
            }
            else
            {
                indexByType.Add(cachedActors.pooledActorPrefabs[i].pooledActorType, i);
            }
        }

        for (int i = 0; i < (int)State.MAX; i++)
        {
            isBlockingCoordGlobalAbilities[i] = new HashSet<Ability>();
        }

        // This runner component is handed to every pool by SetupPooledActorPool.
        updateRunner = PooledActorPrefabParent.AddComponent<PoolUpdateRunner>();
        pooledActorPrefabPools = new PoolableActorPrefabPool[count];
        SetupPooledActorPools();
        
        Grid = new Grid();
        Grid.OnLMAwake();

        AIM = new AIM();
        AIEnabled = true;
        
        for (int i = 0; i < (int)State.MAX; i++)
        {
            actorAbilityData[i] = new Dictionary<Actor, ActorAbilityData>();
        }
        
        EM = new EM();
        SM = new SM();
        
        // The lambda reads the property at call time, so later flag changes are seen through the
        // delegate.
        isLogicDirty = () => IsLogicDirtyFlag;

        turnInterruptInputs.immediateInputOnly = true;
        ShaderInitialisation.ToggleWindShaderEffect(true);
        ShaderInitialisation.SceneSetup();
    }

    /// <summary>
    /// Runs the same load step used in OnLMAwake on every registered link again.
    /// </summary>
    public void LoadSavedAbilityData()
    {
        foreach (KeyValuePair<PoolableActorType, ActorAbilityLink> abilityLink in actorAbilityLinks)
        {
            abilityLink.Value.LoadOrDefaultCurrentAbilities();
        }
    }

    /// <summary>
    /// Grid and SM are only assigned in OnLMAwake, so frames before that skip them.
    /// </summary>
    private void LateUpdate()
    {
        if (this.Grid != null)
        {
            this.Grid.OnLateUpdate();
        }
        
        if (this.SM != null)
        {
            this.SM.OnLateUpdate();
        }
    }

    /// <summary>
    /// Dismisses the EndTurn tutorial only if the timer had already passed the prompt threshold,
    /// the point at which Update may have shown it, then restarts the count.
    /// </summary>
    private void ResetInactionTimer()
    {
        if (inactionTimer > CommonBase<CommonMission>.Inst.timeUntilEndTurnPrompt)
        {
            AutoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.EndTurn);
        }
        inactionTimer = 0;
    }

    /// <summary>
    /// Same pattern as ResetInactionTimer, for the ChangeBot tutorial and its own threshold.
    /// </summary>
    private void ResetChangeBotTimer()
    {
        if (changeBotTimer > CommonBase<CommonMission>.Inst.timeUntilChangeBotPrompt)
        {
            AutoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.ChangeBot);
        }
        changeBotTimer = 0;
    }

    
    /// <summary>
    /// Works per frame only while the game loop runs and no stop request or global confirmation
    /// panel is up. It decides whether fast-forward is offered, advances the two tutorial timers,
    /// applies held fast-forward, handles the pause input, then ticks EM and
    /// BarrierParameterManager.
    /// </summary>
    public void Update()
    {
        if (!IsPlayingLevel || missionStopRequested || LM.Inst.GlobalConfirmationPanel.IsShown || LM.Inst.GlobalConfirmationPanel.IsAnimating)
        {
            return;
        }
        
        // Fast-forward is offered when CM.IsPlaying is false and either the current step is a
        // SpawnStep or subtype, or the current team is an AI team with AI on and nothing
        // inspected; in that case the inaction timer stays at 0.
        if (!CM.Inst.IsPlaying &&
            ((CurrentStep != null && ReflectionX.IsOfTypeOrSubType(CurrentStep, typeof(SpawnStep))) ||
            (!inspectionMode && AIEnabled && TryGetCurrentTeam(out TeamData currentTeam) && aiTeams.Contains(currentTeam.team))))
        {
            SetCanFastForward(true);
            ResetInactionTimer();
        }
        else
        {
            SetCanFastForward(false);
            // The ChangeBot timer only counts while the current actor's Active AP is exactly 0;
            // any other frame resets it.
            if (!CM.Inst.IsPlaying && SLM.SaveDataSettings.IsAutoTutorialAllowed(AutoTutorials.Tutorial.ChangeBot) &&
                TryGetCurrentActor(out Actor actor) && actor.TryGetAttribute(out AtAP ap, State.Active) && ap.ap == 0)
            {
                changeBotTimer += Time.deltaTime;
                if (changeBotTimer > CommonBase<CommonMission>.Inst.timeUntilChangeBotPrompt)
                {
                    AutoTutorial.TryShowTutorial(AutoTutorials.Tutorial.ChangeBot);
                }
            }
            else
            {
                ResetChangeBotTimer();
            }
            
            // The EndTurn timer counts while ending the turn is possible and the tutorial is
            // allowed; player actions reset it through ResetInactionTimer in the turn loop, not
            // here.
            if (!CM.Inst.IsPlaying && !UIM.Inst.EndTurnDisabled && SLM.SaveDataSettings.IsAutoTutorialAllowed(AutoTutorials.Tutorial.EndTurn))
            {
                inactionTimer += Time.deltaTime;
                if (inactionTimer > CommonBase<CommonMission>.Inst.timeUntilEndTurnPrompt)
                {
                    AutoTutorial.TryShowTutorial(AutoTutorials.Tutorial.EndTurn);
                }
            }
            else
            {
                ResetInactionTimer();
            }
        }

        if (CanFastForward)
        {
            // Holding the input passes 2 to TM and releasing it restores 1; isFastForward makes
            // each change go out once.
            if (IM.Inst.IsInput(RewiredConsts.Action.FastForward, InputState.Held))
            {
                if (!isFastForward)
                {
                    TM.Inst.SetTimeScale(2f, TM.TimeScaleOwner.Player);
                    isFastForward = true;
                }
            }
            else
            {
                if (isFastForward)
                {
                    ClearFastForward();
                }
            }
        }

        // Pause is ignored while the camera fade runs or its background is showing.
        if (IM.Inst.IsInput(RewiredConsts.Action.Pause, InputState.Down) && !UIM.Inst.UICameraFade.IsFading && !UIM.Inst.UICameraFade.isBackgroundVisible)
        {
            TogglePaused();
        }
        
        
        this.EM.OnUpdate();
        BarrierParameterManager.OnUpdate();
    }

    /// <summary>
    /// Only a real change refreshes the team UI; turning it off also drops any active fast-forward.
    /// </summary>
    public void SetCanFastForward(bool newFastForward)
    {
        if (newFastForward == canFastForward) return;
        canFastForward = newFastForward;
        if (TryGetCurrentTeam(out TeamData currentTeam))
        {
            UIM.Inst.RefreshUIForTeam(currentTeam.team);
        }
        
        if (!canFastForward)
        {
            ClearFastForward();
        }
    }

    /// <summary>
    /// Shared by Update and SetCanFastForward so the scale and the flag are reset together.
    /// </summary>
    private void ClearFastForward()
    {
        TM.Inst.SetTimeScale(1, TM.TimeScaleOwner.Player);
        isFastForward = false;
    }
    
    /// <summary>
    /// Pausing swaps the whole UI stack for HUD plus PauseMenu and unpausing restores it. Example:
    /// a stack of HUD with X on top is saved as X then HUD into previousStack, and restored by
    /// popping HUD then X, giving the same order. While Credits is on the stack, neither direction
    /// happens.
    /// </summary>
    public void TogglePaused()
    {
        if (UIM.Inst.StackContains(UIMenu.Credits))
        {
            return;
        }
        
        isPaused = !isPaused;
        TM.Inst.SetTimeScale(isPaused ? 0 : 1, TM.TimeScaleOwner.Player);
        if (isPaused)
        {
            
            previousStack.Clear();
            while (UIM.Inst.TryGetTopOfStack(out UIMenu menuType))
            {
                previousStack.Push(menuType);
                UIM.Inst.RemoveFromStack(menuType);
            }
            
            UIM.Inst.PushToStack(UIMenu.HUD);
            UIM.Inst.PushToStack(UIMenu.PauseMenu);
            UIM.Inst.SetContextSensitiveInputShown(false);
            this.SM.SetPauseState(true);
        }
        else
        {
            // SM leaves its pause state before the stack is rebuilt, the reverse of the pause
            // order.
            this.SM.SetPauseState(false);
            UIM.Inst.ClearStack();
            while (previousStack.Count > 0)
            {
                UIM.Inst.PushToStack(previousStack.Pop());
            }
            
        }
    }
    
    
    #endregion
    #region Turn Logic

    /// <summary>
    /// Resets per-level state and launches GameLogicRoutine. Pools keep excess instances during
    /// play, ability data of every State is cleaned up and cleared, managers, mission, AI and
    /// camera get their level-start calls, and rewards, teams and end flags are reset. When the
    /// mission has a progression index and game save data exists, the checkpoint mission and skip
    /// index are saved before the coroutine starts.
    /// </summary>
    public void StartLevel()
    {
        foreach (var pool in pooledActorPrefabPools)
        {
            pool.destroyExcessInstances = false;
            pool.suppressLimitWarnings = true;
        }
        PSM.Inst.StartLevel();
        // Scene lookups are done once per level and served through DestinationAreas and
        // JumpPoints.
        destinationAreas = UnityEngine.Object.FindObjectsOfType<DestinationArea>();
        jumpPoints = UnityEngine.Object.FindObjectOfType<JumpPoints>();
        
        for (int i = 0; i < (int)State.MAX; i++)
        {
            foreach (var data in actorAbilityData[i].Values)
            {
                data.Cleanup();
            }
            
            actorAbilityData[i].Clear();
        }
        
        EM.OnLevelStart();
        Grid.OnLevelStart();
        
        UIM.Inst.OnLevelStart();
        UIM.Inst.UIMissionPanel.OnLevelStart(CurrentMission);

        CurrentMission.OnLevelStart();
        AIM.OnLevelStart();

        CamM.Inst.SetCamMode(CamM.CamMode.Game, true, true, true);
        if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out GameCam gameCam))
        {
            gameCam.SnapLookAtPosition(CurrentMission.CameraStartCoord);
        }
        
        // A mission override profile wins; otherwise the biome's profile is used when
        // CommonGraphics has data for it, and failing both the previous profile stays.
        if (CurrentMission.OverridePostProStack)
        {
            CamM.Inst.currentPostProcessProfile = CurrentMission.OverridePostProStack;
        }
        else
        {
            if (CommonBase<CommonGraphics>.Inst.TryGetBiomeData(CurrentMission.Biome, out var biome))
            {
                CamM.Inst.currentPostProcessProfile = biome.postProcessProfile;
            }
        }

        for (int i = 0; i < (int)MissionReward.MAX; i++)
        {
            missionRewards[i] = 0;
        }
        
        // teams is emptied so TeamData is rebuilt through OnActorAddedToGrid.
        teams.Clear();
        IsLevelComplete = false;
        earlyMissionEnd = false;
        missionStopRequested = false;
        currentSkipIdx = 0;
        AutoTutorial.OnLevelStart();
        
        // Each active actor gets its own UnityEngine.Random value for RefreshIdle.
        foreach (var actor in Inst.Grid.GetActors(State.Active))
        {
            actor.Avatar.RefreshIdle(UnityEngine.Random.value);
        }
        
        SM.OnLevelStart(CurrentMission);

        // Taken once here and reused by SetRandomSeed for the whole level.
        missionHash = CurrentMission.GetHashCode();

        var missionIndex = CommonBase<CommonProgressionData>.Inst.GetMissionIndex(LM.Inst.Mission);
        var saveData = SLM.Inst.GetMainGameSaveData();
        if (missionIndex >= 0 && saveData != null)
        {
            saveData.SetCheckpointedMissionIndex(missionIndex);
            int checkpointIndex = LM.Inst.MissionSkipToIdx;
            saveData.SetCheckpointIndex(checkpointIndex);
            SLM.Inst.Save(SLM.SaveFiles.Game);
        }

        UIM.Inst.SetSelectedButton(null);

        // From here GameLogicRoutine drives the level until IsLevelComplete or a stop request.
        gameLogicRoutine.Start(GameLogicRoutine());

        CM.Inst.OnLevelStart();
    }

    /// <summary>
    /// Sets mode and ability slot together, notifies the step and tutorials only when the slot maps
    /// to an ability of the current actor, then redraws through RefreshSelectedAction.
    /// </summary>
    public void ForceSelectedAction(Selector.SelectionMode sMode, int idx)
    {
        selectionModeIndex = new Selector.SelectionModeIndex
        {
            mode = sMode,
            abilityIndex = idx
        };

        if (TryGetCurrentActor(out var currentActor) && currentActor.TryGetSelectionAbility(selectionModeIndex, out var ability))
        {
            CurrentStep.OnAbilitySelected(ability);
            AutoTutorial.OnAbilitySelected(ability);
        }
        RefreshSelectedAction();
    }

    /// <summary>
    /// Changes only the mode; the ability index stays as it was.
    /// </summary>
    public void ForceSelectionMode(Selector.SelectionMode mode)
    {
        selectionModeIndex.mode = mode;
    }

    /// <summary>
    /// Recomputes what the current selection would do at the cursor tile, pushes the preview action
    /// to DM and the UI, and notifies the step and tutorials of the ability. Without a current
    /// actor it returns a default SelectionResult.
    /// </summary>
    private Selector.SelectionResult RefreshSelectedAction()
    {
        Grid.ResetGridState();
        var targetCoord = UIM.Inst.Cursor.CurrentCoordSelection;

        // A no-targeting ability is aimed at the caster's own tile;
        // IsSelectingAbilityWithNoTargettingMode is only true when a current actor exists, so
        // zeroRangeCaster is set here.
        if (IsSelectingAbilityWithNoTargettingMode())
        {
            TryGetCurrentActor(out var zeroRangeCaster);
            targetCoord = zeroRangeCaster.ActiveState.coord;
        }

        var selectionResult = !TryGetCurrentActor(out var actor) ? new Selector.SelectionResult() : Selector.CalculateSelection(selectionModeIndex, actor, targetCoord);
        
        DM.Inst.DisplayAction(selectionResult.action);
        UIM.Inst.UpdateAllUI(targetCoord, selectionResult, selectionModeIndex);
        if (selectionResult.ability != null)
        {
            CurrentStep.OnAbilitySelected(selectionResult.ability);
            AutoTutorial.OnAbilitySelected(selectionResult.ability);
        }
        
        return selectionResult;
    }

    /// <summary>
    /// Starts a team turn: each active, alive actor in the scene gets OnTurnStart with the team,
    /// then the global and non-global Active abilities of every actor, then queued actions run
    /// before tutorials hear of the new turn. Nothing happens if the current team is missing or
    /// dead.
    /// </summary>
    private IEnumerator OnTurnStart()
    {
        if (TryGetCurrentTeam(out TeamData currentTeam) && currentTeam.IsAlive(State.Active))
        {
            var targetActors = currentTeam.Actors;

            var activeActors = this.Grid.GetActors(State.Active);
            foreach (var actor in activeActors)
            {
                if (actor.gameObject.activeInHierarchy && actor.IsAlive(State.Active))
                {
                    actor.OnTurnStart(currentTeam.team, targetActors);
                }
            }

            foreach (var data in actorAbilityData[State.Active].Values)
            {
                if (data.activeGlobalAbilities[State.Active].Count > 0)
                {
                    Util.OnTurnStart(data.activeGlobalAbilities[State.Active], currentTeam.team);
                }
                if (data.nonGlobalAbilities[State.Active].Count > 0)
                {
                    Util.OnTurnStart(data.nonGlobalAbilities[State.Active], currentTeam.team);
                }
            }

            if (injectedActions.Count > 0)
            {
                yield return runInjectedActionsRoutine.Start(RunInjectedActionsRoutine());
            }

            AutoTutorial.OnTurnStart(currentTeam);
        }
    }

    /// <summary>
    /// Main coroutine for a level. It first fast-forwards through steps up to the checkpoint when
    /// required, then runs mission steps until one stays incomplete, and then loops team turns
    /// until IsLevelComplete. Each turn picks the next alive team and its first alive actor, plays
    /// the turn-switch panel, then repeats a decision cycle: queued actions, an AI decision or a
    /// player input, the chosen action, step evaluation and fail checks.
    /// </summary>
    private IEnumerator GameLogicRoutine()
    {
        // Team index -1 means no team yet; the first advance in the turn loop moves it to 0, and
        // prevTeamIndex below 0 keeps the turn-switch animation from playing on that first turn.
        currentActorIndex = 0;
        currentTeamIndex = -1;
        
        selectionModeIndex = Selector.SelectionModeIndex.DefaultMoveAction;
        UIM.Inst.RefreshUIForTeam(Team.None);
        
        isSkippingToCheckpoint = LM.Inst.RequiresMissionSkipping;

        if (CurrentMission.useDefaultLevelStartEvent)
        {
            this.SM.TriggerSoundEvent(SFXEventType.LevelStart, TrackType.MUSIC);
        }

        // Skipped steps run silenced; each Skip may queue or start actions, which are waited on
        // before the next step so later steps see their results.
        if (isSkippingToCheckpoint)
        {
            this.SM.PauseMusic(pause: false);
            this.SM.SilenceAllSounds(true, true, true);

            var saveData = SLM.SaveDataGame;

            // Difficulty comes from the checkpoint save rather than the current setting.
            currentDifficulty = saveData.GetCheckpointDifficulty();
            // The steps are skipped up to and including MissionSkipToIdx. Each skipped step's
            // actions run to completion before the next step is taken. If no step is available the
            // loop stops.
            while (currentSkipIdx <= LM.Inst.MissionSkipToIdx)
            {
                if (LM.Inst.TryGetNextMissionStep(out currentStep))
                {
                    currentStep.Skip();
                    currentSkipIdx++;
                    while (IsRunningAction)
                    {
                        yield return null;
                    }

                    if (injectedActions.Count > 0)
                    {
                        yield return runInjectedActionsRoutine.Start(RunInjectedActionsRoutine());
                    }

                    PostStepCompleted(out var junk);
                }
                else
                {
                    break;
                }
            }
            
            this.SM.RestoreAllSounds(1, 1);

            // After skipping, each player actor's HP is set to its checkpointed value, looked up
            // by poolable type, and its health bar is reset.
            if (saveData != null && TryGetTeamData(Team.Player_1, out var playerTeam))
            {
                foreach (var actor in playerTeam.Actors)
                {
                    if (actor.TryGetAttribute(out AtHP attributeHP, State.Active) && saveData.TryGetCheckpointedActorHP(actor.PoolableActorType, out var checkpointHp))
                    {
                        attributeHP.SetHP(checkpointHp);

                        if (actor.TryGetOverheadUI(out UIActorOverheadPanel overheadUI))
                        {
                            overheadUI.ResetHealthUI(attributeHP.maxHp, attributeHP.HP);
                        }
                    }
                }

                // EP is restored by applying the difference. Example: 30 EP now and 80
                // checkpointed gives ModifyEp(50).
                if (playerTeam.TryGetEp(out var currentEP))
                {
                    var checkpointedEP = saveData.GetCheckpointEP();
                    var epDelta = checkpointedEP - currentEP;
                    playerTeam.ModifyEp(epDelta);
                }
            }
        }

        // Runs mission steps until one stays incomplete after Evaluate. Queued actions run between
        // checks, and a stop request is only acted on here when none are queued.
        isSkippingToCheckpoint = false;
        do
        {
            yield return checkMissionStepsRoutine.Start(CheckMissionStepsRoutine());

            if (injectedActions.Count > 0)
            {
                yield return runInjectedActionsRoutine.Start(RunInjectedActionsRoutine());
            }
            else if (missionStopRequested)
            {
                StopMission();
                yield break;
            }

            currentStep.Evaluate();
            
        } while (currentStep.IsComplete);

        
        // Raising the flag lets the first player wait loop pass at once so the initial state is
        // drawn.
        IsLogicDirtyFlag = true;
        
        UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.UntilSpawn);
        
        AM.Inst.PreGameLoop();

        // One pass per team turn. The outgoing actor's team and display team are captured first
        // for the turn-switch panel.
        while (!IsLevelComplete)
        {
            int startIdx = currentTeamIndex;
            if (teams.Count == 0)
            {
                Util.ConditionalDebugLog("Tried to cycle teams with no teams in play, continuing regardless");
            }
            else
            {
                int prevTeamIndex = currentTeamIndex;
                DisplayTeam prevDisplayTeam = DisplayTeam.None;
                Team prevTeam = Team.None;

                if (TryGetCurrentActor(out Actor curActor) &&
                    curActor.TryGetAttribute(out AtTeam prevTeamAtt, State.Active))
                {
                    prevDisplayTeam = prevTeamAtt.displayTeam;
                    prevTeam = prevTeamAtt.team;
                }

                // At the end of every player team, trigger every actor's end-of-turn functions
                // Then finish updating the turn order

                // cycle the team, skipping dead ones, and waiting for step conditions to be fulfilled
                TeamData currentTeam;
                // Ends the outgoing team's turn (abilities, step, tutorials, fail conditions,
                // queued actions, turnCount), then advances currentTeamIndex with wraparound and
                // tells the step about the new team. The loop stops at the first alive team or on
                // returning to startIdx.
                do
                {
                    if (currentTeamIndex >= 0 && currentTeamIndex < teamOrder.Length)
                    {
                        // When the outgoing team is CommonMission's SpawnAfterTeam, icons that
                        // last until spawn are cleared.
                        if (teamOrder[currentTeamIndex] == CommonBase<CommonMission>.Inst.SpawnAfterTeam)
                        {
                            UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.UntilSpawn, false);
                        }
                        
                        foreach (var data in actorAbilityData[State.Active].Values)
                        {
                            if (data.activeGlobalAbilities[State.Active].Count > 0)
                            {
                                Util.OnTurnComplete(data.activeGlobalAbilities[State.Active], teamOrder[currentTeamIndex]);
                            }

                            if (data.nonGlobalAbilities[State.Active].Count > 0)
                            {
                                Util.OnTurnComplete(data.nonGlobalAbilities[State.Active], teamOrder[currentTeamIndex]);
                            }
                        }

                        CurrentStep.OnTurnEnd(teamOrder[currentTeamIndex]);
                        AutoTutorial.OnTurnEnd(teamOrder[currentTeamIndex]);

                        if (currentStep.IsComplete)
                        {
                            yield return checkMissionStepsRoutine.Start(CheckMissionStepsRoutine());
                        }

                        // Fail conditions are checked once per completed team turn; a failure
                        // calls EndLevel(false), which sets IsLevelComplete so the outer loop
                        // ends.
                        if (LM.Inst.TryGetCurrentFailConditions(out var failConditions) && failConditions.OnTurnComplete(teamOrder[currentTeamIndex]))
                        {
                            Util.ConditionalDebugLog("MISSION FAILED!");

                            EndLevel(false);
                        }

                        if (injectedActions.Count > 0)
                        {
                            yield return runInjectedActionsRoutine.Start(RunInjectedActionsRoutine());
                        }
                        
                        UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.EndOfTurn, false);
                        turnCount++;
                    }

                    currentTeamIndex++;
                    if (currentTeamIndex >= teamOrder.Length)
                    {
                        currentTeamIndex = 0;
                    }
                    
                    // The step hears of the new team even if that team is dead; liveness is only
                    // checked below.
                    if (TryGetCurrentTeam(out currentTeam))
                    {
                        CurrentStep.OnTurnStart(currentTeam.team);
                        if (currentStep.IsComplete)
                        {
                            yield return checkMissionStepsRoutine.Start(CheckMissionStepsRoutine());
                        }
                    }

                    if (TryGetCurrentTeam(out currentTeam) && currentTeam.IsAlive(State.Active))
                    {
                        break;
                    }
                } while (currentTeamIndex != startIdx);

                // the first actor in the new team is the current actor

                var targetActors = currentTeam.Actors;
                // Picks the lowest-index alive actor; when none is alive the index stops at
                // Actors.Count, where TryGetCurrentActor fails.
                currentActorIndex = 0;
                while (currentActorIndex < targetActors.Count)
                {
                    if (TryGetCurrentActor(out curActor) && curActor.IsAlive(State.Active))
                    {
                        break;
                    }
                    currentActorIndex++;
                }

                if (curActor.TryGetAttribute(out AtTeam teamAtt, State.Active))
                {
                    // The switch animation is skipped on the very first turn and when the same
                    // team comes round again, such as when it is the only alive team.
                    if (prevTeamIndex >= 0 && prevTeamIndex != currentTeamIndex && UIM.Inst.TryGetMenuPanel(UIMenu.TurnSwitch, out UITurnSwitchPanel turnSwitchPanel))
                    {
                        UIM.Inst.PushToStack(UIMenu.TurnSwitch);
                        yield return turnSwitchPanel.PlayNextTurnAnimation(prevTeam, prevDisplayTeam, teamAtt.team, teamAtt.displayTeam);
                        UIM.Inst.RemoveFromStack(UIMenu.TurnSwitch);
                    }

                    UIM.Inst.UIInspectionPanel.SetTeam(teamAtt.team, teamAtt.displayTeam);
                    UIM.Inst.RefreshUIForTeam(teamAtt.team);
                }

                yield return OnTurnStart();

                // Player_2 turns read gamepad 1 and every other team gamepad 0; pass-the-pad mode
                // forces gamepad 0 for everyone.
                int gamepadID = ((currentTeam.team & Team.Player_2) == Team.Player_2 ? 1 : 0);
                if (DM.Inst.PassThePad)
                {
                    gamepadID = 0;
                }
                
                IM.Inst.SetCurrentPlayer(gamepadID);
            }

            // Fast-forward carried over from the previous turn is dropped; Update offers it again
            // on the next frame if this turn qualifies.
            if (isFastForward)
            {
                SetCanFastForward(false);
            }
            
            HashSet<Actor> activeActors = this.Grid.GetActors(State.Active);
            
            bool endOfTurn = false;
            bool seenEndTurnMessage = false;
            bool movesRemaining = true;
            // AI turns hand control to AIM and put the camera in AI tracking; player turns select
            // the current actor with UI feedback through OnSetNewCurrentActor.
            if (AIEnabled && TryGetCurrentTeam(out TeamData teamData) && aiTeams.Contains(teamData.team))
            {
                this.AIM.OnTurnStart(teamData);

                CamM.Inst.SetCamMode(CamM.CamMode.Game, true, true, true);
                if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var aiCam))
                {
                    aiCam.SetTrackingMode(GameCam.Tracking.AI);
                }
            }
            else
            {
                CamM.Inst.SetCamMode(CamM.CamMode.Game, true, true, true);
                OnSetNewCurrentActor();
            }

            // Last action run this turn, used to notice when the acting actor has just spent its
            // last AP or EP so focus can move on.
            ActionData lastProcessedAction = null;
            // Decision loop for one team turn; it leaves when the turn ends or EndLevel marks the
            // level complete.
            while (!endOfTurn && !IsLevelComplete)
            {
                // When idle, non-AI turns give the camera back to user input; AI turns keep AI
                // tracking.
                if (!IsLogicDirtyFlag && !IsProcessingInjectedActions)
                {
                    if (!TryGetCurrentTeam(out teamData) || !aiTeams.Contains(teamData.team))
                    {
                        if (CamM.Inst.CameraMode == CamM.CamMode.Game &&
                            CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam))
                        {
                            gameCam.SetTrackingMode(GameCam.Tracking.UserInput);
                        }
                    }
                }

                ActionData actionToProcess = null;

                // Decisions are skipped entirely while queued actions are running; those are
                // handled further down.
                if (!IsProcessingInjectedActions)
                {
                    // if the actor has died somehow, cycle to the next one manually
                    if (TryGetCurrentActor(out Actor actor))
                    {
                        if (!actor.IsAlive(State.Active))
                        {
                            CycleCurrentActor(true);
                        }
                    }

                    // Waits one frame before each decision so the loop never repeats within a
                    // single frame.
                    yield return null;
                    
                    // If the index no longer points at an actor, cycling forward picks a valid one
                    // before use.
                    if (!TryGetCurrentActor(out actor))
                    {
                        CycleCurrentActor(true);
                        TryGetCurrentActor(out actor);
                    }

                    if (actor)
                    {
                        UIM.Inst.UpdateSelectedActorIcon(false, actor.ActiveState.coord);
                        UIM.Inst.RefreshTeamUI(actor);
                    }

                    // Full selection and decisions only happen while both camera mouse axes are
                    // below 0.05; while the mouse moves, only the cheaper DrawPreselection runs.
                    var mouseDelta = IM.Inst.GetAxis2D(RewiredConsts.Action.CameraAxisMouseX,
                        RewiredConsts.Action.CameraAxisMouseY);
                    if ((Mathf.Abs(mouseDelta.y) < 0.05f && Mathf.Abs(mouseDelta.x) < 0.05f))
                    {
                        UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.PreSelectionPhase, false);
                        var selectionResult = RefreshSelectedAction();
                        foreach (var activeActor in this.Grid.GetActors(State.Active))
                        {
                            // leave the actor's idle shorter when we're aiming.
                            Ability idleInfluencingAbility = inspectionMode ? null : selectionResult.ability;
                            activeActor.Avatar.RefreshIdle(0, idleInfluencingAbility, true);
                        }

                        if (TryGetCurrentTeam(out teamData) && teamData.IsAlive(State.Active))
                        {
                            // AI path: ultimates are evaluated first when affordable, an AI action
                            // already chosen is reused, and otherwise AIM.SelectAIAction is
                            // awaited. No action together with AITurnComplete requests the end of
                            // turn.
                            if (!isLogicDirty() && !inspectionMode && AIEnabled && aiTeams.Contains(teamData.team))
                            {
                                if (AIM.AIAction != null && CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out GameCam gameCamAI))
                                {
                                    gameCamAI.OnAIStartedThinking();
                                }

                                if (AIM.CanAIAffordUltimate())
                                {
                                    yield return AIM.EvaluateUltimateRules();
                                }

                                UIM.Inst.UpdateAllOverheadActorUI(Util.NULL_V3I);
                                if (AIM.AIAction != null)
                                {
                                    actionToProcess = AIM.AIAction;
                                }
                                else
                                {
                                    var startTime = Time.fixedUnscaledTime;
                                    yield return AIM.SelectAIAction(teamData);
                                    Debug.LogError($"choosing action took {Time.fixedUnscaledTime - startTime} ");
                                    actionToProcess = AIM.AIAction;
                                    beginEndOfTurn = actionToProcess == null && AIM.AITurnComplete;
                                }

                                if (AIM.AIAction != null && CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out GameCam gameCamAIAction))
                                {
                                    gameCamAIAction.OnAIActionDecided();
                                }
                            }
                            else
                            {
                                // Rerun on each decision while moves are believed to remain: it
                                // checks whether any alive actor could ultimate (EP of at least
                                // 50, with that check not turned off in UIM) or has AP left and
                                // can move or attack. Once movesRemaining turns false this block
                                // is skipped for the rest of the turn.
                                if (!beginEndOfTurn && !seenEndTurnMessage && movesRemaining &&
                                    !inspectionMode && !IsProcessingInjectedActions && !UIM.Inst.EndTurnDisabled)
                                {
                                    movesRemaining = false;
                                    var checkEnergon = !UIM.Inst.EnergonDisabled && teamData.TryGetEp(out int epRemaining) &&
                                                       epRemaining >= 50;
                                    foreach (var teamActor in teamData.Actors)
                                    {
                                        if (teamActor.IsAlive(State.Active))
                                        {
                                            if (checkEnergon && teamActor.CanUltimate)
                                            {
                                                movesRemaining = true;
                                                break;
                                            }

                                            if (teamActor.TryGetAttribute(out AtAP ap, State.Active) && ap.ap > 0)
                                            {
                                                if ((teamActor.CanAttack || teamActor.CanMove))
                                                {
                                                    movesRemaining = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // If the current actor cast the last action and it cost AP or
                                    // EP (a negative mod), and the actor can no longer ultimate or
                                    // act, the loop waits one second and moves to the next actor
                                    // that still can.
                                    if (movesRemaining && actor != null && lastProcessedAction != null && lastProcessedAction.TryGetCaster(out Actor lastCaster) &&
                                        actor == lastCaster && (lastProcessedAction.GetAPMod(actor, true) < 0 ||
                                                                lastProcessedAction.GetEPMod(teamData) < 0))
                                    {
                                        var couldUltimate = checkEnergon && actor.CanUltimate;
                                        var couldAct = actor.TryGetAttribute(out AtAP ap, State.Active) && ap.ap > 0 && (actor.CanMove || actor.CanAttack);
                                        if (!couldUltimate && !couldAct)
                                        {
                                            yield return gameLogicRoutine.WaitForSeconds(1);
                                            CycleCurrentActor(true, true);
                                            lastProcessedAction = null;
                                        }
                                    }

                                    // With no moves left anywhere, the end of turn is requested
                                    // only when the autoEndTurn setting is on; the one second
                                    // pause happens either way.
                                    if (!movesRemaining)
                                    {
                                        beginEndOfTurn = SLM.SaveDataSettings.autoEndTurn;

                                        yield return gameLogicRoutine.WaitForSeconds(1);
                                    }
                                }

                                // Player wait: clears the last input, then idles frame by frame
                                // until queued actions, a new cursor tile, the dirty flag, an
                                // interrupt input, an end request or a chosen action needs
                                // handling.
                                turnInterruptInputs.ResetLastInput();
                                while (!IsProcessingInjectedActions && !UIM.Inst.Cursor.NewCoordSelected.IsTriggered &&
                                       !isLogicDirty() && !turnInterruptInputs.IsInput() && !beginEndOfTurn && actionToProcess == null)
                                {
                                    yield return null;
                                }

                                // The flag is consumed here so the next pass waits again unless
                                // something raises it.
                                IsLogicDirtyFlag = false;

                                // While paused or in the debug camera the last input is cleared
                                // every frame, so an input that ended the wait is dropped if any
                                // such frame passes.
                                while (IsPaused || CamM.Inst.CameraMode == CamM.CamMode.Debug)
                                {
                                    yield return null;
                                    turnInterruptInputs.ResetLastInput();
                                }

                                // Dispatches on the interrupt input; cases that break early leave
                                // actionToProcess null, so nothing runs this pass.
                                switch (turnInterruptInputs.LastInputID)
                                {
                                    case RewiredConsts.Action.Undo:
                                    {
                                        // On keyboard and mouse, Undo with the cursor on the
                                        // selected actor's own tile enters inspection for it, when
                                        // its team passes Util.Is and the step allows; otherwise
                                        // Undo leaves inspection in Movement mode and returns to
                                        // the default move action.
                                        if (!inspectionMode && IM.CurrentControllerType == InputControllerType.KBM && selectionResult.selectedActor &&
                                            Util.Is(selectionResult.selectedActor.Team, Team.Transformers) &&
                                            UIM.Inst.Cursor.GetCursorPosition().ToVector3Int() ==
                                            selectionResult.selectedActor.ActiveState.coord)
                                        {
                                            if (!CurrentStep.CanActorBeInspected(selectionResult.selectedActor))
                                            {
                                                break;
                                            }

                                            inspectionMode = true;
                                            SetInspectedActor(selectionResult.selectedActor);
                                            CurrentStep.OnEnterInspectMode();
                                        }
                                        else
                                        {
                                            if (inspectionMode)
                                            {
                                                if (selectionModeIndex.mode == Selector.SelectionMode.Movement)
                                                {
                                                    EndInspection();
                                                }
                                                else
                                                {
                                                    UIM.Inst.UIActiveAbility.DisplayActorInfo(inspectedActor);
                                                }
                                            }

                                            // Leaving a non-movement mode counts toward the
                                            // ReturnToMovementMode tutorial lock.
                                            if (selectionModeIndex.mode != Selector.SelectionMode.Movement)
                                            {
                                                AutoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.ReturnToMovementMode);
                                                AutoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial
                                                    .ReturnToMovementMode);
                                            }

                                            selectionModeIndex = Selector.SelectionModeIndex.DefaultMoveAction;
                                        }
                                    }
                                        break;

                                    // Both inputs share one case; the direction comes from which
                                    // of them fired.
                                    case RewiredConsts.Action.NextActor:
                                    case RewiredConsts.Action.PreviousActor:
                                        AutoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.ChangeBot);
                                        CycleCurrentActor(turnInterruptInputs.LastInputID == RewiredConsts.Action.NextActor);
                                        break;

                                    // Honoured only while end turn is enabled; ending a turn also
                                    // closes inspection.
                                    case RewiredConsts.Action.EndTurn:
                                    {
                                        if (UIM.Inst.EndTurnDisabled)
                                        {
                                            break;
                                        }

                                        beginEndOfTurn = true;
                                        if (inspectionMode)
                                        {
                                            EndInspection();
                                        }
                                    }
                                        break;

                                    // Steps through the current actor's valid actions in the
                                    // input's direction; the step and tutorials hear of it only
                                    // when the new index maps to an ability.
                                    case RewiredConsts.Action.PreviousAction:
                                    case RewiredConsts.Action.NextAction:
                                    {
                                        if (!TryGetCurrentActor(out actor))
                                        {
                                            break;
                                        }

                                        selectionModeIndex = Selector.GetNextValidSelectedAction(actor,
                                            selectionModeIndex,
                                            turnInterruptInputs.LastInputID == RewiredConsts.Action.NextAction);
                                        if (!actor.TryGetSelectionAbility(selectionModeIndex, out var zeroAbility))
                                        {
                                            break;
                                        }

                                        CurrentStep.OnAbilitySelected(zeroAbility);
                                        AutoTutorial.OnAbilitySelected(zeroAbility);
                                    }
                                        break;

                                    // Jumps to the slot from hotkeyLookup; for example
                                    // AbilitySelect3 asks for slot 2.
                                    case RewiredConsts.Action.AbilitySelect1:
                                    case RewiredConsts.Action.AbilitySelect2:
                                    case RewiredConsts.Action.AbilitySelect3:
                                    case RewiredConsts.Action.AbilitySelect4:
                                    case RewiredConsts.Action.AbilitySelect5:
                                    case RewiredConsts.Action.AbilitySelect6:
                                    {
                                        if (!TryGetCurrentActor(out actor))
                                        {
                                            break;
                                        }

                                        selectionModeIndex = Selector.GetSelectedActionAtIndex(actor,
                                            selectionModeIndex, hotkeyLookup[turnInterruptInputs.LastInputID]);
                                        if (!actor.TryGetSelectionAbility(selectionModeIndex, out var hotkeyAbility))
                                        {
                                            break;
                                        }

                                        CurrentStep.OnAbilitySelected(hotkeyAbility);
                                        AutoTutorial.OnAbilitySelected(hotkeyAbility);
                                    }
                                        break;

                                    // Confirm path. During inspection, picking an actor that
                                    // passes Util.Is and is not a friend of the current team
                                    // switches the inspected actor; any other confirm during
                                    // inspection shakes the cursor and pulses the panel.
                                    case RewiredConsts.Action.SelectWorld:
                                    case 35:
                                    {
                                        if (inspectionMode && selectionResult.selectedActor &&
                                            Util.Is(selectionResult.selectedActor.Team, Team.Transformers) &&
                                            !Util.IsFriend(selectionResult.selectedActor.Team, teamData.team))
                                        {
                                            SetInspectedActor(selectionResult.selectedActor);
                                            ResetInactionTimer();
                                            ResetChangeBotTimer();
                                            break;
                                        }
                                        
                                        if (inspectionMode)
                                        {
                                            UIM.Inst.Cursor.ShakeInvalidCursor();
                                            UIM.Inst.UIInspectionPanel.PulsePanel(0.5f);
                                            break;
                                        }

                                        // On keyboard and mouse an ability with no targeting mode
                                        // is refused for SelectWorld; only the other input of this
                                        // case may fire it.
                                        if (IsSelectingAbilityWithNoTargettingMode() &&
                                            IM.CurrentControllerType == InputControllerType.KBM &&
                                            turnInterruptInputs.LastInputID != 35)
                                        {
                                            UIM.Inst.Cursor.ShakeInvalidCursor();
                                            break;
                                        }
                                        
                                        // An empty preview is refused; tutorials cover two
                                        // reasons, a second attack this turn or an ultimate with
                                        // under 50 EP.
                                        if (selectionResult.action == null || selectionResult.action.steps.Count == 0)
                                        {
                                            UIM.Inst.Cursor.ShakeInvalidCursor();

                                            if (selectionResult.ability != null && selectionResult.ability.IsAttack() && actor != null && actor.HasAttackedThisTurn)
                                            {
                                                AutoTutorial.TryShowTutorial(AutoTutorials.Tutorial.OneAttack);
                                            }

                                            if (selectionResult.ability != null && selectionResult.ability.IsUltimate() && actor != null && TryGetTeamData(actor.Team, out var actorTeamData) && actorTeamData.TryGetEp(out int epRemaining) && epRemaining < 50)
                                            {
                                                AutoTutorial.TryShowTutorial(AutoTutorials.Tutorial.UltimatesRequireEnergon);
                                            }
                                            
                                            break;
                                        }
                                        
                                        // The mission step may veto the target coordinate.
                                        if (!CurrentStep.CanTargetCoord(selectionResult.ability, selectionResult.action, selectionResult.action.targetCoord))
                                        {
                                            UIM.Inst.Cursor.ShakeInvalidCursor();
                                            break;
                                        }
                                        
                                        // For voluntary movement the MovementRange tutorial tracks
                                        // costs: an AP change of -1 registers a single-AP move,
                                        // and -2 or lower dismisses and locks the tutorial; any
                                        // non-default coordinate context clears the registered
                                        // move.
                                        if (selectionResult.action != null && selectionResult.action.steps.Count > 0 &&
                                            selectionResult.action.HasV3IStep(V3IStep.VoluntaryMovement, actor) &&
                                            SLM.SaveDataSettings.IsAutoTutorialAllowed(AutoTutorials.Tutorial.MovementRange))
                                        {
                                            if (selectionResult.context == Selector.CoordContext.Default && actor != null)
                                            {
                                                int moveCost = selectionResult.action.GetAPMod(actor, true);
                                                switch (moveCost)
                                                {
                                                    case -1:
                                                        AutoTutorial.RegisterSingleAPMovement(actor);
                                                        break;
                                                    
                                                    case < -1:
                                                        AutoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.MovementRange);
                                                        AutoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.MovementRange);
                                                        break;
                                                }
                                            }
                                            else
                                            {
                                                AutoTutorial.ClearSingleAPMovement();
                                            }
                                            
                                        }

                                        // With gameplay warnings on, an action that would damage a
                                        // friend needs confirmation; declining shakes the cursor
                                        // and nothing runs.
                                        if (SLM.SaveDataSettings.gameplayWarningsEnabled && selectionResult.action.DamagesFriend())
                                        {
                                            yield return UIM.Inst.Confirm(new DisplayString(1901), new DisplayString(2572), true);

                                            if (!UIM.Inst.ConfirmationResult)
                                            {
                                                UIM.Inst.Cursor.ShakeInvalidCursor();
                                                break;
                                            }
                                        }

                                        ResetInactionTimer();
                                        
                                        // The preview becomes the action to run below, after
                                        // stopping active VFX queues on every actor.
                                        actionToProcess = selectionResult.action;
                                        foreach (var activeActor in activeActors)
                                        {
                                            activeActor.Avatar.StopActiveVFXQueue();
                                        }

                                    }
                                        break;
                                    
                                    // Enters inspection only when the cursor is on the selected
                                    // actor's tile, that actor passes the Util.IsFriend team test
                                    // and the step allows inspecting it.
                                    case RewiredConsts.Action.Info:
                                    {
                                        if (!selectionResult.selectedActor ||
                                            !Util.IsFriend(selectionResult.selectedActor.Team, Team.Transformers) ||
                                            !(UIM.Inst.Cursor.GetCursorPosition().ToVector3Int() ==
                                              selectionResult.selectedActor.ActiveState.coord))
                                        {
                                            break;
                                        }

                                        if (!CurrentStep.CanActorBeInspected(selectionResult.selectedActor))
                                        {
                                            break;
                                        }

                                        inspectionMode = true;
                                        SetInspectedActor(selectionResult.selectedActor);
                                        CurrentStep.OnEnterInspectMode();
                                    }
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // Reached when there is no current team or it is dead; a dead team
                            // requests the end of turn.
                            if (teamData != null && !teamData.IsAlive(State.Active))
                            {
                                beginEndOfTurn = true;
                            }
                        }
                        
                        
                        // AI teams, missing teams or disabled warnings end the turn at once; a
                        // player team with warnings on and actors holding unused AP sees the
                        // end-turn dialog, whose result decides.
                        if (beginEndOfTurn)
                        {
                            ResetInactionTimer();
                            // teamData can be null here when no current team exists.
                            bool isTeamAI = AIEnabled && teamData != null && aiTeams.Contains(teamData.team);
                            if (!isTeamAI && teamData != null && SLM.Inst.GetSettingsSaveData().gameplayWarningsEnabled &&
                                UIM.Inst.TryGetMenuPanel(UIMenu.EndTurn, out UIEndTurnPanel endTurnPanel))
                            {
                                var actorsWithActions = teamData.GetActorsWithUnusedAp();
                                if (actorsWithActions.Count > 0)
                                {
                                    UIM.Inst.PushToStack(UIMenu.EndTurn);
                                    yield return endTurnPanel.ShowEndTurnDialog(actorsWithActions);
                                    UIM.Inst.RemoveFromStack(UIMenu.EndTurn);
                                    
                                    endOfTurn = endTurnPanel.LastEndTurnResult;
                                    // seenEndTurnMessage is set only when the dialog came after no
                                    // moves were left.
                                    seenEndTurnMessage = !movesRemaining;
                                }
                                else
                                {
                                    endOfTurn = true;
                                }
                            }
                            else
                            {
                                endOfTurn = true;
                            }

                            if (endOfTurn)
                            {
                                // Ending with moves still available on a player team counts toward
                                // the EndTurn tutorial lock.
                                if (!isTeamAI && movesRemaining)
                                {
                                    AutoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.EndTurn);
                                }

                                // The last action of a turn converts the current actor's remaining
                                // AP into team EP through ActionGenerator.
                                if (TryGetCurrentTeam(out teamData) && TryGetCurrentActor(out actor))
                                {
                                    actionToProcess = ActionGenerator.GetConvertApToEpAction(actor, teamData);
                                }
                            }

                            beginEndOfTurn = false;
                        }

                        if (selectionResult.action != null)
                        {
                            selectionResult.action.CleanUp();
                        }
                    }
                    else
                    {
                        DrawPreselection();
                    }
                }

                // Queued actions run before the chosen action, after preselection and selection
                // icons are cleared.
                if (injectedActions.Count > 0)
                {
                    UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.PreSelectionPhase, false);
                    UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.SelectionPhase, false);

                    yield return runInjectedActionsRoutine.Start(RunInjectedActionsRoutine());
                }

                // The chosen action runs to completion, then selection resets to moving and the
                // current actor's reachable areas are recomputed.
                if (actionToProcess != null && actionToProcess.steps.Count > 0)
                {
                    UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.PreSelectionPhase, false);
                    UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.SelectionPhase, false);

                    yield return runActionRoutine.Start(RunActionRoutine(actionToProcess));
                    lastProcessedAction = actionToProcess;
                    selectionModeIndex = Selector.SelectionModeIndex.DefaultMoveAction;

                    if (TryGetCurrentActor(out Actor curActor))
                    {
                        curActor.UpdateAccessibleAreasDictionaries();
                    }
                }

                // The round limit display is refreshed after every pass.
                if (LM.Inst.TryGetCurrentFailConditions(out MissionFailConditions failConditions))
                {
                    UIM.Inst.UIMissionPanel.SetTurnsRemaining(failConditions.RoundLimit);
                }

                // The step is evaluated after each pass, and a completed step triggers the step
                // routine.
                if (currentStep != null)
                {

                    currentStep.Evaluate();
                    if (currentStep.IsComplete)
                    {
                        yield return checkMissionStepsRoutine.Start(CheckMissionStepsRoutine());
                    }

                    UIM.Inst.UIMissionPanel.UpdateMissionStep();
                }
                
                // The per-action fail check waits until no queued actions remain, so follow-up
                // actions land first.
                if (injectedActions.Count == 0 && failConditions != null && failConditions.OnActionComplete())
                {
                    Util.ConditionalDebugLog("MISSION FAILED!");

                    EndLevel(false);
                }

                // A stop request ends the loop only once queued actions are drained; StopMission
                // then tears the level down.
                if (missionStopRequested && injectedActions.Count == 0)
                {
                    StopMission();
                    yield break;
                }

                actionToProcess = null;
            }
        }
    }

    /// <summary>
    /// Cheap preview used while the camera moves. In Movement mode it redraws the reachable area
    /// only when the AP cost under the cursor changes; in ability modes it refreshes cursor and
    /// overhead UI when the target tile changes, and the range preview when the ability or the
    /// caster's tile changes.
    /// </summary>
    private void DrawPreselection()
    {
        UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.PreSelectionPhase);
        if (TryGetCurrentActor(out Actor currentActor))
        {
            if (selectionModeIndex.mode == Selector.SelectionMode.Movement)
            {
                // Cursor tiles outside the accessible area count as cost 1. Example: moving from
                // outside onto a tile costing 2 AP changes cacheMoveCost from 1 to 2 and causes
                // one redraw.
                int moveCost = 1;
                UIM.Inst.DrawSelection.Clear();
                Grid.ResetGridState();

                Vector3Int targetCoord = UIM.Inst.Cursor.CurrentCoordSelection;
                UIM.Inst.Cursor.SetCursorType(UIWorldCursor.CursorType.Standard);
                UIM.Inst.Cursor.SetNodeSelectionState(UIWorldCursor.NodeSelectionState.Accessible);
                if (currentActor.ActiveState.accessibleArea.TryGetValue(targetCoord, out var targetInfo))
                {
                    UIM.Inst.Cursor.SetNodeSelectionImageCoord(targetCoord);
                    
                    if (currentActor.ActiveState.TryGetAttribute(out AtMoveRange moveRange))
                    {
                        moveCost = moveRange.GetApCostOfRange(currentActor.ActiveState.accessibleArea[targetCoord].weight);
                    }
                }
                else
                {
                    UIM.Inst.Cursor.SetNodeSelectionImageCoord(currentActor.ActiveState.coord);
                }

                if (moveCost != cacheMoveCost)
                {
                    cacheMoveCost = moveCost;
                    UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.SelectionPhase);
                    UIM.Inst.DrawSelection.DrawAccessibleAreas(currentActor, targetCoord, false);
                }
            }
            else
            {
                if (cacheTargetCoord != UIM.Inst.Cursor.CurrentCoordSelection)
                {
                    UIM.Inst.DrawSelection.Clear();
                    
                    Grid.ResetGridState();
                    // Actors on the old target tile are captured before cacheTargetCoord moves, so
                    // their overhead UI is recomputed against the new tile.
                    var oldActors = this.Grid.GetActorsAtCoord(State.Active, cacheTargetCoord);
                    cacheTargetCoord = UIM.Inst.Cursor.CurrentCoordSelection;
                    foreach (var miniBarActor in oldActors)
                    {
                        UIM.Inst.UpdateOverheadActorUI(cacheTargetCoord, miniBarActor);
                    }
                    UIM.Inst.UpdateAllOverheadActorUI(cacheTargetCoord);
                    UIM.Inst.Cursor.SetCursorType(UIWorldCursor.CursorType.Crosshair);
                    UIM.Inst.Cursor.SetNodeSelectionState(UIWorldCursor.NodeSelectionState.Attackable);
                    UIM.Inst.Cursor.SetNodeSelectionImageCoord(cacheTargetCoord);
                }

                if (currentActor.TryGetSelectionAbility(selectionModeIndex, out var ability))
                {
                    if (cacheAbility != ability || cacheStartCoord != currentActor.ActiveState.coord)
                    {
                        UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.SelectionPhase);
                        cacheStartCoord = currentActor.ActiveState.coord;
                        cacheAbility = ability;
                        cacheRange = cacheAbility.GetRange(cacheStartCoord);
                        // The range is drawn as enabled when the owner can use and afford the
                        // ability, and also whenever inspecting.
                        bool activeAbility = (ability.CanOwnerUseAbility && ability.CanOwnerAffordAPCost) || IsInspecting;
                        // isMelee goes unused: DrawAreaOfEffect takes no line-of-sight option, so melee
                        // (range 1) and ranged previews draw alike.
                        bool isMelee = ability.TryGetStat(Ability.Stat.AbilityRange, out int range) && range == 1;
                        UIM.Inst.DrawSelection.DrawAreaOfEffect(cacheRange,
                            activeAbility
                                ? CommonGraphic.Default
                                : CommonGraphic.Disabled, 1);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Same effect as the EndTurn input case, for callers outside the input loop.
    /// </summary>
    public void OnInputEndTurn()
    {
        beginEndOfTurn = true;
        if (inspectionMode)
        {
            EndInspection();
        }
    }

    /// <summary>
    /// Drains injectedActions one at a time, waiting for each to finish; actions queued meanwhile
    /// are picked up by the same loop. Queue.Dequeue throws on an empty queue, and every caller in
    /// this class checks Count &gt; 0 first.
    /// </summary>
    private IEnumerator RunInjectedActionsRoutine()
    {
        do
        {
            var action = injectedActions.Dequeue();
            yield return runActionRoutine.Start(RunActionRoutine(action));
            // The flag stays raised while more actions wait and drops after the last one.
            this.IsLogicDirtyFlag = injectedActions.Count > 0; // plus dirty if we still have more
            if (TryGetCurrentActor(out Actor curActor))
            {
                curActor.UpdateAccessibleAreasDictionaries();
            }
        } while (injectedActions.Count > 0);
        yield return null;
    }

    /// <summary>
    /// Plays one action and then spreads its effects. Barks, camera and cursor for player-cast
    /// non-AI actions, step notification, animation precalculation and UI clearing come before
    /// RunAction; it then waits until the action is applied and until it stops animating, and only
    /// then runs end callbacks, cover checks, AI updates, stacking fixes and the camera and UI
    /// restores.
    /// </summary>
    private IEnumerator RunActionRoutine(ActionData action)
    {
        if (action == null)
        {
            Debug.LogError("Tried to run a null Action");
            yield break;
        }

        BM.Inst.AddBarksToAction(action);

        // Unchained steps are skipped rather than aborting the action.
        if (action.HasUnchainedSteps())
        {
            Debug.LogError(action + " has unchained Steps, skipping unchained steps");
            action.SkipUnchainedSteps();
        }
        
        TeamData teamData;
        // AI-team actions keep the AI camera and leave the cursor enabled.
        bool isAIAction = AIEnabled && TryGetCurrentTeam(out teamData) && aiTeams.Contains(teamData.team);
        var previousCameraMode = GameCam.Tracking.UserInput;
        bool hasCaster = action.TryGetCaster(out Actor caster);

        if (!isAIAction && !CM.Inst.IsPlaying && hasCaster &&
            Util.Is(caster.Team, Team.Player))
        {
            if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam))
            {
                previousCameraMode = gameCam.TrackingMode;
                gameCam.SetTrackingMode(GameCam.Tracking.PlayerAction);
                gameCam.SetPlayerAction(action);
            }

            UIM.Inst.Cursor.Disable();
        }
        
        if (action.abilitySource != null)
        {
            CurrentStep.OnAbilityUsed(action.abilitySource);

            if (!isAIAction && action.abilitySource.IsUltimate())
            {
                AutoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.UltimatesRequireEnergon);
            }
        }

        if (hasCaster)
        {
            caster.Avatar.PrecalculateAnimationData(action);
        }
        
        UIM.Inst.DrawSelection.Clear();
        UIM.Inst.UIContextSensitiveInput.Show(false, false, 0f);
        UIM.Inst.UpdateSelectedActorIcon(true, Util.NULL_V3I);
        UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.PreAction);
        UIM.Inst.UITutorialPanel.HidePreAction();
        Inst.Grid.ResetGridState();
        
        action.RunAction();

        // Update is pumped once per frame until the action is applied; afterwards only the timeout
        // is advanced while it animates.
        while (!action.IsApplied)
        {
            action.Update();
            yield return null;
        }

        while (action.IsAnimating)
        {
            action.UpdateTimeout();
            
            yield return null;
        }

        // Counted only for actions that reach this point, and fed into SetRandomSeed.
        actionCount++;
        
        BM.Inst.OnActionEnd(action);
        CurrentStep.OnActionEnd(action);

        AM.Inst.OnActionEnd(action);

        // Global abilities are walked backwards by index, so removing the entry at i inside its
        // callback does not skip another.
        foreach (var data in actorAbilityData[State.Active].Values)
        {
            var globalAbilities = data.activeGlobalAbilities[State.Active];
            for (int i = globalAbilities.Count - 1; i >= 0; i--)
            {
                globalAbilities[i].OnActionEnd(action);
            }
        }

        // Each distinct actor named by a step gets its non-global OnActionEnd once per action,
        // while its health bar is reset for every step that names it.
        actionEndCheckedActors.Clear();
        foreach (var step in action.steps)
        {
            if (step.actorValue == null)
            {
                continue;
            }

            if (!actionEndCheckedActors.Contains(step.actorValue))
            {
                actionEndCheckedActors.Add(step.actorValue);
                if (TryGetActorAbilityData(step.actorValue, State.Active, out var actorAbilityData))
                {
                    foreach (var actAbi in actorAbilityData.nonGlobalAbilities[State.Active])
                    {
                        actAbi.OnActionEnd(action);
                    }
                }
            }

            if (step.actorValue.TryGetOverheadUI(out UIActorOverheadPanel miniBar) && step.actorValue.TryGetAttribute(out AtHP atHP, State.Active))
            {
                miniBar.ResetHealthUI(atHP.maxHp, atHP.HP);
            }
        }

        UIM.Inst.OnActionEnd(action);

        // For each active actor: AI behaviours update only for members of an AI current team, and
        // cover is rechecked with a flag for whether the current team is a player team.
        if (TryGetCurrentTeam(out teamData))
        {
            List<Actor> actorsOnTeam = teamData.Actors;
            foreach (Actor actor in this.Grid.GetActors(State.Active))
            {
                if (aiTeams.Contains(teamData.team) && actorsOnTeam.Contains(actor) && actor.TryGetAttribute<AtAIBehaviour>(out var bhv, State.Active))
                {
                    bhv.Behaviour.UpdateGameState();
                }
                
                actor.CheckCoverStatus(State.Active, Util.Is(teamData.team, Team.Player));
                actor.Avatar.RefreshIdle(0);
            }
            
            if (aiTeams.Contains(teamData.team))
            {
                this.AIM.OnActionEnd(action, teamData);
            }
        }

        // check if there are too many units stacked together
        foreach (var actor in this.Grid.GetActors(State.Active))
        {
            // Stacking check on each active actor's Calc tile. Targetable actors past the first
            // get a movement action to the nearest valid surrounding node within 1.5, injected to
            // run after this one. Example: targetable A, B, C on one tile: A counts 1, B makes 2
            // and is moved, dropping the count to 1, C makes 2 and is moved, so only A stays.
            if (this.Grid.TryGetNodeAtCoord(actor.CalcState.coord, out Node node) &&
                node.GetActors(State.Active).Count > 1)
            {
                int targetableCount = 0;
                List<Actor> allActorsOnTile = node.GetActors(State.Active);
                for (int i = 0; i < allActorsOnTile.Count; i++)
                {
                    Actor subject = allActorsOnTile[i];
                    if (subject.TryGetAttribute(out AtTeam team) && subject.IsTargetable(State.Active))
                    {
                        targetableCount++;
                        if (targetableCount > 1 && this.Grid.TryFindNearestValidSurroundingNode(node.Coord, out Vector3Int newCoord, V3IStep.VoluntaryMovement, OccupySpace.Ground, subject.ActiveState.accessibleArea, 1.5f))
                        {
                            string debugActorStr = "";
                            foreach (var staticActor in allActorsOnTile)
                            {
                                debugActorStr += staticActor.name + ", ";
                            }

                            ActionData responseAction = ActionGenerator.GetMovementAction(subject, newCoord, false);
                            Inst.InjectAction(responseAction);
                            
                            Debug.LogError($"Multiple actors ({debugActorStr}) detected on tile ({node.Coord})! Injected force move to ({newCoord}), how did this happen!", subject.gameObject);

                            targetableCount--;
                        }
                    }
                }
            }
        }
        
        // Restores the tracking mode saved above, which is UserInput when none was saved, and
        // re-enables the cursor unless CM is playing.
        if (!isAIAction)
        {
            if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam))
            {
                gameCam.SetTrackingMode(previousCameraMode);
            }
            
            if (!CM.Inst.IsPlaying)
            {
                UIM.Inst.Cursor.Enable();
            }

            if (TryGetCurrentActor(out Actor actor))
            {
                UIM.Inst.UpdateSelectedActorIcon(false, actor.ActiveState.coord);
            }
        }

        // Context input and tutorial panel come back for every action, AI ones included, and the
        // action is cleaned up last.
        UIM.Inst.UIContextSensitiveInput.Show(true, false, 0f);
        UIM.Inst.UITutorialPanel.RestorePostAction();
        action.CleanUp();
    }

    /// <summary>
    /// Advances mission steps until one is still in progress. A failed current step ends the level
    /// as a loss; otherwise the current step is closed and new ones are fetched while none is
    /// current: steps in LM's skip group are skipped and their actions drained, others are started,
    /// blocking ones are awaited frame by frame and finished ones closed at once. With no step left
    /// and an empty step list, the level is won.
    /// </summary>
    private IEnumerator CheckMissionStepsRoutine()
    {
        if (currentStep != null && currentStep.StepFailed())
        {
            currentStep = null;

            EndLevel(false);
            yield break;
        }

        PostStepCompleted(out var endSkipping);

        // A started, non-blocking step that is not yet complete stays as currentStep, which ends
        // this loop.
        while (currentStep == null && LM.Inst.TryGetNextMissionStep(out currentStep))
        {
            bool isSkip = false;
            if (missionStopRequested)
            {
                yield break;
            }

            // A step in the active skip group is skipped; the first step outside it resets the
            // skip group.
            if (!String.IsNullOrEmpty(LM.Inst.SkipGroup) && currentStep.Group == LM.Inst.SkipGroup)
            {
                currentStep.Skip();
                isSkip = true;
            }
            else
            {
                LM.Inst.ResetSkipGroup();
                currentStep.Start();
                // After a group ends with the scene reset, waits 0.75 seconds, fades from the
                // loading screen if it is showing, and waits for the fade.
                if (endSkipping)
                {
                    var currencyAnimsEnergonFinish = 0f;
                    while (currencyAnimsEnergonFinish < 0.75f)
                    {
                        currencyAnimsEnergonFinish += Time.deltaTime;
                        yield return null;
                    }

                    if (!UIM.Inst.UICameraFade.IsFading && UIM.Inst.UICameraFade.isBackgroundVisible)
                    {
                        UIM.Inst.UICameraFade.FadeFromLoadingScreen();
                    }

                    while (UIM.Inst.UICameraFade.IsFading)
                    {
                        yield return null;
                    }
                }
                
                if (currentStep.IsBlocking())
                {
                    while (!currentStep.IsComplete)
                    {
                        yield return null;

                        if (missionStopRequested)
                        {
                            yield break;
                        }

                        currentStep.Evaluate();
                    }

                    PostStepCompleted(out endSkipping);
                }
                else if (currentStep.IsComplete)
                {
                    PostStepCompleted(out endSkipping);
                }
            }

            // Skipped steps may queue actions; all are drained, waiting on any action already
            // running, before the step is closed.
            if (isSkip)
            {
                while (injectedActions.Count > 0)
                {
                    if (IsRunningAction)
                    {
                        while (IsRunningAction)
                        {
                            yield return null;
                        }
                    }
                    else
                    {
                        yield return runInjectedActionsRoutine.Start(RunInjectedActionsRoutine());
                    }
                }

                PostStepCompleted(out endSkipping);
            }
        }

        // if all steps are done, the player wins
        if (currentStep == null && CurrentMission.MissionSteps.Count == 0)
        {
            Util.ConditionalDebugLog("A WINNER IS YOU!");
            
            // Outside the campaign a win fades to the loading screen before EndLevel and fades
            // back after one second; the fade back also happens in the campaign when a skip group
            // is set.
            if (CurrentMission.gameMode != GameMode.Campaign)
            {
                UIM.Inst.UICameraFade.ShowCubeHalfTime(false);
                UIM.Inst.UICameraFade.ShowLoading();
                UIM.Inst.UICameraFade.FadeToLoadingScreen(1f);
                while (UIM.Inst.UICameraFade.IsFading)
                {
                    yield return null;
                }
            }
            
            EndLevel(true);

            if (!String.IsNullOrEmpty(LM.Inst.SkipGroup) || CurrentMission.gameMode != GameMode.Campaign)
            {
                var currencyAnimsEnergonFinish = 0f;
                while (currencyAnimsEnergonFinish < 1f)
                {
                    currencyAnimsEnergonFinish += Time.deltaTime;
                    yield return null;
                }
                    
                UIM.Inst.UICameraFade.FadeFromLoadingScreen();
            }
        }
        else // otherwise, just refresh the player UI
        {
            if (TryGetCurrentActor(out Actor currentActor))
            {
                UIM.Inst.RefreshTeamUI(currentActor);
            }
        }
        
        // Wakes the turn loop so it re-evaluates after step changes.
        IsLogicDirtyFlag = true;
    }

    /// <summary>
    /// Closes the current step. endSkip is true only when that step ends its group and CM resets at
    /// group end; then it carries CM's cutscene-skipping state and the scene is reset.
    /// </summary>
    private void PostStepCompleted(out bool endSkip)
    {
        endSkip = false;
        if (currentStep && currentStep.isEndOfGroup && CM.Inst.ResetAtGroupEnd)
        {
            endSkip = CM.Inst.IsSkippingCutscenes;
            CM.Inst.ResetScene();
        }

        currentStep = null;
    }

    #endregion

    #region Global Logic

    /// <summary>
    /// Runs PreActionStep on every actor's global abilities in the state and reports true only if
    /// every call did. &amp;= on bools does not short-circuit, so every list is still called after
    /// a false; with no global abilities the result is true.
    /// </summary>
    public bool GlobalPreActionStep(State state, ActionData action, ActionStep step)
    {
        bool processedActions = true;
        foreach (var data in actorAbilityData[state].Values)
        {
            if (data.activeGlobalAbilities[state].Count > 0)
            {
                processedActions &= Util.PreActionStep(data.activeGlobalAbilities[state], action, step);
            }
        }

        return processedActions;
    }

    /// <summary>
    /// Same pattern as GlobalPreActionStep, for PostActionStep.
    /// </summary>
    public bool GlobalPostActionStep(State state, ActionData action, ActionStep step)
    {
        bool processedActions = true;
        foreach (var data in actorAbilityData[state].Values)
        {
            if (data.activeGlobalAbilities[state].Count > 0)
            {
                processedActions &= Util.PostActionStep(data.activeGlobalAbilities[state], action, step);
            }
        }

        return processedActions;
    }

    /// <summary>
    /// Forwards a newly added path step to every actor's global abilities in the state; there is no
    /// result to combine.
    /// </summary>
    public void GlobalPostPathAdded(State state, ActionData action, ActionStep step)
    {
        foreach (var data in actorAbilityData[state].Values)
        {
            if (data.activeGlobalAbilities[state].Count > 0)
            {
                Util.PostPathAdded(data.activeGlobalAbilities[state], action, step);
            }
        }
    }
    #endregion
    #region Scene Management
    public void OnActionStepApplied(ActionStep step)
    {
        CamM.Inst.OnActionStepApplied(step);
    }

    public void ResetTeamDataState()
    {
        foreach (var teamData in teams)
        {
            teamData.ResetToActiveState();
        }
    }
    
    /// <summary>
    /// Tells the mission about the actor, creates a TeamData for its exact Team value if none
    /// exists, and refreshes the team UI when the actor shares the current actor's team. The new
    /// TeamData is built from the team alone; this method does not put the actor in it.
    /// </summary>
    public void OnActorAddedToGrid(Actor actor)
    {
        var currentMission = CurrentMission;
        currentMission?.OnActorAddedToGrid(actor);
        
        bool addTeam = true;
        foreach (var team in teams)
        {
            if (team.team == actor.Team)
            {
                addTeam = false;
                break;
            }
        }

        if (addTeam)
        {
            var teamData = new TeamData(actor.Team); 
            teams.Add(teamData);
        }

        if (TryGetCurrentActor(out Actor currentActor) && currentActor.Team == actor.Team)
        {
            UIM.Inst.RefreshTeamUI(currentActor);
        }
    }

    /// <summary>
    /// Uses exact Team matching, unlike TryGetCurrentTeam, and calls IsAlive without a state
    /// argument.
    /// </summary>
    public bool IsTeamAlive(Team team)
    {
        return TryGetTeamData(team, out var teamData) && teamData.IsAlive();
    }
    
    /// <summary>
    /// Finds the team through the actor's AtTeam attribute; fails if the attribute, the TeamData or
    /// the list entry is missing.
    /// </summary>
    public bool TryRemoveActorFromTeam(Actor actor)
    {
        return actor.TryGetAttribute(out AtTeam team) && TryGetTeamData(team.team, out var teamData) &&
               teamData.Actors.Remove(actor);
    }

    /// <summary>
    /// Exact equality on Team: a combined flag value only matches a TeamData built with that same
    /// value.
    /// </summary>
    public bool TryGetTeamData(Team forTeam, out TeamData teamData)
    {
        foreach (var team in teams)
        {
            if (team.team == forTeam)
            {
                teamData = team;
                return true;
            }
        }

        teamData = null;
        return false;
    }

    /// <summary>
    /// Team removal ignores state; grid removal only affects the given state.
    /// </summary>
    public void RemoveActor(State state, Actor actor)
    {
        TryRemoveActorFromTeam(actor);
        this.Grid.RemoveActorFromGrid(state, actor);
    }

    /// <summary>
    /// Finishes the level. It stops the action, game and step routines, sets MissionSuccess and
    /// IsLevelComplete, records arcade scores, clears checkpoints and marks progress on success,
    /// saves, mutes actors, and on success may load a follow-up mission or unload to the main menu
    /// instead of showing results.
    /// </summary>
    public void EndLevel(bool playerSucceeded)
    {
        if (!earlyMissionEnd)
        {
            this.SM.OnLevelEnd(playerSucceeded);
        }
        this.Grid.OnLevelEnd();
        IM.Inst.SetCurrentPlayer(0);
        UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.MAX);
        UIM.Inst.RefreshUIForTeam(Team.None);

        CM.Inst.OnLevelEnd();
        BM.Inst.OnLevelEnd();
        this.EM.OnLevelEnd();

        runActionRoutine.Stop();
        gameLogicRoutine.Stop();
        checkMissionStepsRoutine.Stop();
        // A stopped mission never counts as a success, whatever the caller passed.
        MissionSuccess = earlyMissionEnd ? false : playerSucceeded;
        IsLevelComplete = true;
        IsLogicDirtyFlag = true;
        
        CurrentMission.OnLevelEnd();
        CamM.Inst.SetCamMode(CamM.CamMode.Game, true, true, true);
        if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam))
        {
            gameCam.OnLevelEnd();
        }
        UIM.Inst.RemoveFromStack(UIMenu.HUD);
        
        // Save target: game data when an arcade score was recorded, game and settings on success,
        // otherwise None.
        SLM.SaveFiles saveFile = SLM.SaveFiles.None;
        if (CurrentMission.gameMode != GameMode.Campaign)
        {
            var score = GetMissionPoints();
            if (SLM.SaveDataGame.TrySetScoreForArcadeMission(CurrentMission, currentDifficulty, score))
            {
                saveFile = SLM.SaveFiles.Game;
            }
        }

        MissionData creditResultsSkip = null;
        bool mainMenuResultsSkip = false;
        // A successful mission can skip the results screen to a follow-up mission or to the main
        // menu, stopping music at once; otherwise the results screen is pushed.
        if (!earlyMissionEnd)
        {
            if (MissionSuccess && CurrentMission.SkipResultsToMission != null)
            {
                SM.StopMusic(STOP_MODE.IMMEDIATE);
                creditResultsSkip = CurrentMission.SkipResultsToMission;
            }
            else if (MissionSuccess && CurrentMission.SkipResultsToMainMenu)
            {
                SM.StopMusic(STOP_MODE.IMMEDIATE);
                mainMenuResultsSkip = true;
            }
            else
            {
                UIM.Inst.PushToStack(UIMenu.ResultsScreen, true);
            }
        }

        if (MissionSuccess)
        {
            SLM.SaveDataGame?.ClearCheckpointData();
            SLM.SaveDataSettings.SetGameModeHasProgress(LM.Inst.Mission.gameMode);
            SLM.Inst.OnMissionComplete(CurrentMission);
            saveFile = SLM.SaveFiles.GameAndSettings;
        }
        
        SLM.Inst.Save(saveFile);
        
        foreach (var actor in this.Grid.GetActors(State.Active))
        {
            actor.Avatar.SetSoundVolume(0f);
        }

        // The follow-up load or unload happens last, after saving.
        if (MissionSuccess)
        {
            if (creditResultsSkip != null)
            {
                LM.Inst.LoadMission(creditResultsSkip, 0);
            }
            else if (mainMenuResultsSkip)
            {
                LM.Inst.UnloadMission();
            }
        }
    }

    /// <summary>
    /// Queues a one-step action that makes the actor current when it runs instead of switching now;
    /// forceCamera travels in the step's boolArg0. SetCurrentActorImmediate makes the change at
    /// once.
    /// </summary>
    public void SetCurrentActor(Actor actor, bool forceCamera = false)
    {
        var action  = ActionData.Create(actor, default, default);
        var stepSetCurrent = ActionStep.CreateActor(actor, ActorStep.SetAsCurrentActor);
        stepSetCurrent.animArgs.boolArg0 = forceCamera;
        
        if (action.TryAddNextStep(null, stepSetCurrent) == StepAddResult.Success)
        {
            InjectAction(action);
        }
    }

    /// <summary>
    /// Switches the current actor now by finding it in the current team's list. UI feedback runs
    /// when AI is off or the actor has a Player flag; otherwise the selected icon is hidden. An
    /// actor outside the current team only logs an error.
    /// </summary>
    public void SetCurrentActorImmediate(Actor actor)
    {
        if (!TryGetCurrentTeam(out TeamData teamToCheck))
        {
            Debug.LogError($"Tried to set {actor.name} as the Current Actor but there is no Current Team");
            return;
        }
        
        for (int i = 0; i < teamToCheck.Actors.Count; i++)
        {
            if (actor == teamToCheck.Actors[i])
            {
                currentActorIndex = i;
                OnSetNewCurrentActor(!AIEnabled || (actor.Team & Team.Player) != 0);
                CurrentStep.OnUnitChanged(actor);

                if (Util.Is(actor.Team, Team.Player))
                {
                    Inst.AutoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.ChangeBot);
                }
                return;
            }
        }
        
        Debug.LogError($"Could not find {actor.name} on team {(TryGetCurrentTeam(out TeamData team) ? team.team : 0)}");
    }

    public void UpdateAbilityUI()
    {
        foreach (var data in actorAbilityData[State.Active].Values)
        {
            if (data.activeGlobalAbilities[State.Active].Count > 0)
            {
                Util.OnUpdateUI(data.activeGlobalAbilities[State.Active]);
            }

            if (data.nonGlobalAbilities[State.Active].Count > 0)
            {
                Util.OnUpdateUI(data.nonGlobalAbilities[State.Active]);
            }
        }
    }
    #endregion

    #region Actor Handling

    /// <summary>
    /// Moves the current actor forward or back with wraparound; during inspection it cycles the
    /// inspected actor instead. Otherwise it tries up to Actors.Count indices for an alive actor,
    /// and with findNextActorWithActions also one that could ultimate (EP of at least 50) or has AP
    /// and can move or attack; if none qualifies, the last index tried is kept, which is the
    /// starting one after a full lap.
    /// </summary>
    private void CycleCurrentActor(bool cycleForwards, bool findNextActorWithActions = false)
    {
        if (!TryGetCurrentTeam(out TeamData teamData))
        {
            Debug.LogError("Can't cycle Actor with no Current Team (or if Team is empty)");
            return;
        }

        int directionModifier = cycleForwards ? 1 : -1;


        List<Actor> actorsInCurrentTeam = teamData.Actors;
        if (inspectionMode)
        {
            int inspectedActorIndex = actorsInCurrentTeam.IndexOf(inspectedActor);
            // Example with 4 actors: inspected index 0 going back gives (4 + 0 - 1) % 4 = 3. An
            // inspected actor missing from the list has IndexOf -1, so going forward lands on 0.
            inspectedActorIndex = (actorsInCurrentTeam.Count + inspectedActorIndex + directionModifier) % actorsInCurrentTeam.Count;
            OnSetNewCurrentActor(true);
            SetInspectedActor(actorsInCurrentTeam[inspectedActorIndex]);
        }
        else
        {
            int cycleCount = actorsInCurrentTeam.Count;
            if (cycleCount <= 0)
            {
                return;
            }

            bool teamHasEnoughEnergon = teamData.TryGetEp(out int teamEnergon) && teamEnergon >= 50;
            
            bool foundActor = false;
            Actor nextActor = null;
            do
            {
                // Example with 3 actors starting at index 1 going forward: 2, 0, then 1; if none
                // qualifies the loop ends back on 1.
                currentActorIndex = (actorsInCurrentTeam.Count + currentActorIndex + directionModifier) %
                                    actorsInCurrentTeam.Count;
                cycleCount--;

                if (TryGetCurrentActor(out nextActor))
                {
                    foundActor = nextActor.IsAlive(State.Active);
                    if (foundActor && findNextActorWithActions)
                    {
                        var couldUltimate = teamHasEnoughEnergon && nextActor.CanUltimate;
                        var couldAct = nextActor.TryGetAttribute(out AtAP ap, State.Active) && ap.ap > 0 &&
                                       (nextActor.CanMove || nextActor.CanAttack);
                        if (!couldUltimate && !couldAct)
                        {
                            foundActor = false;
                        }
                    }
                }
            } while (nextActor == null || (!foundActor && cycleCount > 0));

            // The step hears about the chosen actor even when it is the same one as before.
            OnSetNewCurrentActor(true);
            currentStep.OnUnitChanged(nextActor);
        }
    }

    /// <summary>
    /// Applies a change of current actor: selection resets to moving, the ChangeBot timer resets,
    /// reachable areas are recomputed, the camera and actor are notified, and arcade modes show its
    /// team. updateUi adds the pulse, cursor move, team UI and sound; without it the selected icon
    /// is hidden.
    /// </summary>
    private void OnSetNewCurrentActor(bool updateUi = true)
    {
        selectionModeIndex = Selector.SelectionModeIndex.DefaultMoveAction;
        if (TryGetCurrentActor(out Actor currentActor))
        {
            ResetChangeBotTimer();
            if (updateUi)
            {
                PSM.Inst.PlayAt(ParticleType.Pulse, currentActor.ActiveState.coord);
                UIM.Inst.Cursor.SetCursorPosition(currentActor.ActiveState.coord);
                UIM.Inst.RefreshTeamUI(currentActor);
                CommonBase<CommonSounds>.Inst.characterSwitch.TryPlay();

                UIM.Inst.UpdateSelectedActorIcon(false, currentActor.ActiveState.coord);
            }
            else
            {
                UIM.Inst.UpdateSelectedActorIcon(true, Util.NULL_V3I);
            }
            
            currentActor.UpdateAccessibleAreasDictionaries();

            if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam))
            {
                gameCam.OnCurrentActorChanged(currentActor);
            }
            currentActor.OnActorSelected();

            if (LM.Inst.TryGetCurrentGameMode(out var gameMode) && gameMode.IsArcade() && currentActor.TryGetAttribute(out AtTeam teamAtt, State.Active))
            {
                UIM.Inst.UIInspectionPanel.SetTeam(teamAtt.team, teamAtt.displayTeam);
            }
        }
    }
    #endregion
    #region Inspection Logic
    /// <summary>
    /// Shows the inspection UI for an actor, or does nothing when the mission disables inspection.
    /// Switching between inspected actors pulses at the new one, while the first inspection shows
    /// the panel. Reachable areas are recomputed with the true argument, whereas EndInspection
    /// recomputes them without it.
    /// </summary>
    public void SetInspectedActor(Actor actor)
    {
        if (!CurrentMission.InspectionEnabled)
        {
            return;
        }
        
        UIM.Inst.UIInspectionPanel.Show(false);
        UIM.Inst.UIInspectionPanel.SetInspectedActor(actor);

        if (inspectedActor != null)
        {
            PSM.Inst.PlayAt(ParticleType.Pulse, actor.ActiveState.coord);
        }
        else
        {
            UIM.Inst.UIInspectionPanel.Show(true);
        }

        inspectedActor = actor;
        inspectedActor.UpdateAccessibleAreasDictionaries(true);
        selectionModeIndex = Selector.SelectionModeIndex.DefaultMoveAction;
        
        UIM.Inst.UIActionBar.SetActor(inspectedActor);
        UIM.Inst.UIActorOverviewPanel.SetActor(inspectedActor);
        UIM.Inst.UIActiveAbility.DisplayActorInfo(inspectedActor);
        UIM.Inst.Cursor.SetCursorPosition(inspectedActor.ActiveState.coord);
        UIM.Inst.UIPortraitsPanel.SetActor(inspectedActor);
        UIM.Inst.UIMissionPanel.Show(false);
        UIM.Inst.UIActorInspectionPanel.UpdateStatusEffects(actor);
        UIM.Inst.UIActorInspectionPanel.Show(true);

        AutoTutorial.TryShowTutorial(AutoTutorials.Tutorial.InspectMode);
        
        if (CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out var gameCam))
        {
            gameCam.OnCurrentActorChanged(inspectedActor);
        }
        
        CommonBase<CommonSounds>.Inst.characterSwitch.TryPlay();
    }

    /// <summary>
    /// Leaves inspection: the step and tutorial are told, the flag drops before the actor's areas
    /// are recomputed, the panel hides with the team shown except in the campaign, and the current
    /// actor's UI returns through OnSetNewCurrentActor.
    /// </summary>
    private void EndInspection()
    {
        CurrentStep.OnExitInspectMode();
        AutoTutorial.TryDismissTutorial(AutoTutorials.Tutorial.InspectMode, true);
        inspectionMode = false;
        inspectedActor.UpdateAccessibleAreasDictionaries();
        inspectedActor = null;
        bool showTeam = true;
        if (LM.Inst.TryGetCurrentGameMode(out var gameMode) && gameMode == GameMode.Campaign)
        {
            showTeam = false;
        }
        UIM.Inst.UIInspectionPanel.Show(false, showTeam);
        OnSetNewCurrentActor();
        UIM.Inst.UIMissionPanel.Show(true);
    }
    #endregion

    #region Debug Functions

    /// <summary>
    /// Same as InjectAction with markDirty true.
    /// </summary>
    public void InjectAutoPlayAction(ActionData action)
    {
        injectedActions.Enqueue(action);
        IsLogicDirtyFlag = true;
    }
    /// <summary>
    /// Queues an action behind any already waiting; with markDirty false the turn loop stays asleep
    /// until something else wakes it.
    /// </summary>
    public void InjectAction(ActionData action, bool markDirty = true)
    {
        injectedActions.Enqueue(action);
        if (markDirty)
        {
            IsLogicDirtyFlag = true;
        }
    }
    
    /// <summary>
    /// Runs the action right away through runActionRoutine, bypassing the queue, and returns the
    /// routine's wait object for the caller to yield on.
    /// </summary>
    public WaitWhile ForceAction(ActionData action, bool markDirty = true)
    {
        if (markDirty)
        {
            IsLogicDirtyFlag = true;
        }

        return runActionRoutine.Start(RunActionRoutine(action));
    }

    /// <summary>
    /// Sets boolArg0 on every Spawn step of actions already queued; actions queued later are
    /// unaffected.
    /// </summary>
    public void Debug_SkipSpawnAnimations()
    {
        foreach (var action in injectedActions)
        {
            foreach (var step in action.steps)
            {
                if (step.AAnimId == AAnim.Spawn)
                {
                    step.animArgs.boolArg0 = true;
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Only non-campaign missions score, and num must be positive. The panel shows the new total
    /// and one reward popup per unit, and a sound plays when that reward type is worth points.
    /// </summary>
    public void AddMissionReward(MissionReward reward, int num = 1)
    {
        if (CurrentMission.gameMode != GameMode.Campaign && num > 0)
        {
            missionRewards[(int)reward] += num;
            UIM.Inst.UIMissionPanel.SetCurrentScore(GetMissionPoints());
            for (int i = 0; i < num; i++)
            {
                UIM.Inst.UIMissionPanel.ShowReward(reward);
            }

            if (CommonBase<CommonMission>.Inst.rewardPoints[(int)reward] > 0)
            {
                CommonBase<CommonSounds>.Inst.teamScore.TryPlay();
            }
        }
    }

    /// <summary>
    /// Total over every reward type. Example: 3 of a reward worth 100 and 1 worth 50 give 350.
    /// </summary>
    public int GetMissionPoints()
    {
        int score = 0;
        for (int i = 0; i < (int)MissionReward.MAX; i++)
        {
            score += GetMissionPoints((MissionReward)i);
        }

        return score;
    }

    public int GetMissionPoints(MissionReward reward)
    {
        return missionRewards[(int)reward] * CommonBase<CommonMission>.Inst.rewardPoints[(int)reward];
    }

    
    #region Pool Management
    /// <summary>
    /// Creates a pool for every prefab entry, duplicates included, and totals their maxNum.
    /// </summary>
    private void SetupPooledActorPools()
    {
        totalPossiblePooledActors = 0;
        
        for (int i = 0; i < cachedActors.pooledActorPrefabs.Count; i++)
        {
            if (SetupPooledActorPool(i) == null)
            {
                Debug.LogError($"Failed to set up pool for {cachedActors.pooledActorPrefabs[i].pooledActorType}");
            }
        }
    }

    /// <summary>
    /// Resolves a type through indexByType; unknown types log and return null.
    /// </summary>
    private PoolableActorPrefabPool SetupPooledActorPool(PoolableActorType actorType)
    {
        if (indexByType.TryGetValue(actorType, out var index))
        {
            return SetupPooledActorPool(index);
        }
             
        Debug.LogError($"This GM does not contain the poolable actor type {actorType}");
        return null;
    }

    /// <summary>
    /// Returns the existing pool for the index, or adds a new pool component on the shared parent,
    /// configures it from the prefab entry and initialises it; only new pools add to
    /// totalPossiblePooledActors.
    /// </summary>
    private PoolableActorPrefabPool SetupPooledActorPool(int index)
    {
        if (pooledActorPrefabPools[index] != null)
        {
            return pooledActorPrefabPools[index];
        }
        
        
        var sector = cachedActors.pooledActorPrefabs[index];
        var newPool = PooledActorPrefabParent.AddComponent<PoolableActorPrefabPool>();
        pooledActorPrefabPools[index] = newPool;
        newPool.updateRunner = updateRunner;
        newPool.sourcePrefab = sector;
        newPool.initialSize = sector.intialNum;
        newPool.maxSize = sector.maxNum;
        newPool.destroyExcessInstances = sector.destroyExcessInstances;
        newPool.Init(true);

        totalPossiblePooledActors += (uint)sector.maxNum;
        
        return newPool;
    }

    /// <summary>
    /// Returns false only when GetPool neither finds nor builds a pool for the type.
    /// </summary>
    public bool TryGetSourceForPoolableActor(PoolableActorType type, out Actor sourceActor)
    {
        var pool = GetPool(type);
        if (pool == null)
        {
            sourceActor = null;
            return false;
        }

        sourceActor = pool.sourceActor;
        return true;
    }

    /// <summary>
    /// Takes an instance from the type's pool at the world position; the out actor is discarded.
    /// </summary>
    public PoolableActorPrefab GetPooledActor(PoolableActorType pooledActorType, Vector3 worldPostion, Transform parent = null, bool active = true)
    {
        var pool = GetPool(pooledActorType);
        return pool.Get(out var resultActor, worldPostion, parent, active);
    }

    public Sprite GetPooledActorPortrait(PoolableActorType type)
    {
        return GetPool(type).sourceActor.portrait;
    }

    public DisplayString GetPooledActorDisplayName(PoolableActorType type)
    {
        return GetPool(type).sourceActor.displayName;
    }

    public Team GetPooledActorTeam(PoolableActorType type)
    {
        var pool = GetPool(type);
        if (pool.sourceActor.TryGetAttribute(out AtTeam atTeam))
        {
            return atTeam.team;
        }

        return Team.None;
    }

    /// <summary>
    /// Reads the pool array at the mapped index, relying on OnLMAwake having filled each slot;
    /// unknown types return false.
    /// </summary>
    public bool TryGetActorFromPoolableType(PoolableActorType type, out Actor actor)
    {
        actor = null;
        if (indexByType.TryGetValue(type, out var idx))
        {
            actor = pooledActorPrefabPools[idx].sourceActor;
            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Linear search for the pool whose source prefab has the type, skipping empty slots; a missing
    /// pool is created on demand through indexByType.
    /// </summary>
    private PoolableActorPrefabPool GetPool(PoolableActorType pooledActorType)
    {
        PoolableActorPrefabPool resultPool = null;

        for (int i = 0; i < pooledActorPrefabPools.Length; i++)
        {
            if (pooledActorPrefabPools[i] == null)
            {
                continue;
            }
            
            if (pooledActorPrefabPools[i].sourcePrefab.pooledActorType == pooledActorType)
            {
                resultPool = pooledActorPrefabPools[i];
                break;
            }
        }

        if (resultPool == null)
        {
            resultPool = SetupPooledActorPool(pooledActorType);
        }

        return resultPool;
    }

    #endregion
    
    #region Killout
    /// <summary>
    /// Stops music, ambience and any cutscene at once. While the game loop runs the stop is
    /// deferred: flags mark an early end and wake the loop, which calls StopMission when it next
    /// checks. Otherwise teardown happens now.
    /// </summary>
    public void RequestMissionStop()
    {
        SM.StopMusic(STOP_MODE.ALLOWFADEOUT);
        SM.Ambience.stop(STOP_MODE.ALLOWFADEOUT);
        SM.Ambience.release();
        CM.Inst.StopCutscene();
        
        if (gameLogicRoutine.IsRunning)
        {
            missionStopRequested = true;
            earlyMissionEnd = true;
            IsLogicDirtyFlag = true;
        }
        else
        {
            StopMission();
        }
    }

    /// <summary>
    /// Tears down a level: pools drop excess instances, actors leave both states, managers and UI
    /// clean up, team and inspection state reset and the queue empties. earlyMissionEnd is set so a
    /// later EndLevel counts as a failure, and missionStopRequested is cleared last.
    /// </summary>
    private void StopMission()
    {
        foreach (var pool in pooledActorPrefabPools)
        {
            pool.destroyExcessInstances = true;
            pool.ManuallyDestroyExcessInstances();
        }
        PSM.Inst.Cleanup();
        
        // Actors are copied into cleanupHashSet before removal, because RemoveActor changes the
        // grid's sets and a HashSet cannot be modified while it is enumerated.
        cleanupHashSet.Clear();
        cleanupHashSet.UnionWith(this.Grid.GetActors(State.Active));
        foreach (var actor in cleanupHashSet)
        {
            RemoveActor(State.Active, actor);
        }
        
        cleanupHashSet.Clear();
        cleanupHashSet.UnionWith(this.Grid.GetActors(State.Calc));
        foreach (var actor in cleanupHashSet)
        {
            RemoveActor(State.Calc, actor);
        }
        cleanupHashSet.Clear();
        this.Grid.Cleanup();
        this.EM.Cleanup();
        this.SM.Cleanup();
        this.AIM.Cleanup();
        refreshActors.Clear();
        teams.Clear();
        isBlockingCoordGlobalAbilities[State.Calc].Clear();
        isBlockingCoordGlobalAbilities[State.Active].Clear();
        inspectionMode = false;
        inspectedActor = null;
        earlyMissionEnd = true;
        UIM.Inst.UIGridIcons.Cleanup();
        UIM.Inst.UIActionBar.Cleanup();
        UIM.Inst.UIPortraitsPanel.Cleanup();
        UIM.Inst.Pointer.Hide();
        
        IM.Inst.SetCurrentPlayer(0);

        // If no tutorial was dismissed, shut the panel down without fanfare
        if (!AutoTutorial.TryDismissAnyTutorial())
        {
            UIM.Inst.hideTutorialPanel = true;
            UIM.Inst.UITutorialPanel.Show(false, false);
            UIM.Inst.UITutorialPanel.ShouldShow = false;
            UIM.Inst.UITutorialPanel.IsReserved = false;
        }
        
        UIM.Inst.ClearDrawPaths();
            
        injectedActions.Clear();
        UIM.Inst.Cursor.CurrentCoordSelection = Util.NULL_V3I;
        missionStopRequested = false;
    }
    #endregion

    /// <summary>
    /// Checks only the Calc state: true as soon as any actor's global abilities report they can
    /// damage the coordinate for this actor.
    /// </summary>
    public bool IsDamageOnCoord(Vector3Int coord, Actor actor)
    {
        State state = State.Calc;
        foreach (var data in actorAbilityData[state].Values)
        {
            if (data.activeGlobalAbilities[state].Count > 0 && Util.CanDamageCoord(data.activeGlobalAbilities[state], coord, actor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// One set per State; adding the same ability twice logs an error and keeps a single entry.
    /// </summary>
    public void RegisterBlockingCoordGlobalAbility(State state, Ability abil)
    {
        if (!isBlockingCoordGlobalAbilities[state].Contains(abil))
        {
            isBlockingCoordGlobalAbilities[state].Add(abil);
        }
        else
        {
            Debug.LogError($"Attempted to add duplicate ability {abil.name} to state {state}");
        }
    }

    public void DeregisterBlockingCoordGlobalAbility(State state, Ability abil)
    {
        if (!isBlockingCoordGlobalAbilities[state].Remove(abil))
        {
            Debug.LogError($"Ability {abil.name} not found in {state} BlockingCoord list");
        }
    }

    /// <summary>
    /// True as soon as any ability registered for the state blocks the coordinate for this actor
    /// and move kind.
    /// </summary>
    public bool IsBlockingCoord(Vector3Int coord, Actor actor, V3IStep moveContext, State stateContext)
    {
        foreach (var globalAbility in isBlockingCoordGlobalAbilities[stateContext])
        {
            if (globalAbility.IsBlockingCoord(coord, actor, moveContext))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds one chained action refreshing every Active actor of the team and queues it when it
    /// has steps. Per actor, unless apOnly, HP is restored from the Calc state, reviving or
    /// skipping dead actors; then AP rises by 3, attack and ultimate are granted, and abilities are
    /// refreshed, or debuffs cleared when fullAbilityRefresh is set.
    /// </summary>
    public void RefreshTeam(Team team, bool apOnly = false, bool fullAbilityRefresh = false)
    {
        refreshActors.Clear();
        var action = ActionData.Create(null, default, default);
        this.Grid.GetActorsInTeam(State.Active, team, ref refreshActors);
        if (refreshActors?.Count > 0)
        {
            ActionStep curStep = null;
            // Restore percentages come from the campaign or arcade tables, indexed by current
            // difficulty.
            var refreshData = CurrentMission.gameMode == GameMode.Campaign ? CommonBase<CommonMission>.Inst.refreshDatas[(int)Inst.currentDifficulty] : CommonBase<CommonMission>.Inst.arcadeRefreshDatas[(int)Inst.currentDifficulty];
            foreach (var actor in refreshActors)
            {
                if (!apOnly && actor.TryGetAttribute(out AtHP atHP, State.Calc))
                {
                    // With no revive amount, a dead actor gets no steps at all, not even AP.
                    if (atHP.HP <= 0 && refreshData.reviveRestoreAmount == 0)
                    {
                        continue;
                    }
                    
                    // Example: maxHp 10 at 50 percent gives 5, so an actor on 3 HP gets +2 and one
                    // on 6 gets nothing. A revive at 25 percent gives ceil(2.5) = 3 HP.
                    var targetHp = Mathf.CeilToInt(atHP.maxHp * (refreshData.healthRestoreAmount / 100f));
                    if (atHP.HP <= 0 && refreshData.reviveRestoreAmount > 0)
                    {
                        var reviveStep = ActionStep.CreateInt(actor, IntStep.ModifyHP, Mathf.CeilToInt(atHP.maxHp * (refreshData.reviveRestoreAmount / 100f)));
                        reviveStep.animArgs.pfxData0 = CommonBase<CommonGraphics>.Inst.instantHealPFX;
                        // curStep moves only when a step is added, so the next step chains after
                        // the last successful one.
                        if (action.TryAddNextStep(curStep, reviveStep) == StepAddResult.Success)
                        {
                            curStep = reviveStep;
                        }
                    }
                    else if (atHP.HP < targetHp)
                    {
                        var delta = targetHp - atHP.HP;
                        var hpStep = ActionStep.CreateInt(actor, IntStep.ModifyHP, delta);
                        hpStep.animArgs.pfxData0 = CommonBase<CommonGraphics>.Inst.instantHealPFX;
                        if (action.TryAddNextStep(curStep, hpStep) == StepAddResult.Success)
                        {
                            curStep = hpStep;
                        }
                    }
                }

                var apStep = ActionStep.CreateInt(actor, IntStep.ModifyAP, 3);
                if (action.TryAddNextStep(curStep, apStep) == StepAddResult.Success)
                {
                    curStep = apStep;
                }

                var attackStep = ActionStep.CreateActor(actor, ActorStep.GrantAttack);
                if (action.TryAddNextStep(curStep, attackStep) == StepAddResult.Success)
                {
                    curStep = attackStep;
                }

                var ultStep = ActionStep.CreateActor(actor, ActorStep.GrantUltimate);
                if (action.TryAddNextStep(curStep, ultStep) == StepAddResult.Success)
                {
                    curStep = ultStep;
                }

                var abiStep = ActionStep.CreateActor(actor, fullAbilityRefresh ? ActorStep.ClearDebuffs : ActorStep.RefreshAbilitiesList);
                if (action.TryAddNextStep(curStep, abiStep) == StepAddResult.Success)
                {
                    curStep = abiStep;
                }
            }
        }

        if (action.steps.Count > 0)
        {
            InjectAction(action);
        }
    }
}
