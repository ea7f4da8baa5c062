/// <summary>
/// Maps downloadable content packs to fixed, explicitly assigned integer identifiers, some
/// negative, with None at zero.
/// </summary>
public enum DLCID
{
    None,
    NeonAutobots = 1859891567,
	BattleHardenedAutobots = -1655856686,
    GoldAutobots = -1333456363,
	EnergonAutobots = -1567811213,
	NemesisPrimeGoldBumblebee = 29510034,
	CubeMode = 1887358600
}
