/// <summary>
/// What a purely visual ActionStep shows. None (0) and MAX mean the step has no visual part.
/// </summary>
public enum VisualStep
{
    None = 0,
    DrawActiveIcon,
    ClearActiveIcon,
    DrawCalcIcon,
    DrawActiveAoE,
    DrawCalcAoE,
    DrawModifyHP,
    PlayPFX,
    PlayPFXTriggered,
    StopAbilityPFX,
    SpawnPFXOnBuzzZone,
    CapturePointChangeTeam,
    ShowAutoTutorial,
    IgnoreVisualStep,
    MAX
}
