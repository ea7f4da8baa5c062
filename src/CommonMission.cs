/*
 * Mission settings asset built from the asset menu: tutorial prompt timings, tutorial prompt lists
 * looked up by tutorial or game mode, turn-order teams, team refresh data, cube set counts,
 * mission abilities and arcade star thresholds. Lookups scan their arrays in order and return the
 * first match. GetStars reads arcadePoints by game mode, then by difficulty, then walks that
 * entry's thresholds. OnValidate rewrites editorName on each tutorial entry from its enum value.
 */
using RoboRyanTron.SearchableEnum;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommonMission", menuName = "RID/Tools/Common Mission", order = 1)]
public class CommonMission : CommonBase<CommonMission>
{
    /// <summary>
    /// Localisation keys of the cube mode texts, passed as ints to the mission panel.
    /// </summary>
    public enum MissionLoc
    {
        CubeMissionHeader,
        CubeMissionDescription,
        CubeWidgetText
    }

    /// <summary>
    /// Holds the score thresholds for one mode and difficulty; a new instance starts with six
    /// zeros, which GetStars reads in order.
    /// </summary>
    [System.Serializable]
    public class PointsData
    {
        public int[] points;

        public PointsData()
        {
            points = new int[6];
        }
    }

    [System.Serializable]
    public class DifficultyPoints
    {
        [SerializeField]
        private PointsData[] pointsData;

        /// <summary>
        /// Builds one PointsData per slot for three difficulties, so GetPoints can index by the
        /// Difficulty value without a null check.
        /// </summary>
        public DifficultyPoints()
        {
            pointsData = new PointsData[3];

            for (int i = 0; i < 3; i++)
            {
                pointsData[i] = new PointsData();
            }
        }

        /// <summary>
        /// The Difficulty value is used directly as the array index, so it must be 0, 1 or 2 or the
        /// lookup throws IndexOutOfRangeException.
        /// </summary>
        public PointsData GetPoints(Difficulty diff)
        {
            return pointsData[(int)diff];
        }
    }

    [System.Serializable]
    public struct AutoTutorial
    {
        [HideInInspector]
        public string editorName;
        public AutoTutorials.Tutorial tutorial;
        public DisplayString header;
        public TutorialPrompt prompt;
        public GameMode gameMode;
    }

    [System.Serializable]
    public struct DialogueRoleData
    {
        [SearchableEnum]
        public PoolableActorType actor;
        [EnumFlags]
        public DialogueRole roles;
        [LocalisationKey]
        public int characterNameKey;
    }

    [System.Serializable]
    public struct IntroTutorial
    {
        [HideInInspector]
        public string editorName;
        public GameMode gameMode;
        public List<TutorialPrompt> tutorialPrompts;
    }

    [System.Serializable]
    public struct ZoneDifficultyData
    {
        public int autobotRespawnTimer;
        public int decepticonRespawnTimer;
        public int flagPointsToWin;
    }

    public int turnUntilRetreatPrompt = 3;
    public int turnUntilUltimatePrompt = 3;
    public int turnsUntilRepeatOverwatchDanger = 1;
    public int turnsUntilRepeatMovementMode = 1;
    public float timeUntilEndTurnPrompt = 10.0f;
    public float timeUntilChangeBotPrompt = 10.0f;
    public float timeUntilReturnToMovementPrompt = 8.0f;

    [Header("Auto Tutorials")]
    public AutoTutorial[] autoTutorials;

    [Header("Intro Tutorials")]
    [SerializeField]
    private IntroTutorial[] introTutorials;

    [Header("Milestone")]
    public int arcadeRefreshRound = 5;

    [Header("Turn Order")]
    [SerializeField]
    [Tooltip("Team that spawns should happen after")]
    private Team spawnAfterTeam = Team.Player_2;
    [SerializeField]
    [Tooltip("The last team in the round")]
    private Team roundEndTeam = Team.Computer_2;
    [SerializeField]
    [Tooltip("The storm icons should be updated before this team")]
    private Team stormShowBeforeTeam = Team.Player_1;
    /// <summary>
    /// These three fields are private and have no SerializeField, so Unity does not save them with
    /// the asset; their values always come from these initialisers.
    /// </summary>
    private Team cubePlayerScoreAfterTeam = Team.Player_2;
    private Team cubeComputerScoreAfterTeam = Team.Computer_2;
    private Team timedRoundEndTeam = Team.Player_2;

    [Header("Team Refresh")]
    public RefreshData[] refreshDatas =
    {
        new RefreshData("Easy", 100.0f, 100.0f),
        new RefreshData("Medium", 50.0f, 50.0f),
        new RefreshData("Hard", 0.0f, 0.0f)
    };

    public RefreshData[] arcadeRefreshDatas =
    {
        new RefreshData("Easy", 100.0f, 100.0f),
        new RefreshData("Medium", 50.0f, 50.0f),
        new RefreshData("Hard", 0.0f, 0.0f)
    };

    [Header("Cube")]
    [SerializeField]
    [Tooltip("Teams whose units start on spawners and are respawned there each set")]
    private Team teamsForCubeSteal = Team.Transformers;
    [SerializeField]
    private int roundsPerSet;
    [SerializeField]
    private int setsPerGame;
    [SerializeField]
    private float cubeFadeTime;

    [Header("Mission Abilities")]
    [Tooltip("abilities Given to all actors in CTF missions")]
    public Ability[] CTFAbilities;
    public Ability[] EnergonCaptureAbilities;

    [HideInInspector]
    public ZoneDifficultyData[] zoneDiffData = new ZoneDifficultyData[3];

    [HideInInspector]
    public int[] rewardPoints;

    [HideInInspector]
    [SerializeField]
    private DifficultyPoints[] arcadePoints;

    [Header("Dialogue Roles")]
    public List<DialogueRoleData> dialogueRoles = new List<DialogueRoleData>(6);

    /// <summary>
    /// Can return false if no autotutorial found
    /// </summary>
    public bool TryGetAutoTutorial(AutoTutorials.Tutorial tutorial, out AutoTutorial data)
    {
        // First matching entry wins, so later entries with the same tutorial are never returned;
        // on a miss the out value is a default struct with null references.
        for (int i = 0; i < autoTutorials.Length; i++)
        {
            if (autoTutorials[i].tutorial == tutorial)
            {
                data = autoTutorials[i];
                return true;
            }
        }

        data = new AutoTutorial();
        return false;
    }

    /// <summary>
    /// Can return false if no tutorial found for game mode
    /// </summary>
    public bool TryGetIntroTutorial(GameMode gameMode, out List<TutorialPrompt> tutorialStrings)
    {
        // The list handed out is the one stored in the entry, not a copy, so callers that change
        // it change the asset's data.
        for (int i = 0; i < introTutorials.Length; i++)
        {
            if (introTutorials[i].gameMode == gameMode)
            {
                tutorialStrings = introTutorials[i].tutorialPrompts;
                return true;
            }
        }

        tutorialStrings = null;
        return false;
    }

    public Team SpawnAfterTeam
    {
        get
        {
            return spawnAfterTeam;
        }
    }

    public Team RoundEndTeam
    {
        get
        {
            return roundEndTeam;
        }
    }

    public Team StormShowBeforeTeam
    {
        get
        {
            return stormShowBeforeTeam;
        }
    }

    public Team CubePlayerScoreAfterTeam
    {
        get
        {
            return cubePlayerScoreAfterTeam;
        }
    }

    public Team CubeComputerScoreAfterTeam
    {
        get
        {
            return cubeComputerScoreAfterTeam;
        }
    }

    public Team TimedRoundEndTeam
    {
        get
        {
            return timedRoundEndTeam;
        }
    }

    public Team TeamsForCubeSteal
    {
        get
        {
            return teamsForCubeSteal;
        }
    }

    public int RoundsPerSet
    {
        get
        {
            return roundsPerSet;
        }
    }

    public int SetsPerGame
    {
        get
        {
            return setsPerGame;
        }
    }

    public float CubeFadeTime
    {
        get
        {
            return cubeFadeTime;
        }
    }

    /// <summary>
    /// Indexes arcadePoints by the GameMode value, then DifficultyPoints by the Difficulty value;
    /// both must be in range.
    /// </summary>
    public PointsData GetArcadePointsData(GameMode mode, Difficulty diff)
    {
        return arcadePoints[(int)mode].GetPoints(diff);
    }

    /// <summary>
    /// Each met threshold sets stars to half a star per threshold reached, and the first unmet one
    /// stops the loop. With thresholds 100, 200, 300, 400, 500, 600 and 250 points: index 0 gives
    /// 0.5, index 1 gives 1.0, 300 is not met, result 1.0. Six met thresholds give 3.0; points
    /// below the first give 0.
    /// </summary>
    public float GetStars(int points, GameMode mode, Difficulty diff)
    {
        int[] scoreThresholds = GetArcadePointsData(mode, diff).points;

        float stars = 0.0f;

        for (int i = 0; i < scoreThresholds.Length; i++)
        {
            if (points < scoreThresholds[i])
            {
                break;
            }

            stars = 0.5f + (i * 0.5f);
        }

        return stars;
    }

    /// <summary>
    /// Keeps each hidden editorName equal to its enum's name after Inspector edits.
    /// </summary>
    public void OnValidate()
    {
        for (int i = 0; i < autoTutorials.Length; i++)
        {
            autoTutorials[i].editorName = autoTutorials[i].tutorial.ToString();
        }

        for (int i = 0; i < introTutorials.Length; i++)
        {
            introTutorials[i].editorName = introTutorials[i].gameMode.ToString();
        }
    }

    /// <summary>
    /// Returns Cube_Easy whatever the mission or difficulty.
    /// </summary>
    public PoolableActorType GetCubeType()
    {
        return PoolableActorType.Cube_Easy;
    }
}
