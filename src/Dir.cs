using UnityEngine;

/// <summary>
/// An enum representing the different directional offsets possible,
/// up down left and right
/// </summary>
public enum Dir
{
    /// <summary>
    /// Values run clockwise from Up, so adding 2 modulo MAX gives the opposite direction, for
    /// example Right (1) becomes Left (3).
    /// </summary>
    Up = 0,
    Right,
    Down,
    Left,
    MAX
}
