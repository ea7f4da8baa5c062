using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

// The campaign's "Standoff" (scene SC_Steps03) in its plainest working form: a wait forever that
// only a skip ends. After the spawns, the group "Briefing": a short cutscene, a checkpoint, then
// the infinite step (the group's end). Played through, the mission holds at the infinite step;
// continued from the checkpoint, the skip of the cutscene skips its whole group (CM.SkipCutscene
// sets LM's skip group), the infinite step with it, and play goes on at "defeat the enemy team".
// Steps.Register and Steps.Fill call Register and Make.
public static class StepsInfinite
{
    public const string SceneName = "SC_Steps03";
    public const int Size = 6;
    public const string Group = "Briefing";

    private const int NameKey = 24300;

    private static readonly Vector3Int[] Spawners =
    {
        new Vector3Int(0, 0, 0), new Vector3Int(2, 0, 0), new Vector3Int(1, 0, 4),
    };

    private static readonly Dictionary<int, string> Text = new Dictionary<int, string>
    {
        { NameKey, "Standoff" },
        { NameKey + 1, "Wait for the order, then defeat the Decepticons." },
    };

    public static void Register()
    {
        SceneManager.RegisterBuilder(SceneName, () => Steps.BuildScene(Size, Spawners, false));
        Steps.AddText(Text);
    }

    public static MissionData Make()
    {
        MissionData mission = Build.Asset<MissionData>("Steps03", "sceneName", SceneName, "teamSize", 2,
            "displayName", new DisplayString(NameKey), "displayDescription", new DisplayString(NameKey + 1), "displayObjective", new DisplayString(NameKey + 1),
            "act", Act.Act_One, "biome", Biome.Suburbs, "cameraStartCoord", new Vector3Int(Size / 2, 0, Size / 2));
        mission.gameMode = GameMode.Campaign;
        List<MissionStep> steps = mission.AllMissionSteps;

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

        // The group: the cutscene (a beat), the checkpoint, the wait forever.
        Cutscene cutscene = Build.Asset<Cutscene>("BriefingCutscene");
        WaitForSecondsNode beat = Build.Asset<WaitForSecondsNode>("Beat", "seconds", 0.5f);
        beat.isBlocking = true;
        cutscene.CutsceneNodes.Add(beat);
        CutsceneStep briefing = Build.Asset<CutsceneStep>("Briefing", "group", Group);
        briefing.cutscene = cutscene;
        steps.Add(briefing);
        steps.Add(Build.Asset<CheckpointStep>("Checkpoint", "group", Group));
        steps.Add(Build.Asset<InfiniteStep>("AwaitOrders", "group", Group, "isEndOfGroup", true));

        steps.Add(Build.Asset<TeamWipeStep>("DefeatEnemies", "team", Team.Computer_1));
        return mission;
    }
}
