/*
 * Bundles an action's cost and name with delegates, some taking an Actor and AIGameState, that
 * check validity, build ActionData and update goal state, plus hooks that test an ability between
 * two actors, adjust the cost and override the target.
 */
using System;
using UnityEngine;

[Serializable]
public struct GoalAction
{
    public int cost;
    public string actionName;

    [SerializeField]
    public Action<Actor, AIGameState> updateGoalState;

    [SerializeField]
    public Func<Actor, AIGameState, bool> validFunc;

    [SerializeField]
    public Func<Actor, AIGameState, ActionData> action;

    [SerializeField]
    public Func<Actor, Actor, bool> abilityValidFunc;

    [SerializeField]
    public Func<int, Actor, int> modifyCostFunc;

    [SerializeField]
    public Func<AIBehaviour, Actor> overrideTargetFunc;
}
