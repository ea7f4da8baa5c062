/// <summary>
/// Names shared graphics from Default (0) to DisabledEnergon (11), followed by MAX (12).
/// </summary>
public enum CommonGraphic
{
	Default,
	Autobot,
	Decepticon,
	Danger,
	Disabled,
	AP,
	UIBackground,
	NetGain,
	MissionDestination,
	AutobotEnergon,
	DecepticonEnergon,
	DisabledEnergon,
	MAX
}
