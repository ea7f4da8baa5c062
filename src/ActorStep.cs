/// <summary>
/// Lists the steps that can be applied to an actor, numbered from None (0) up to the MAX sentinel.
/// </summary>
public enum ActorStep
{
	None,
	SetAsCurrentActor,
	SpendAttack,
	SpendUltimate,
	BlockMovement,
	GrantAttack,
	GrantUltimate,
	UnblockMovement,
	RemoveAttack,
	RemoveUltimate,
	RemoveFromGrid,
	EnableInterrupt,
	DisableInterrupt,
	RefreshAbilitiesList,
	ClearDebuffs,
	MAX
}
