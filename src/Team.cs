using System;

/// <summary>
/// Team is a bit mask: each single team has its own bit, and the masks below combine them, so
/// teams are compared by masking (Util.Is, Util.IsFriend) rather than with ==.
/// </summary>
[Flags]
public enum Team
{
    /// <summary>
    /// No team; also the "not set" value.
    /// </summary>
    None = 0,
    Player_1 = 1 << 0,
    Player_2 = 1 << 1,
    Computer_1 = 1 << 2,
    Computer_2 = 1 << 3,
    Cube = 1 << 4,
    Energon = 1 << 5,
    /// <summary>
    /// Sentinel for a team that has not been worked out; it shares no bit with any real team.
    /// </summary>
    Unknown = 1 << 6,

    Player = Player_1 | Player_2,
    Computer = Computer_1 | Computer_2,
    /// <summary>
    /// Every team that fights and can capture: both player and both computer teams. A capture
    /// point whose capturing team has all these bits set is contested.
    /// </summary>
    Transformers = Player | Computer,
    /// <summary>
    /// Teams steered by a human at a controller.
    /// </summary>
    PlayerControlled = Player,
    /// <summary>
    /// Every real team that no human steers.
    /// </summary>
    NonPlayer = Computer | Cube | Energon
}
