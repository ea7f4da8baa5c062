/// <summary>
/// How an ability is aimed (stat TargettingMode): any node, only legal actor targets, or a
/// straight line. None is an ability used without picking a target.
/// </summary>
public enum TargetMode
{
    None = 0,
    Free,
    ActorsOnly,
    Cardinal
}
