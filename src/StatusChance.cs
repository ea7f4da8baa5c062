/// <summary>
/// Status effect chance class (stat StatusChance). The value indexes CommonAbility.statusChance,
/// which holds the percentage of each class.
/// </summary>
public enum StatusChance
{
}
