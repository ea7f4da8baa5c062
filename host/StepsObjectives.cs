using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

// The campaign's last mission, "Breakout" (scene SC_Steps02), in its plainest working form: the
// objective and wait steps in sequence. The player inspects a unit, selects and uses Heavy Shot
// (bought in the ability shop with Roll Out's spark points), brings the team into the exit area,
// watches Megatron leave through a portal, then survives two rounds (a survival step, then a
// portal survival step). Its scene is a 6x6 floor with the destination area "Exit". Steps.Register
// and Steps.Fill call Register and Make.
public static class StepsObjectives
{
    public const string SceneName = "SC_Steps02";
    public const int Size = 6;

    private const int NameKey = 24200;

    private static readonly Vector3Int[] Spawners =
    {
        new Vector3Int(0, 0, 0), new Vector3Int(1, 0, 0), new Vector3Int(5, 0, 5),
    };

    // The exit area: Windblade starts in it; Bumblebee steps in.
    public static readonly Vector3Int[] Exit = { new Vector3Int(0, 0, 1), new Vector3Int(1, 0, 0), new Vector3Int(1, 0, 1) };

    private static readonly Dictionary<int, string> Text = new Dictionary<int, string>
    {
        { NameKey, "Breakout" },
        { NameKey + 1, "Reach the exit and hold out." },
        { 1539, "Reach the exit" },
        { 2191, "Survive" },
    };

    public static MissionData Mission { get; private set; }

    public static void Register()
    {
        SceneManager.RegisterBuilder(SceneName, BuildScene);
        Steps.AddText(Text);
    }

    public static MissionData Make()
    {
        MissionData mission = Build.Asset<MissionData>("Steps02", "sceneName", SceneName, "teamSize", 2,
            "displayName", new DisplayString(NameKey), "displayDescription", new DisplayString(NameKey + 1), "displayObjective", new DisplayString(NameKey + 1),
            "act", Act.Act_One, "biome", Biome.Suburbs, "cameraStartCoord", new Vector3Int(Size / 2, 0, Size / 2));
        mission.gameMode = GameMode.Campaign;
        Mission = mission;
        List<MissionStep> steps = mission.AllMissionSteps;
        Ability heavyShot = Actors.Purchasable.abilities[0];

        SpawnStep spawn = Build.Asset<SpawnStep>("SpawnTeams");
        spawn.getActorsFromCharacterSelect = true;
        spawn.numSelectableActors = 2;
        PoolableActorType[] types = { PoolableActorType.Bumblebee, PoolableActorType.Windblade, PoolableActorType.Megatron1 };
        for (int i = 0; i < types.Length; i++)
        {
            Build.Item(spawn.SpawnData, "spawnInfos", "actorType", types[i], "coordIdx", i,
                "enabledDifficulties", new List<Difficulty> { Difficulty.Easy, Difficulty.Medium, Difficulty.Hard });
        }
        steps.Add(spawn);

        // The wait gates: inspect Megatron, select Heavy Shot, use it.
        steps.Add(Build.Asset<InspectModeStep>("WaitForInspect", "targetActor", new ActorSearchData { actorType = PoolableActorType.Megatron1 }));
        steps.Add(Build.Asset<WaitForAbilitySelectedStep>("WaitForHeavyShotSelected", "abilities", new List<Ability> { heavyShot }));
        steps.Add(Build.Asset<WaitForAbilityUsedStep>("WaitForHeavyShotUsed", "abilities", new List<Ability> { heavyShot }));

        // The objectives.
        steps.Add(Build.Asset<ReachDestinationStep>("ReachExit", "destinationName", "Exit"));
        MoveThroughPortalStep portal = Build.Asset<MoveThroughPortalStep>("MegatronLeaves", "isExitingPortal", false, "isBlocking", true, "hologramStartDelay", 0f);
        Build.Item(portal, "actorPortalDatas", "actorType", PoolableActorType.Megatron1, "originPosition", Spawners[2], "targetPosition", new Vector3Int(Size, 0, Size - 1));
        steps.Add(portal);
        steps.Add(Survive(Build.Asset<SurvivalStep>("SurviveARound")));
        steps.Add(Survive(Build.Asset<PortalSurvivalStep>("SurviveAnotherRound")));
        return mission;
    }

    // A survival step of one round on every difficulty.
    private static MissionStep Survive(MissionStep step)
    {
        SurvivalStep.SurvivalData[] datas = Build.Get<SurvivalStep.SurvivalData[]>(step, "difficultyDatas");
        for (int i = 0; i < datas.Length; i++)
        {
            datas[i].turnLimit = 1;
        }
        return step;
    }

    private static void BuildScene()
    {
        Arcade.Area(Steps.BuildScene(Size, Spawners, false), "Exit", Exit);
    }
}
