/// <summary>
/// Holds progress on one sub-objective (count toward max, a completion flag, and the actor type or
/// ability involved); LocKey maps each sub-objective kind to a fixed localisation key and returns
/// -1 for any other kind.
/// </summary>
public struct SubObjectiveData {
    public SubObjective subObjective;
    public int max;
    public int count;
    public PoolableActorType actor;
    public Ability ability;
    public bool complete;

    public int LocKey {
        get {
            switch(this.subObjective) {
                case SubObjective.ClearArea:
                    return 320;
                case SubObjective.ReachDestination:
                    return 318;
                case SubObjective.Survive:
                    return 319;
                case SubObjective.Defend:
                    return 568;
                case SubObjective.UseAbility:
                    return 1384;
                case SubObjective.DecepticonGrudge:
                    return 1838;
                default:
                    return -1;
            }
        }
    }
}
