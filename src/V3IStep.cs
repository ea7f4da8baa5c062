using System;

/// <summary>
/// Kind of movement a coordinate-list step makes. Each kind has its own bit; the masks at the end
/// group them, so kinds are tested by masking (or Util.Is / HasFlag).
/// </summary>
[Flags]
public enum V3IStep
{
    /// <summary>
    /// No kind; as a filter (ActionStep.GetV3ICount) it matches every kind.
    /// </summary>
    None = 0,
    Run = 1 << 0,
    Vehicle = 1 << 1,
    Jump = 1 << 2,
    Shove = 1 << 3,
    ShoveWithImpact = 1 << 4,
    ShoveImpact = 1 << 5,
    SloppyShoveImpact = 1 << 6,
    Throw = 1 << 7,
    ThrowWithImpact = 1 << 8,

    /// <summary>
    /// Moves the actor makes itself.
    /// </summary>
    VoluntaryMovement = Run | Vehicle | Jump,
    /// <summary>
    /// Moves forced on the actor by someone else: shoves and throws.
    /// </summary>
    InvoluntaryMovement = Shove | ShoveWithImpact | ShoveImpact | SloppyShoveImpact | Throw | ThrowWithImpact,
    Movement = VoluntaryMovement | InvoluntaryMovement
}
