/// <summary>
/// Shape of a range or area flood fill (Grid.GetNodesInRange).
/// </summary>
public enum RangeMode
{
    /// <summary>
    /// Every node reachable within the distance.
    /// </summary>
    Free,
    /// <summary>
    /// Straight lines from the centre only.
    /// </summary>
    Cardinal,
    Melee,
    Self,
    Square
}
