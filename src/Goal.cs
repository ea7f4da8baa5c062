/*
 * Plans an AI goal as the cheapest ordered chain of GOAP actions. OnLevelStart binds each
 * serialized GoalAction to methods of the concrete goal by reflection. CalculateAllActionQueues
 * then explores chains in which each action appears at most once, recording those whose state
 * updates set goalAchieved. GetActionQueue picks the cheapest recorded chain and clears the list.
 * Planning state lives in goalAchieved and in subclass fields, and ResetQueueBranch rebuilds it by
 * replaying a chain's state updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Holds a candidate chain twice over: the action delegates to run in order, and the GoalAction
/// entries used to cost and replay it. A default value has null collections, so Initalize or the
/// copy constructor must run before AddToQueue.
/// </summary>
[Serializable]
public struct GoalActionQueue
{
    private Queue<Func<Actor, AIGameState, ActionData>> actionQueue;
    private List<GoalAction> goalActions;

    public Queue<Func<Actor, AIGameState, ActionData>> ActionQueue
    {
        get
        {
            return actionQueue;
        }
    }

    /// <summary>
    /// New collections are made, so a branch can be extended without changing the queue it was
    /// copied from.
    /// </summary>
    public GoalActionQueue(GoalActionQueue queue) : this()
    {
        actionQueue = new Queue<Func<Actor, AIGameState, ActionData>>(queue.actionQueue);
        goalActions = new List<GoalAction>(queue.goalActions);
    }

    public List<GoalAction> GoalActions
    {
        get
        {
            return goalActions;
        }
    }

    /// <summary>
    /// Replaces the collections rather than clearing them, so a copy of this queue already stored
    /// elsewhere keeps its contents.
    /// </summary>
    public void Initalize()
    {
        actionQueue = new Queue<Func<Actor, AIGameState, ActionData>>();
        goalActions = new List<GoalAction>();
    }

    public void AddToQueue(GoalAction goalAction)
    {
        actionQueue.Enqueue(goalAction.action);
        goalActions.Add(goalAction);
    }

    public int CalcuateCost(AIBehaviour behaviour)
    {
        int cost = 0;
        foreach (var act in goalActions)
        {
            // Each action adds its base cost, or the result of modifyCostFunc when one is bound.
            // For example, base costs 2 and 3, with the second modified to 5, total 7.
            cost += act.modifyCostFunc?.Invoke(act.cost, behaviour.Owner) ?? act.cost;
        }

        return cost;
    }
}

public abstract class Goal : ScriptableObject
{
    [SerializeField]
    protected bool endTurnIfAchieved;

    [SerializeField]
    protected GoalAction[] actions;

    /// <summary>
    /// Shared planning flag, set by state-update delegates and cleared by ResetQueueBranch; a chain
    /// is complete once it is true.
    /// </summary>
    protected bool goalAchieved;

    /// <summary>
    /// Complete chains found by planning; emptied by GetActionQueue.
    /// </summary>
    protected List<GoalActionQueue> possibleActionQueues = new List<GoalActionQueue>();

    public abstract bool IsValid(AIBehaviour behaviour);

    public abstract bool SetStartState(AIBehaviour behaviour);

    public bool ForceEndTurn { get { return endTurnIfAchieved; } }

    public int GoalActionCount
    {
        get
        {
            return actions?.Length ?? 0;
        }
    }

    public void OnLevelStart(AIBehaviour behaviour)
    {
        // Includes non-public methods, so GOAP methods need not be public.
        var methODS = GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        for (int i = 0; i < actions.Length; i++)
        {
            GoalAction act = actions[i];

            foreach (var method in methODS)
            {
                var goapActionAttribute = method.GetCustomAttribute<GOAPActionAttribute>();
                // Every method whose attribute name matches the action is bound. The attribute's
                // flags choose which slot of the GoalAction it fills, and a method of none of the
                // special kinds becomes the action itself. A signature that does not fit the
                // chosen delegate type makes CreateDelegate throw.
                if (goapActionAttribute != null && goapActionAttribute.EditorName == act.actionName)
                {
                    if (goapActionAttribute.IsValidFunc)
                    {
                        act.validFunc = (Func<Actor,AIGameState, bool>)method.CreateDelegate(typeof(Func<Actor, AIGameState, bool>), this);
                    }
                    else if (goapActionAttribute.IsStateAction)
                    {
                        act.updateGoalState = (Action<Actor, AIGameState>)method.CreateDelegate(typeof(Action<Actor, AIGameState>), this);
                    }
                    else if (goapActionAttribute.IsAbilityValidFunc)
                    {
                        act.abilityValidFunc = (Func<Actor, Actor, bool>)method.CreateDelegate(typeof(Func<Actor, Actor, bool>), this);
                    }
                    else if (goapActionAttribute.IsCostFunc)
                    {
                        act.modifyCostFunc = (Func<int, Actor, int>)method.CreateDelegate(typeof(Func<int, Actor, int>), this);
                    }
                    else if (goapActionAttribute.IsOverrideTargetFunc)
                    {
                        act.overrideTargetFunc = (Func<AIBehaviour, Actor>)method.CreateDelegate(typeof(Func<AIBehaviour, Actor>), this);
                    }
                    else
                    {
                        act.action = (Func<Actor, AIGameState, ActionData>)method.CreateDelegate(typeof(Func<Actor, AIGameState, ActionData>), this);
                    }

                    // Written back after each binding so the entry in actions holds the bound
                    // delegates.
                    actions[i] = act;
                }
            }
        }

        // Subclass setup runs only after all bindings are in place.
        OnLevelStartInternal(behaviour);
    }

    protected virtual void OnLevelStartInternal(AIBehaviour behaviour)
    {
    }

    /// <summary>
    /// Meant to be driven as a coroutine: nested enumerators are yielded, not iterated here, so the
    /// search only goes deeper if the runner executes yielded enumerators, as Unity coroutines do.
    /// Each action in turn starts a chain. For example, with actions A and B where only B sets
    /// goalAchieved, this records [A, B] and [B].
    /// </summary>
    public IEnumerator CalculateAllActionQueues(AIBehaviour behaviour)
    {
        GoalActionQueue goalQueue = new GoalActionQueue();

        for (int i = 0; i < actions.Length; i++)
        {
            // Gives each root a fresh, empty chain and resets planning state before the root is
            // tested.
            goalQueue.Initalize();
            ResetQueueBranch(goalQueue, behaviour);

            var action = actions[i];

            if (action.overrideTargetFunc != null)
            {
                CheckForTargetOverride(behaviour, action);
            }

            // An action without a bound validFunc is never valid, and a missing updateGoalState
            // changes no state.
            if (action.validFunc != null && action.validFunc(behaviour.Owner, behaviour.GameState))
            {
                action.updateGoalState?.Invoke(behaviour.Owner, behaviour.GameState);
                goalQueue.AddToQueue(action);
                if (goalAchieved)
                {
                    // A one-action chain already reaches the goal, so no deeper search is made
                    // from it.
                    possibleActionQueues.Add(goalQueue);
                    continue;
                }

                yield return CalculateActionQueueRecursive(goalQueue, behaviour);
            }

            yield return null;
        }
    }

    protected IEnumerator CalculateActionQueueRecursive(GoalActionQueue queue, AIBehaviour behaviour)
    {
        for (int i = 0; i < actions.Length; i++)
        {
            GoalAction action = actions[i];

            // Skips actions already in this branch, which limits the recursion depth to
            // actions.Length.
            if (!queue.ActionQueue.Contains(action.action))
            {
                if (action.overrideTargetFunc != null)
                {
                    CheckForTargetOverride(behaviour, action);
                }

                // Validity is tested against the state left by the branch so far.
                if (action.validFunc != null && action.validFunc(behaviour.Owner, behaviour.GameState))
                {
                    //Apply State that the actions were supposed to have
                    action.updateGoalState?.Invoke(behaviour.Owner, behaviour.GameState);

                    //Check if goal is acheived
                    if (goalAchieved)
                    {
                        GoalActionQueue finalQueue = new GoalActionQueue(queue);
                        finalQueue.AddToQueue(action);
                        possibleActionQueues.Add(finalQueue);
                        // The action's state update has already run, so state is rebuilt to this
                        // branch before the next sibling is tried.
                        ResetQueueBranch(queue, behaviour);
                        continue;
                    }
                    else
                    {
                        // Each action on this level extends its own copy of the branch, and state
                        // is rebuilt afterwards, so sibling actions start from the same point.
                        GoalActionQueue branchQueue = new GoalActionQueue(queue);
                        branchQueue.AddToQueue(action);

                        //Recursively call function until
                        yield return CalculateActionQueueRecursive(branchQueue, behaviour);
                        ResetQueueBranch(queue, behaviour);

                    }
                }
                yield return null;
            }
        }
    }

    /// <summary>
    /// Clears goalAchieved, lets the subclass reset its own state, then replays each queued
    /// action's state update in order, leaving state as it stands at the end of that chain.
    /// </summary>
    private void ResetQueueBranch(GoalActionQueue queue, AIBehaviour behaviour)
    {
        goalAchieved = false;

        OnResetQueueBranch(behaviour);

        foreach (var act in queue.GoalActions)
        {
            act.updateGoalState?.Invoke(behaviour.Owner, behaviour.GameState);
        }
    }

    protected virtual void OnResetQueueBranch(AIBehaviour behaviour)
    {
    }

    /// <summary>
    /// Hook called before an action that has an overrideTargetFunc is tested; the base does
    /// nothing.
    /// </summary>
    protected virtual void CheckForTargetOverride(AIBehaviour behaviour, GoalAction currAction)
    {
    }

    /// <summary>
    /// Each chain's state is replayed before it is costed. The lowest total wins, and ties go to
    /// the chain with fewer actions; for example, two chains costing 5, with two actions and one
    /// action, pick the one-action chain.
    /// </summary>
    public Queue<Func<Actor, AIGameState, ActionData>> GetActionQueue(AIBehaviour behaviour)
    {
        int lowestCost = int.MaxValue;
        GoalActionQueue bestQueue = new GoalActionQueue();

        for (int i = 0; i < possibleActionQueues.Count; i++)
        {
            ResetQueueBranch(possibleActionQueues[i], behaviour);
            var currCost = possibleActionQueues[i].CalcuateCost(behaviour);
            if (currCost < lowestCost || (currCost == lowestCost && possibleActionQueues[i].ActionQueue.Count < bestQueue.ActionQueue.Count))
            {
                bestQueue = possibleActionQueues[i];
                lowestCost = currCost;
            }
        }
        possibleActionQueues.Clear();



        // Null means no chain was recorded. Otherwise state is replayed for the winner, so the
        // goal's fields match the plan that is returned.
        if (bestQueue.ActionQueue != null)
        {
            ResetQueueBranch(bestQueue, behaviour);

            return bestQueue.ActionQueue;
        }
        else
        {
            return null;
        }
    }

    //Debug Tools
    public bool AreGoalActionsValid()
    {
        bool areValid = true;

        for (int i = 0; i < actions.Length; i++)
        {
            // An entry counts as unset when its name is empty or contains "Select"; any such entry
            // makes the result false.
            bool isValid = (string.IsNullOrEmpty(actions[i].actionName) || actions[i].actionName.Contains("Select"));

            areValid &= !isValid;
        }

        return areValid;
    }
}
