/// <summary>
/// List of game modes that can be played in a match.
/// </summary>
public enum GameMode
{
    /// <summary>
    /// Campaign is 0, so an unset mode reads as Campaign; MAX is the count of modes.
    /// </summary>
    Campaign = 0,
    CaptureTheFlag,
    DecepticonGrudge,
    EnergonCapture,
    Horde,
    Timed,
    Cube,
    MAX
};
