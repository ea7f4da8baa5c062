/*
 * Holds a mission's spawner positions and a list of spawn entries, and turns those entries into
 * one chained spawn action that the game manager runs. SetUpSpawnerCoords rebuilds the coordinate
 * list and the coordinate-to-instance-ID map from the loaded scene. Outside play mode it also
 * re-links each entry's coordinate index and spawner ID so the two agree. SpawnAll walks the
 * entries and resolves placeholder actor types. It links each grid spawn step, and its optional
 * entry animation, after the previous successful step, then injects the action. DrawIcons and the
 * ID lookups read the same two collections, so they assume those collections match the current
 * scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Syvebex.Common;

[System.Serializable]
public class SpawnData
{
    #region Serialized Fields
    /// <summary>
    /// if false, we add a trigger step to each spawn, meaning each spawning unit has the capacity to trigger all the spawns after them.
    /// if true, we don't use a trigger, spawns will happen in a chain, and spawning a unit will not trigger more spawns
    /// </summary>
    [HideInInspector]
    public bool groupedSpawnMode;

    /// <summary>
    /// Each entry points at a spawner twice: by coordIdx into spawnerCoords and by spawnerInstID
    /// into spawnerCoordToID. SetUpSpawnerCoords keeps the two in step.
    /// </summary>
    [SerializeField, HideInInspector]
    List<SpawnInfo> spawnInfos = new List<SpawnInfo>();
    public List<SpawnInfo> SpawnInfos => spawnInfos;

    /// <summary>
    /// Coordinates of every ActorSpawner under Grid/Spawners, in the order GetComponentsInChildren
    /// returns them, each rounded with ToVector3Int; entry coordIdx values index this list.
    /// </summary>
    [SerializeField, HideInInspector]
    List<Vector3Int> spawnerCoords = new List<Vector3Int>();
    public List<Vector3Int> SpawnerCoords => spawnerCoords;

    // So we don't have to worry about reordering the coords when a new spawner is added persistent ID
    [SerializeField, HideInInspector]
    Dictionary<Vector3Int, int> spawnerCoordToID = new Dictionary<Vector3Int, int>();
    public Dictionary<Vector3Int, int> SpawnerCoordToID => spawnerCoordToID;

    /// <summary>
    /// if Actors animates in or instantly appear at the door
    /// </summary>
    public bool actorsAnimateIn = true;

    /// <summary>
    /// This is the camera target for the coverage camera that will be looking at the spawner while the spawns happen
    /// </summary>
    [HideInInspector]
    public Vector3 cameraTargetWS;

    /// <summary>
    /// Pre-delay given to each entry's entry animation except the one at list index 0; it only
    /// takes effect when that animation step is added.
    /// </summary>
    [HideInInspector]
    public float groupSpawnDelay = 0.2f;

    /// <summary>
    /// Delay after the animation of the entry at the last list index only.
    /// </summary>
    [HideInInspector]
    public float postSpawnDelay;
    #endregion

    /// <summary>
    /// This spawns units with each spawnStep triggering the next, in the order there were put on the list
    /// </summary>
    public void SpawnAll(bool forceClearCoord = false, bool spawnInvisible = false)
    {
        SpawnAll(spawnInfos, forceClearCoord, spawnInvisible);
    }

    public void SpawnAll(List<SpawnInfo> infos, bool forceClearCoord = false, bool spawnInvisible = false)
    {
        // One action collects every step and is injected only at the end, after the combined
        // result is known.
        ActionData spawnAction = ActionData.Create(null, default(Vector3Int), default(Vector3Int));

        StepAddResult addResult = StepAddResult.Success;
        // Tail of the chain; it advances only on success, so a failed step's successor links to
        // the last step that did succeed.
        ActionStep lastAddedStep = null;

        for (int i = 0; i < infos.Count; i++)
        {
            SpawnInfo info = infos[i];
            // Dont spawn incorrect spawns
            if (!info.enabledDifficulties.Contains(GM.Inst.currentDifficulty))
            {
                continue;
            }

            // Entries whose coordIdx falls outside spawnerCoords are logged and skipped without
            // touching addResult.
            int coordIdx = info.coordIdx;
            if (coordIdx >= 0 && coordIdx < spawnerCoords.Count)
            {
                // Example with three entries: the delays are (pre 0, post 0), (pre
                // groupSpawnDelay, post 0), (pre groupSpawnDelay, post postSpawnDelay). The test
                // uses list position, so entries skipped for difficulty still count.
                float postSpawnDelayTime = i == infos.Count - 1 ? postSpawnDelay : 0.0f;
                float preSpawnDelayTime = i == 0 ? 0f : groupSpawnDelay;
                // Each entry gets its own trigger object, shared by its grid step and its
                // animation step; grouped mode passes null.
                ActionTrigger trigger = !groupedSpawnMode ? ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, default(Vector3Int), 1) : null;

                StepAddResult stepResult = TryAddSpawnStep(infos[i], spawnAction, lastAddedStep, out ActionStep newStep, trigger, preSpawnDelayTime, postSpawnDelayTime, forceClearCoord, spawnInvisible);
                if (stepResult == StepAddResult.Success)
                {
                    lastAddedStep = newStep;
                }

                addResult |= stepResult;
            }
            else
            {
                Debug.LogError(string.Format("Tried to spawn Mission Actor type {0} at an invalid coord Idx {1}", info.actorType, coordIdx));
            }
        }

        // Push action
        if (spawnAction.steps.Count > 0 && addResult == StepAddResult.Success)
        {
            // Injection needs at least one step and a combined result equal to Success.
            GM.Inst.InjectAction(spawnAction);
        }
        ActionData.Create(null, default(Vector3Int), default(Vector3Int));
    }

    /// <summary>
    /// Resolves the entry's actor type and asks the grid for a spawn step at the entry's spawner
    /// coordinate. When entry animations are on and the spawn is visible, it chains an animation
    /// step after that. The out parameter ends as whichever of the two came last, so callers chain
    /// the next spawn after the animation.
    /// </summary>
    public StepAddResult TryAddSpawnStep(SpawnInfo spawnInfo, ActionData spawnAction, ActionStep previousStep, out ActionStep lastAddedStep, ActionTrigger trigger = null, float preSpawnDelayTime = 0f, float postSpawnDelayTime = 0f, bool forceClearCoord = false, bool spawnInvisible = false)
    {
        // Team-member placeholder types become the mission's selected team member; other types
        // that cast to a dialogue role become the actor cast in that role. On lookup failure the
        // type is kept and an error is logged.
        if (Util.IsMultiplayerTeamMember(spawnInfo.actorType))
        {
            PoolableActorType type;
            if (LM.Inst.Mission.TryGetSelectedTeamMember(spawnInfo.actorType, out type))
            {
                spawnInfo.actorType = type;
            }
            else
            {
                Debug.LogError("Failed to find Actor to spawn for Team member " + spawnInfo.actorType);
            }
        }
        else
        {
            DialogueRole role;
            if (Util.TryCastToDialogueRole(spawnInfo.actorType, out role))
            {
                PoolableActorType type;
                if (CM.Inst.TryGetActorForRole(role, out type))
                {
                    spawnInfo.actorType = type;
                }
                else
                {
                    Debug.LogError("Failed to find Actor to spawn in " + role);
                }
            }
        }

        // spawnerCoords[spawnInfo.coordIdx] is read without a range check here, so callers must
        // pass a valid index, as SpawnAll does.
        StepAddResult result = GM.Inst.Grid.TryAddSpawnStep(
            spawnInfo.actorType,
            spawnInfo.spawnTeam,
            spawnerCoords[spawnInfo.coordIdx],
            spawnAction,
            out lastAddedStep,
            trigger,
            previousStep,
            requiresSpawner: true,
            forceClearCoord,
            forceAddStep: true,
            animateIn: true,
            spawnInfo.spawnTag,
            spawnInvisible);

        if (result == StepAddResult.Success && lastAddedStep != null)
        {
            previousStep = lastAddedStep;
            // The pre and post delays are carried only by this animation step, so with animations
            // off or invisible spawns they have no effect.
            if (actorsAnimateIn && !spawnInvisible)
            {
                // The animation runs at the coordinate of the actor the grid step pooled, not at
                // the spawner coordinate.
                lastAddedStep = ActionStep.CreateSpawnAnimStep(
                    spawnInfo.actorType,
                    previousStep.pooledActorValue.coord,
                    preSpawnDelayTime,
                    postSpawnDelayTime,
                    trigger,
                    this);
                // Links the animation directly after the grid step; its add result is not folded
                // into the returned result.
                spawnAction.TryAddNextStep(previousStep, lastAddedStep);
            }
        }

        return result;
    }
    /// <summary>
    /// Destroys previous icons to avoid overlap
    /// </summary>
    public void DrawIcons(Icon icon, Icon teamIcon = Icon.MAX)
    {
        // Every entry is drawn regardless of difficulty, and each coordIdx must be a valid index.
        for (int i = 0; i < spawnInfos.Count; i++)
        {
            var coord = spawnerCoords[spawnInfos[i].coordIdx];
            UIM.Inst.UIGridIcons.DrawIcon(
                coord,
                icon,
                2,
                true,
                null,
                CommonGraphic.Default,
                1,
                0.15f,
                UIGridIcons.LifeSpan.EndOfTurn,
                new UIGridIcons.IconAnimData(),
                IconEffect.None);

            // Icon.MAX means no team icon. The overhead icon bounces above the spawner and lasts
            // until the spawn, while the base icon lasts until the end of the turn.
            if (teamIcon != Icon.MAX)
            {
                var animData = new UIGridIcons.IconAnimData()
                {
                    isLooping = true,
                    floatArg0 = 3f,
                    v3Arg0 = coord + Vector3.up,
                    v3Arg1 = new Vector3(0f, 0.3f, 0f),
                    iconAnim = UIGridIcons.IconAnim.Bounce,
                    billboard = UIGridIcons.Billboard.ToCamera
                };
                // Any team icon other than Decepticon gets the Autobot graphic.
                CommonGraphic graphic = teamIcon == Icon.Decepticon ? CommonGraphic.Decepticon : CommonGraphic.Autobot;
                UIM.Inst.UIGridIcons.DrawOverheadIcon(coord, teamIcon, null, 1.5f, 0.5f, 90, 100, false, null, graphic, 1, 0.15f, UIGridIcons.LifeSpan.UntilSpawn, animData);
            }
        }
    }

    public void SetUpSpawnerCoords(Scene scene)
    {
        // An invalid or unloaded scene leaves both collections untouched.
        if (scene.IsValid() && scene.isLoaded)
        {
            // Both collections are emptied before the path lookup, so a scene without
            // Grid/Spawners ends with none.
            spawnerCoords.Clear();
            spawnerCoordToID.Clear();

            Transform spawners;
            if (Util.TryGetTransformFromPath(scene, "Grid/Spawners", out spawners))
            {
                // Inactive spawners are included, so indices do not depend on which spawners are
                // active.
                ActorSpawner[] spawnerObjects = spawners.GetComponentsInChildren<ActorSpawner>(includeInactive: true);
                foreach (var obj in spawnerObjects)
                {
                    Vector3Int coord = obj.transform.position.ToVector3Int();
                    spawnerCoords.Add(coord);
                    // Dictionary.Add throws if two spawners round to the same cell, which stops
                    // the rebuild part way.
                    spawnerCoordToID.Add(coord, obj.gameObject.GetInstanceID());
                }
            }
            else
            {
                Debug.LogError("Failed to find Grid/Spawners object. ALL SCENES MUST HAVE THIS OBJECT");
                return;
            }

            // Update spawnInfo idx when coords change.
            if (!Application.isPlaying)
            {
                // In edit mode the spawner ID wins. Example: the spawner an entry's ID names moves
                // from index 2 to 4, so coordIdx becomes 4. If no spawner has the entry's ID, the
                // ID is taken from the spawner at coordIdx instead, or cleared to 0 when coordIdx
                // is out of range.
                for (int i = 0; i < spawnInfos.Count; i++)
                {
                    SpawnInfo info = spawnInfos[i];
                    bool coordMatchFound = false;
                    foreach (Vector3Int coord in spawnerCoordToID.Keys)
                    {
                        if (info.spawnerInstID == spawnerCoordToID[coord])
                        {
                            coordMatchFound = true;
                            if (info.coordIdx < 0 || info.coordIdx >= spawnerCoords.Count || coord != spawnerCoords[info.coordIdx])
                            {
                                info.coordIdx = spawnerCoords.IndexOf(coord);
                                // Set by each repair branch so callers can tell the entries were
                                // changed.
                                EditorIsStepDirty = true;
                                Util.ConditionalDebugLog(string.Format("Updating Coord to match ID, new coord: {0}", coord));
                            }
                        }
                    }

                    if (!coordMatchFound)
                    {
                        if (info.coordIdx < 0 || info.coordIdx >= spawnerCoords.Count)
                        {
                            info.spawnerInstID = 0;
                            EditorIsStepDirty = true;
                            Util.ConditionalDebugLog(string.Format("spawnerCoord out of range, new ID: {0}", info.spawnerInstID));
                        }
                        else
                        {
                            int instanceId = spawnerCoordToID[spawnerCoords[info.coordIdx]];
                            if (info.spawnerInstID != instanceId)
                            {
                                info.spawnerInstID = instanceId;
                                EditorIsStepDirty = true;
                                Util.ConditionalDebugLog(string.Format("Updating ID to match spawnerCoord, new ID: {0}", info.spawnerInstID));
                            }
                        }
                    }

                    // Writes the possibly changed entry back into the list.
                    spawnInfos[i] = info;
                }
            }
        }
    }

    /// <summary>
    /// Reverse lookup from instance ID to coordinate by linear scan; an unknown ID logs an error
    /// and returns Util.NULL_V3I.
    /// </summary>
    public Vector3Int GetSpawnerFromID(int ID)
    {
        if (!spawnerCoordToID.ContainsValue(ID))
        {
            Debug.LogError("ID value not found in spawnerCoordToID");
            return Util.NULL_V3I;
        }

        foreach (Vector3Int kp in spawnerCoordToID.Keys)
        {
            if (spawnerCoordToID[kp] == ID)
            {
                return kp;
            }
        }

        Debug.LogError("ID value not found in spawnerCoordToID");
        return Util.NULL_V3I;
    }

    /// <summary>
    /// Maps index to coordinate to instance ID; throws on an out-of-range index or a coordinate
    /// missing from the map.
    /// </summary>
    public int GetInstanceIDForSpawner(int spawnerIdx)
    {
        return SpawnerCoordToID[spawnerCoords[spawnerIdx]];
    }

    [HideInInspector]
    public bool EditorIsStepDirty { get; set; }
}
