/*
 * Sets the owner's move space to air while isActivated is true; otherwise it leaves the space
 * unchanged and returns false.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Flying", menuName = "RID/Abilities/Passives/Flying", order = 5)]
public class AbFlying : Ability
{
    public bool isActivated = true;

    public override void CopyAbility(Ability abil)
    {
        isActivated = ((AbFlying)abil).isActivated;
    }

    public override bool OnGetMoveSpace(ref OccupySpace space)
    {
        if (isActivated)
        {
            space = OccupySpace.Air;
        }

        return isActivated;
    }
}
