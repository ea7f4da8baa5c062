/// <summary>
/// Shove distance class (stat ShoveStrength). The value indexes CommonAbility.shoveStrength, which
/// holds the distance of each class.
/// </summary>
public enum ShoveStrength
{
}
