/// <summary>
/// Aiming animation of an ability (stat TargettingAnim).
/// </summary>
public enum TargettingAnim
{
    None = 0,
    NoneWithRangedAttack,
    AimGun,
    RaiseFist,
    ThrowGrenade,
    Turbine
}
