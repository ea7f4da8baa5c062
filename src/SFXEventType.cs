/// <summary>
/// Game events that set music parameters (CommonSounds maps each to its parameter values).
/// </summary>
public enum SFXEventType
{
    LevelStart,
    CutsceneStart,
    CutsceneEnd,
    MissionSuccess,
    MissionFailed,
    FirstAttack,
    FirstEnemyKilled
}
