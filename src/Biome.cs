/// <summary>
/// Lists biomes from Suburbs (0) to Cybertron (3), followed by MAX (4).
/// </summary>
public enum Biome
{
	Suburbs,
	Desert,
	Forest,
	Cybertron,
	MAX
}
