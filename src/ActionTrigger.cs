using UnityEngine;

/// Calculated or cost evaluation: [calc]
/// Action evaluation at a state: [state]
/// At a specific state [state calc]

/// <summary>
///     ActionTrigger is the class which defines the RULE which must be satisfied before executing an Action/ActionStep.
/// </summary>
[System.Serializable]
public class ActionTrigger
{
    /// <summary>
    /// Set by the animation or step runner; only ActorEnterCoord and ActorDamaged are evaluated
    /// here, every other type reports false from IsTriggered.
    /// </summary>
    public TriggerType triggerType { get; set; }
    public int triggerIndex { get; set; }
    public Actor actor { get; set; }
    public Vector3Int coord { get; set; }

    /// <summary>
    /// Baseline HP taken by Setup; ActorDamaged compares against it, so Setup must run before the
    /// damage is applied.
    /// </summary>
    private int originalHp { get; set; }

    /// <summary>
    ///     The different types of TriggerType:
    ///     InLine: This trigger is always assumed, and thus can not actually be declared
    ///     ActorEnterCoord: Whether the actor in question has entered the given coord (e.g. from a shove)
    ///     ActorDamaged: whether the actor in question was damaged
    ///     AttackStarted: whether the attack has started being played
    ///     AttackFired: whether the attack should have actually fired.
    /// </summary>
    public enum TriggerType
    {
        InLine,
        ActorEnterCoord,
        ActorDamaged,
        AttackFired,
        AnimComplete,
        AttackStarted,
        SameTime,
    }

    /// <summary>
    ///     Generation of an ActionTrigger with settings
    /// </summary>
    /// <param name="type">The TriggerType</param>
    /// <param name="actor">The actor the condition may or may not targetting</param>
    /// <param name="coord">The coordinate the condition may or may not be targetting</param>
    /// <param name="triggerIdx">The index this trigger can be referenced by from an animation</param>
    /// <returns></returns>
    public static ActionTrigger Create(TriggerType type = TriggerType.InLine, Actor actor = null, Vector3Int coord = default(Vector3Int), int triggerIdx = 1)
    {
        // triggerIdx defaults to 1, the index an animation uses to refer to this trigger.
        return new ActionTrigger{ triggerType = type, triggerIndex = triggerIdx, actor = actor, coord = coord };
    }

    /// <summary>
    ///     Records the actor's current HP so that damage can be detected later.
    /// </summary>
    public void Setup()
    {
        // Reset to zero so an actor without AtHP never reads as damaged, since HP below zero is
        // never compared.
        originalHp = 0;
        AtHP hp;
        if (actor.ActiveState.TryGetAttribute(out hp)) {
            originalHp = hp.HP;
        }
    }

    /// <summary>
    ///     Determine if this action trigger condition has been satisfied.
    /// </summary>
    /// <returns></returns>
    public bool IsTriggered()
    {
        switch (triggerType) {
            case TriggerType.ActorEnterCoord:
                // Compares the live ActiveState coord, not CalcState, so it fires only once the
                // step has been played.
                return actor.ActiveState.coord == coord;
            case TriggerType.ActorDamaged:
                AtHP hp;
                // Strictly lower HP counts as damage; healing or equal HP does not trigger.
                return actor.ActiveState.TryGetAttribute(out hp) && hp.HP < originalHp;
            default:
                return false;
        }
    }
}
