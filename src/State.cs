/// <summary>
/// Which copy of the game world a value belongs to: Active is the live state, Calc the scratch
/// copy that actions are simulated on before they are applied.
/// </summary>
public enum State
{
    Active = 0,
    Calc = 1,
    /// <summary>
    /// Null counts the states (loops run while below it), so a new state goes before it.
    /// StateWrapper holds one slot per state below Null.
    /// </summary>
    Null = 2,
    /// <summary>
    /// MAX is the same count as Null; it also marks "no state cached".
    /// </summary>
    MAX = Null
}
