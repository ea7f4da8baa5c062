/// <summary>
/// Action type of an ability (stat ActionType).
/// </summary>
public enum SelectionType
{
    None = 0,
    Attack,
    Ultimate
}
