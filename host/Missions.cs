using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

// The host's campaign mission in its plainest working form: the mission data (a spawn step for the
// player's team and the enemies, then "defeat the enemy team"), its scene (an 8x8 floor of nodes,
// the "Actors" object and "Grid/Spawners"), and the common assets it fills (actors, abilities,
// progression). Scenes.Register calls Register; Scenes.BuildGlobal ends with Fill.
public static partial class Missions
{
    public const string SceneName = "SC_Mission01";
    public const int Size = 8;

    // The spawners in child order: a SpawnInfo's coordIdx indexes this list (SpawnData.SetUpSpawnerCoords).
    public static readonly Vector3Int[] Spawners =
    {
        new Vector3Int(1, 0, 1), new Vector3Int(3, 0, 1), new Vector3Int(2, 0, 4), new Vector3Int(5, 0, 6),
    };

    private static readonly Dictionary<int, string> Text = new Dictionary<int, string>
    {
        { 20100, "Mission 1" },
        { 20101, "Defeat the Decepticons." },
    };

    public static MissionData Mission { get; private set; }

    public static void Register()
    {
        SceneManager.RegisterBuilder(SceneName, BuildScene);
        foreach (Dictionary<int, string> texts in new[] { Text, MenuText, Actors.Text })
        {
            Steps.AddText(texts);
        }
        Steps.Register();
        AIMissions.Register();
        CutsceneMissions.Register();
    }

    // Fills SC_Global's data with the mission and its actors: LM's common assets, GM's cached actors,
    // UIM's menus and cursor, the game camera's zoom points, PSM's effects. managers is the object
    // holding LM, GM and PSM; call it once they are all added.
    public static void Fill(GameObject managers)
    {
        List<ScriptableObject> commonAssets = Build.Get<List<ScriptableObject>>(managers.GetComponent<LM>(), "allCommonAssets");
        GM gm = managers.GetComponent<GM>();
        Actors.Make();
        Mission = MakeMission();
        UIM uim = Object.FindObjectOfType<UIM>();
        FillMenus(Build.Get<CachedMenus>(uim, "cachedMenus"));
        // The shop's first visit sells only the tutorial ultimate.
        Build.Set(Scenes.MenuPrefab(UIMenu.AbilityShop), "tutorialAbilityWrapper", Actors.TutorialUltimate);
        FillCursor(Build.Get<UIWorldCursor>(uim, "cursor"));
        FillCamera(Object.FindObjectOfType<GameCam>());
        FillParticles(Build.Get<CachedParticle>(managers.GetComponent<PSM>(), "cachedParticles"));

        CachedActors cached = Build.Get<CachedActors>(gm, "cachedActors");
        foreach (Actors.Unit unit in Actors.Units)
        {
            cached.pooledActorPrefabs.Add(Actors.Prefab(unit));
            cached.rawActorAbilityLinks.Add(Actors.Link(unit));
        }

        foreach (ScriptableObject asset in commonAssets)
        {
            if (asset is CommonProgressionData progression)
            {
                Build.Get<List<MissionData>>(progression, "missions").Add(Mission);
                foreach (Actors.Unit unit in Actors.Units)
                {
                    if (unit.team == Team.Player_1)
                    {
                        progression.allAutobots.Add(unit.type);
                        progression.initialActorUnlocks.Add(unit.type);
                        progression.skinDatas.Add(Actors.Skins(unit));
                    }
                }
                progression.initialAbilityUnlocks.AddRange(Actors.Wrappers);
                progression.initialPurchasableAbilities.Add(Actors.Purchasable);
            }
            else if (asset is CommonActor commonActor)
            {
                Build.Item(commonActor, "classDatas", "actorClass", ActorClass.Scout, "col", Color.white, "displayName", new DisplayString(20020));
                Build.Item(commonActor, "classDatas", "actorClass", ActorClass.Brawler, "col", Color.white, "displayName", new DisplayString(20021));
                Build.Item(commonActor, "classDatas", "actorClass", ActorClass.Commander, "col", Color.white, "displayName", new DisplayString(20022));
            }
            else if (asset is CommonAbility commonAbility)
            {
                // Distance and shape per AbilityRange (Self, Melee, Close, Middle, Long, Very_Long,
                // the three ultimate ranges, MeleeMoveAllowed); one entry for the unused tables.
                int[] distances = { 0, 1, 2, 4, 6, 8, 4, 6, 8, 1 };
                commonAbility.rangeData = new Ability.RangeData[distances.Length];
                for (int i = 0; i < distances.Length; i++)
                {
                    commonAbility.rangeData[i] = new Ability.RangeData { distance = distances[i], mode = i == 1 || i == 9 ? RangeMode.Melee : i == 0 ? RangeMode.Self : RangeMode.Free };
                }
                commonAbility.shoveStrength = new[] { 0 };
                commonAbility.statusChance = new[] { 0 };
            }
        }
        AIMissions.Fill(managers);
        CutsceneMissions.Fill(managers);
        Steps.Fill(managers);
    }

    // The world cursor moves itself (cursorObject) and shows the selected node with a sprite under nodeSelection.
    private static void FillCursor(UIWorldCursor cursor)
    {
        Build.Set(cursor, "cursorObject", cursor.gameObject);
        Transform nodeSelection = Build.Get<Transform>(cursor, "nodeSelection");
        if (nodeSelection.GetComponentInChildren<SpriteRenderer>(true) == null)
        {
            Build.Add<SpriteRenderer>(nodeSelection.gameObject);
        }
    }

    // The game camera sits between its near and far points (zoom 0 to 1), behind and above the pivot
    // it looks at.
    private static void FillCamera(GameCam camera)
    {
        Build.Get<Transform>(camera, "near").localPosition = new Vector3(0, 3, -3);
        Build.Get<Transform>(camera, "far").localPosition = new Vector3(0, 9, -9);
    }

    // A blank effect for every particle type the game plays (PSM has one pool per type; none made ahead).
    private static void FillParticles(CachedParticle particles)
    {
        HashSet<ParticleType> types = new HashSet<ParticleType>((ParticleType[])System.Enum.GetValues(typeof(ParticleType)));
        types.Remove(ParticleType.None);
        foreach (ParticlePrefab prefab in particles.particlePrefabs)
        {
            types.Remove(prefab.particleType);
        }
        foreach (ParticleType type in types)
        {
            particles.particlePrefabs.Add(Engine.BuildPrefab(() =>
                Build.Add<ParticlePrefab>(Build.Go("PP_" + type, null, false), "particleType", type, "intialNum", 0, "maxNum", 2)));
        }
    }

    private static MissionData MakeMission()
    {
        MissionData mission = Build.Asset<MissionData>("Mission01", "sceneName", SceneName, "teamSize", 2,
            "displayName", new DisplayString(20100), "displayDescription", new DisplayString(20101), "displayObjective", new DisplayString(20101),
            "act", Act.Act_One, "biome", Biome.Suburbs, "cameraStartCoord", new Vector3Int(Size / 2, 0, Size / 2));
        mission.gameMode = GameMode.Campaign;

        // The first two spawns are the player's team from character select; the others the enemies.
        SpawnStep spawn = Spawn(2, PoolableActorType.Megatron1, PoolableActorType.Grimlock);
        TeamWipeStep wipe = Build.Asset<TeamWipeStep>("DefeatEnemies", "team", Team.Computer_1);

        mission.AllMissionSteps.Add(spawn);
        mission.AllMissionSteps.Add(wipe);
        return mission;
    }

    // The player's units (from character select) on the first spawners, then the enemies: a
    // mission's spawn step.
    public static SpawnStep Spawn(int players, params PoolableActorType[] enemies)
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

    // The mission scene: nodes on integer cells (x, 0, z), 4-connected by Grid; "Actors"; "Grid/Spawners".
    internal static void BuildScene()
    {
        Steps.BuildScene(Size, Spawners, false);
    }
}
