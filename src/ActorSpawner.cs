using UnityEngine;

/// <summary>
/// Marks a spawn point in a mission scene; Grid matches spawns to it by its rounded position.
/// </summary>
public class ActorSpawner : MonoBehaviour
{
    /// <summary>
    /// While true, Grid sends spawns meant for this point to a living player unit's cell instead.
    /// </summary>
    public bool DisabledSpawningHere { get; private set; }

    public void OnLevelStart()
    {
        DisabledSpawningHere = false;
    }

    public void Cleanup()
    {
        DisabledSpawningHere = false;
    }

    public void SetEnabled()
    {
        DisabledSpawningHere = false;
    }

    public void SetDisabled()
    {
        DisabledSpawningHere = true;
    }
}
