/// <summary>
/// Lists cover priorities: None (0), CloseToPlayer (1), FarFromPlayer (2), then MAX (3).
/// </summary>
public enum CoverPriority
{
	None,
	CloseToPlayer,
	FarFromPlayer,
	MAX
}
