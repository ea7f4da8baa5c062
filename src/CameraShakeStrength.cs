/// <summary>
/// Lists camera shake strengths from None (0) to Full (4), followed by MAX (5).
/// </summary>
public enum CameraShakeStrength
{
	None,
	Quarter,
	Half,
	ThreeQuarters,
	Full,
	MAX
}
