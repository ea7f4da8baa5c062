/*
 * Holds a gender set on the asset and exposes it read-only; CopyAbility copies it from another
 * instance.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "FixedGender", menuName = "RID/Abilities/Passives/Fixed Gender", order = 5)]
public class AbFixedGender : Ability
{
    [Header("Custom")]
    [SerializeField] private Gender gender;

    public Gender Gender => gender;

    public override void CopyAbility(Ability abil)
    {
        AbFixedGender abilF = (AbFixedGender)abil;

        gender = abilF.gender;
    }
}
