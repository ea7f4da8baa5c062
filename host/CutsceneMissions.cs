using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

// The host's story mission in its plainest working form: a campaign mission in act II, on the first
// mission's floor with the same units. Its steps: the spawn of both teams, the intro
// cutscene (CutsceneIntro), a checkpoint, the scripted move tutorial (a tutorial panel, then wait
// for Bumblebee to move, then the panel hidden), and "defeat the enemy team". Missions.Register
// calls Register; Missions.Fill ends with Fill.
public static class CutsceneMissions
{
    public const string SceneName = "SC_Mission02";

    // Text keys of the mission, its cutscene and its tutorials (22000..22099).
    public const int NameKey = 22000;
    public const int DescriptionKey = 22001;
    public const int MoveHeaderKey = 22002;
    public const int MoveBodyKey = 22003;

    private static readonly Dictionary<int, string> Text = new Dictionary<int, string>
    {
        { NameKey, "Roll Out" },
        { DescriptionKey, "Hold the city against Megatron." },
        { MoveHeaderKey, "Moving" },
        { MoveBodyKey, "Move Bumblebee: point at a cell and select it." },
        { 2551, "II" },
    };

    public static MissionData Mission { get; private set; }

    public static void Register()
    {
        SceneManager.RegisterBuilder(SceneName, BuildScene);
        foreach (Dictionary<int, string> texts in new[] { Text, CutsceneIntro.Text, Tutorials.Text })
        {
            Steps.AddText(texts);
        }
    }

    // Adds the mission to the campaign (after those added before it), the auto tutorials' prompts to
    // CommonMission, and shapes the HUD's tutorial panel. managers is the object holding LM.
    public static void Fill(GameObject managers)
    {
        Mission = MakeMission();
        foreach (ScriptableObject asset in Build.Get<List<ScriptableObject>>(managers.GetComponent<LM>(), "allCommonAssets"))
        {
            if (asset is CommonProgressionData progression)
            {
                Build.Get<List<MissionData>>(progression, "missions").Add(Mission);
            }
            else if (asset is CommonMission commonMission)
            {
                Tutorials.Fill(commonMission, Scenes.MenuPrefab(UIMenu.HUD));
            }
        }
    }

    private static MissionData MakeMission()
    {
        MissionData mission = Build.Asset<MissionData>("Mission02", "sceneName", SceneName, "teamSize", 2,
            "displayName", new DisplayString(NameKey), "displayDescription", new DisplayString(DescriptionKey), "displayObjective", new DisplayString(DescriptionKey),
            "act", Act.Act_Two, "biome", Biome.Desert, "cameraStartCoord", new Vector3Int(Missions.Size / 2, 0, Missions.Size / 2));
        mission.gameMode = GameMode.Campaign;
        // It pays the spark points Heavy Shot costs in the ability shop (Breakout asks for Heavy Shot).
        mission.sparkPointsEasy = mission.sparkPointsMedium = mission.sparkPointsHard = 3;
        // Its post-processing stack has the depth of field the cutscene turns on and off.
        PostProcessProfile postProcessing = Build.Asset<PostProcessProfile>("Mission02PostProcessing");
        postProcessing.AddSettings<DepthOfField>();
        Build.Set(mission, "overridePostProStack", postProcessing);
        // Windblade speaks the cutscene's Role1 lines when she is on the team.
        Build.Item(mission, "missionSpecificRoles", "actor", PoolableActorType.Windblade, "role", DialogueRole.Role1);

        // As in the first mission: the first two spawns are the player's team from character
        // select, the others the enemies.
        SpawnStep spawn = Missions.Spawn(2, PoolableActorType.Megatron1, PoolableActorType.Grimlock);
        // The cutscene is a group of its own (the group a skip skips; its end restores the HUD).
        CutsceneStep intro = Build.Asset<CutsceneStep>("IntroCutscene", "group", "Intro", "isEndOfGroup", true);
        intro.cutscene = CutsceneIntro.Make();

        mission.AllMissionSteps.Add(spawn);
        mission.AllMissionSteps.Add(intro);
        mission.AllMissionSteps.Add(Build.Asset<CheckpointStep>("Checkpoint"));
        mission.AllMissionSteps.Add(Tutorials.Show("MoveTutorial", MoveHeaderKey, MoveBodyKey, RewiredConsts.Action.SelectWorld));
        mission.AllMissionSteps.Add(Build.Asset<WaitForMovementStep>("WaitForMove", "unit", PoolableActorType.Bumblebee, "tag", SpawnTag.Untagged));
        mission.AllMissionSteps.Add(Tutorials.Hide("HideMoveTutorial"));
        mission.AllMissionSteps.Add(Build.Asset<TeamWipeStep>("DefeatEnemies", "team", Team.Computer_1));
        return mission;
    }

    // The first mission's floor, plus the credits runway the cutscene rolls and then puts away
    // (CrManager with its camera anchor and two segments).
    private static void BuildScene()
    {
        Missions.BuildScene();

        GameObject credits = Build.Go(CutsceneIntro.Credits, null, false);
        GameObject anchor = Build.Go("CameraAnchor", credits.transform, false);
        Camera camera = Build.Add<Camera>(anchor);
        anchor.SetActive(false);
        List<CrSegment> segments = new List<CrSegment>();
        for (int i = 0; i < 2; i++)
        {
            GameObject segment = Build.Go("Segment" + i, credits.transform, false);
            GameObject end = Build.Go("End", segment.transform, false);
            end.transform.localPosition = new Vector3(0, 0, 60);
            segments.Add(Build.Add<CrSegment>(segment, "start", Build.Go("Start", segment.transform, false).transform, "end", end.transform));
        }
        Build.Add<CrManager>(credits, "cameraAnchor", camera, "segments", segments.ToArray(), "runwayWidth", new Vector2(-1, 1));
    }
}
