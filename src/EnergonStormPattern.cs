/// <summary>
/// Energon storm patterns are numbered 1 to 4 explicitly, with None as 0.
/// </summary>
public enum EnergonStormPattern
{
    None = 0,
    Surround = 1,
    Sweep = 2,
    Expand = 3,
    Moving = 4,
}
