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
    };

    // Per mode: the spawners in child order, the player's first (a spawn's coordIdx indexes them).
    private static readonly Dictionary<GameMode, Vector3Int[]> Spawners = new Dictionary<GameMode, Vector3Int[]>
    {
        { GameMode.DecepticonGrudge, new[] { new Vector3Int(0, 0, 0), new Vector3Int(1, 0, 0), new Vector3Int(0, 0, 3) } },
        { GameMode.Timed, new[] { new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 1) } },
        { GameMode.Cube, new[] { new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 1) } },
    };

    public static void Register()
    {
        foreach (KeyValuePair<GameMode, Vector3Int[]> mode in Spawners)
        {
            SceneManager.RegisterBuilder(SceneName(mode.Key), () => Steps.BuildScene(Size, mode.Value, false));
        }
        Steps.AddText(Text);
    }

    public static string SceneName(GameMode mode)
    {
        return "SC_Arcade" + mode;
    }

    // Fills the arcade select menu's Suburbs mission of each mode built here (adding it if the menu
    // has none), and the arcade scoring: points per reward and the star thresholds per mode.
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

        foreach (GameMode mode in Spawners.Keys)
        {
            MissionData mission = Mission(arcadeSelect, mode);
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
            }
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
        mission.AllMissionSteps.Add(Spawn(2, PoolableActorType.Grimlock));
        mission.AllMissionSteps.Add(Steps.Modify("WeakenGrimlock", PoolableActorType.Grimlock, ModifyAttributeStep.Modification.SetAsValue, 1));
        mission.AllMissionSteps.Add(Build.Asset<TeamWipeStep>("DefeatDecepticons", "team", Team.Computer_1));
    }

    // Timed survival: one unit (1 HP) next to Grimlock (1 HP); won at the end of the second round,
    // lost if the unit falls. The timed step keeps one enemy on the board until the first kill,
    // then none.
    private static void Timed(MissionData mission)
    {
        Build.Set(mission, "teamSize", 1);
        Build.Set(mission.MissionFailConditions, "roundLimitMax", 2);
        mission.AllMissionSteps.Add(Spawn(1, PoolableActorType.Grimlock));
        mission.AllMissionSteps.Add(Steps.Modify("WeakenGrimlock", PoolableActorType.Grimlock, ModifyAttributeStep.Modification.SetAsValue, 1));
        mission.AllMissionSteps.Add(Steps.Modify("WeakenBumblebee", PoolableActorType.Bumblebee, ModifyAttributeStep.Modification.SetAsValue, 1));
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
        Build.Set(mission, "teamSize", 1);
        mission.AllMissionSteps.Add(Spawn(1, PoolableActorType.Grimlock));
        mission.AllMissionSteps.Add(Steps.Modify("WeakenGrimlock", PoolableActorType.Grimlock, ModifyAttributeStep.Modification.SetAsValue, 1));
        mission.AllMissionSteps.Add(Steps.Modify("WeakenBumblebee", PoolableActorType.Bumblebee, ModifyAttributeStep.Modification.SetAsValue, 1));
        mission.AllMissionSteps.Add(Build.Asset<CubeStep>("PlayCube"));
    }

    // The player's units (from character select) on the first spawners, then the enemies.
    private static SpawnStep Spawn(int players, params PoolableActorType[] enemies)
    {
        SpawnStep spawn = Build.Asset<SpawnStep>("SpawnTeams");
        spawn.getActorsFromCharacterSelect = true;
        spawn.numSelectableActors = players;
        List<PoolableActorType> types = new List<PoolableActorType> { PoolableActorType.Bumblebee, PoolableActorType.Windblade };
        types.RemoveRange(players, types.Count - players);
        types.AddRange(enemies);
        for (int i = 0; i < types.Count; i++)
        {
            Build.Item(spawn.SpawnData, "spawnInfos", "actorType", types[i], "coordIdx", i,
                "enabledDifficulties", new List<Difficulty> { Difficulty.Easy, Difficulty.Medium, Difficulty.Hard });
        }
        return spawn;
    }
}
