/*
 * Sets the owner's move space to ground on every query and always returns true.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ForceGrounded", menuName = "RID/Abilities/Passives/ForceGrounded", order = 5)]
public class AbForceGroundMovement : Ability
{
    public override void CopyAbility(Ability abil)
    {
    }

    public override bool OnGetMoveSpace(ref OccupySpace space)
    {
        space = OccupySpace.Ground;

        return true;
    }
}
