/// <summary>
/// What a range or area map holds for each coordinate. A struct: maps hand out copies, so a
/// changed value has to be written back.
/// </summary>
public struct CoordTargetInfo
{
    /// <summary>
    /// Path cost or step distance from the source of the range.
    /// </summary>
    public int weight;
    /// <summary>
    /// True for a cell on the edge of the range.
    /// </summary>
    public bool isPerimeter;

    public CoordTargetInfo(int weight, bool isPerimeter = false)
    {
        this.weight = weight;
        this.isPerimeter = isPerimeter;
    }
}
