using UnityEngine;

/// <summary>
/// Difficulty Named Constants
/// </summary>
public enum Difficulty
{
    /// <summary>
    /// Values run 0 to 2 so they can index per-difficulty tables, with MAX as the count.
    /// </summary>
    Easy = 0,

    /// <summary>
    /// Default difficulty multipliers
    /// </summary>
    Medium = 1,

    /// <summary>
    /// Damage to Player Units increased by 50% (CTF reduced thematic assists by 50%)
    /// Damage to Decepticons increased by 50% (CTF mode Cube and Drop points show 3 turns in advance, and thematic assist items grant 50% extra benefit)
    ///Damage to Bosses increased by 100%
    /// </summary>
    Hard = 2,
    /// <summary>
    /// MAX is a count for loops and array sizes, not a selectable difficulty.
    /// </summary>
    MAX = 3,
}
