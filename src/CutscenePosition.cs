/// <summary>
/// Defines cutscene positions, where Left is the only member and has the value zero.
/// </summary>
public enum CutscenePosition
{
	Left
}
