/*
 * Spawns a configured list of actors at spawner coordinates found in the mission scene, optionally
 * as a camera-framed group, with actor types that character select can override.
 * OnLevelStartInternal must locate the spawner coordinates before StartInternal asks SpawnData to
 * spawn everything. The step then waits in EvaluateInternal until the game has finished processing
 * injected actions, and on completion restores the camera mode recorded at start. SkipInternal,
 * also used for instant cutscene spawns, skips the spawn animations.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using NaughtyAttributes;
using RoboRyanTron.SearchableEnum;

/// <summary>
/// One spawn request: which pooled actor type to place at which spawner coordinate index, plus
/// hidden spawner, team, difficulty and tag data.
/// </summary>
[System.Serializable]
public struct SpawnInfo
{
    [SearchableEnum]
    public PoolableActorType actorType;
    public int coordIdx;

    [HideInInspector]
    public int spawnerInstID;

    [HideInInspector]
    public Team spawnTeam;

    [HideInInspector]
    public List<Difficulty> enabledDifficulties;

    [HideInInspector]
    public SpawnTag spawnTag;

    public SpawnInfo(PoolableActorType a, int c, int id, Team team = Team.None, SpawnTag tag = SpawnTag.Untagged)
    {
        actorType = a;
        coordIdx = c;
        spawnerInstID = id;
        spawnTeam = team;
        enabledDifficulties = new List<Difficulty>();
        // Enables the Difficulty values cast from 0, 1 and 2, so a new spawn is on for those three
        // by default.
        for (int i = 0; i < 3; i++)
            enabledDifficulties.Add((Difficulty)i);

        spawnTag = tag;
    }
}

public class SpawnStep : MissionStep
{
    [SerializeField, HideInInspector]
    private SpawnData spawnData = new SpawnData();
    [SerializeField, Tooltip("For cutscene spawns")]
    private bool instantSpawn;
    [SerializeField, Tooltip("For cutscene spawns")]
    private bool invisibleSpawn;
    public bool getActorsFromCharacterSelect = false;
    [Tooltip("Number of actors in this step that can be set by the player via the Character Select menu"), ConditionalHide("getActorsFromCharacterSelect", true)]
    public int numSelectableActors;
    [SerializeField]
    private bool clearSpawnCoord = false;
    [SerializeField]
    private bool spawnAsGroup = false;
    [SerializeField]
    private float groupSpawnDelay = 0.2f;
    [SerializeField]
    private float postSpawnDelay = 0.0f;

    public SpawnData SpawnData
    {
        get { return spawnData; }
    }

    /// <summary>
    /// Set once the spawn has been requested, so EvaluateInternal cannot complete before
    /// StartInternal has run.
    /// </summary>
    private bool requestedSpawnsFromGM = false;
    /// <summary>
    /// Stays false until TrySetCustomActors writes at least one actor, so recommended characters
    /// are applied only when nothing was chosen earlier.
    /// </summary>
    private bool hasSelectedActorsSet = false;
    private CamM.CamMode prevCamMode;

    public override bool IsGameplay()
    {
        return false;
    }

    protected override void OnLevelStartInternal()
    {
        
        // The debug mission sets its spawners through DEBUG_MISSION_ONLY_SetUpDebugMissionSpawners
        // instead of this scene search.
        if(missionData.name == "DEBUG_MISSION")
        {
            return;
        }
        
        for(int i = 0; i < SceneManager.sceneCount; i++)
        {
            if(SceneManager.GetSceneAt(i).name == missionData.SceneName)
            {
                spawnData.SetUpSpawnerCoords(SceneManager.GetSceneAt(i));
                return;
            }
        }
        
        Debug.LogError("Failed to setup Spawning for scene " + missionData.SceneName, missionData);
    }

    public void DEBUG_MISSION_ONLY_SetUpDebugMissionSpawners(Scene scene)
	{
        spawnData.SetUpSpawnerCoords(scene);
	}

    protected override void StartInternal()
    {
        if (spawnAsGroup)
        {
            SpawnData.cameraTargetWS = CalculateCameraTarget();
            spawnData.groupSpawnDelay = groupSpawnDelay;
        }
        SpawnData.postSpawnDelay = postSpawnDelay;
        SpawnData.groupedSpawnMode = spawnAsGroup;

        if (!hasSelectedActorsSet)
            TrySetCustomActors(missionData.recommendedCharacters);

        spawnData.SpawnAll(clearSpawnCoord, invisibleSpawn);
        requestedSpawnsFromGM = true;

        // Captured here and restored by OnComplete once spawning is done.
        prevCamMode = CamM.Inst.CameraMode;

        if (instantSpawn)
            SkipInternal();
    }

    private Vector3 CalculateCameraTarget()
    {
        Transform dolly = CamM.Inst.GetDollyTransform();
        Transform cam = CamM.Inst.GetCamTransform();
        Vector3 dollyPos = dolly.position;
        Quaternion dollyRot = dolly.rotation;
        Vector3 newTargetWS = Vector3.zero;
        // The target is the mean of the used spawner coordinates; spawns at (0,0,0) and (4,0,2)
        // give (2,0,1).
        for (int i = 0; i < spawnData.SpawnInfos.Count; i++)
        {
            newTargetWS += spawnData.SpawnerCoords[SpawnData.SpawnInfos[i].coordIdx];
        }
        newTargetWS /= spawnData.SpawnInfos.Count;

        return newTargetWS;
    }

    public override bool IsBlocking()
    {
        return false;
    }

	protected override void SkipInternal()
    {
		GM.Inst.Debug_SkipSpawnAnimations();
	}

    protected override void EvaluateInternal()
    {
        // Completes only after spawns were requested and the game has stopped processing injected
        // actions.
        if (requestedSpawnsFromGM && !GM.Inst.IsProcessingInjectedActions)
        {
            OnComplete();
        }
    }

    protected override void OnComplete()
    {
        base.OnComplete();
        CamM.Inst.SetCamMode(prevCamMode, true, true, true);
    }

    public override bool TryGetSpawnData(out SpawnData data)
    {
        data = this.SpawnData;
        return true;
    }

    public bool TrySetCustomActors(List<PoolableActorType> actors , int startSpawnIndex = 0, int startActorIndex = 0)
    {
        if (!getActorsFromCharacterSelect)
            return false;

		// Example: actors A, B, C with startActorIndex 1, startSpawnIndex 0 and
		// numSelectableActors 2 set slots 0 and 1 to B and C.
		for (int i = startActorIndex, j = startSpawnIndex; i < actors.Count && j < numSelectableActors; i++, j++)
        {
            // SpawnInfo is a struct, so the edited copy has to be written back.
            var si = spawnData.SpawnInfos[j];
            si.actorType = actors[i];
            spawnData.SpawnInfos[j] = si;

            hasSelectedActorsSet = true;
        }
        // Returns true whenever character select is enabled, even if no slot was changed.
        return true;
    }

    public override string ToString()
    {
        string s = "Spawn ";
        foreach(SpawnInfo i in spawnData.SpawnInfos)
            s += string.Format("{0}, ", i.actorType);
        return s;
    }
}
