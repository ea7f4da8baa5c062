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
	/// MAX takes the value 9, one past Ultimate_Mega, and counts the ranges.
	/// </summary>
	MAX
}
