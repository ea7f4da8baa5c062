using UnityEngine;

/// <summary>
/// Different faction teams. Can be used in instances where the target
/// must not be the same as us.
/// Cube was added for capture mode.
/// </summary>
public enum DisplayTeam
{
    /// <summary>
    /// None is 0, so a default or unset team never equals a real faction.
    /// </summary>
    None = 0,
    Autobot,
    Decepticon,
    Cube
}
