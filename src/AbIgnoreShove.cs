/*
 * Carries no data or behaviour; CopyAbility does nothing.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "IgnoreShove", menuName = "RID/Abilities/Passives/IgnoreShove", order = 1)]
public class AbIgnoreShove : Ability
{
    public override void CopyAbility(Ability abil)
    {
    }
}
