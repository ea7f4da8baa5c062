/*
 * Actor is a grid unit that keeps two parallel ActorState copies, Active and Calc, one for each
 * State value below State.Null. Initialise runs first. It finds the Avatar, builds each state from
 * the transform position, the default occupying space and per-state clones of the attribute
 * assets, then binds the overhead UI, reads the team and creates the shared ActorAbilityData.
 * OnActorAddedToGrid fills that ability data from the pooled-type link and the serialized list and
 * registers it with GM.Inst for a state. Most queries (attack, ultimate, cover, move space, idle
 * animation) look the data up through GM.Inst, so they return false or defaults while the actor is
 * unregistered for that state. Node moves update the grid and recompute cover, and OnDestroy
 * unregisters every state and releases the states and ability data.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syvebex.Common;

/// <summary>
/// Because of ExecuteInEditMode, Unity callbacks such as OnDestroy also run on instances in the
/// editor.
/// </summary>
[ExecuteInEditMode]
public class Actor : MonoBehaviour
{
    /// <summary>
    /// Assigned a fresh value each time the actor is added to the grid in the Active state.
    /// </summary>
    public ID ID { get; private set; }

    #region Actor States
    /// <summary>
    /// Entries are created in Initialise and set to null in OnDestroy, so reading a state outside
    /// that window gives no usable ActorState.
    /// </summary>
    StateWrapper<ActorState> actorStates = new StateWrapper<ActorState>();
    public ActorState CalcState => actorStates[State.Calc];
    public ActorState ActiveState => actorStates[State.Active];
    /// <summary>
    /// Defaults to the Active state when no context is given.
    /// </summary>
    public ActorState GetState(State stateContext = State.Active) => actorStates[stateContext];
    #endregion

    #region Sub-Properties
    public Avatar Avatar { get; private set; }
    #endregion

    public DisplayString displayName = new DisplayString();
    /// <summary>
    /// One object serves both states; it is created in Initialise and must be registered with
    /// GM.Inst per state before GM lookups return it.
    /// </summary>
    ActorAbilityData abilityData;

    public ActorClass actorClass;

    public Sprite portrait;
    public Sprite portraitLarge;
    [SerializeField] UIOverheadPanel overheadUi;

    [SerializeField] bool isAllowedOffGrid;

    [Tooltip("What does this actor block?"), EnumFlags]
    [SerializeField] protected OccupySpace defaultOccupyingSpace;
    public bool IsAllowedOffGrid => isAllowedOffGrid;
    public OccupySpace DefaultOccupyingSpace => defaultOccupyingSpace;

    [SerializeField, HideInInspector]
    string assetPath;

    /// <summary>
    /// Serialized ability templates that OnActorAddedToGrid adds to both states; _DefaultAbilities
    /// returns this same list, not a copy.
    /// </summary>
    [SerializeField] List<Ability> _abilities = new List<Ability>();
    /// <summary>
    /// Attribute templates; each state receives its own instantiated clone, so runtime changes
    /// never write back to these assets.
    /// </summary>
    [SerializeField, HideInInspector] ActorAttribute[] attributes = new ActorAttribute[0];
    public List<Ability> _DefaultAbilities => _abilities;
    public ActorAttribute[] _DefaultAttributes => attributes;
    /// <summary>
    /// Reused buffer for abilities from the pooled-type link; it is cleared before each fill.
    /// </summary>
    List<Ability> abilitiesFromLink = new List<Ability>(8);

    /// <summary>
    /// Indexed by (int)Dir for the four directions and shared by both states, so it reflects
    /// whichever state CheckCoverStatus last checked.
    /// </summary>
    bool[] inCover = new bool[4];
    bool inAnyCoverCalc, inAnyCoverActive;

    /// <summary>
    /// canMove starts true, while canAttack and canUltimate stay false until OnTurnStart sets them
    /// for an actor in the active team list.
    /// </summary>
    bool canMove = true;
    bool canAttack, canUltimate;

    /// <summary>
    /// Reused by CalculateMaxDamageRange, which clears it before each fill.
    /// </summary>
    Dictionary<Vector3Int, CoordTargetInfo> maxDamageRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    /// <summary>
    /// Returns false when the avatar is invisible, no panel is assigned, or the panel is neither T
    /// nor a subtype of T. Avatar is dereferenced, so Initialise must have found one.
    /// </summary>
    public bool TryGetOverheadUI<T>(out T overheadUi) where T : UIOverheadPanel
    {
        if (Avatar.Invisible || this.overheadUi == null || !Syvebex.Common.ReflectionX.IsTypeOrSubType(this.overheadUi.GetType(), typeof(T)))
        {
            overheadUi = default;
            return false;
        }

        overheadUi = this.overheadUi as T;
        return overheadUi != null;
    }

    PoolableActorPrefab poolableActorPrefab;

    /// <summary>
    /// The out value is always assigned, and it is null when the actor is not poolable. The result
    /// mirrors IsPoolableActor.
    /// </summary>
    public bool TryGetPoolableActorPrefab(out PoolableActorPrefab prefab)
    {
        prefab = poolableActorPrefab;
        return IsPoolableActor;
    }
    /// <summary>
    /// Without a PoolableActorPrefab component, this and SpawnTag fall back to None and Untagged.
    /// </summary>
    public PoolableActorType PoolableActorType => poolableActorPrefab != null ? poolableActorPrefab.pooledActorType: PoolableActorType.None;
    public SpawnTag SpawnTag => poolableActorPrefab != null ? poolableActorPrefab.spawnTag: SpawnTag.Untagged;
    public bool IsPoolableActor => poolableActorPrefab != null;

    public string PrefabPath => assetPath;

    public bool IsInCover(Dir dir) => inCover[(int)dir];
    public Team Team { get; private set; }
    /// <summary>
    /// Any state other than Active reads the Calc flag.
    /// </summary>
    public bool InAnyCover(State state) => state == State.Active ? inAnyCoverActive : inAnyCoverCalc;
    public bool HasAttackedThisTurn { get; private set; }
    /// <summary>
    /// Stays true until OnTurnStart clears it for actors in the starting team.
    /// </summary>
    public void OnAttackedThisTurn() => HasAttackedThisTurn = true;

    public bool CanMove
    {
        // The stored flag alone is not enough. The actor also needs AP and a non-zero move range
        // for that AP, so setting true does not guarantee the getter returns true.
        get => canMove && CanAffordMove();
        set => canMove = value;
    }
    public bool CanAttack
    {
        // Needs ability data registered for Calc, the flag, and at least one attack ability in
        // that data's Active list.
        get => GM.Inst.TryGetActorAbilityData(this, State.Calc, out var abilityData) && canAttack && abilityData.attackAbilities[State.Active].Count > 0;
        set => canAttack = value;
    }

    public bool CanUltimate
    {
        // Same as CanAttack, but it also needs an AtTeam attribute in the Calc state and counts
        // ultimate abilities.
        get => this.TryGetAttribute<AtTeam>(out _, State.Calc) && GM.Inst.TryGetActorAbilityData(this, State.Calc, out var abilityData) && canUltimate && abilityData.ultimateAbilities[State.Active].Count > 0;
        set => canUltimate = value;
    }

    #region Events
    /// <summary>
    /// An actor without an AtHP attribute is not targetable, whereas IsAlive treats that same actor
    /// as alive.
    /// </summary>
    public virtual bool IsTargetable(State state) => GetState(state).TryGetAttribute<AtHP>(out var hp) && hp.HP > 0;
    #endregion

    public string[] GetAbilityLogStrings()
    {
        // An empty array is returned when no ability data is registered for Active; otherwise
        // there is one log string per ability, in list order.
        string[] strings = new string[0];

        if (GM.Inst.TryGetActorAbilityData(this, State.Active, out var abilityData))
        {
            strings = new string[abilityData.allAbilities[State.Active].Count];

            for (int i = 0; i < abilityData.allAbilities[State.Active].Count; i++)
            {
                strings[i] = abilityData.allAbilities[State.Active][i].GetLogString();
            }
        }

        return strings;
    }

    #region Initialisation
    public virtual void Initialise()
    {
        // The search includes inactive children. A missing Avatar is only logged, yet several
        // members later dereference Avatar without a check.
        Avatar = GetComponentInChildren<Avatar>(true);
        if (Avatar == null)
            Debug.LogError("Actor " + name + " has no Avatar", gameObject);
        else
            Avatar.OnLevelStart(this);

        for (State state = 0; state < State.Null; state++) //We need to init both active and calc in prefabs in the editor otherwise some states do not have them.
        {
            // A new ActorState replaces any earlier one, so calling Initialise again discards
            // existing runtime state.
            actorStates[state] = new ActorState();

            // Init States From Stored Data
            ActorState actorState = actorStates[state];

            // Both states start at the transform position converted to integer grid coordinates.
            actorState.SetCoord(transform.position.ToVector3Int());
            actorState.occupyingSpace = defaultOccupyingSpace;

            foreach (ActorAttribute attribute in attributes)
            {
                // Each state gets its own instance so the two states never share attribute
                // objects. CopyAttribute then copies the template's values into the instance
                // before the level-start hook runs.
                var depupe = Instantiate(attribute);
                depupe.CopyAttribute(attribute);

                depupe.OnLevelStart();
                // Entries are keyed by the template's concrete type, one attribute per type.
                actorState.attributes.Add(attribute.GetType(), depupe);
            }
        }

        // UI
        if (overheadUi != null)
        {
            // The panel is awakened and bound to this actor before the team is read.
            overheadUi.OnLMAwake();
            overheadUi.SetActor(this);
        }

        // Reads the Active state, so it can only run after the states above exist.
        RefreshTeam();

        // The data is not registered with GM.Inst yet; that happens in OnActorAddedToGrid or
        // TryAddActorAbilityDataToGM.
        abilityData = new ActorAbilityData(this);

        // Fetched last, so the poolable properties report None or false until Initialise
        // completes.
        poolableActorPrefab = GetComponent<PoolableActorPrefab>();
    }
    public virtual void OnLevelEnd()
    {
        if (Avatar != null)
            Avatar.OnLevelEnd();
    }

    /// <summary>
    /// Falls back to Team.None when the Active state has no AtTeam attribute. Call it again after
    /// that attribute changes.
    /// </summary>
    public void RefreshTeam()
    {
        Team = Team.None;
        if (ActiveState.TryGetAttribute<AtTeam>(out var teamAttribute))
            Team = teamAttribute.team;
    }

    /// <summary>
    /// A fresh clone is made for each state, but it is added only where no attribute of that type
    /// exists. The result is true only if every state received it. For example, if Active already
    /// has the type and Calc does not, Calc gains it and the method returns false.
    /// </summary>
    public bool TryAddAttribute(ActorAttribute newAttribute)
    {
        int successCount = 0;

        for (State state = 0; state < State.Null; state++) //We need to init both active and calc in prefabs in the editor otherwise some states do not have them.
        {
            ActorState actorState = actorStates[state];
            ActorAttribute newInstance = Instantiate(newAttribute);
            newInstance.CopyAttribute(newAttribute);

            newInstance.OnLevelStart();

            if (!actorState.attributes.ContainsKey(newAttribute.GetType()))
            {
                actorState.attributes.Add(newAttribute.GetType(), newInstance);
                successCount++;
            }
        }

        return successCount == (int)State.Null;
    }
    #endregion

    #region Node
    /// <summary>
    /// Does nothing when the grid has no node at coord.
    /// </summary>
    public void SetNode(State state, Vector3Int coord, bool triggerEnvironmentReaction = true) //Slow but useful lazy way
    {
        if (!GM.Inst.Grid.TryGetNodeAtCoord(coord, out var node))
            return;

        SetNode(state, node, triggerEnvironmentReaction);
    }
    /// <summary>
    /// Removes the actor from the node at its stored coord and adds it to the new node. For Active
    /// only, it can trigger the NodeEntered reaction, which fires before the actor is added to the
    /// new node. It then updates the coord and recomputes cover for the given state.
    /// </summary>
    public void SetNode(State state, Node node, bool triggerEnvironmentReaction = true)
    {
        ActorState actorState = GetState(state);

        // If no node exists at the previous coord, removal is skipped.
        if (GM.Inst.Grid.TryGetNodeAtCoord(actorState.coord, out var previousNode))
            previousNode.RemoveActorFromNode(state, this);

        if (state == State.Active && triggerEnvironmentReaction)
            GM.Inst.EM.TriggerEnvironmentReaction(node.Coord, EM.ReactionType.NodeEntered);

        node.AddActorToNode(state, this);
        actorState.SetCoord(node.Coord);

        CheckCoverStatus(state);
    }
    #endregion

    #region Cover
    /// <summary>
    /// An actor without AtTeam is never in cover, and in that case the per-direction inCover
    /// entries keep their old values. Avatar cover state is updated for any state, but the overhead
    /// indicator only for Active.
    /// </summary>
    public void CheckCoverStatus(State state, bool drawShields = false)
    {
        bool stateIsInCover = false;

        var actorState = GetState(state);
        if (actorState.TryGetAttribute<AtTeam>(out var teamAttribute))
        {
            bool canTakeCover = CanTakeCover(state); // We only use the cover to drawn in the preview, so we dont need it to be accurate for the attack preview.

            // Checks the neighbour in each of the four directions via coord.Plus.
            for (int i = 0; i < 4; i++)
            {
                // Short-circuits, so no grid lookups happen when the actor cannot take cover. A
                // neighbour provides cover based on this actor's team.
                inCover[i] = canTakeCover &&
                             GM.Inst.Grid.TryGetNodeAtCoord(actorState.coord.Plus((Dir)i), out var node) &&
                             node.CanProvideCover(state, teamAttribute.team);

                // One covering side is enough to count the actor as in cover.
                stateIsInCover |= inCover[i];

                if (drawShields && inCover[i] && state == State.Active) // Only for active state at the moment
                {
                    Vector3 coverRot = ((Dir)i).ToVector3(); //this is an expensive call so I've only moved it inside in case drawShields == false
                    UIM.Inst.UIGridIcons.DrawUprightIcon(actorState.coord, Icon.Shield, coverRot);
                }
            }
        }

        if (Avatar != null)
        {
            Avatar.UpdateNodeState(stateIsInCover);
        }

        if (state == State.Active)
        {
            inAnyCoverActive = stateIsInCover;
            overheadUi?.UpdateCoverIndicator(stateIsInCover);
        }
        else
        {
            inAnyCoverCalc = stateIsInCover;
        }
    }
    #endregion

    #region Attributes + Abilities
    /// <summary>
    /// Reads the serialized templates, not the per-state clones, and returns the first match, which
    /// may be a subtype of T.
    /// </summary>
    public bool TryGetDefaultAttribute<T>(out T attribute) where T : ActorAttribute
    {
        for (int i = 0; i < attributes.Length; i++)
        {
            if (attributes[i] is T t)
            {
                attribute = t;
                return true;
            }
        }

        attribute = default;
        return false;
    }

    /// <summary>
    /// Needs CanAttack, which requires Calc registration, and also Active registration. It prefers
    /// the attack instance whose AbilityIdentifier matches the AtDefaultAttack template. Otherwise
    /// it falls back to the first attack ability; for example, with attacks [Shot, Slash] and a
    /// default of Slash, it returns Slash, and with no default, Shot.
    /// </summary>
    public bool TryGetDefaultAttackAbility(out Ability attackAbility)
    {
        if (CanAttack && GM.Inst.TryGetActorAbilityData(this, State.Active, out var abilityData))
        {
            if (abilityData.attackAbilities[State.Active].Count == 0)
            {
                attackAbility = null;
                return false;
            }

            var attackAbilities = abilityData.attackAbilities[State.Active];

            if (TryGetAttribute<AtDefaultAttack>(out var defaultAttribute))
            {
                Ability defaultAbilityTemplate = defaultAttribute.DefaultAttack;

                foreach (var attackAbilityInstance in attackAbilities)
                {
                    if (attackAbilityInstance.AbilityIdentifier == defaultAbilityTemplate.AbilityIdentifier)
                    {
                        attackAbility = attackAbilityInstance;
                        return true;
                    }
                }
            }

            attackAbility = abilityData.attackAbilities[State.Active][0];
            return true;
        }
        else
        {
            attackAbility = null;
            return false;
        }
    }

    /// <summary>
    /// abilityIndex indexes the Active attack or ultimate list and is bounds-checked on both ends.
    /// Any other selection mode returns false.
    /// </summary>
    public bool TryGetSelectionAbility(Selector.SelectionModeIndex selectedAction, out Ability ability)
    {
        var selectionMode = selectedAction.mode;

        switch (selectionMode)
        {
            case Selector.SelectionMode.Attack:
                ability = null;
                if (selectedAction.abilityIndex >= 0 && GM.Inst.TryGetActorAbilityData(this, State.Active, out var abilityData))
                {
                    if (selectedAction.abilityIndex < abilityData.attackAbilities[State.Active].Count)
                    {
                        ability = abilityData.attackAbilities[State.Active][selectedAction.abilityIndex];
                        return true;
                    }
                }
                ability = null;
                return false;
            case Selector.SelectionMode.Ultimate:
                if (selectedAction.abilityIndex >= 0 && GM.Inst.TryGetActorAbilityData(this, State.Active, out var aD))
                {
                    if (selectedAction.abilityIndex < aD.ultimateAbilities[State.Active].Count)
                    {
                        ability = aD.ultimateAbilities[State.Active][selectedAction.abilityIndex];
                        return true;
                    }
                }
                ability = null;
                return false;
        }

        // Shouldn't get here.
        ability = null;
        return false;
    }

    /// <summary>
    /// Matches by AbilityIdentifier in the Active list and returns the first match.
    /// </summary>
    public bool TryGetInstanceOfAbility(Ability abilityTemplate, out Ability abilityInstance)
    {
        if (GM.Inst.TryGetActorAbilityData(this, State.Active, out var abilityData))
        {
            foreach (var instanceCandidate in abilityData.allAbilities[State.Active])
            {
                if (instanceCandidate.AbilityIdentifier == abilityTemplate.AbilityIdentifier)
                {
                    abilityInstance = instanceCandidate;
                    return true;
                }
            }
        }
            
        abilityInstance = null;
        return false;
    }

    public bool TryGetAbilityOfType<T>(out T ability, State state = State.Active) where T : Ability
    {
        // Stays null when no data is registered for the requested state.
        ability = null;

        return GM.Inst.TryGetActorAbilityData(this, state, out var abilityData) && Util.HasAbilityInList<T>(abilityData.allAbilities[state], out ability);
    }
    #endregion

    #region Action Events
    /// <summary>
    /// Only actors in teamActors reset their turn flags and Active turn data. Every actor
    /// recomputes Active cover, and shields are drawn when the starting team is the player team.
    /// </summary>
    public virtual void OnTurnStart(Team team, List<Actor> teamActors)
    {
        if (teamActors != null && teamActors.Contains(this))
        {
            canMove = true;
            canAttack = true;
            canUltimate = true;
            HasAttackedThisTurn = false;
            actorStates[State.Active].OnTurnStart();
        }

        CheckCoverStatus(State.Active, team.Is(Team.Player)); //This is dumb but I cant think of a more elegant way to pass these ShowShield bools through, its only on the active though so not too bad
    }

    public void OnActorSelected()
    {
        if (GM.Inst.TryGetActorAbilityData(this, State.Active, out var abilityData))
        {
            // Abilities are notified only when data is registered, but the Avatar is always
            // notified and must not be null.
            abilityData.allAbilities[State.Active].OnOwnerSelected();
        }
        
        Avatar.OnOwnerSelected();
    }

    /// <summary>
    /// Reads the per-state clone, unlike TryGetDefaultAttribute.
    /// </summary>
    public bool TryGetAttribute<T>(out T attribute, State state = State.Active) where T : ActorAttribute
    {
        return actorStates[state].TryGetAttribute<T>(out attribute);
    }
    #endregion

    #region Calcs
    public void UpdateAccessibleAreasDictionaries(bool forceMaxAP = false)
    {
        // The range is derived from the Active state's AP and move range; forceMaxAP is passed
        // through to GetMovementRange.
        int maxRange = ActiveState.GetMovementRange(forceToMaxAP:forceMaxAP);
        if (maxRange > 0)
        {
            Dictionary<Vector3Int, CoordTargetInfo> accessibleArea =
                new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
            Navigation.CalculateNavigationArea(ActiveState.coord, accessibleArea, maxRange,
                GetMoveSpace(State.Active), State.Active, V3IStep.VoluntaryMovement, null, this);
            // The same dictionary instance is assigned to both states, so a change through one
            // state is visible in the other.
            ActiveState.accessibleArea = accessibleArea;
            CalcState.accessibleArea = accessibleArea;
        }
        else
        {
            // With no range, the existing dictionaries are cleared in place rather than replaced.
            ActiveState.accessibleArea.Clear();
            CalcState.accessibleArea.Clear();
        }

        // Uses the abilityData field directly, not the GM lookup, so it works even when the actor
        // is unregistered.
        foreach (var ultimate in abilityData.ultimateAbilities[State.Active])
        {
            ultimate.CalculateNavigationRange(ActiveState.coord);
        }
    }

    /// <summary>
    /// False when there is no AtAP attribute or AP is 0, or when there is no AtMoveRange or it
    /// gives 0 tiles for that AP. For example, with AP 2 and GetRangeForAp(2) returning 0, the
    /// result is false.
    /// </summary>
    public bool CanAffordMove()
    {
        int ap = 0;
        if (ActiveState.TryGetAttribute<AtAP>(out var apAtt))
        {
            ap = apAtt.ap;
        }

        if (ap == 0)
        {
            return false;
        }

        AtMoveRange moveRange;
        int range = 0;
        if (ActiveState.TryGetAttribute(out moveRange))
        {
            range = moveRange.GetRangeForAp(ap);
        }

        if (range == 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing AtHP attribute counts as alive.
    /// </summary>
    public bool IsAlive(State state = State.Active) => !TryGetAttribute<AtHP>(out var health, state) || health.HP > 0;

    /// <summary>
    /// Starts from the state's occupying space and lets abilities modify it in list order. The
    /// first ability that returns true stops the loop, so later abilities are not consulted.
    /// </summary>
    public OccupySpace GetMoveSpace(State state)
    {
        var moveSpace = actorStates[state].occupyingSpace;
        if (GM.Inst.TryGetActorAbilityData(this, state, out var abilityData))
        {
            foreach (var ability in abilityData.allAbilities[state])
            {
                if (ability.OnGetMoveSpace(ref moveSpace))
                {
                    break;
                }
            }
        }

        return moveSpace;
    }

    /// <summary>
    /// idle keeps PassiveIdle_Loop even when false is returned; the first ability that returns true
    /// decides the animation.
    /// </summary>
    public bool TryGetIdleAnim(State state, out AnimClip idle)
    {
        idle = AnimClip.PassiveIdle_Loop;
        if (GM.Inst.TryGetActorAbilityData(this, state, out var abilityData))
        {
            foreach (var ability in abilityData.allAbilities[state])
            {
                if (ability.OnGetIdleAnim(ref idle))
                {
                    return true;
                }
            }
        }

        return false;
    }
    #endregion

    #region Ability Functions
    /// <summary>
    /// Does nothing when the ability has no status icon or there is no panel; the icon is shown
    /// with a white tint.
    /// </summary>
    public void ShowStatusIcon(Ability ability)
    {
        if (ability.StatusIcon != null && overheadUi != null)
        {
            overheadUi.StatusEffects?.ShowIcon(ability.StatusIcon, Color.white);
        }
    }

    public void HideStatusIcon(Ability ability)
    {
        if (ability.StatusIcon != null && overheadUi != null)
        {
            overheadUi.StatusEffects?.HideIcon(ability.StatusIcon);
        }
    }

    /// <summary>
    /// Resets all data on actor and abilities to what they were in the pure prefab.
    /// Such as moveing the orge in the adverts demo (first time orge class first equiped) means that
    /// next time it is equiped it uses its in scene data.
    /// </summary>
    public void ResetToPrefab(Actor prefabActor)
    {
        // Poolable actors only. Attribute values are copied back into the existing per-state
        // instances, not re-instantiated.
        if (IsPoolableActor)
        {
            for (var state = State.Active; state < State.Null; state++) //We need to init both active and calc in prefabs in the editor otherwise some states do not have them.
            {
                var actorState = actorStates[state];
                actorState.SetCoord(transform.position.ToVector3Int());
                actorState.occupyingSpace = defaultOccupyingSpace;

                foreach (ActorAttribute attribute in attributes)
                {
                    actorState.attributes[attribute.GetType()].CopyAttribute(attribute);
                    actorState.attributes[attribute.GetType()].OnLevelStart();
                }
            }

            // The health UI is refreshed from the Active HP after the attributes have been reset.
            if (TryGetAttribute<AtHP>(out var hpAttr, State.Active) && overheadUi != null)
            {
                overheadUi.ResetHealthUI(hpAttr.maxHp, hpAttr.HP);
            }

            overheadUi?.StatusEffects?.ResetUI();

            // The first pass walks backwards so that removing an index never shifts an entry not
            // yet visited. Only the Active ability list is changed.
            if (abilityData.allAbilities[State.Active].Count > 0)
            {
                for (int i = abilityData.allAbilities[State.Active].Count - 1; i >= 0; i--)
                {
                    bool found = false;

                    // Any Active ability whose identifier is absent from the prefab's _abilities
                    // is removed.
                    if (prefabActor._abilities.Count > 0)
                    {
                        for (int j = prefabActor._abilities.Count - 1; j >= 0; j--)
                        {
                            if (abilityData.allAbilities[State.Active][i].AbilityIdentifier == prefabActor._abilities[j].AbilityIdentifier)
                            {
                                found = true;
                                break;
                            }
                        }
                    }

                    if (!found)
                    {
                        abilityData.RemoveAbilityAtIndex(State.Active, i);
                    }
                }
            }

            // The second pass runs only when the counts differ. Any prefab ability missing from
            // the list is logged and re-added. For example, with prefab [A, B] and actor [A, C], C
            // is removed, and the counts 1 and 2 then differ, so B is re-added.
            if (abilityData.allAbilities[State.Active].Count != prefabActor._abilities.Count)
            {
                for (int i = 0; i < prefabActor._abilities.Count; i++)
                {
                    bool found = false;

                    for (int j = 0; j < abilityData.allAbilities[State.Active].Count; j++)
                    {
                        if (prefabActor._abilities[i].AbilityIdentifier == abilityData.allAbilities[State.Active][j].AbilityIdentifier)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        Debug.LogError($"{prefabActor._abilities[i].AbilityName} had been removed from {name}, readding but investiate why!", gameObject);
                        abilityData.TryAddAbility(State.Active, prefabActor._abilities[i]);
                    }
                }
            }
        }
        else
        {
            Debug.LogError($"Trying to ResetToPrefab on a non poolable prefab actor!", gameObject);
        }
    }

    /// <summary>
    /// <para>Initializing an actor after adding - or re-adding - them to the active grid.</para>
    /// <para>Most logic should be accessible via the abilities, but some special flags are kept
    /// here for simplicity, such as isAllowedOffGrid or defaultOccupyingSpace.</para>
    /// </summary>
    public virtual void OnActorAddedToGrid(State state)
    {
        // The ID and world camera are set only when adding to the Active state.
        if (state == State.Active)
        {
            ID = ID.Initialize();
            if (overheadUi != null)
                overheadUi.SetWorldCam();
        }

        // Avatar is used without a null check here.
        Avatar.OnAddedToGrid(state);

        // Cleared so abilities gathered for an earlier addition are not added again.
        abilitiesFromLink.Clear();

        if (poolableActorPrefab != null)
        {
            // Abilities From Link
            if (GM.Inst.TryGetActorAbilityLink(poolableActorPrefab.pooledActorType, out ActorAbilityLink abilityLink))
            {
                abilityLink.GetCurrentAbilities(ref abilitiesFromLink);

                foreach (var ability in abilitiesFromLink)
                {
                    // Link abilities go into both states whichever state was passed.
                    abilityData.TryAddAbility(State.Active, ability, canDuplicate: true);
                    abilityData.TryAddAbility(State.Calc, ability, canDuplicate: true);
                }
            }
        }

        // Actor's Abilities
        for (int i = 0; i < _abilities.Count; i++)
        {

            // Unity's null check also skips destroyed or missing ability assets, logging the
            // pooled type.
            if (_abilities[i])
            {
                abilityData.TryAddAbility(State.Active, _abilities[i], canDuplicate: true);
                abilityData.TryAddAbility(State.Calc, _abilities[i], canDuplicate: true);
            }
            else
            {
                Debug.LogError($"Actor has null ability {PoolableActorType}");
            }
        }

        // Registers with GM.Inst only when the requested state has abilities. With none, GM-based
        // queries such as CanAttack, CanTakeCover and GetMoveSpace fall back to false or defaults.
        // ResetCalcState then runs before each ability is told the owner was added.
        if (abilityData.allAbilities[state].Count > 0)
        {
            GM.Inst.TryAddActorAbilityData(this, state, abilityData);
            abilityData.ResetCalcState();

            foreach (var ability in abilityData.allAbilities[state])
            {
                ability.OnOwnerAddedToGrid(state);
            }
        }
    }

    /// <summary>
    /// Re-introduce an actor to Abilities from the GM.
    /// Useful for additional states outside of Active.
    /// </summary>
    public bool TryAddActorAbilityDataToGM(State state, out ActorAbilityData actorAbilityData)
    {
        // actorAbilityData stays null when GM.Inst refuses the registration.
        actorAbilityData = null;
        if (GM.Inst.TryAddActorAbilityData(this, state, abilityData))
        {
            actorAbilityData = abilityData;
            return true;
        }

        return false;
    }

    /// <summary>
    /// <para>De-initialising an actor before removing - or re-adding - them to the active grid.</para>
    /// <para>Most logic should be accessible via the abilities or status effect attributes.</para>
    /// </summary>
    public virtual void OnActorRemovedFromGrid(State state)
    {
        // Unregisters first, then notifies each ability in that state, then ensures the avatar is
        // visible if one exists.
        GM.Inst.TryRemoveActorAbilityData(this, state);

        foreach (var ability in abilityData.allAbilities[state])
        {
            ability.OnOwnerRemovedFromGrid(state);
        }

        Avatar?.MakeVisible();
    }

    /// <summary>
    /// Any single ability answering true is enough. Unregistered actors cannot take cover.
    /// </summary>
    public bool CanTakeCover(State state)
    {
        if (GM.Inst.TryGetActorAbilityData(this, state, out var abilityData))
        {
            foreach (var ability in abilityData.allAbilities[state])
            {
                if (ability.OnGetCanTakeCover())
                {
                    return true;
                }
            }
        }


        return false;
    }

    /// <summary>
    /// Any single ability answering true is enough; false when no data is registered for the state.
    /// </summary>
    public bool CanBlockVaulting(State state)
    {
        if (GM.Inst.TryGetActorAbilityData(this, state, out var abilityData))
        {
            foreach (var ability in abilityData.allAbilities[state])
            {
                if (ability.OnGetBlocksVaulting())
                {
                    return true;
                }
            }
        }

        return false;
    }

    // We want all the nodes that we can damage as well as the manhattan distance between the unit and us if we use full AP
    public Dictionary<Vector3Int, CoordTargetInfo> CalculateMaxDamageRange()
    {
        // maxRange starts at -1 and becomes the longest distance among the Calc attack abilities,
        // keeping that ability's range mode.
        int maxRange = -1;
        Ability.RangeData maxAbilityRangeData = default;
        if (GM.Inst.TryGetActorAbilityData(this, State.Calc, out var abilityData))
        {
            foreach (Ability ultimate in abilityData.attackAbilities[State.Calc])
            {
                ultimate.TryGetStat(Ability.Stat.AbilityRange, out int range);
                Ability.RangeData rangeData = CommonAbility.Inst.GetRangeData(range);
                if (rangeData.distance > maxRange)
                {
                    maxRange = rangeData.distance;
                    maxAbilityRangeData = rangeData;
                }
            }
        }

        if (TryGetAttribute(out AtMoveRange moveRange, State.Calc) &&
            TryGetAttribute(out AtAP apPerTurn, State.Calc))
        {
            // Adds the move range for one AP less than the actor has. For example, a best attack
            // distance of 3 with AP 2 and GetRangeForAp(1) of 4 gives 7.
            maxRange += moveRange.GetRangeForAp(apPerTurn.ap - 1);
        }

        maxDamageRange.Clear();
        // Searches from the Calc coord with a forced weight of 1 per step, using the longest
        // attack's range mode.
        maxDamageRange = GM.Inst.Grid.GetNodesInRange(CalcState.coord, maxDamageRange, maxRange, 
            rangeMode: maxAbilityRangeData.mode, forceWeight: 1);

        return maxDamageRange;
    }

    #endregion


    #region CleanUp
    private void OnDestroy()
    {
        Avatar = null;

        for (State state = 0; state < State.Null; state++)
        {
            // GM.Inst is checked for null, and each state is unregistered before its ActorState is
            // cleaned and cleared.
            GM.Inst?.TryRemoveActorAbilityData(this, state);
            actorStates[state]?.Cleanup();
            actorStates[state] = null;
        }

        abilitiesFromLink.Clear();
        abilityData?.Cleanup();
        abilityData = null;
        overheadUi = null;
        displayName = null;
    }
    #endregion

    /// <summary>
    /// An empty hook; validating in the inspector changes nothing.
    /// </summary>
    private void OnValidate() { }
}
