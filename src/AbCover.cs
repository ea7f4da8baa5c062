using UnityEngine;

[CreateAssetMenu(fileName = "Cover", menuName = "RID/Abilities/Passives/Cover", order = 5)]
public class AbCover : Ability
{
    /// <summary>
    /// Low cover can be vaulted over; high cover cannot, and units lean out from behind it.
    /// </summary>
    public bool canBeVaulted = true;

    public override void CopyAbility(Ability abil)
    {
        canBeVaulted = ((AbCover)abil).canBeVaulted;
    }

    /// <summary>
    /// The owner's coordinate gives cover against every team's fire.
    /// </summary>
    public override bool OnGetProvideCover(Team team)
    {
        return true;
    }
}
