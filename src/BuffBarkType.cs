/// <summary>
/// Lists buff and status bark kinds. Invalid is -1 and None is 0, and the rest count up to
/// ImmuneToMissionDamage at 26, so MAX is 27.
/// </summary>
public enum BuffBarkType
{
	Invalid = -1, // not a bark of this kind (BarkData.Bark)
	None,
	Healed,
	Revived,
	Energon_Gain,
	Energon_Half,
	Energon_Full,
	Invincible,
	Defense_Surge_Start,
	Attack_Surge_Start,
	Shocked_Start,
	Anchored_Start,
	Disarmed_Start,
	Defense_Drop_Start,
	Attack_Drop_Start,
	Confused_Start,
	Charging_Start,
	Invincible_Hit,
	Shocked_End,
	Anchored_End,
	Disarmed_End,
	Defense_Drop_End,
	Attack_Drop_End,
	Confused_End,
	Ignited,
	IgnitedRem,
	SelfTakeStealthAdd,
	ImmuneToMissionDamage,
	MAX
}
