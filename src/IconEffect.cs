using UnityEngine;

/// <summary>
/// Icon effects with None first; MAX follows as three.
/// </summary>
public enum IconEffect
{
    None = 0,
    ScrollStripes,
    Pulse,
    MAX
}
