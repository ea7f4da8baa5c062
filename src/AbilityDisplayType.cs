/// <summary>
/// Ability display categories; None is -1, and MAX equals 3.
/// </summary>
public enum AbilityDisplayType {
	None = -1,
	ClassAttack = 0,
	TieredAttack = 1,
	Ultimate = 2,
	MAX
}
