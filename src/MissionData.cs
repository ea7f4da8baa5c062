/*
 * Holds the authored configuration of one mission as a ScriptableObject asset and turns it into
 * runtime state when a level starts. OnLevelStart walks the serialized step list, letting each
 * step contribute abilities, bind to this asset and run its own start logic, then rebuilds the
 * step queue from that list and starts the fail conditions. OnActorAddedToGrid later uses the
 * gathered abilities to grant them to qualifying actors. Team selection arrives through
 * SetSelectedTeams, which also feeds the first character-select spawn step. The lookup methods map
 * team slot types onto the stored selections, folding player two's slots onto player one's list
 * when only one player controls a two-team mission.
 */
using RoboRyanTron.SearchableEnum;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;

[CreateAssetMenu(menuName = "RID/New Mission Data", order = 100)]
public class MissionData : ScriptableObject
{
    private const int ENERGON_STORM_TEX_SIZE = 512;
    private const string ENERGON_STORM_TEX_PATH = "Assets/_GameAssets/Custom/EnergonStormTextures/";
    public bool energonGainAllowed = true;
    [SerializeField] private bool inspectionAllowed = true;

    #region Config data
    [SerializeField] private DisplayString displayName = default;
    [SerializeField] private DisplayString displayDescription = default;
    [SerializeField] private DisplayString displayObjective = default;

    public GameMode gameMode = default;
    [SerializeField] private PostProcessProfile overridePostProStack = default;
    [SerializeField] private Act act = default;
    [SerializeField] private Biome biome;
    [SerializeField] private Sprite menuImage;

    [SerializeField] private Vector3Int cameraStartCoord = default;

    [SerializeField, HideInInspector] private string sceneName = null;
    public Difficulty debugDifficulty = Difficulty.Medium;

    [SerializeField] private MissionData skipResultsToMission = default;
    [SerializeField] private bool skipResultsToMainMenu = default;

    [SerializeField] private FMODSoundAsset missionAmbience = default;

    [Header("Loading Screen Hints")]
    [LocalisationKey, SerializeField] private List<int> loadingScreenHints = new List<int>();
    public List<int> LoadingScreenHints { get { return loadingScreenHints; } }

    #endregion

    #region Mission Fail Conditions
    [SerializeField] private MissionFailConditions missionFailConditions;

    public DisplayString DisplayName { get { return displayName; } }
    public DisplayString DisplayDescription { get { return displayDescription; } }
    public DisplayString DisplayObjective { get { return displayObjective; } }

    /// <summary>
    /// Reset from inspectionAllowed on every OnLevelStart and switched on by EnableInspection; the
    /// private setter keeps outside code from writing it directly.
    /// </summary>
    [HideInInspector] public bool InspectionEnabled { get; private set; }
    public PostProcessProfile OverridePostProStack { get { return overridePostProStack; } }
    public Act Act { get { return act; } }
    public Biome Biome { get { return biome; } }

    public Sprite MenuImage { get { return menuImage; } }

    public Vector3Int CameraStartCoord { get { return cameraStartCoord; } }

    public string SceneName { get { return sceneName; } }

    public MissionData SkipResultsToMission { get { return skipResultsToMission; } }
    public bool SkipResultsToMainMenu { get { return skipResultsToMainMenu; } }

    /// <summary>
    /// Calls to this method exist only where UNITY_EDITOR is defined; in other builds the compiler
    /// drops them, so sceneName keeps its serialized value.
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    public void SetSceneNameEditorOnly(string name)
    {
        sceneName = name;
    }

    public FMODSoundAsset MissionAmbience { get { return missionAmbience; } }

    public MissionFailConditions MissionFailConditions { get { return missionFailConditions; } }

    #endregion

    /// <summary>
    /// The authored, ordered step list; this class only reads it, in OnLevelStart, OnLevelEnd and
    /// SetSelectedTeams.
    /// </summary>
    [SerializeField, HideInInspector]
    List<MissionStep> missionSteps = new List<MissionStep>();
    public List<MissionStep> AllMissionSteps { get { return missionSteps; } }
    /// <summary>
    /// Runtime copy rebuilt on every OnLevelStart, so removing steps from the queue leaves the
    /// authored list intact.
    /// </summary>
    private Queue<MissionStep> missionStepQueue = new Queue<MissionStep>();
    public Queue<MissionStep> MissionSteps { get { return missionStepQueue; } }

    #region Team Data
    [SerializeField, Header("Team Data")] bool hasTwoPlayerTeams;

    [SerializeField, HideInInspector] public string lastSuccessfulLog;

    /// <summary>
    /// Reports the authored flag alone, whereas SupportingTwoPlayers also needs more than one
    /// player in control.
    /// </summary>
    public bool HasCapacityForTwoPlayerTeams { get { return hasTwoPlayerTeams; } }
    public bool SupportingTwoPlayers
    {
        // True only when the asset allows two-player teams and IM.Inst.PlayersInControl is above
        // one; the setter writes the asset flag, not anything about current players.
        get { return hasTwoPlayerTeams && IM.Inst.PlayersInControl > 1; }
        set { hasTwoPlayerTeams = value; }
    }
    #endregion

    #region Energon Storm data
    [SerializeField, Header("Energon Storm")]
    [HideInInspector] EnergonStormPattern stormPattern;
    [SerializeField, HideInInspector] private StormMovementType stormMovement;
    [SerializeField, HideInInspector] private Dir sweepStormDir;
    [SerializeField] Vector4 energonStormExtents;
    [SerializeField, HideInInspector] private StormStartZone expandStartPoint;

    [SerializeField, HideInInspector] int numberOfPhases;
    [SerializeField, HideInInspector] int calculatedNumberOfPhases; // Note: This should always be derived from the grid size and the storm movement speed
    [SerializeField, HideInInspector] int phasesPerTurn;
    [SerializeField, HideInInspector] int stormStartPhase;

    [SerializeField] public List<Texture2D> stormTextures = new List<Texture2D>(0);

    private string energonStormBaseName { get => name + "_StormTex"; }

    [SerializeField, HideInInspector] private List<StormStartZone> movingStartPoints = new List<StormStartZone>();

    public EnergonStormPattern StormPattern { get { return stormPattern; } }
    public StormMovementType StormMovement { get { return stormMovement; } }
    public Dir SweepStormDir { get { return sweepStormDir; } }
    public Vector4 EnergonStormExtents { get { return energonStormExtents; } }
    public int CalculatedNumberOfPhases { get { return calculatedNumberOfPhases; } }
    public int PhasesPerTurn { get { return phasesPerTurn; } }
    public int StormStartPhase { get { return stormStartPhase; } }
    public List<StormStartLocationData> StormLocations { get { return stormLocations; } }

    public enum StormMovementType
    {
        Linear,
        Loop,
        PingPong
    }

    [System.Serializable]
    public struct StormStartZone
    {
        public Vector3Int centerTile;
        public Vector2Int size;
    };

    [SerializeField, HideInInspector] private List<StormStartLocationData> stormLocations = new List<StormStartLocationData>();
    #endregion

    #region Team Prescription (Team Requirements and Selection)


    [SearchableEnum] public List<PoolableActorType> requiredCharacters = new List<PoolableActorType>();
    [SearchableEnum] public List<PoolableActorType> recommendedCharacters = new List<PoolableActorType>();
    [SearchableEnum] public List<PoolableActorType> invalidCharacters = new List<PoolableActorType>();

    [System.Serializable]
    public struct StormStartLocationData
    {
        public Vector3Int tile;
        public int index;

        public StormStartLocationData(Vector3Int tile, int index)
        {
            this.tile = tile;
            this.index = index;
        }
    }

    /// <summary>
    /// Replaced wholesale by SetSelectedTeams, which stores the caller's lists by reference.
    /// </summary>
    private List<PoolableActorType> playerOneSelectedTeam = new List<PoolableActorType>();
    private List<PoolableActorType> playerTwoSelectedTeam = new List<PoolableActorType>();
    /// <summary>
    /// Per-player slot count; TeamSize doubles it when the asset has two-player teams but only one
    /// player is in control.
    /// </summary>
    [SerializeField] private int teamSize = 3;

    public List<PoolableActorType> MissionSelectedPlayerOneTeam { get { return playerOneSelectedTeam; } }
    public List<PoolableActorType> MissionSelectedPlayerTwoTeam { get { return playerTwoSelectedTeam; } }

    #endregion

    #region Sounds
    [System.Serializable]
    public struct MissionSpecificDialogueRole
    {
        [SearchableEnum]
        public PoolableActorType actor;
        public DialogueRole role;
    }

    [SerializeField, Header("Variable Dialogue")]
    private List<MissionSpecificDialogueRole> missionSpecificRoles = new List<MissionSpecificDialogueRole>();
    public List<MissionSpecificDialogueRole> MissionSpecificRoles { get { return missionSpecificRoles; } }

    [Header("Audio")]
    public bool automaticallyTriggerFirstEnemyKilledEvent = true;
    public bool useDefaultFirstAttackEvent = true;
    [ConditionalHide("useDefaultFirstAttackEvent", Inverse = true)]
    public CommonSounds.SFXEventParameters firstAttackEventOverrideParams;
    [FormerlySerializedAs("useDefaultLevelStartAudioParams")]
    public bool useDefaultLevelStartEvent = true;
    #endregion

    #region Unlocks
    [Header("Unlocks")]
    [SearchableEnum, Tooltip("Actors unlocked when this mission is completed")]
    public List<PoolableActorType> actorUnlocks = new();
    [Tooltip("Abilities that will be purchasable when this mission is completed")]
    public List<AbilityWrapper> abilityPurchaseUnlocks = new();
    /// <summary>
    /// Filled by the steps during OnLevelStart and read by OnActorAddedToGrid to decide which
    /// abilities to grant.
    /// </summary>
    private List<Ability> abilitiesToAdd = new();
    #endregion

    #region Rewards
    [Header("Rewards")]
    public int sparkPointsEasy = 0;
    public int sparkPointsMedium = 0;
    public int sparkPointsHard = 0;
    #endregion

    #region Debug
    public float initialWarningThreshold = 0.5f;
    [Header("Debug")]
    [SerializeField] public int _debugStartIndex;
    [HideInInspector] public bool skipToDebugStartIndex = false;

    /// <summary>
    /// Recomputed by OnLevelStart: true once any step is a DismissLoadingScreenStep.
    /// </summary>
    public bool MissionDismissesLoadingScreen { get; private set; }
    #endregion

    public void OnLevelStart()
    {
        Util.ConditionalDebugLog("Running Mission " + name, this);

        InspectionEnabled = inspectionAllowed;

        // Cleared before the step loop so the result from an earlier run does not carry into this
        // level.
        MissionDismissesLoadingScreen = false;

        abilitiesToAdd = new List<Ability>();

        foreach (MissionStep step in missionSteps)
        {
            // Null entries are logged and skipped here, so they get no abilities, no
            // SetMissionData and no OnLevelStart, yet they still enter the step queue because the
            // queue copies the raw list.
            if (step == null)
            {
                Debug.LogError("Null Step in Mission " + name);
                continue;
            }

            // Each step adds its abilities to the shared list, which is reset at the start of
            // OnLevelStart.
            step.AbilitiesToAdd(ref abilitiesToAdd);
            // SetMissionData runs before the step's own OnLevelStart, so the step already has this
            // asset when it starts.
            step.SetMissionData(this);
            step.OnLevelStart();

            if(!MissionDismissesLoadingScreen && step is DismissLoadingScreenStep)
            {
                MissionDismissesLoadingScreen = true;
            }
        }

        // Built after the loop in authored order; each level start gets a fresh queue, so steps
        // consumed in an earlier run are back.
        missionStepQueue = new Queue<MissionStep>(missionSteps);

        // Pushes the asset's initialWarningThreshold into GM.Inst.SM.warningLayerThreshold at each
        // level start.
        GM.Inst.SM.warningLayerThreshold = initialWarningThreshold;

        missionFailConditions.OnLevelStart();
    }

    /// <summary>
    /// Maps the difficulty to its authored reward; any value other than Easy, Medium or Hard yields
    /// 0.
    /// </summary>
    public int GetSparkPointsForDifficulty(Difficulty difficulty)
    {
        switch (difficulty)
        {
            case Difficulty.Easy:
                return sparkPointsEasy;
            case Difficulty.Medium:
                return sparkPointsMedium;
            case Difficulty.Hard:
                return sparkPointsHard;
            default:
                return 0;
        }
    }

    public void OnLevelEnd()
    {
        for(int i = 0; i < missionSteps.Count; ++i)
        {
            missionSteps[i].OnLevelEnd();
        }
    }

    public void OnActorAddedToGrid(Actor actor)
    {
        // Does nothing when no step supplied abilities or when the actor's Team shares no bit with
        // the tested team mask; the null-conditional treats a null list as empty.
        if((abilitiesToAdd?.Count ?? 0) > 0 && (actor.Team & Team.Transformers) != 0)
        {
            ActionStep lastStepAdded = null;

            ActionData actionData = ActionData.Create(null, default, default);

            // Iterates from the end of abilitiesToAdd, handing each new step to TryAddNextStep
            // together with the step created just before it (null on the first pass).
            for (int i = (abilitiesToAdd.Count - 1); i >= 0; i--)
            {
                Ability ability = abilitiesToAdd[i];
                //wrote this as 'AddAbilityToActor' to make clear the difference between DSpr and addAbilityToPool
                ActionStep addAbilityToActorStep = ActionStep.CreateAbility(actor, AbilityStep.AddAnInstanceToActor, ability);

                actionData.TryAddNextStep(lastStepAdded, addAbilityToActorStep, false, false);

                lastStepAdded = addAbilityToActorStep;
            }

            // All grants for this actor go to GM.Inst.InjectAction as a single ActionData.
            GM.Inst.InjectAction(actionData, true);
        }
    }

    /// <summary>
    /// Only the first SpawnStep flagged getActorsFromCharacterSelect is configured; the return
    /// exits after it, so later flagged spawn steps are not touched.
    /// </summary>
    public void SetSelectedTeams(List<PoolableActorType> playerOneTeam, List<PoolableActorType> playerTwoTeam)
    {
        playerOneSelectedTeam = playerOneTeam;
        playerTwoSelectedTeam = playerTwoTeam;

        foreach (var missionStep in AllMissionSteps)
        {
            var spawnStep = missionStep as SpawnStep;

            if(spawnStep != null)
            {
                if (spawnStep.getActorsFromCharacterSelect)
                {
                    // The second argument is 0 for player one and playerOneSelectedTeam.Count for
                    // player two, so with three player-one picks, player two's value is 3.
                    if (!spawnStep.TrySetCustomActors(playerOneSelectedTeam, 0, 0))
                    {
                        Debug.LogError("Failed to set custom Actors for player one!");
                    }

                    // Player two's team is applied only when two players are actually in control.
                    if(SupportingTwoPlayers)
                    {
                        if (!spawnStep.TrySetCustomActors(playerTwoSelectedTeam, playerOneSelectedTeam.Count, 0))
                        {
                            Debug.LogError("Failed to set custom Actors for player two!");
                        }
                    }

                    return;
                }
            }

        }
    }

    /// <summary>
    /// Team1A to Team1C read indices 0 to 2 of player one's list. The Team2 slots read player two's
    /// list when SupportingTwoPlayers is true, and otherwise read player one's list past teamSize:
    /// with teamSize 3, Team2B maps to index 4. Any other type returns false with None.
    /// </summary>
    public bool TryGetSelectedTeamMember(PoolableActorType teamMember, out PoolableActorType actorType)
    {
        switch(teamMember)
        {
            case PoolableActorType.Team1A:
                return TryGetSelectedTeamMember(playerOneSelectedTeam, 0, out actorType);
            case PoolableActorType.Team1B:
                return TryGetSelectedTeamMember(playerOneSelectedTeam, 1, out actorType);
            case PoolableActorType.Team1C:
                return TryGetSelectedTeamMember(playerOneSelectedTeam, 2, out actorType);

            case PoolableActorType.Team2A:
                if(SupportingTwoPlayers)
                {
                    return TryGetSelectedTeamMember(playerTwoSelectedTeam, 0, out actorType);
                }
                else
                {
                    return TryGetSelectedTeamMember(playerOneSelectedTeam, teamSize, out actorType);
                }
            case PoolableActorType.Team2B:
                if (SupportingTwoPlayers)
                {
                    return TryGetSelectedTeamMember(playerTwoSelectedTeam, 1, out actorType);
                }
                else
                {
                    return TryGetSelectedTeamMember(playerOneSelectedTeam, (teamSize + 1), out actorType);
                }
            case PoolableActorType.Team2C:
                if (SupportingTwoPlayers)
                {
                    return TryGetSelectedTeamMember(playerTwoSelectedTeam, 2, out actorType);
                }
                else
                {
                    return TryGetSelectedTeamMember(playerOneSelectedTeam, (teamSize + 2), out actorType);
                }
            default:
                actorType = PoolableActorType.None;
                return false;
        }
    }

    /// <summary>
    /// Bounds-checks the index instead of throwing, so a short or empty selection just reports
    /// false with None.
    /// </summary>
    private bool TryGetSelectedTeamMember(List<PoolableActorType> teamSelection, int idx, out PoolableActorType actor)
    {
        //Team1 index = 0
        //Team2 index = 3
        if (teamSelection.Count > idx)
        {
            actor = teamSelection[idx];
            return true;
        }

        actor = PoolableActorType.None;
        return false;
    }

    /// <summary>
    /// Player one's list is searched first, so a type present in both lists reports Player_1; a
    /// type in neither list gives Team.None and false.
    /// </summary>
    public bool TryGetPlayerTeamForActor(PoolableActorType actor, out Team team)
    {
        foreach(PoolableActorType teamMember in playerOneSelectedTeam)
        {
            if(teamMember == actor)
            {
                team = Team.Player_1;
                return true;
            }
        }

        foreach (PoolableActorType teamMember in playerTwoSelectedTeam)
        {
            if (teamMember == actor)
            {
                team = Team.Player_2;
                return true;
            }
        }

        team = Team.None;
        return false;
    }

    public void EnableInspection()
    {
        InspectionEnabled = true;
    }

    /// <summary>
    /// With teamSize 3, a two-team mission played by one player reports 6, since that player fields
    /// both teams; otherwise it reports 3. The setter writes the raw per-player count.
    /// </summary>
    public int TeamSize
    {
        get
        {
            if (!SupportingTwoPlayers && hasTwoPlayerTeams)
            {
                return teamSize * 2;
            }

            return teamSize;
        }
        set { teamSize = value; } }
}
