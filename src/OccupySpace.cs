using System;

/// <summary>
/// OccupySpaces that can represent different flags for things like
/// target selection etc.
/// </summary>
[Flags]
public enum OccupySpace
{
    /// <summary>
    /// Flags allow Ground | Air (3) to mean both spaces; there is no 0 member for none.
    /// </summary>
    Ground = 1, Air = 2
}
