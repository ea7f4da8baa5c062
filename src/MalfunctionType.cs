/// <summary>
/// Malfunction kinds None, Goal and Turn; MAX follows as three.
/// </summary>
public enum MalfunctionType
{
    None = 0,
    Goal,
    Turn,
    MAX
}
