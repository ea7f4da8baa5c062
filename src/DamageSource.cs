/// <summary>
/// Lists damage sources from None (0) through Storm (7), followed by MAX (8).
/// </summary>
public enum DamageSource
{
	None,
	Debug,
	Attack,
	Impact,
	Explosion,
	DamageOverTime,
	Mission,
	Storm,
	MAX
}
