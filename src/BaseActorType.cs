/// <summary>
/// Identifies base actor types with sequential values from BumbleBee (0) to Dirge (30), and MAX is
/// 31, one past the last.
/// </summary>
public enum BaseActorType
{
	BumbleBee,
	Windblade,
	OptimusPrime,
	Grimlock,
	Ratchet,
	Arcee,
	Cube,
	Slipstream,
	Shadowstriker,
	Soundwave,
	Starscream,
	Shockwave,
	Megatron,
	AcidStorm,
	AllSpark,
	Brawler,
	Offroad,
	Seeker,
	TeletraanX,
	Wheeljack,
	Scout,
	HyperDrive,
	DeadEnd,
	Blackjack,
	Roadtrap,
	BattleTrap,
	Thrust,
	Ramjet,
	NovaStorm,
	Thundercracker,
	Dirge,
	MAX
}
