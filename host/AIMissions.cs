using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

// Two short campaign missions after the others, in their plainest working form, for the ends of a
// mission: "Skirmish" (one enemy weakened to 1 HP beside Bumblebee: one shot wins; it pays the
// spark points of the ability shop's first visit and puts the ultimate that visit sells on sale)
// and "Last Stand" (the player's units cut to 2 HP, an enemy beside each; a checkpoint after the
// cuts, then both enemies cut to 2 HP: a Blaster shot from each unit wins it in the first turn;
// the enemies always take their kill shots, so ending the turn with both standing loses it). Also
// the results screen's texts, its buttons' labels and order, and its per-mode parts under the
// objects that hold them. Missions.Register calls Register; Missions.Fill calls Fill.
public static class AIMissions
{
    public const string SceneName = "SC_AI01";
    public const int Size = 6;

    public const int SkirmishKey = 25000;
    public const int LastStandKey = 25002;
    private const int NextKey = 25010;
    private const int ReplayKey = 25011;
    private const int HubKey = 25012;
    private const int CheckpointKey = 25013;
    private const int ShopKey = 25014;
    private const int PointsBreakdownKey = 25015;
    private const int PointsTotalKey = 25016;

    // Player units on spawners 0 and 1, enemies on 2 and 3.
    private static readonly Vector3Int[] Spawners =
    {
        new Vector3Int(0, 0, 0), new Vector3Int(5, 0, 5), new Vector3Int(1, 0, 0), new Vector3Int(4, 0, 5),
    };

    // The game's own keys on the results screen (UIResultsScreenPanel), then the host's.
    private static readonly Dictionary<int, string> Text = new Dictionary<int, string>
    {
        { 716, "Mission Complete" },
        { 717, "Mission Failed" },
        { 615, "Spark points" },
        { 59, "+[0]" },
        { 714, "No spark points earned" },
        { 2200, "All difficulties complete" },
        { 2201, "Play a higher difficulty for more spark points" },
        { SkirmishKey, "Skirmish" },
        { SkirmishKey + 1, "Finish off Megatron." },
        { LastStandKey, "Last Stand" },
        { LastStandKey + 1, "Survive the ambush." },
        { NextKey, "Next Mission" },
        { ReplayKey, "Replay" },
        { HubKey, "Return to Hub" },
        { CheckpointKey, "Reload Checkpoint" },
        { ShopKey, "Ability Shop" },
        { PointsBreakdownKey, "[0] x[1]: [2]" },
        { PointsTotalKey, "Points: [0]" },
    };

    public static void Register()
    {
        SceneManager.RegisterBuilder(SceneName, () => Steps.BuildScene(Size, Spawners, false));
        Steps.AddText(Text);
    }

    // After the other campaign missions: Skirmish, then Last Stand; the results buttons' labels.
    public static void Fill(GameObject managers)
    {
        foreach (ScriptableObject asset in Build.Get<List<ScriptableObject>>(managers.GetComponent<LM>(), "allCommonAssets"))
        {
            if (asset is CommonProgressionData progression)
            {
                List<MissionData> missions = Build.Get<List<MissionData>>(progression, "missions");
                missions.Add(Skirmish());
                missions.Add(LastStand());
            }
        }
        UIPanel results = Scenes.MenuPrefab(UIMenu.ResultsScreen);
        // The buttons in a column in this order (down and up move along it; the engine finds these
        // neighbours from the layout, among the buttons shown).
        string[] buttons = { "nextMissionBtn", "abilityShopBtn", "replayMissionBtn", "returnToHubBtn", "reloadCheckpointBtn" };
        int[] keys = { NextKey, ShopKey, ReplayKey, HubKey, CheckpointKey };
        for (int i = 0; i < buttons.Length; i++)
        {
            UIButton button = Build.Get<UIButton>(results, buttons[i]);
            Build.Child<UILocalisedTMPTextBox>(button.transform, "Label").DisplayString._ChangeKeyEditor(keys[i]);
            button.transform.SetAsLastSibling();
        }
        // The arcade's and the campaign's parts sit under the objects the panel shows for each mode.
        foreach (string part in new[] { "starInfo", "pointsBreakdown", "pointsTotal" })
        {
            Build.Get<Component>(results, part).transform.SetParent(Build.Get<GameObject>(results, "ArcadeInfo").transform, false);
        }
        foreach (string part in new[] { "missionName", "sparkPointHeader", "sparkPointsText" })
        {
            Build.Get<Component>(results, part).transform.SetParent(Build.Get<GameObject>(results, "CampaignInfo").transform, false);
        }
        // The arcade's tally: each reward's line, then the points.
        Build.Get<UILocalisedTMPTextBox>(results, "pointsBreakdown").DisplayString._ChangeKeyEditor(PointsBreakdownKey);
        Build.Get<UILocalisedTMPTextBox>(results, "pointsTotal").DisplayString._ChangeKeyEditor(PointsTotalKey);
    }

    private static MissionData Skirmish()
    {
        MissionData mission = Mission("Skirmish", SkirmishKey, PoolableActorType.Megatron1);
        mission.sparkPointsEasy = mission.sparkPointsMedium = mission.sparkPointsHard = 3;
        mission.abilityPurchaseUnlocks.Add(Actors.TutorialUltimate);
        mission.AllMissionSteps.Add(Steps.Modify("WeakenMegatron", PoolableActorType.Megatron1, ModifyAttributeStep.Modification.SetAsValue, 1));
        mission.AllMissionSteps.Add(Build.Asset<TeamWipeStep>("DefeatEnemies", "team", Team.Computer_1));
        return mission;
    }

    private static MissionData LastStand()
    {
        MissionData mission = Mission("LastStand", LastStandKey, PoolableActorType.Megatron1, PoolableActorType.Grimlock);
        mission.AllMissionSteps.Add(Steps.Modify("WoundBumblebee", PoolableActorType.Bumblebee, ModifyAttributeStep.Modification.SetAsValue, 2));
        mission.AllMissionSteps.Add(Steps.Modify("WoundWindblade", PoolableActorType.Windblade, ModifyAttributeStep.Modification.SetAsValue, 2));
        mission.AllMissionSteps.Add(Build.Asset<CheckpointStep>("Checkpoint"));
        mission.AllMissionSteps.Add(Steps.Modify("WoundMegatron", PoolableActorType.Megatron1, ModifyAttributeStep.Modification.SetAsValue, 2));
        mission.AllMissionSteps.Add(Steps.Modify("WoundGrimlock", PoolableActorType.Grimlock, ModifyAttributeStep.Modification.SetAsValue, 2));
        // After the checkpoint: a skipped step does not run, and the kill shots are the point here.
        mission.AllMissionSteps.Add(Build.Asset<DisableKillChanceStep>("AlwaysKill"));
        mission.AllMissionSteps.Add(Build.Asset<TeamWipeStep>("DefeatEnemies", "team", Team.Computer_1));
        return mission;
    }

    // A campaign mission on SC_AI01 that spawns the player's two units from character select, then the enemies.
    private static MissionData Mission(string name, int nameKey, params PoolableActorType[] enemies)
    {
        MissionData mission = Build.Asset<MissionData>(name, "sceneName", SceneName, "teamSize", 2,
            "displayName", new DisplayString(nameKey), "displayDescription", new DisplayString(nameKey + 1), "displayObjective", new DisplayString(nameKey + 1),
            "act", Act.Act_One, "biome", Biome.Suburbs, "cameraStartCoord", new Vector3Int(Size / 2, 0, Size / 2));
        mission.gameMode = GameMode.Campaign;
        mission.AllMissionSteps.Add(Missions.Spawn(2, enemies));
        return mission;
    }
}
