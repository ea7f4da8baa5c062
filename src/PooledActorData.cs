using UnityEngine;

/// <summary>
/// Request to place a pooled actor on the grid, carried by a pooled-actor ActionStep. A struct,
/// and serializable so action logs can record it.
/// </summary>
[System.Serializable]
public struct PooledActorData
{
    public PoolableActorType actorType;
    public Vector3Int coord;
    /// <summary>
    /// Team to give the actor; None keeps the prefab's team.
    /// </summary>
    public Team team;
    public SpawnTag tag;
    /// <summary>
    /// HP to start with; 0 or less keeps the prefab's HP.
    /// </summary>
    public int startHP;
    public bool spawnInvisible;
    public bool spawnWithLookAt;
    public Vector3Int lookAtOnSpawn;
}
