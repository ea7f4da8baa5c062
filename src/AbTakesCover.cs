/*
 * Declares that the owner can take cover by always returning true from OnGetCanTakeCover, and has
 * no state to copy.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "TakesCover", menuName = "RID/Abilities/Passives/TakesCover", order = 5)]
public class AbTakesCover : Ability
{
    public override void CopyAbility(Ability abil)
    {
        return;
    }
    public override bool OnGetCanTakeCover()
    {
        return true;
    }
}
