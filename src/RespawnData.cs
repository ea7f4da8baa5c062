using UnityEngine;

/// <summary>
/// A pending respawn in the zone and capture modes. A struct, so the list holds copies: a change
/// persists only when the copy is written back.
/// </summary>
public struct RespawnData
{
    public Vector3Int coord;
    public int roundsRemaining;
    public int spawnIdx;
    public Team team;
    public PoolableActorType actorType;
}
