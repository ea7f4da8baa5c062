/// <summary>
/// Delay class between projectiles (stat ProjectileDelay); CommonGraphics holds the time of each.
/// MAX counts the delay kinds and is not a delay itself.
/// </summary>
public enum ProjectileDelay
{
    None = 0,
    MAX
}
