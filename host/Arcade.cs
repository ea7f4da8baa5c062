using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

// The arcade modes' battles in their plainest working form: each arcade mission the arcade select
// menu offers (UIArcadeSelectMenuPanel.availableMissions) gets its scene, texts and steps here. A
// battle is a round or two on a 5x5 floor: the player's units from character select against
// enemies left with 1 HP (one hit defeats them). Steps.Register and Steps.Fill call Register and
// Fill.
public static class Arcade
{
    public const int Size = 5;

    private const int NameKey = 24100;

    private static readonly Dictionary<int, string> Text = new Dictionary<int, string>
    {
        { 1838, "Defeat the Decepticons" },
        { 321, "Hold out until the last round ends." },
        { 307, "Kill" },
        { NameKey + (int)GameMode.DecepticonGrudge, "Grudge Match" },
        { NameKey + 10 + (int)GameMode.DecepticonGrudge, "Defeat the Decepticons within the round." },
        { NameKey + (int)GameMode.Timed, "Hold Out" },
        { NameKey + 10 + (int)GameMode.Timed, "Survive two rounds." },
        { NameKey + (int)GameMode.Cube, "Cube Clash" },
        { NameKey + 10 + (int)GameMode.Cube, "Outscore the Decepticons in one set of one round." },
        { NameKey + (int)GameMode.CaptureTheFlag, "Flag Raid" },
        { NameKey + 10 + (int)GameMode.CaptureTheFlag, "Bring the Decepticon flag home within the round." },
        { NameKey + (int)GameMode.EnergonCapture, "Ore Field" },
        { NameKey + 10 + (int)GameMode.EnergonCapture, "Hold the ore through one round." },
        { NameKey + (int)GameMode.Horde, "Last Stand" },
        { NameKey + 10 + (int)GameMode.Horde, "Face the waves until the last unit falls." },
        { FlagKey, "Decepticon Flag" },
        { OreKey, "Energon Ore" },
        { 315, "Capture [0] flags." },
        { (int)TextID.Text_Game_MissionZone, "Energon Capture" },
        { (int)TextID.Text_Game_MissionZoneDescription, "Capture the ore." },
        { MissionPanelLabel.HORDE, "Horde" },
        { MissionPanelLabel.Horde_Description, "Survive the waves." },
        { MissionPanelLabel.Horde_Mission, "Wave" },
        { IntroKey, "Page through with the tabs; the last page starts the battle." },
        // The intro tutorial's page prompt (UITutorialPanel.SetTutorial): the last page's, the others'.
        { 202, "Done" },
        { 2706, "Next" },
        // The points each reward scores (UIPointsScored.GetMissionRewardLocKey) and the cube mode's texts.
        { 301, "Double kill" },
        { 302, "Multi-kill" },
        { 303, "Impact kill" },
        { 304, "Multi-shove" },
        { 305, "No damage taken" },
        { 306, "No units lost" },
        { 2549, "Fifth kill" },
        { 309, "Flag captured" },
        { 310, "Won without losing the flag" },
        { 311, "Flag lost" },
        { 313, "Unit lost" },
        { 1009, "Ore captured" },
        { 1010, "All ore captured" },
        { 711, "Round survived" },
        { 712, "Leader defeated" },
        { 299, "Wave milestone" },
        { 1877, "Holding the Cube at the round's end" },
        { 1878, "Holding the Cube at the set's end" },
        { 2563, "First set" },
        { 2564, "Second set" },
        { (int)CommonMission.MissionLoc.CubeMissionHeader, "Cube" },
        { (int)CommonMission.MissionLoc.CubeMissionDescription, "Hold the Cube to score." },
    };

    private const int FlagKey = 24120;
    private const int OreKey = 24121;
    private const int IntroKey = 24122;

    // Capture the flag: the Autobot base (Bumblebee's cell and the one ahead), the Decepticon base
    // and the Decepticon flag two cells ahead of Bumblebee. Energon capture: the ore beside him.
    public static readonly Vector3Int[] AutobotBase = { new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 1) };
    public static readonly Vector3Int[] DecepticonBase = { new Vector3Int(4, 0, 4) };
    public static readonly Vector3Int FlagCell = new Vector3Int(0, 0, 2);
    public static readonly Vector3Int OreCell = new Vector3Int(1, 0, 0);

    // Per mode: the spawners in child order, the player's first (a spawn's coordIdx indexes them).
    private static readonly Dictionary<GameMode, Vector3Int[]> Spawners = new Dictionary<GameMode, Vector3Int[]>
    {
        { GameMode.DecepticonGrudge, new[] { new Vector3Int(0, 0, 0), new Vector3Int(1, 0, 0), new Vector3Int(0, 0, 3) } },
        { GameMode.Timed, new[] { new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 1) } },
        { GameMode.Cube, new[] { new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 1) } },
        { GameMode.CaptureTheFlag, new[] { new Vector3Int(0, 0, 0), new Vector3Int(1, 0, 0), new Vector3Int(4, 0, 4) } },
        { GameMode.EnergonCapture, new[] { new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 1), new Vector3Int(4, 0, 4) } },
        { GameMode.Horde, new[] { new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 1) } },
    };

    public static void Register()
    {
        foreach (KeyValuePair<GameMode, Vector3Int[]> mode in Spawners)
        {
            SceneManager.RegisterBuilder(SceneName(mode.Key), () => BuildScene(mode.Key, mode.Value));
        }
        Steps.AddText(Text);
    }

    public static string SceneName(GameMode mode)
    {
        return "SC_Arcade" + mode;
    }

    // Fills the arcade select menu's missions of each mode built here (adding a Suburbs one if the
    // menu has none), their intro tutorials (shown while tutorials are on, until the mode has
    // progress), and the arcade scoring: points per reward and the star thresholds per mode.
    public static void Fill(UIPanel arcadeSelect, CommonMission common)
    {
        if (common.rewardPoints == null || common.rewardPoints.Length < (int)MissionReward.MAX)
        {
            common.rewardPoints = new int[(int)MissionReward.MAX];
            for (int i = 0; i < common.rewardPoints.Length; i++)
            {
                common.rewardPoints[i] = 10;
            }
        }
        if (Build.Get<CommonMission.DifficultyPoints[]>(common, "arcadePoints").Length < (int)GameMode.MAX)
        {
            CommonMission.DifficultyPoints[] points = new CommonMission.DifficultyPoints[(int)GameMode.MAX];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new CommonMission.DifficultyPoints();
                for (Difficulty difficulty = Difficulty.Easy; difficulty <= Difficulty.Hard; difficulty++)
                {
                    points[i].GetPoints(difficulty).points = new[] { 10, 20, 30, 40, 50, 60 };
                }
            }
            Build.Set(common, "arcadePoints", points);
        }
        // Capture the flag and energon capture: one flag wins; a fallen unit comes back two rounds on.
        for (int i = 0; i < common.zoneDiffData.Length; i++)
        {
            common.zoneDiffData[i] = new CommonMission.ZoneDifficultyData { autobotRespawnTimer = 2, decepticonRespawnTimer = 2, flagPointsToWin = 1 };
        }

        foreach (GameMode mode in Spawners.Keys)
        {
            Mission(arcadeSelect, mode);
            // Two pages: the mode's objective, then how to page.
            Build.Item(common, "introTutorials", "gameMode", mode, "tutorialPrompts", new List<TutorialPrompt>
            {
                new TutorialPrompt { body = new DisplayString(NameKey + 10 + (int)mode), actions = new List<int>() },
                new TutorialPrompt { body = new DisplayString(IntroKey), actions = new List<int>() },
            });
        }
        // Every arcade mission of a mode built here (capture the flag is offered in two biomes).
        foreach (MissionData mission in Build.Get<MissionData[]>(arcadeSelect, "availableMissions"))
        {
            if (mission == null || !Spawners.ContainsKey(mission.gameMode))
            {
                continue;
            }
            GameMode mode = mission.gameMode;
            Build.Set(mission, "sceneName", SceneName(mode));
            Build.Set(mission, "displayName", new DisplayString(NameKey + (int)mode));
            Build.Set(mission, "displayDescription", new DisplayString(NameKey + 10 + (int)mode));
            Build.Set(mission, "displayObjective", new DisplayString(NameKey + 10 + (int)mode));
            Build.Set(mission, "cameraStartCoord", new Vector3Int(Size / 2, 0, Size / 2));
            mission.AllMissionSteps.Clear();
            switch (mode)
            {
                case GameMode.DecepticonGrudge:
                    Grudge(mission);
                    break;
                case GameMode.Timed:
                    Timed(mission);
                    break;
                case GameMode.Cube:
                    Cube(mission, common);
                    break;
                case GameMode.CaptureTheFlag:
                    Flag(mission);
                    break;
                case GameMode.EnergonCapture:
                    Ore(mission);
                    break;
                case GameMode.Horde:
                    Horde(mission);
                    break;
            }
            // The intro tutorial follows the spawns.
            mission.AllMissionSteps.Insert(1, Build.Asset<ArcadeIntroTutorialStep>("IntroTutorial"));
        }
    }

    // The menu's Suburbs mission of the mode (one is added if there is none).
    private static MissionData Mission(UIPanel arcadeSelect, GameMode mode)
    {
        MissionData[] missions = Build.Get<MissionData[]>(arcadeSelect, "availableMissions");
        MissionData mission = System.Array.Find(missions, m => m != null && m.gameMode == mode && m.Biome == Biome.Suburbs);
        if (mission == null)
        {
            mission = Build.Asset<MissionData>("Arcade" + mode + Biome.Suburbs, "biome", Biome.Suburbs);
            mission.gameMode = mode;
            Build.Item(arcadeSelect, "availableMissions");
            missions = Build.Get<MissionData[]>(arcadeSelect, "availableMissions");
            missions[missions.Length - 1] = mission;
        }
        return mission;
    }

    // Team wipe: two units against Grimlock (1 HP) three cells ahead of Bumblebee; defeat it within
    // the round (round limit 1: lost when the round ends).
    private static void Grudge(MissionData mission)
    {
        Build.Set(mission, "teamSize", 2);
        Build.Set(mission.MissionFailConditions, "roundLimitMax", 1);
        mission.AllMissionSteps.Add(Missions.Spawn(2, PoolableActorType.Grimlock));
        mission.AllMissionSteps.Add(Steps.Modify("WeakenGrimlock", PoolableActorType.Grimlock, ModifyAttributeStep.Modification.SetAsValue, 1));
        mission.AllMissionSteps.Add(Build.Asset<TeamWipeStep>("DefeatDecepticons", "team", Team.Computer_1));
    }

    // Timed survival: one unit (1 HP) next to Grimlock (1 HP); won at the end of the second round,
    // lost if the unit falls. The timed step keeps one enemy on the board until the first kill,
    // then none.
    private static void Timed(MissionData mission)
    {
        Build.Set(mission.MissionFailConditions, "roundLimitMax", 2);
        OneOnOne(mission);
        TimedStep timed = Build.Asset<TimedStep>("HoldOut");
        TimedStep.TimedDifficultyData[] datas = Build.Get<TimedStep.TimedDifficultyData[]>(timed, "difficultyDatas");
        for (int i = 0; i < datas.Length; i++)
        {
            datas[i].spawns = new List<TimedStep.KillSpawnPair> { new TimedStep.KillSpawnPair { kills = 0, spawns = 1 }, new TimedStep.KillSpawnPair { kills = 1, spawns = 0 } };
            datas[i].actors = new List<TimedStep.KillActorPair> { new TimedStep.KillActorPair { kills = 0, actor = PoolableActorType.Grimlock } };
        }
        mission.AllMissionSteps.Add(timed);
    }

    // Cube (a paid DLC mode): one set of one round, one unit (1 HP) next to Grimlock (1 HP); no cube
    // is on the board, so the set ends level (a win) unless the unit falls.
    private static void Cube(MissionData mission, CommonMission common)
    {
        Build.Set(common, "roundsPerSet", 1);
        Build.Set(common, "setsPerGame", 1);
        OneOnOne(mission);
        mission.AllMissionSteps.Add(Build.Asset<CubeStep>("PlayCube"));
    }

    // Capture the flag: one unit (1 HP) beside Grimlock (1 HP); Bumblebee takes the Decepticon flag
    // and brings it into the Autobot base within the round (a win), or falls to Grimlock (a loss).
    private static void Flag(MissionData mission)
    {
        Build.Set(mission.MissionFailConditions, "roundLimitMax", 1);
        OneOnOne(mission);
        CaptureTheFlagStep flag = Build.Asset<CaptureTheFlagStep>("CaptureTheFlag", "autobotBaseName", "AutobotBase", "decepticonBaseName", "DecepticonBase");
        Base(flag, "autobotBase", AutobotBase[0], 0);
        Base(flag, "decepticonBase", DecepticonBase[0], 2);
        mission.AllMissionSteps.Add(flag);
    }

    // Energon capture: one unit (1 HP) beside the ore and Grimlock (1 HP); the ore is Bumblebee's
    // when the round ends, and so is the win, unless Grimlock defeats him first (a loss).
    private static void Ore(MissionData mission)
    {
        Build.Set(mission.MissionFailConditions, "roundLimitMax", 1);
        OneOnOne(mission);
        ZoneCaptureStep zone = Build.Asset<ZoneCaptureStep>("CaptureOre");
        Base(zone, "autobotBase", AutobotBase[0], 0);
        Base(zone, "decepticonBase", DecepticonBase[0], 2);
        mission.AllMissionSteps.Add(zone);
    }

    // Horde: one unit (1 HP); the first wave is Grimlock beside him, the next comes a round after
    // a wave. The horde ends when the last unit falls.
    private static void Horde(MissionData mission)
    {
        Build.Set(mission, "teamSize", 1);
        mission.AllMissionSteps.Add(Missions.Spawn(1));
        mission.AllMissionSteps.Add(Steps.Modify("WeakenBumblebee", PoolableActorType.Bumblebee, ModifyAttributeStep.Modification.SetAsValue, 1));
        HordeWavesStep horde = Build.Asset<HordeWavesStep>("Waves", "turnsBetweenWaves", 1);
        WaveInfo wave = (WaveInfo)Build.Item(horde, "waveInfos", "waveIdx", 1);
        wave.actors.Add(new WaveInfo.WaveActor { actor = PoolableActorType.Grimlock, difficulties = new List<Difficulty> { Difficulty.Easy, Difficulty.Medium, Difficulty.Hard } });
        wave.maxActors = new[] { 1, 1, 1 };
        mission.AllMissionSteps.Add(horde);
    }

    // One unit (1 HP) against Grimlock (1 HP).
    private static void OneOnOne(MissionData mission)
    {
        Build.Set(mission, "teamSize", 1);
        mission.AllMissionSteps.Add(Missions.Spawn(1, PoolableActorType.Grimlock));
        mission.AllMissionSteps.Add(Steps.Modify("WeakenGrimlock", PoolableActorType.Grimlock, ModifyAttributeStep.Modification.SetAsValue, 1));
        mission.AllMissionSteps.Add(Steps.Modify("WeakenBumblebee", PoolableActorType.Bumblebee, ModifyAttributeStep.Modification.SetAsValue, 1));
    }

    // A zone base (a private struct of the step): its deposit cell and the spawner its units
    // come back on.
    private static void Base(MissionStep step, string field, Vector3Int deposit, int spawner)
    {
        object zoneBase = Build.Get<object>(step, field);
        Build.Set(zoneBase, "depositCoord", deposit);
        Build.Item(zoneBase, "spawnInfos", "coordIdx", spawner, "spawnerInstID", 0,
            "enabledDifficulties", new List<Difficulty> { Difficulty.Easy, Difficulty.Medium, Difficulty.Hard });
        Build.Set(step, field, zoneBase);
    }

    // The mode's scene: the floor and spawners; capture the flag adds both bases (destination
    // areas) and the Decepticon flag, energon capture the ore.
    private static void BuildScene(GameMode mode, Vector3Int[] spawners)
    {
        GameObject grid = Steps.BuildScene(Size, spawners, false);
        Transform actors = GameObject.Find("Actors").transform;
        if (mode == GameMode.CaptureTheFlag)
        {
            Area(grid, "AutobotBase", AutobotBase);
            Area(grid, "DecepticonBase", DecepticonBase);
            AbHoldingFlag holding = Build.Asset<AbHoldingFlag>("HoldingFlag", "flagType", PoolableActorType.None, "buffsToApply", new TemporaryAbility[0]);
            Prop(actors, "FlagDecepticon", FlagCell, FlagKey, Build.Asset<AbFlag>("FlagDecepticon", "flagTeam", Team.Computer, "holdFlag", holding));
        }
        else if (mode == GameMode.EnergonCapture)
        {
            // The owner's buff (the same for either side): the ore can't be shoved.
            Ability buff = Build.Asset<AbIgnoreShove>("OreBuff");
            Prop(actors, "EnergonOre", OreCell, OreKey, Build.Asset<AbCapturePoint>("CapturePoint", "captureTurnCount", 1,
                "autobotBuff", buff, "decepticonBuff", buff, "debuffs", new Ability[0]));
        }
    }

    internal static void Area(GameObject grid, string name, Vector3Int[] cells)
    {
        List<Node> nodes = new List<Node>();
        foreach (Vector3Int cell in cells)
        {
            nodes.Add(grid.transform.Find("Node_" + cell.x + "_" + cell.z).GetComponent<Node>());
        }
        Build.Add<DestinationArea>(Build.Go(name, null, false), "nodes", nodes);
    }

    // A teamless actor on the board holding one ability (it takes no space).
    private static void Prop(Transform actors, string name, Vector3Int cell, int nameKey, Ability ability)
    {
        GameObject go = Build.Go(name, actors, false);
        go.transform.position = cell;
        GameObject avatar = Build.Go("Avatar", go.transform, false);
        Build.Add<Avatar>(avatar);
        Build.Add<MeshRenderer>(avatar).sharedMaterial = new Material((Shader)null);
        Actor actor = Build.Add<Actor>(go, "overheadUi", null, "attributes", new ActorAttribute[0], "_abilities", new List<Ability> { ability });
        actor.displayName = new DisplayString(nameKey);
    }
}
