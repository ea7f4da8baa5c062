/*
 * Holds one AI-controlled actor's tuning and turns it, at level start, into an AIGameState
 * snapshot of teams, environment blockers, class and ultimate ability instances and
 * capture-the-flag flags. OnLevelStart binds the owner, builds that state and initialises each
 * goal. OnTurnStart then refreshes the state, and CalculateTurnOrder scores the actor's turn speed
 * from CommonAI's modifier tables. Actions come in from outside as a queue of delegates, and
 * GetNextAction runs them one at a time against the owner and gameState. Owner, gameState and the
 * cached speed are stored on this asset, so OnLevelStart must run before the other calls.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using NaughtyAttributes;
using RoboRyanTron.SearchableEnum;

[CreateAssetMenu(fileName = "AI Behaviour", menuName = "RID/AI Behaviour", order = 200)]
public class AIBehaviour : ScriptableObject
{
    /// <summary>
    /// Assigned only in OnLevelStart and null until then.
    /// </summary>
    Actor owner;
    /// <summary>
    /// Serialized but hidden; OnEnable overwrites it with the asset's name.
    /// </summary>
    [SerializeField, HideInInspector]
    string behaviourName;

    public Actor Owner { get { return owner; } }
    public string BehaviourName { get { return behaviourName; } }

    AIGameState gameState;
    public AIGameState GameState { get { return gameState; } }

    /// <summary>
    /// Reset by OnTurnStart and set by GetNextAction when the queue runs dry, AP is spent or an
    /// action is null or empty.
    /// </summary>
    bool turnComplete = false;
    public bool TurnComplete { get { return turnComplete; } }

    [SerializeField] int baseTurnSpeed = 5; public int BaseTurnSpeed { get { return baseTurnSpeed; } }

    [SerializeField] int ultimatePriority = 5; public int UltimatePriority { get { return ultimatePriority; } }
    [SerializeField] Ability ultimateAbility; public Ability UltimateAbility { get { return ultimateAbility; } }

    [SerializeField, SearchableEnum]
    AnimClip noActionClip; public AnimClip NoActionClip { get { return noActionClip; } }

    /// <summary>
    /// Template abilities; SetInitialGameState stores the owner's matching live instances in
    /// gameState.classAbilities at the same indices.
    /// </summary>
    [SerializeField] Ability[] classAbilities = new Ability[2]; public Ability[] ClassAbilities { get { return classAbilities; } }
    [Tooltip("IE CallToAction, Includes self")]
    [SerializeField] int spawnAbilityTeamSizeLimit = 3;

    /// <summary>
    /// Percentage compared against a random roll in HasMalfunctioned.
    /// </summary>
    [SerializeField, MinMaxSlider(0, 100)] int malfunctionChance;

    /// <summary>
    /// Taken from the first non-null AttackGoal whose type is not Weakest; if none qualifies, it
    /// keeps its enum default.
    /// </summary>
    AttackGoal.AttackTargetType targetType;

    public List<Goal> goals;
    /// <summary>
    /// Each delegate builds its ActionData only when dequeued, so it sees the owner and gameState
    /// as they are at that moment.
    /// </summary>
    Queue<Func<Actor, AIGameState, ActionData>> actionQueue;

    /// <summary>
    /// A queue that was never set counts as zero.
    /// </summary>
    public int RemainActionCount { get { return actionQueue?.Count ?? 0; } }

    private void OnEnable()
    {
        behaviourName = name;
    }

    public void OnLevelStart(Actor actor)
    {
        owner = actor;

        // Needs owner, so the assignment above must come first.
        SetInitialGameState();

        bool foundFactionType = false;
        for (int i = 0; i < goals.Count; i++)
        {
            if(goals[i] == null)
            {
                // A null goal pauses the editor and is skipped.
                Debug.Break();
                continue;
            }
            goals[i].OnLevelStart(this);
            // The first qualifying AttackGoal wins. For example, with goals [Weakest attack,
            // Closest_Self attack], targetType becomes Closest_Self.
            if (foundFactionType == false)
            {
                if (goals[i] is AttackGoal attackGoal)
                {
                    if (attackGoal.SerializedTargetType != AttackGoal.AttackTargetType.Weakest)
                    {
                        targetType = attackGoal.SerializedTargetType;
                        foundFactionType = true;
                    }
                }
            }
        }
    }

    public void SetInitialGameState()
    {
        // Without an active AtTeam this returns before any state is created.
        if(owner.TryGetAttribute<AtTeam>(out AtTeam atTeam, State.Active) == false)
        {
            Debug.LogError($"Actor {Owner.name} is missing Team Attribute, cannot initialise AI", owner.gameObject);
            return;
        }

        gameState = new AIGameState();

        gameState.actorTeam = atTeam.team;

        // Player opposes Computer, Computer opposes Player, and any other team opposes
        // Transformers.
        if (Util.Is(atTeam.team, Team.Player))
        {
            gameState.opposingTeam = Team.Computer;
        }
        else if (Util.Is(atTeam.team, Team.Computer))
        {
            gameState.opposingTeam = Team.Player;
        }
        else
        {
            gameState.opposingTeam = Team.Transformers;
        }

        gameState.opposingActors = new List<Actor>();
        GM.Inst.Grid.GetActorsInTeam(State.Active, gameState.opposingTeam, ref gameState.opposingActors);

        // Sized to match the template array so indices line up; a slot stays null when its
        // template is not among the owner's active attack abilities.
        gameState.classAbilities = new Ability[classAbilities.Length];

        gameState.environmentActors = new List<Actor>();
        GM.Inst.Grid.GetActorsInTeam(State.Active, Team.None, ref gameState.environmentActors);

        // Iterates backwards so RemoveAt does not skip entries; only Team.None actors with an
        // active AbDamageLimit ability are kept.
        for (int i = gameState.environmentActors.Count - 1; i >= 0; i--)
        {
            if (gameState.environmentActors[i].TryGetAbilityOfType<AbDamageLimit>(out AbDamageLimit dmgLimit, State.Active) == false)
            {
                gameState.environmentActors.RemoveAt(i);
            }
        }

        if (GM.Inst.TryGetActorAbilityData(owner, State.Active, out ActorAbilityData ownerAbilityData))
        {
            for (int i = 0; i < classAbilities.Length; i++)
            {
                Ability classAbility = classAbilities[i];
                if (classAbility)
                {
                    // Matches by AbilityIdentifier and stores the owner's own instance, not the
                    // asset.
                    if(Util.HasAbilityInList(ownerAbilityData.attackAbilities[State.Active], classAbility.AbilityIdentifier, out Ability abilityInstance))
                    {
                        gameState.classAbilities[i] = abilityInstance;
                    }
                }
                else
                {
                    gameState.classAbilities[i] = null;
                }
            }

            if(ultimateAbility != null)
            {
                if(Util.HasAbilityInList(ownerAbilityData.ultimateAbilities[State.Active], ultimateAbility.AbilityIdentifier, out Ability abilityInstance))
                {
                    gameState.ultimateAbility = abilityInstance;
                }
            }
        }
        else
        {
            Debug.LogError($"Trying to set up AI Behaviour for Actor with no ability data!", owner);
        }

        // Copied so action delegates can read it from gameState.
        gameState.spawnTeamSizeLimit = spawnAbilityTeamSizeLimit;

        gameState.turnsActive = 0;

        FindArcadeFlags();
    }

    private void FindArcadeFlags()
    {
        // Outside CaptureTheFlag the flag fields are left untouched.
        if (GM.Inst.CurrentMission.gameMode == GameMode.CaptureTheFlag)
        {
            HashSet<Actor> actors = GM.Inst.Grid.GetActors(State.Active);

            // Cleared first so a flag that is no longer on the grid does not linger between
            // refreshes.
            gameState.playerFlag = null;
            gameState.aiFlag = null;

            foreach (Actor a in actors)
            {
                // A flag is an actor with AbFlag among its default abilities; the flag's team
                // decides the slot, and the scan stops once both slots are filled.
                if (Util.HasAbilityInList(a._DefaultAbilities,out AbFlag abFlag))
                {
                    if(Util.Is(abFlag.FlagTeam,Team.Player))
                    {
                        gameState.playerFlag = a;
                    }
                    else if(Util.Is(abFlag.FlagTeam,Team.Computer))
                    {
                        gameState.aiFlag = a;
                    }

                    if (gameState.aiFlag != null && gameState.playerFlag != null)
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Resets completion and counts the turn before refreshing, so goals see the current turn
    /// number.
    /// </summary>
    public void OnTurnStart()
    {
        turnComplete = false;
        gameState.turnsActive++;
        UpdateGameState();
    }

    public void UpdateGameState()
    {
        gameState.inCover = owner.InAnyCover(State.Active);

        gameState.markedTarget = AbMarked.MarkedActor;

        if (GM.Inst.TryGetActorAbilityData(owner, State.Active, out ActorAbilityData ownerAbilityData))
        {
            // Starts from the full damage range, then replaces the blocked copy with what
            // RaycastBlockersInRange returns: a coordinate-to-CoordTargetInfo map whose weight the
            // turn-order code uses as distance.
            gameState.maxBlockedAttackRange = gameState.maxAttackRange = owner.CalculateMaxDamageRange();
            gameState.maxBlockedAttackRange = GM.Inst.Grid.RaycastBlockersInRange(owner.ActiveState.coord, gameState.maxBlockedAttackRange, owner.ActiveState.occupyingSpace, Team.Transformers, State.Active);
        }
        else
        {
            Debug.LogError($"Trying to update game state for actor with no ability data!", owner);
            return;
        }

        // Opposing actors are refetched each turn, while the environment list only shrinks as its
        // actors die.
        GM.Inst.Grid.GetActorsInTeam(State.Active, gameState.opposingTeam, ref gameState.opposingActors);

        for (int i = gameState.environmentActors.Count - 1; i >= 0; i--)
        {
            if(gameState.environmentActors[i].IsAlive(State.Active) == false)
            {
                gameState.environmentActors.RemoveAt(i);
            }
        }

        // Invalidates the cache so the next CalculateTurnOrder recomputes.
        cachedTurnSpeed = int.MaxValue;

        FindArcadeFlags();
    }

    /// <summary>
    /// int.MaxValue is the "not cached" sentinel.
    /// </summary>
    int cachedTurnSpeed = int.MaxValue;

    /// <summary>
    /// Sums base speed, an own-health modifier, a target modifier and a flag-holder bonus. Each
    /// CommonAI table is scanned in order, and only the first entry whose limit is at or above the
    /// value applies.
    /// </summary>
    public int CalculateTurnOrder(bool useCached = true)
    {
        if (useCached && cachedTurnSpeed != int.MaxValue)
            return cachedTurnSpeed;

        CommonAI commonAI = CommonAI.Inst;

        int speed = baseTurnSpeed;

        if (owner.TryGetAttribute<AtHP>(out AtHP atHP, State.Active))
        {
            // For example, HP 30 of 120 gives 25; with healthMod limits [25, 50], only the first
            // entry's points are added.
            float percentage = (float)atHP.HP / ((float)atHP.maxHp) * 100f;

            for (int i = 0; i < commonAI.healthMod.Length; i++)
            {
                if (percentage <= commonAI.healthMod[i].limit)
                {
                    speed += commonAI.healthMod[i].point;
                    break;
                }
            }
        }

        Actor targetActor = null;
        int minDistance = int.MaxValue;
        int lowestHPCount = int.MaxValue;
        bool defendMe = false;

        foreach (Actor opposingActor in gameState.opposingActors)
        {
            if (opposingActor.IsAlive(State.Active))
            {
                bool foundNearestNode = GM.Inst.Grid.TryFindNearestValidSurroundingNode(owner.ActiveState.coord, opposingActor.ActiveState.coord, out Vector3Int nearestNode, V3IStep.VoluntaryMovement, owner.GetMoveSpace(State.Active), State.Calc, 1.5f);

                // A defend-me opponent overrides the other rules, ends the loop and later gets
                // both HP and distance modifiers.
                if (opposingActor.TryGetAttribute<AtDefendMe>(out AtDefendMe _, State.Active))
                {
                    targetActor = opposingActor;
                    defendMe = true;
                    break;
                }

                // Closest_Self picks the opponent whose nearest reachable neighbour node has the
                // lowest weight in the blocked range map. Weakest picks the lowest raw HP. Any
                // other type selects no target.
                switch (targetType)
                {
                    case AttackGoal.AttackTargetType.Closest_Self:
                        {
                            if (gameState.maxBlockedAttackRange != null && foundNearestNode && gameState.maxBlockedAttackRange.TryGetValue(nearestNode, out CoordTargetInfo targetInfo) && targetInfo.weight < minDistance)
                            {
                                targetActor = opposingActor;
                                minDistance = targetInfo.weight;
                            }
                            else if (gameState.maxBlockedAttackRange == null)
                            {
                                Debug.LogError($"gameState.maxBlockedAttackRange not set");
                                Debug.Break();
                            }
                        }
                        break;

                    case AttackGoal.AttackTargetType.Weakest:
                        {
                            if (opposingActor.TryGetAttribute<AtHP>(out atHP, State.Active))
                            {
                                if (atHP.HP < lowestHPCount)
                                {
                                    targetActor = opposingActor;
                                    lowestHPCount = atHP.HP;
                                }
                            }
                        }
                        break;
                }
            }
        }

        if (targetActor)
        {
            if (defendMe)
            {
                ModifySpeedByTargetHP(targetActor, ref speed);
                ModifySpeedByTargetDistance(targetActor, ref speed);
            }
            else
            {
                // lowestHPCount changes only in the Weakest branch, so it shows which rule picked
                // the target.
                if (lowestHPCount != int.MaxValue)
                {
                    ModifySpeedByTargetHP(targetActor, ref speed);
                }
                else
                {
                    ModifySpeedByTargetDistance(targetActor, ref speed);
                }
            }
        }

        if (GM.Inst.TryGetActorAbilityData(owner,State.Active,out ActorAbilityData actorAbilityData))
        {
            if (Util.HasAbilityInList(actorAbilityData.allAbilities[State.Active],typeof(AbHoldingFlag)))
            {
                speed += CommonAI.Inst.flagHolderMod;
            }
        }

        // Cached until UpdateGameState clears it or the caller passes useCached false.
        cachedTurnSpeed = speed;

        return speed;
    }

    /// <summary>
    /// Adds the first targetHealthMod entry whose limit covers the target's HP percentage. Speed is
    /// unchanged if no entry matches or the target has no AtHP.
    /// </summary>
    private void ModifySpeedByTargetHP(Actor targetActor, ref int speed)
    {
        CommonAI commonAI = CommonAI.Inst;

        if (targetActor.TryGetAttribute<AtHP>(out AtHP atHP, State.Active))
        {
            float percentage = (float)atHP.HP / ((float)atHP.maxHp) * 100f;

            for (int i = 0; i < commonAI.targetHealthMod.Length; i++)
            {
                if (percentage <= commonAI.targetHealthMod[i].limit)
                {
                    speed += commonAI.targetHealthMod[i].point;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Uses occupyingSpace rather than GetMoveSpace for the nearest node. Speed is unchanged if
    /// that node is not in the blocked range map or no limit covers its weight.
    /// </summary>
    private void ModifySpeedByTargetDistance(Actor opposingActor, ref int speed)
    {
        CommonAI commonAI = CommonAI.Inst;

        if (GM.Inst.Grid.TryFindNearestValidSurroundingNode(owner.ActiveState.coord, opposingActor.ActiveState.coord, out Vector3Int nearestNode, V3IStep.VoluntaryMovement, owner.ActiveState.occupyingSpace, State.Calc, 1.5f))
        {
            if (gameState.maxBlockedAttackRange.TryGetValue(nearestNode, out CoordTargetInfo targetInfo))
            {
                for (int i = 0; i < commonAI.targetDistanceMod.Length; i++)
                {
                    if (targetInfo.weight <= commonAI.targetDistanceMod[i].limit)
                    {
                        speed += commonAI.targetDistanceMod[i].point;
                        return;
                    }
                }
            }
        }
    }

    public void SetActionQueue(Queue<Func<Actor, AIGameState, ActionData>> newActionQueue)
    {
        // Stores the caller's queue itself, so each Dequeue here also empties that object.
        actionQueue = newActionQueue;
    }

    public ActionData GetNextAction()
    {
        ActionData ret = null;

        if (actionQueue?.Count > 0)
        {
            // Read before the delegate runs, so an action that spends an attack is discarded when
            // the owner could not attack beforehand.
            bool canAttackAtTurnStart = owner.CanAttack;

            ret = actionQueue.Dequeue()(owner, gameState);

            if (canAttackAtTurnStart == false && ret?.HasActorStep(ActorStep.SpendAttack, owner) == true)
                ret = null;

            // AP is read from the Calc state; at zero or below, the remaining actions are dropped
            // and the turn ends, but the current action is still returned.
            if (owner.TryGetAttribute<AtAP>(out AtAP atAP, State.Calc))
            {
                if (atAP.ap <= 0)
                {
                    if (actionQueue.Count > 0)
                    {
                        actionQueue.Clear();
                    }

                    turnComplete = true;
                }
            }
        }

        // Also ends the turn when the queue was empty, since ret then stays null.
        if (ret?.steps.Count == 0 || ret == null)
        {
            turnComplete = true;
        }

        return ret;
    }

    public int CalculateUltimatePriority() => ultimatePriority;

    public ActionData GetUltimateAction()
    {
        Vector3Int nearestSelfCoord = Vector3Int.zero;

        // Uses the serialized ultimate asset rather than the gameState instance, with the owner's
        // Calc coordinate and Vector3Int.zero; ultimateAbility must be set.
        return ultimateAbility.GetAction(owner.CalcState.coord, nearestSelfCoord);
    }

    public bool HasMalfunctioned()
    {
        // The integer Range excludes its maximum, so the roll is 1 to 99. A chance of 0 never
        // triggers and 100 always does; 30 triggers on 30 of the 99 outcomes.
        return UnityEngine.Random.Range(1, 100) <= malfunctionChance;
    }
}
