/// <summary>
/// How an ability is aimed (stat TargettingMode): any node, only legal actor targets, or a
/// straight line (Ability's stat text lists them in this order, and ActionGenerator reads 1 as
/// actors only). None is an ability used without picking a target.
/// </summary>
public enum TargetMode
{
    Free = 0,
    ActorsOnly = 1,
    Cardinal = 2,
    None = 3
}
