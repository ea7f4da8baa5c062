public enum AbilityRange {
	Self = 0,
	Melee = 1,
	Close = 2,
	Middle = 3,
	Long = 4,
	Very_Long = 5,
	Ultimate_Middle = 6,
	Ultimate_Long = 7,
	Ultimate_Mega = 8,
	/// <summary>
	/// Melee that may path to the target first (AbAttack). Added after the shipped values.
	/// </summary>
	MeleeMoveAllowed = 9,
	/// <summary>
	/// MAX takes the value 10, one past MeleeMoveAllowed, and counts the ranges.
	/// </summary>
	MAX
}
