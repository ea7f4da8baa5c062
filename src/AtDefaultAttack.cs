/*
 * Exposes an actor's serialized default Ability; CopyAttribute takes the other attribute's
 * ability.
 */
using UnityEngine;

public class AtDefaultAttack : ActorAttribute
{
    [SerializeField]
    Ability defaultAttack;
    public Ability DefaultAttack
    {
        get
        {
            return defaultAttack;
        }
    }

    public override void CopyAttribute(ActorAttribute att)
    {
        defaultAttack = ((AtDefaultAttack)att).DefaultAttack;
    }
}
