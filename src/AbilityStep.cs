/// <summary>
/// Ability steps for instances, the global list and enabling; MAX equals 7.
/// </summary>
public enum AbilityStep {
	None = 0,
	AddAnInstanceToActor = 1,
	RemoveAnInstanceFromActor = 2,
	AddToGlobalList = 3,
	RemoveFromGlobal = 4,
	EnableAbility = 5,
	DisableAbility = 6,
	MAX
}
