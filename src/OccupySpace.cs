using System;

/// <summary>
/// OccupySpaces that can represent different flags for things like
/// target selection etc.
/// </summary>
[Flags]
public enum OccupySpace
{
    /// <summary>
    /// Flags allow Ground | Air (3) to mean both spaces (Full); None (0) is no space.
    /// </summary>
    None = 0, Ground = 1, Air = 2, Full = Ground | Air
}
