/// <summary>
/// Lists bark triggers starting at OnApply = 1, so zero names no member.
/// </summary>
public enum BarkTrigger
{
	OnApply = 1,
	OnAnimStart,
	MAX,
}
