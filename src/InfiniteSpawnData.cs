/*
 * Keeps enemy units arriving during a mission. SetUp narrows the configured spawn points and enemy
 * types to those enabled for the current difficulty. OnTurnEnd counts turns and calls
 * SetUpNextSpawns, which queues random enemy and spawner pairs into the shared SpawnData.
 * SpawnQueuedUnits then spawns that queue and makes every enabled spawner free again. A spawner
 * picked for a queued unit is removed from the free list until the queue is spawned. SetUp must
 * run before the first turn end, and spawner coordinates come from SetUpSpawnerCoords.
 */
using Syvebex.Common;
using RoboRyanTron.SearchableEnum;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

[Serializable]
public class InfiniteSpawnData
{
    [HideInInspector, SerializeField] protected SpawnData spawnData = new SpawnData();

    /// <summary>
    /// Rebuilt by SetUp from spawnEnemies and used as the pool for random enemy picks; when it is
    /// empty, SetUpNextSpawns queues nothing.
    /// </summary>
    [HideInInspector, SearchableEnum, SerializeField] protected List<PoolableActorType> spawningEnemies = new List<PoolableActorType>();
    [HideInInspector, SerializeField] protected List<ActorDifficulties> spawnEnemies = new List<ActorDifficulties>();

    [HideInInspector, SerializeField] protected List<SpawnDifficulties> spawnPoints = new List<SpawnDifficulties>();

    /// <summary>
    /// Counts turn ends of CommonMission's SpawnAfterTeam since the last wave was queued; SetUp
    /// resets it.
    /// </summary>
    protected int turnCounter = 0;
    [HideInInspector, SerializeField] public bool despawnOnEnd;
    [HideInInspector, SerializeField] private DifficultiesModifiers[] difficultyDatas = new DifficultiesModifiers[3];

    public SpawnData SpawnData { get => spawnData; }

    /// <summary>
    /// Picks the modifier entry by the integer value of the current difficulty, so the three array
    /// slots line up with difficulty values 0 to 2.
    /// </summary>
    private DifficultiesModifiers DiffData { get => difficultyDatas[(int)GM.Inst.currentDifficulty]; }

    protected List<Actor> decepticonActors = new List<Actor>();
    /// <summary>
    /// Spawn IDs still free for queuing in the current round; both SetUp and SpawnQueuedUnits
    /// refill it from spawnPoints.
    /// </summary>
    protected List<int> unusedSpawners = new List<int>();

    protected virtual bool SpawnInvisible { get => false; }

    [Serializable]
    public struct ActorDifficulties
    {
        [SearchableEnum]
        public PoolableActorType actorType;
        public List<Difficulty> enabledDifficulties;

        public ActorDifficulties(PoolableActorType a)
        {
            actorType = a;
            enabledDifficulties = new List<Difficulty>();
            // New entries start enabled for difficulty values 0, 1 and 2.
            for (int i = 0; i < 3; i++)
                enabledDifficulties.Add((Difficulty)i);
        }
    }

    [Serializable]
    public struct SpawnDifficulties
    {
        public int spawnID;
        public List<Difficulty> enabledDifficulties;
        public Vector3Int targetPosition;

        public SpawnDifficulties(int s)
        {
            spawnID = s;
            enabledDifficulties = new List<Difficulty>();
            for (int i = 0; i < 3; i++)
                enabledDifficulties.Add((Difficulty)i);
            targetPosition = VectorX.ToVector3Int(Vector3X.zero);
        }
    }

    [Serializable]
    public struct DifficultiesModifiers
    {
        public int maxTotalEnemies;
        public int maxUnitsPerSpawn;
        /// <summary>
        /// Number of SpawnAfterTeam turn ends needed before a wave is queued; 0 or less queues a
        /// wave on every call.
        /// </summary>
        public int spawnFrequency;
    }

    public virtual void SetUp()
    {
        turnCounter = 0;
        spawnData.SpawnInfos.Clear();
        unusedSpawners.Clear();
        for (int i = 0; i < spawnPoints.Count; i++)
        {
            if (spawnPoints[i].enabledDifficulties.Contains(GM.Inst.currentDifficulty))
            {
                unusedSpawners.Add(spawnPoints[i].spawnID);
            }
        }

        spawningEnemies.Clear();
        for (int i = 0; i < spawnEnemies.Count; i++)
        {
            if (spawnEnemies[i].enabledDifficulties.Contains(GM.Inst.currentDifficulty))
            {
                spawningEnemies.Add(spawnEnemies[i].actorType);
            }
        }
    }

    public void OnTurnEnd(Team team)
    {
        if (team == CommonMission.Inst.SpawnAfterTeam)
        {
            turnCounter++;
        }

        // Runs after every team's turn end, but only the SpawnAfterTeam's turns advance the
        // counter that makes a wave due.
        SetUpNextSpawns();
    }

    public void OnStepComplete()
    {
        if (despawnOnEnd)
        {
            GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Computer, ref decepticonActors);

            ActionData actionData = ActionData.Create();
            // Empty anchor step; each removal step below is chained after this same step.
            ActionStep lastStep = new ActionStep(null, null, AAnim.None, new AAnims.AArgs());
            actionData.TryAddNextStep(null, lastStep, false);
            for (int i = 0; i < decepticonActors.Count; i++)
            {
                Actor actor = decepticonActors[i];
                // Actors without an HP attribute, or at 0 HP or below, are left on the grid.
                if (actor.TryGetAttribute(out AtHP ah) && ah.HP > 0)
                {
                    AAnims.AArgs args = new AAnims.AArgs();
                    args.floatArg0 = 1.0f;
                    args.sfxEventArg0 = CommonSounds.Inst.defaultHologramSFX;

                    ActionStep step = ActionStep.CreateActor(actor, ActorStep.RemoveFromGrid, null, AAnim.HologramActorOut, args);
                    actionData.TryAddNextStep(lastStep, step);
                }
            }
            // Injected (InjectAction has no force flag), so the despawn queues behind an action in progress.
            GM.Inst.InjectAction(actionData);
        }
    }

    public void SetUpNextSpawns()
    {
        if (spawningEnemies.Count == 0)
        {
            return;
        }

        // With spawnFrequency 2, the first spawn-team turn end sets the counter to 1, the second
        // sets it to 2, and a wave is queued with the counter reset to 0.
        if (turnCounter >= DiffData.spawnFrequency)
        {
            turnCounter = 0;

            GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Computer, ref decepticonActors);
            int aliveDecepticons = 0;
            for (int i = 0; i < decepticonActors.Count; i++)
            {
                if (decepticonActors[i].TryGetAttribute(out AtHP atHP) && atHP.HP > 0)
                {
                    aliveDecepticons++;
                }
            }

            // Leaves room for units already alive and units already queued. For example, a max of
            // 10 with 4 alive and 2 queued gives 4, capped to 3 by maxUnitsPerSpawn 3. A result of
            // 0 or less queues nothing.
            int numSpawns = DiffData.maxTotalEnemies - aliveDecepticons - spawnData.SpawnInfos.Count;
            numSpawns = Mathf.Min(numSpawns, DiffData.maxUnitsPerSpawn);

            for (int i = 0; i < numSpawns; i++)
            {
                if (unusedSpawners.Count == 0)
                {
                    Debug.LogError("Ran out of unused Spawners");
                    return;
                }
                // The chosen spawn ID doubles as an index into SpawnerCoords.
                int spawnerIDX = unusedSpawners[UnityEngine.Random.Range(0, unusedSpawners.Count)];
                int randomEnemy = UnityEngine.Random.Range(0, spawningEnemies.Count);
                // An out-of-range ID is logged and that unit is skipped, and the ID stays in the
                // free list.
                if (spawnerIDX >= spawnData.SpawnerCoords.Count)
                {
                    Debug.LogError($"SpawnIDX {spawnerIDX} is >= to {spawnData.SpawnerCoords.Count}");
                    continue;
                }
                int spawnID = spawnData.SpawnerCoordToID[spawnData.SpawnerCoords[spawnerIDX]];
                spawnData.SpawnInfos.Add(new SpawnInfo(spawningEnemies[randomEnemy], spawnerIDX, spawnID, Team.None, SpawnTag.Untagged));

                OnSpawnAdded(spawningEnemies[randomEnemy], spawnID);

                // Keeps the same spawner from being picked again until SpawnQueuedUnits refills
                // the list.
                unusedSpawners.Remove(spawnerIDX);
            }
        }
    }

    protected virtual void OnSpawnAdded(PoolableActorType actorType, int spawnID) { }

    public void SpawnQueuedUnits()
    {
        spawnData.SpawnAll(false, SpawnInvisible);
        spawnData.SpawnInfos.Clear();

        // Rebuilds the free list exactly as SetUp does, so every enabled spawner can be picked for
        // the next wave.
        unusedSpawners.Clear();
        for (int i = 0; i < spawnPoints.Count; i++)
        {
            if (spawnPoints[i].enabledDifficulties.Contains(GM.Inst.currentDifficulty))
            {
                unusedSpawners.Add(spawnPoints[i].spawnID);
            }
        }
    }

    public void SetUpSpawnerCoords(Scene scene)
    {
        spawnData.SetUpSpawnerCoords(scene);
    }
}
