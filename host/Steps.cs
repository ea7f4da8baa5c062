using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

// The host's second campaign mission, "Relay" (scene SC_Steps01), in its plainest working form: one
// mission that runs the state-change and presentation steps in sequence between three gates the
// player passes (move Bumblebee, switch unit, end the turn). Its scene is a 6x6 floor with a fog
// mesh and a grid blocker. Missions.Register calls Register; Missions.Fill ends with Fill.
public static class Steps
{
    public const string SceneName = "SC_Steps01";
    public const int Size = 6;

    public const int NameKey = 24000;
    public const int HeaderKey = 24002;

    private static readonly Vector3Int[] Spawners =
    {
        new Vector3Int(0, 0, 0), new Vector3Int(2, 0, 0), new Vector3Int(1, 0, 4), new Vector3Int(4, 0, 4),
    };

    // The cell of the blocker the mission removes (a pre-placed crate under "Actors").
    public static readonly Vector3Int BlockerCell = new Vector3Int(3, 0, 2);

    private static readonly Dictionary<int, string> Text = new Dictionary<int, string>
    {
        { NameKey, "Relay" },
        { NameKey + 1, "Hold the relay, then clear the area." },
        { HeaderKey, "Operation Relay" },
        { 24003, "Crate" },
    };

    public static MissionData Campaign { get; private set; }

    public static void Register()
    {
        SceneManager.RegisterBuilder(SceneName, () => BuildScene(Size, Spawners, true));
        AddText(Text);
        StepsObjectives.Register();
        StepsInfinite.Register();
        Arcade.Register();
    }

    // Adds texts to the localisation sheet (keys another part already added are kept).
    public static void AddText(Dictionary<int, string> texts)
    {
        LocalisationData localisation = Resources.Load<LocalisationData>("Localisation");
        HashSet<int> known = new HashSet<int>();
        foreach (LocalisationObject entry in localisation.localisationObjects)
        {
            known.Add(entry.key);
        }
        foreach (KeyValuePair<int, string> entry in texts)
        {
            if (known.Add(entry.Key))
            {
                Build.Item(localisation, "localisationObjects", "key", entry.Key, "keyStr", entry.Key.ToString(), "languageStrings", new List<string> { entry.Value });
            }
        }
    }

    // Last in Missions.Fill: Relay follows Mission01 in the campaign, Breakout and Standoff come
    // last; the arcade battles.
    public static void Fill(GameObject managers)
    {
        Campaign = MakeCampaign();
        CommonMission commonMission = null;
        foreach (ScriptableObject asset in Build.Get<List<ScriptableObject>>(managers.GetComponent<LM>(), "allCommonAssets"))
        {
            if (asset is CommonProgressionData progression)
            {
                Build.Get<List<MissionData>>(progression, "missions").Insert(1, Campaign);
                Build.Get<List<MissionData>>(progression, "missions").Add(StepsObjectives.Make());
                Build.Get<List<MissionData>>(progression, "missions").Add(StepsInfinite.Make());
            }
            commonMission = asset as CommonMission ?? commonMission;
        }
        UIPanel arcadeSelect = Scenes.MenuPrefab(UIMenu.ArcadeSelectMenu);
        if (arcadeSelect is UIArcadeSelectMenuPanel)
        {
            Arcade.Fill(arcadeSelect, commonMission);
        }
    }

    private static MissionData MakeCampaign()
    {
        MissionData mission = Build.Asset<MissionData>("Steps01", "sceneName", SceneName, "teamSize", 2,
            "displayName", new DisplayString(NameKey), "displayDescription", new DisplayString(NameKey + 1), "displayObjective", new DisplayString(NameKey + 1),
            "act", Act.Act_One, "biome", Biome.Suburbs, "cameraStartCoord", new Vector3Int(Size / 2, 0, Size / 2));
        mission.gameMode = GameMode.Campaign;
        List<MissionStep> steps = mission.AllMissionSteps;

        // Presentation first: the loading screen, the header, music, camera and HUD.
        steps.Add(Build.Asset<DismissLoadingScreenStep>("DismissLoading"));
        steps.Add(Build.Asset<SetMissionHeaderStep>("Header", "missionHeader", new DisplayString(HeaderKey)));
        steps.Add(Build.Asset<MusicStep>("BiomeMusic", "stepType", MusicStep.MusicStepType.PLAY_BIOME_MUSIC));
        steps.Add(Build.Asset<WarningThresholdStep>("Warning", "newThresholdPercentage", 0.3f));
        steps.Add(Build.Asset<CameraRotationStep>("TurnCamera", "angle", 90f, "time", 0f));
        steps.Add(Build.Asset<IntroCameraStep>("IntroCamera"));
        steps.Add(Build.Asset<HideHudStep>("ShowHud", "hidePanels", (UIM.HideHUD)0));
        steps.Add(Build.Asset<ScaleUIStep>("EmphasiseEnergon", "scaleUI", UIM.ScaleElement.EnergonBar));
        steps.Add(Build.Asset<FogStep>("FadeFogOut", "fogMeshName", "Fog", "targetAlpha", 0f, "lerpTime", 0.25f));

        // The player's two units from character select, then the enemies.
        steps.Add(Missions.Spawn(2, PoolableActorType.Megatron1, PoolableActorType.Grimlock));

        // State changes.
        steps.Add(Build.Asset<AddEnergonStep>("AddEnergon", "team", Team.Player_1, "energonToAdd", 20));
        steps.Add(Modify("WoundBumblebee", PoolableActorType.Bumblebee, ModifyAttributeStep.Modification.Sum, -2));
        steps.Add(Modify("WeakenMegatron", PoolableActorType.Megatron1, ModifyAttributeStep.Modification.SetAsValue, 3));

        // Gate 1: Bumblebee (the first unit) moves; Windblade is then made the current unit; checkpoint.
        steps.Add(Build.Asset<WaitForMovementStep>("WaitForBumblebeeMove", "unit", PoolableActorType.Bumblebee));
        steps.Add(Build.Asset<SetCurrentActorStep>("SelectWindblade", "actorType", PoolableActorType.Windblade));
        steps.Add(Build.Asset<CheckpointStep>("Checkpoint"));
        steps.Add(Build.Asset<UpdateActorAbilitiesStep>("GiveBumblebeeWideBlast", "targetActorType", PoolableActorType.Bumblebee,
            "abilities", new Ability[] { Actors.Units[1].classAbility.abilities[0] }));
        steps.Add(Build.Asset<EnableActorAbilitiesStep>("EnableBumblebeeAbilities", "targetActorType", PoolableActorType.Bumblebee,
            "abilities", new Ability[] { Actors.Units[1].classAbility.abilities[0] }));

        // Gate 2: the player switches unit.
        steps.Add(Build.Asset<ChangeUnitStep>("WaitForUnitChange"));
        steps.Add(Build.Asset<RefreshTeamStep>("RefreshPlayers", "team", Team.Player_1));
        steps.Add(Build.Asset<SetDefendTargetStep>("DefendBumblebee", "defendTargetTypes", new List<PoolableActorType> { PoolableActorType.Bumblebee }));
        steps.Add(Build.Asset<DisableKillChanceStep>("NoKillChance"));
        steps.Add(Build.Asset<EnergonStormStep>("NoStorm"));
        steps.Add(Build.Asset<RemoveBlockerStep>("RemoveCrate", "blockerIdxs", new[] { 0 }, "blockerNames", new List<string> { "Crate" }));
        steps.Add(Build.Asset<RemoveActorStep>("RemoveGrimlock", "actorType", new[] { PoolableActorType.Grimlock }, "hologramTime", 0.25f));
        steps.Add(Build.Asset<RemoveTeamStep>("RemoveDecepticons", "teamToRemove", Team.Computer_1));

        // Gate 3: the player's turn ends, and the mission is won.
        steps.Add(Build.Asset<WaitForTeamTurnStep>("WaitForTurnEnd", "teamToWaitFor", Team.Player_1, "waitForTurnStart", false));
        return mission;
    }

    // Changes a unit's HP by value (Sum) or to value (SetAsValue).
    public static ModifyAttributeStep Modify(string name, PoolableActorType type, ModifyAttributeStep.Modification modification, float value)
    {
        ModifyAttributeStep step = Build.Asset<ModifyAttributeStep>(name);
        step.attribute = ModifyAttributeStep.Attribute.HP;
        step.modification = modification;
        step.value = value;
        step.actorData = new ActorSearchData { actorType = type };
        return step;
    }

    // A mission scene: nodes on integer cells (x, 0, z), "Grid/Spawners" in the given order, "Actors";
    // with extras, a fog mesh named "Fog" and a crate (a grid blocker holding one actor) at BlockerCell.
    // Returns "Grid".
    public static GameObject BuildScene(int size, Vector3Int[] spawnerCells, bool extras)
    {
        GameObject grid = Build.Go("Grid", null, false);
        for (int x = 0; x < size; x++)
        {
            for (int z = 0; z < size; z++)
            {
                GameObject node = Build.Go("Node_" + x + "_" + z, grid.transform, false);
                node.transform.position = new Vector3(x, 0, z);
                Build.Add<Snap>(node);
                Build.Add<Node>(node, "debugRenderer", null);
            }
        }
        GameObject spawners = Build.Go("Spawners", grid.transform, false);
        for (int i = 0; i < spawnerCells.Length; i++)
        {
            GameObject spawner = Build.Go("Spawner" + i, spawners.transform, false);
            spawner.transform.position = spawnerCells[i];
            Build.Add<ActorSpawner>(spawner);
        }
        GameObject actors = Build.Go("Actors", null, false);
        if (!extras)
        {
            return grid;
        }
        GameObject fog = Build.Go("Fog", null, false);
        Build.Add<MeshFilter>(fog);
        Build.Add<MeshRenderer>(fog).sharedMaterial = new Material((Shader)null);
        Build.Add<FogMeshGenerator>(fog);

        GameObject blocker = Build.Go("Blocker0", actors.transform, false);
        Build.Add<GridBlocker>(blocker);
        GameObject crate = Build.Go("Crate", blocker.transform, false);
        crate.transform.position = BlockerCell;
        Build.Add<Avatar>(Build.Go("Avatar", crate.transform, false));
        Actor actor = Build.Add<Actor>(crate, "overheadUi", null, "attributes", new ActorAttribute[] { Build.Asset<AtHP>("AtHP", "maxHp", 2) },
            "_abilities", new List<Ability>());
        actor.displayName = new DisplayString(24003);
        return grid;
    }
}
