/// <summary>
/// Categorizes barks, from None (0) through Special (7), followed by MAX (8).
/// </summary>
public enum BarkType
{
	None,
	Attack,
	Defend,
	Move,
	Objective,
	Buff,
	Team,
	Special,
	MAX
}
