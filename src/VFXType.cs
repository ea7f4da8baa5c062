/// <summary>
/// When an ability's particle effect plays: the phases of its attack animation, or AutoFrameEvent
/// for effects fired by animation frame events.
/// </summary>
public enum VFXType
{
    Start1,
    Start2,
    Mid,
    Hit1,
    Hit2,
    End,
    AutoFrameEvent
}
