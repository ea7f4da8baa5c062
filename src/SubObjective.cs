/// <summary>
/// Kind of mission sub-objective shown on the mission panel.
/// </summary>
public enum SubObjective
{
    None,
    Kill,
    DefeatTeam,
    ClearArea,
    ReachDestination,
    Survive,
    Defend,
    UseAbility,
    InspectMode,
    DecepticonGrudge
}
