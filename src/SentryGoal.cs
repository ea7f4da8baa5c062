/*
 * Keeps an actor on overwatch while it is at full HP, for up to turnsUntilActive plan starts. At
 * level start it finds the owner's overwatch ability among the class abilities. IsValid needs the
 * counter above zero, full HP and an untriggered overwatch, and each SetStartState lowers the
 * counter. The single "Overwatch" action fires the ability at the actor's own cell, and its valid
 * and ability-valid funcs always accept.
 */
using System;
using UnityEngine;

/// <summary>
/// Turns into a overwatch specialist for a number of turns before back to killin'!
/// </summary>
[Serializable]
public class SentryGoal : Goal
{
    [SerializeField]
    private int turnsUntilActive = 6;
    private AbOverwatch overwatchAbility;

    protected override void OnLevelStartInternal(AIBehaviour behaviour)
    {
        if (GM.Inst.TryGetActorAbilityData(behaviour.Owner, State.Active, out ActorAbilityData data))
        {
            for (int i = 0; i < behaviour.GameState.classAbilities.Length; i++)
            {
                var classAbility = behaviour.GameState.classAbilities[i];
                // If several class abilities resolve to an AbOverwatch, the last one found is
                // kept.
                if (classAbility && Util.HasAbilityInList(data.attackAbilities[State.Active], classAbility.AbilityIdentifier, out Ability testAbility))
                {
                    var overwatch = testAbility as AbOverwatch;
                    if (overwatch)
                    {
                        overwatchAbility = overwatch;
                    }
                }
            }
        }
    }

    public override bool IsValid(AIBehaviour behaviour)
    {
        bool valid = true;
        valid &= this.turnsUntilActive > 0;

        if (behaviour.Owner.TryGetAttribute<AtHP>(out AtHP atHp, State.Active))
        {
            valid &= (atHp.HP == atHp.maxHp);
        }
        // If no overwatch ability was found, the null-conditional yields null, which isn't false,
        // so the goal is invalid.
        valid &= (overwatchAbility?.Triggered == false);
        return valid;
    }

    public override bool SetStartState(AIBehaviour behaviour)
    {
        // The counter persists across turns. Starting at 6, the sixth start brings it to 0, and
        // IsValid then fails.
        this.turnsUntilActive--;
        return true;
    }

    [GOAPAction("Overwatch")]
    ActionData AttackTargetWithAwareness(Actor actor, AIGameState gameState)
    {
        return overwatchAbility.GetAction(actor.ActiveState.coord, actor.ActiveState.coord);
    }

    [GOAPAction("Overwatch", setAsStateAction: true)]
    void AttackWithAwarenessStateChange(Actor actor, AIGameState gameState)
    {
        goalAchieved = true;
    }

    [GOAPAction("Overwatch", true)]
    bool CanAttackTargetWithAwareness(Actor actor, AIGameState gameState)
    {
        return true;
    }

    [GOAPAction("Overwatch", setAsAbilityValidFunc: true)]
    bool IsAwarenessAbilityValid(Actor owner, Actor target)
    {
        return true;
    }
}
