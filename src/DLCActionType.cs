/// <summary>
/// Lists content actions NONE (0), REMOVE (1) and ADD (2), and declares no MAX member.
/// </summary>
public enum DLCActionType
{
	NONE,
	REMOVE,
	ADD
}
