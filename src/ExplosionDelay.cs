/// <summary>
/// Explosion delay kinds; MAX follows the last, so it equals two.
/// </summary>
public enum ExplosionDelay
{
    None = 0,
    RocketRoar,
    MAX
}
