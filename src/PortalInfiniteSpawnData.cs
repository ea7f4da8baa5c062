/*
 * Spawns units through portals: queued units spawn invisible with no animate-in, and each queued
 * enemy is recorded by its spawner ID next to the destination coordinate set on that spawn point.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class PortalInfiniteSpawnData : InfiniteSpawnData
{
    protected override bool SpawnInvisible => true;
    public Dictionary<int, PoolableActorType> spawningActors = new Dictionary<int, PoolableActorType>();
    public Dictionary<int, Vector3Int> spawnIDToDestinationCoord = new Dictionary<int, Vector3Int>();

    public override void SetUp()
    {
        base.SetUp();
        // Covers every spawn point regardless of difficulty. It uses the same
        // index-to-coordinate-to-ID lookup as SetUpNextSpawns, so the destination keys match the
        // IDs OnSpawnAdded receives.
        for (int i = 0; i < spawnPoints.Count; i++)
        {
            int spawnID = 0;
            int spawnInstID = spawnPoints[i].spawnID;

            if (spawnInstID < spawnData.SpawnerCoords.Count)
            {
                Vector3Int spawnCoord = spawnData.SpawnerCoords[spawnInstID];

                // A missing coordinate or an out-of-range index only shows a message, and no
                // destination is stored for that point.
                if (spawnData.SpawnerCoordToID.ContainsKey(spawnCoord))
                {
                    spawnID = spawnData.SpawnerCoordToID[spawnCoord];
                    spawnIDToDestinationCoord[spawnID] = spawnPoints[i].targetPosition;
                }
                else
                    DM.Inst.DisplayGeneralInfo($"ID for Coord({spawnCoord}) can't be found");
            }
            else
                DM.Inst.DisplayGeneralInfo($"SpawnID({spawnInstID}) too large for spawner count ({spawnData.SpawnerCoords.Count})");
        }
        this.SpawnData.actorsAnimateIn = false;
    }

    protected override void OnSpawnAdded(PoolableActorType actorType, int spawnID)
    {
        // Holds one pending actor per spawner ID; a repeat is logged and the first entry is kept.
        if(spawningActors.ContainsKey(spawnID))
        {
            Debug.LogError($"Tried to spawn an actor at {spawnID}, but it was already in use!");
            return;
        }
        Util.ConditionalDebugLog("PORTAL SPAWN ADDED");

        spawningActors[spawnID] = actorType;
    }
}
