using Syvebex.Common;
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using RoboRyanTron.SearchableEnum;
using static SurvivalStep;

/// <summary>
/// This mission will start with no enemies and waiting for the player to complete objectives.
/// The threat level will grow over time as the turns pass and the enemies start to overrun
/// the map.
/// </summary>
public class PortalSurvivalStep : MissionStep {

    [SerializeField]
    private DisplayString stepDescription = new DisplayString(2191);
    [SearchableEnum]
    public PoolableActorType targetActor = PoolableActorType.None;

    [HideInInspector, SerializeField]
    private SurvivalData[] difficultyDatas = new SurvivalData[3];
    /// <summary>
    /// Indexed by the difficulty enum, so difficultyDatas needs one entry per difficulty level;
    /// three by default.
    /// </summary>
    SurvivalData DiffData => difficultyDatas[(int)GM.Inst.currentDifficulty];
    
    List<Actor> killedActors = new List<Actor>();
    
    [HideInInspector]
    public PortalInfiniteSpawnData infiniteSpawnData = new PortalInfiniteSpawnData();

    [Tooltip("Delay between the actor starting their run and the hologram effect starting")]
    [SerializeField, HideInInspector]
    private float hologramStartDelay = 1f;

    [Tooltip("True: will always spawn the actors we need, even if they would land on others,\nFalse: will only spawn actors in if we find a valid space for them")]
    [SerializeField]
    private bool allowOverlappedSpawns = true;

    [SerializeField]
    [SearchableEnum]
    private SpawnTag spawnTag;

    Routine moveCheckRoutine = new Routine(false);
    List<int> freeSpawnIDs = new List<int>();
    /// <summary>
    /// Runs every frame until the step completes, moving freshly spawned actors off their spawner
    /// and onto their destination coord.
    /// </summary>
    IEnumerator MoveCheckRoutine()
    {
        while(true)
        {
            yield return null;

            // Ids are collected and removed after the loop because removing from the dictionary
            // while enumerating its keys would throw.
            foreach(int id in infiniteSpawnData.spawningActors.Keys)
            {
                if(infiniteSpawnData.spawnIDToDestinationCoord.TryGetValue(id, out Vector3Int moveCoord))
                {
                    Grid grid = GM.Inst.Grid;
                    Vector3Int spawnCoord = infiniteSpawnData.SpawnData.GetSpawnerFromID(id);
                    if (grid.TryGetPooledActorFromGrid(spawnCoord, infiniteSpawnData.spawningActors[id], State.Active, out PoolableActorPrefab poolableActorPrefab))
                    {
                        if(poolableActorPrefab.actor.Avatar is TransformerAvatar tAvatar)
                        {
                            // True when the destination is free;
                            // when it is false the code searches for a nearby free node instead.
                            bool anySpawnerValid = !grid.IsCoordBlocking(moveCoord, default, State.Active, V3IStep.VoluntaryMovement, null, null);
                            Vector3Int finalSpawnCoord = moveCoord;
                            if(!anySpawnerValid) {
                                if (grid.TryFindNearestValidSurroundingNode(infiniteSpawnData.SpawnData.GetSpawnerFromID(id), moveCoord, out finalSpawnCoord, V3IStep.VoluntaryMovement, OccupySpace.Ground, State.Active))
                                {
                                    anySpawnerValid = true;
                                }
                            }

                            //if we didn't find a valid neighbouring node then spawn on top of them
                            if (!anySpawnerValid && allowOverlappedSpawns) {
                                finalSpawnCoord = moveCoord;
                            }

                            tAvatar.ForceHologramToggle(false);
                            tAvatar.MakeVisible();
                            tAvatar.RunOffGridWait(finalSpawnCoord, null, (float runTime, TransformerAvatar avatar) =>{
                                // Clamped to Mathf.Epsilon so a zero configured time never gives
                                // HologramIn a zero duration.
                                float placementTime = Mathf.Max(CommonBase<CommonGraphics>.Inst.portalHologramInTime, Mathf.Epsilon);
                                avatar.HologramIn(placementTime, hologramStartDelay);
                            });                          
                        }
                        // The id is freed once its actor is found on the spawner, even if its
                        // avatar is not a TransformerAvatar and so never moves.
                        freeSpawnIDs.Add(id);
                    }
                }
            }
            foreach (int spawnID in freeSpawnIDs)
                infiniteSpawnData.spawningActors.Remove(spawnID);
            freeSpawnIDs.Clear();
        }
    }

    /// <summary>
    /// Called when we should perform our end-of-turn checks and see if the mission has ended.
    /// </summary>
    protected override void EvaluateInternal()
    {
        //we have ran out of turns
        if(DiffData.turnLimit >= 0 && subObjective.count >= DiffData.turnLimit)
        {
            OnComplete();
        }
        else if (targetActor != PoolableActorType.None && GM.Inst.Grid.TryFindPooledActor(targetActor, State.Active, out Actor actor, spawnTag))
        {
            // healthTargetPercentage is a fraction: with maxHp 200 and 0.25 the step completes
            // once HP is 50 or less.
            if(actor.TryGetAttribute(out AtHP atHP) && atHP.HP <= (atHP.maxHp * DiffData.healthTargetPercentage))
            {
                OnComplete();
            }
        }

    }

    /// <summary>
    /// Called when we skip the gameplay - don't actually need to do anything in here.
    /// </summary>
    protected override void SkipInternal()
    {
    }

    protected override void OnLevelStartInternal() {
        subObjective.subObjective = SubObjective.Survive;
        subObjective.max = DiffData.turnLimit;
        subObjective.count = 0;
        // Spawner coords come from the scene named in the mission data; if none of the loaded
        // scenes matches, nothing is set up and an error is logged.
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            if (SceneManager.GetSceneAt(i).name == missionData.SceneName)
            {
                infiniteSpawnData.SetUpSpawnerCoords(SceneManager.GetSceneAt(i));
                return;
            }
        }
        Debug.LogError("Failed to setup Spawning for scene " + missionData.SceneName, missionData);
    }

    /// <summary>
    /// Doesn't stop the player progressing
    /// </summary>
    public override bool IsBlocking()
    {
        return false;
    }

    protected override void StartInternal()
    {
        subObjective.count = 0;
        infiniteSpawnData.SetUp();
        // SetUp must run before SetUpNextSpawns so the first wave is queued against fresh data.
        infiniteSpawnData.SetUpNextSpawns();

        //Give warning if we don't have a win condition
        if(targetActor == PoolableActorType.None && DiffData.turnLimit < 0)
        {
            Debug.LogError("No win condition set for survival step, it will never complete");
        }
        moveCheckRoutine.Start(MoveCheckRoutine());

        UIM.Inst.UIMissionPanel.SetNewSubObjective(subObjective);
        UIM.Inst.UIMissionPanel.SetMissionDescription(stepDescription.LocalisationKey);
    }

    protected override void OnComplete()
    {
        base.OnComplete();
        // Stopping the routine here keeps it from moving actors after the step has ended.
        moveCheckRoutine.Stop(true);
        infiniteSpawnData.OnStepComplete();
        subObjective.complete = true;
        UIM.Inst.UIMissionPanel.OnObjectiveComplete(subObjective);
    }

    public override void OnActionEnd(ActionData action)
    {
        //We want to make sure we're not hitting multiple units in one turn
        killedActors.Clear();
    }

    public override void OnActorDamaged(Actor actor, bool killed, DamageSource source)
    {
        // The Contains check keeps an actor from being recorded twice when it takes several lethal
        // hits in one action.
        if (actor.TryGetAttribute(out AtTeam a, State.Active) && a.team.Is(Team.Computer) && killed == true && !killedActors.Contains(actor))
        {
            killedActors.Add(actor);
        }
    }

    /// <summary>
    /// Called when the turn changes
    /// </summary>
    public override void OnTurnEnd(Team turnTeam)
    {
        infiniteSpawnData.OnTurnEnd(turnTeam);

        //we are at the end of a round
        if(turnTeam == CommonBase<CommonMission>.Inst.RoundEndTeam)
        {
            subObjective.count++;

            //update the objectives ui to show the turns risen
            UIM.Inst.UIMissionPanel.UpdateSubObjective(subObjective);
            Util.ConditionalDebugLog($"{subObjective.max - subObjective.count} Turns left to survive");
        }
        // Spawns after the round count update, so a completed step can still spawn queued units
        // this turn.
        infiniteSpawnData.SpawnQueuedUnits();
    }

    public override string ToString() 
    {
        string s = "Survive for the turn Limit";
        if (targetActor != PoolableActorType.None)
            s += " (or until the target's health is lowered)";
        return s;
    }
}
