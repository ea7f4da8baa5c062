/// <summary>
/// What a ProtectGoal guards.
/// </summary>
public enum ProtectTarget
{
    AIFlag,
    PlayerFlagHolder
}
