/*
 * The abstract base for mission steps stored as ScriptableObjects. It keeps running and completed
 * flags, the owning MissionData and a sub-objective. OnLevelStart resets both flags, Start runs
 * StartInternal and then marks the step running, and Evaluate forwards to EvaluateInternal until
 * the step is complete. OnComplete clears running, sets complete and reports the sub-objective to
 * the mission panel. Skip starts a step that isn't running, runs its SkipInternal and completes it
 * if that didn't. The virtual hooks default to no-ops or permissive answers, so subclasses
 * override only the events they react to.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class MissionStep : ScriptableObject, IGroupable, IHidable
{
    public MissionData MissionData => missionData;

    protected MissionData missionData;

    /// <summary>
    /// OnComplete marks this complete; TryGetSubObjective treats a default subObjective type as
    /// having none.
    /// </summary>
    protected SubObjectiveData subObjective;

    [SerializeField, HideInInspector] bool isShown;
    [SerializeField, HideInInspector] string group;
    [HideInInspector] public bool isEndOfGroup;

    private bool isComplete;
    private bool isRunning;

    public bool IsComplete => isComplete;
    public bool IsRunning => isRunning;

    public bool Shown { get => isShown; set => isShown = value; }
    public string Group { get => group; set => group = value; }


    // ===---===---=== Steps and Events ===---===---=== //

    public virtual bool IsGameplay() => true;

    public abstract bool IsBlocking();

    public void Skip()
    {
        if (!IsRunning)
        {
            // A skipped step always has StartInternal run before SkipInternal.
            Start();
        }

        SkipInternal();

        // Steps whose SkipInternal already completed them are not completed twice.
        if (!IsComplete)
        {
            OnComplete();
        }
    }
    protected abstract void SkipInternal();

    public void SetMissionData(MissionData missionData) => this.missionData = missionData;

    protected virtual void OnLevelStartInternal() { }

    public void OnLevelStart()
    {
        isRunning = false;
        isComplete = false;
        OnLevelStartInternal();
    }

    public virtual void OnLevelEnd() { }

    public virtual void OnTurnEnd(Team team) { }

    public virtual void OnTurnStart(Team team) { }
    public virtual void OnActionEnd(ActionData action) { }
    public virtual void OnActorDamaged(Actor actor, bool killed, DamageSource source) { }
    public virtual void OnActorShoved(Actor attacker, Actor shoved) { }
    public virtual void OnAbilitySelected(Ability ability) { }
    public virtual void OnAbilityUsed(Ability ability) { }
    public virtual void OnUnitChanged(Actor actor) { }
    public virtual void OnActorMoved(Actor actor) { }
    public virtual void OnZoneCaptured() { }
    public virtual void OnEnterInspectMode() { }
    public virtual void OnExitInspectMode() { }

    /// <summary>
    /// By default this follows the mission-wide inspection flag.
    /// </summary>
    public virtual bool CanActorBeInspected(Actor actor) => MissionData.InspectionEnabled;
    public virtual bool CanUseAbility(Ability ability) => true;

    public virtual bool CanTargetCoord(Ability ability, ActionData action, Vector3Int target) => true;

    public virtual bool TryGetSpawnData(out SpawnData spawnData)
    {
        spawnData = null;
        return false;
    }

    protected virtual void OnComplete()
    {
        isRunning = false;
        isComplete = true;
        subObjective.complete = true;
        UIM.Inst.UIMissionPanel.OnObjectiveComplete(subObjective);
    }

    public void Start()
    {
        isComplete = false;
        StartInternal();
        // Raised only after StartInternal returns, so a step that completes inside StartInternal
        // ends with both IsRunning and IsComplete true.
        isRunning = true;
    }
    protected virtual void StartInternal() { }

    public void Evaluate()
    {
        if (isComplete) { return; } //no longer need to evaluate

        EvaluateInternal();
    }

    protected virtual void EvaluateInternal() { }

    public virtual void AbilitiesToAdd(ref List<Ability> abilities) { }
    public virtual void DrawMissionAreas() { }

    public virtual bool StepFailed() { return false; }

    public virtual bool TryGetMissionAreaUIData(out Vector3 position, out Sprite sprite)
    {
        // Util.NULL_V3I serves as the no-position value when there is no mission area.
        position = (Vector3)Util.NULL_V3I;
        sprite = null;
        return false;
    }

    public virtual bool TryGetSubObjective(out SubObjectiveData subObjectiveData)
    {
        subObjectiveData = subObjective;
        // True only when the sub-objective type is not the default.
        return subObjective.subObjective != default;
    }

    public override string ToString()
    {
        return $"MISSING TOSTRING(), please BUZZ A PROGRAMMER{base.ToString()}";
    }
}
