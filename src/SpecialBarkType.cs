/// <summary>
/// Barks for special events. Invalid marks a bark that is not of this kind.
/// </summary>
public enum SpecialBarkType
{
    Invalid = -1,
    BombPlaced = 0
}
