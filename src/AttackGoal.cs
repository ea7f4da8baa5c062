/*
 * Drives the attack side of an AI actor's goal planning: it decides whether some enemy, ally,
 * environment object or the actor itself can be hit this turn, fixes one target, and supplies
 * per-ability GOAPAction methods that build actions, check preconditions, record state changes,
 * price movement and swap targets. At level start the ability fields are bound from the actor's
 * attack abilities and then, through reflection over their GOAPAbility attributes, paired with the
 * configured action names into availableAbilities. IsValid clears invalidTargets and hitByBounce
 * before probing ranges, and SetStartState resets per-plan flags and picks targetActor through
 * GetTargetActor. The planner methods then share targetActor, overrideTarget, activeAttackAbility,
 * willMoveInRange, isJumping, envShoveDirection and the invalidTargets set.
 */
using System.Collections.Generic;
using UnityEngine;
using NaughtyAttributes;
using UnityEngine.Rendering;
using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Derives from Goal, whose inherited actions array and goalAchieved flag this class reads and
/// writes throughout. Serialized fields hold configuration; most other fields are per-turn planning
/// state that IsValid, SetStartState and OnResetQueueBranch reset or rebuild.
/// </summary>
public class AttackGoal : Goal
{
    /// <summary>
    /// Selects the rule IsValid and GetTargetActor use to find a target. GetTargetType returns
    /// Marked for several configured values whenever the game state holds a marked target.
    /// Closest_Self has no branch of its own in GetTargetActor and uses the
    /// closest-reachable-opponent search at the end of that method.
    /// </summary>
    public enum AttackTargetType
    {
        Mission,
        Weakest,
        /// <summary>
        /// InspectorName only changes the label Unity shows in the inspector dropdown; the
        /// serialized value and the name used in code stay Closest_Self.
        /// </summary>
        [InspectorName("Closest/Self")]
        Closest_Self,
        Priority,
        Self,
        Friendly,
        [InspectorName("Flag/Player")]
        Flag_Player,
        [InspectorName("Flag/AI")]
        Flag_AI,
        [InspectorName("Flag/Any")]
        Flag_Any,
        [InspectorName("Closest/AllyFlagHolder")]
        Closest_AllyFlagHolder,
        CubeHolder,
        Environment,
        Marked,
        MAX
    }

    /// <summary>
    /// Works with turnDelay in IsValid, and only when turnDelay is above zero. With turnDelay 3:
    /// OnOrAfter allows turns 3, 4, 5 and on; OnOnly allows turn 3 alone; Repeat allows turns 3, 6,
    /// 9 and so on, because a later turn must divide evenly by 3. Before turn 3 all three rules
    /// reject.
    /// </summary>
    public enum TurnDelayRule
    {
        OnOrAfter,
        OnOnly,
        Repeat,
        MAX
    }

    /// <summary>
    /// An entry in invalidTargets, marking a target as unusable either for one ability or for
    /// shoves from one direction. Each Create overload fills one kind and leaves the other field at
    /// null or zero. The struct keeps default value equality, so two entries built from the same
    /// arguments are one HashSet element.
    /// </summary>
    public struct InvalidActor
    {
        public Actor actor;
        public Ability ability;
        public Vector3Int direction;

        /// <summary>
        /// Builds the per-ability kind, recorded when a kill or immunity rule forbids that ability
        /// on that actor; direction stays zero.
        /// </summary>
        public static InvalidActor Create(Actor _actor, Ability _ability)
        {
            InvalidActor invalidActor = new InvalidActor();
            invalidActor.actor = _actor;
            invalidActor.ability = _ability;
            invalidActor.direction = Vector3Int.zero;

            return invalidActor;
        }
        /// <summary>
        /// Builds the per-direction kind, recorded when shoving an environment actor from that side
        /// is ruled out; ability stays null.
        /// </summary>
        public static InvalidActor Create(Actor _actor, Vector3Int _direction)
        {
            InvalidActor invalidActor = new InvalidActor();
            invalidActor.actor = _actor;
            invalidActor.ability = null;
            invalidActor.direction = _direction;

            return invalidActor;
        }
    }
    /// <summary>
    /// Configured targeting rule. Most code reads it through GetTargetType, which may answer Marked
    /// instead; CanUseDetonator and IsDetonatorValid read the field itself, so a marked target does
    /// not change their Self test.
    /// </summary>
    [SerializeField]
    protected AttackTargetType targetType;
    /// <summary>
    /// Returns the configured value untouched, without the Marked substitution GetTargetType
    /// applies.
    /// </summary>
    public AttackTargetType SerializedTargetType
    {
        get { return targetType; }
    }
    /// <summary>
    /// Bot identity compared with AtNamedBot.BotName when the target type is Priority. The
    /// NaughtyAttributes ShowIf attribute draws it in the inspector only while showPriority is
    /// true.
    /// </summary>
    [SerializeField]
    [ShowIf("showPriority")]
    protected BaseActorType priorityTarget;
    /// <summary>
    /// Action-point budget passed to range and targeting checks, limited to 1 through 3 in the
    /// inspector. Movement searches use GetRangeForAp(maxAPUse - 1), so with the default 3 the AI
    /// only considers tiles within the range for 2 AP; with 1 they look up the range for 0 AP.
    /// </summary>
    [SerializeField]
    [Range(1, 3)]
    private int maxAPUse = 3;

    /// <summary>
    /// Whether a killing blow on the current candidate is allowed. IsActorInAnyRange sets it per
    /// target, true for Computer-team targets, and IsAbilityValid reads it and may clear it.
    /// IsAnyAbilityInRange does not set it, so choices made in GetTargetActor see whatever value
    /// the last IsActorInAnyRange or IsAbilityValid call left.
    /// </summary>
    protected bool canKillTarget = true;

    /// <summary>
    /// How turnDelay is applied; see TurnDelayRule.
    /// </summary>
    [SerializeField]
    protected TurnDelayRule delayRule;
    /// <summary>
    /// Turn count from which the delay rule applies, compared with GameState.turnsActive. The
    /// default -1, or any value up to 0, turns the delay check off.
    /// </summary>
    [SerializeField]
    protected int turnDelay = -1;

    /// <summary>
    /// Targets ruled out during the current validity pass. IsValid clears it first; IsAbilityValid
    /// adds entries while probing ranges; CanAbilityBeUsed, the jump point searches, the
    /// environment search in GetTargetActor and the target override methods read it so later
    /// planning skips the same pairs.
    /// </summary>
    protected HashSet<InvalidActor> invalidTargets = new HashSet<InvalidActor>();

    /// <summary>
    /// Side from which an environment actor must be shoved, the normalised offset from the
    /// environment actor toward an opponent. Only the Environment branch of GetTargetActor writes
    /// it; zero means a direct hit needs no particular side. CanAbilityBeUsed and
    /// CalculateMoveAction behave differently while it is non-zero, and SetStartState does not
    /// reset it.
    /// </summary>
    protected Vector3Int envShoveDirection = Vector3Int.zero;

    /// <summary>
    /// Convenience overload that reads the behaviour's game state.
    /// </summary>
    public AttackTargetType GetTargetType(AIBehaviour behaviour)
    {
        return GetTargetType(behaviour.GameState);
    }
    /// <summary>
    /// Returns Marked in place of the configured type when the game state holds a marked target and
    /// the configured type is Environment, Flag_Player, Mission, Priority, Weakest or Closest_Self.
    /// Self, Friendly, Flag_AI, Flag_Any, Closest_AllyFlagHolder and CubeHolder keep their value.
    /// For example, a Weakest goal answers Marked while an actor is marked and Weakest again once
    /// markedTarget is null.
    /// </summary>
    public AttackTargetType GetTargetType(AIGameState gamestate)
    {
        if (gamestate.markedTarget != null && (targetType == AttackTargetType.Environment || targetType == AttackTargetType.Flag_Player || targetType == AttackTargetType.Mission || targetType == AttackTargetType.Priority || targetType == AttackTargetType.Weakest || targetType == AttackTargetType.Closest_Self))
        {
            return AttackTargetType.Marked;
        }

        return targetType;
    }

    /// <summary>
    /// Read by the ShowIf attribute on priorityTarget to decide whether that field is drawn.
    /// </summary>
    private bool showPriority;

    /// <summary>
    /// Target chosen by GetTargetActor at the start of planning. SetStartState clears it first, and
    /// most generator and precondition methods dereference it, so they depend on SetStartState
    /// having returned true.
    /// </summary>
    protected Actor targetActor;
    /// <summary>
    /// Alternative target produced by an action's overrideTargetFunc in CheckForTargetOverride.
    /// CanAbilityBeUsed, CalculateMoveAction, MoveActionCost, the offensive jump and several
    /// ability generators prefer it over targetActor when set. Neither SetStartState nor
    /// OnResetQueueBranch clears it.
    /// </summary>
    protected Actor overrideTarget;

    /// <summary>
    /// OR-ed into the class ability A and B preconditions to skip their range test. SetStartState,
    /// OnResetQueueBranch and MoveStateUpdate set it to false.
    /// </summary>
    protected bool requireMovement;
    /// <summary>
    /// Set true by MoveStateUpdate once a move step is in the plan, and passed to
    /// AIM.IsTargetInAbilityRange in the same argument position where IsAbilityValid passes
    /// hasMoveAction, so preconditions evaluated after a planned move use the same movement flag as
    /// the validity check.
    /// </summary>
    protected bool willMoveInRange;

    /// <summary>
    /// True when the configured actions include MOVE_ACTION; IsAbilityValid,
    /// IsMarkTargetAbilityValid and some override methods pass it as the movement flag of
    /// AIM.IsTargetInAbilityRange.
    /// </summary>
    protected bool hasMoveAction;

    /// <summary>
    /// Ability the plan has committed to, set by the state-change methods. The attack preconditions
    /// other than the drone call's require it to be null, so one plan branch commits to at most one
    /// attack. CalculateMovePath, CalculateMoveAction and the jump actions read it to know which
    /// ability's reach to aim for.
    /// </summary>
    protected Ability activeAttackAbility;

    /// <summary>
    /// True when some entry of availableAbilities has ShoveStrength above 0; it enables the shove
    /// search for environment targets in GetTargetActor.
    /// </summary>
    protected bool canShove;
    protected bool requireShove;

    /// <summary>
    /// Scratch set of nodes around a coordinate, shared by CanActorBeShoved and the jump point
    /// searches. Each user clears it before filling, so results do not carry over between calls.
    /// Util.V3ICOMPARER is the key comparer.
    /// </summary>
    private Dictionary<Vector3Int, CoordTargetInfo> surroundingNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    /// <summary>
    /// Scratch node set filled by IsOppenentNearby and reused by OverrideBounceTarget.
    /// </summary>
    private Dictionary<Vector3Int, CoordTargetInfo> nearbyOpponents = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    /// <summary>
    /// Pairs of action name and bound ability, built in OnLevelStartInternal. One field can
    /// contribute several entries: abShot carries seven GOAPAbility attributes, and each whose
    /// action name appears in actions adds its own entry. IsAnyAbilityInRange scans it in insertion
    /// order and stops at the first hit.
    /// </summary>
    protected List<ActionAbility> availableAbilities = new List<ActionAbility>(4);

    /// <summary>
    /// Living opponents, rebuilt at the start of each GetTargetActor call and used by its branches
    /// in place of the full opposing list.
    /// </summary>
    private List<Actor> filteredActors = new List<Actor>();

    /// <summary>
    /// Jump node source, set only when abJump is bound and some action name contains "Jump". While
    /// it is null, the jump fallback in IsAbilityValid, both jump preconditions and the jump branch
    /// of the fusion mega shot override stay off.
    /// </summary>
    private JumpPoints jumpPoints;
    /// <summary>
    /// Set by the jump state changes and cleared by SetStartState and OnResetQueueBranch. While
    /// true, CanAbilityBeUsed and CanAttackTargetWithFusionMegaShot fall back to a jump point
    /// search when the target is out of range, and CanUseDetonator requires it.
    /// </summary>
    private bool isJumping;

    /// <summary>
    /// Set by IsWingSliceAbilityValid when a target passes only through its bounce fallback;
    /// OverrideBounceTarget then looks for a better target in the bounce area. IsValid clears it.
    /// </summary>
    protected bool hitByBounce;

    /// <summary>
    /// Each GOAPAbility attribute ties this field to an action name, the range type used when
    /// checking it, and whether IsAnyAbilityInRange defers to the action's own validity function.
    /// Several shot-style abilities share this one field, so only one of them is bound at a time
    /// and all the matching actions read abShot.
    /// </summary>
    [GOAPAbility(BLASTER_SHOT_ACTION, AIM.RangeType.Default, false)]
    [GOAPAbility(DEADLY_SHOT_ACTION, AIM.RangeType.Default, false)]
    [GOAPAbility(CHARGED_BLASTER_ACTION, AIM.RangeType.Default, false)]
    [GOAPAbility(ENERGY_SHOTGUN_ACTION, AIM.RangeType.Default, false)]
    [GOAPAbility(LASER_BURN_ACTION, AIM.RangeType.Default, false)]
    [GOAPAbility(TYRANICAL_BLAST_ACTION, AIM.RangeType.Default, false)]
    [GOAPAbility(SONIC_SHOCK_ACTION, AIM.RangeType.Default, false)]
    private Ability abShot;
    /// <summary>
    /// Checked with the Overwatch range type, matching how IsActorInAnyRange treats AbOverwatch
    /// class abilities.
    /// </summary>
    [GOAPAbility(OVERWATCH_ACTION, AIM.RangeType.Overwatch, false)]
    private Ability abAwareness;
    [GOAPAbility(DISTANCE_BARRIER_ACTION, AIM.RangeType.Default, false)]
    private Ability abDistanceBarrier;
    [GOAPAbility(LEG_SWEEP_ACTION, AIM.RangeType.Default, false)]
    private Ability abLegSweep;
    [GOAPAbility(CHOMP_JAW_ACTION, AIM.RangeType.Default, false)]
    private Ability abChompJaw;
    [GOAPAbility(STINGER_ACTION, AIM.RangeType.Default, false)]
    private Ability abStinger;
    /// <summary>
    /// The true flag makes IsAnyAbilityInRange call the action's abilityValidFunc instead of the
    /// generic CanTargetActor and IsAbilityValid test; the wing slice, sound pulse and fusion mega
    /// shot fields carry the same flag.
    /// </summary>
    [GOAPAbility(CYCLONE_STRIKE_ACTION, AIM.RangeType.Overlap, true)]
    private Ability abCycloneStrike;
    [GOAPAbility(SHARPSHOOTER_ACTION, AIM.RangeType.Default, false)]
    private Ability abSharpshooter;
    [GOAPAbility(AXE_SLASH_ACTION, AIM.RangeType.Default, false)]
    private Ability abAxeSlash;
    [GOAPAbility(MARK_TARGET_ACTION, AIM.RangeType.Default, false)]
    protected Ability abMarkTarget;
    [GOAPAbility(TACTICAL_RETREAT_ACTION, AIM.RangeType.Default, false)]
    protected Ability abTacticalRetreat;
    [GOAPAbility(CALL_TO_ACTION_ACTION, AIM.RangeType.Default, false)]
    protected Ability abCallToAction;
    /// <summary>
    /// Two attributes, so both jump actions pair with the same bound jump ability.
    /// </summary>
    [GOAPAbility(JUMP_OFFENSIVE_ACTION, AIM.RangeType.Default, false)]
    [GOAPAbility(JUMP_DEFENSIVE_ACTION, AIM.RangeType.Default, false)]
    protected Ability abJump;
    [GOAPAbility(TIME_MISSILE_ACTION, AIM.RangeType.Default, false)]
    private Ability abTimeMissile;
    [GOAPAbility(WING_SLICE_ACTION, AIM.RangeType.Default, true)]
    private Ability abWingSlice;
    [GOAPAbility(STARSEEKER_MISSILE_ACTION, AIM.RangeType.Default, false)]
    private Ability abStarseekerMissile;
    [GOAPAbility(DETONATOR_ACTION, AIM.RangeType.Default, false)]
    protected Ability abDetonator;
    [GOAPAbility(SOUND_PULSE_ACTION, AIM.RangeType.Overlap, true)]
    private Ability abSoundPulse;
    [GOAPAbility(TARGET_LOCK_ACTION, AIM.RangeType.Default, false)]
    private Ability abTargetLock;
    /// <summary>
    /// AoE range type; IsAbilityValid would also switch to AoE for an ability whose AbilityRange
    /// stat is 0.
    /// </summary>
    [GOAPAbility(DAGGER_TORNADO_ACTION, AIM.RangeType.AoE, false)]
    private Ability abDaggerTornado;
    [GOAPAbility(DRONE_CALL_ACTION, AIM.RangeType.Default, false)]
    private Ability abDroneCall;
    [GOAPAbility(WAVE_CANNON_ACTION, AIM.RangeType.AoE, false)]
    private Ability abWaveCannon;
    [GOAPAbility(POISON_BLAST_ACTION, AIM.RangeType.Default, false)]
    private Ability abPoisonBlast;
    [GOAPAbility(OMNI_TOOL_ACTION, AIM.RangeType.Default, false)]
    private Ability abOmniTool;
    [GOAPAbility(UNDER_HER_WING_ACTION, AIM.RangeType.AoE, false)]
    private Ability abWing;
    [GOAPAbility(TRACKING_ACTION, AIM.RangeType.Default, false)]
    private Ability abTracking;
    [GOAPAbility(TARGET_ACQUISITION_ACTION, AIM.RangeType.Default, false)]
    private Ability abTargetAcquisition;
    [GOAPAbility(FUSION_MACE_ACTION, AIM.RangeType.AoE, false)]
    private Ability abFusionMace;
    [GOAPAbility(FUSION_MEGA_SHOT_ACTION, AIM.RangeType.Overlap, true)]
    private Ability abFusionMegaShot;
    [GOAPAbility(TACKLE_ACTION, AIM.RangeType.Default, false)]
    private Ability abTackle;
    [GOAPAbility(PASS_ACTION, AIM.RangeType.Default, false)]
    private Ability abPass;
    [GOAPAbility(STUNGUARD_ACTION, AIM.RangeType.Default, false)]
    private Ability abStunguard;

    /// <summary>
    /// One pairing of an action name with its bound ability, plus the range type and custom-check
    /// flag copied from the matching GOAPAbility attribute.
    /// </summary>
    protected struct ActionAbility
    {
        public string actionName;
        public Ability ability;
        public AIM.RangeType rangeType;
        public bool useCustomValidCheck;
    }

    /// <summary>
    /// Binds ability fields and derived flags in three passes: match the owner's class abilities
    /// against its active attack abilities and store each match in a field chosen by type and then
    /// by name substring; pair each bound field's GOAPAbility attributes with configured actions
    /// through reflection; then derive canShove, hasMoveAction and jumpPoints. The reflection pass
    /// must follow the binding pass because it reads the field values. availableAbilities is
    /// appended to without being cleared first.
    /// </summary>
    protected override void OnLevelStartInternal(AIBehaviour behaviour)
    {
        // Filter used by IsOppenentNearby and the target override methods to count only actors
        // whose team Util.Is reports as Player.
        oppTeamFilter = (actor) => { return Util.Is<Team>(actor.Team, Team.Player); };

        // Without ability data for the owner no field is bound, availableAbilities stays empty and
        // IsAnyAbilityInRange returns false for every target.
        if (GM.Inst.TryGetActorAbilityData(behaviour.Owner, State.Active, out ActorAbilityData abilityData))
        {
            for (int i = 0; i < behaviour.GameState.classAbilities.Length; i++)
            {
                Ability ability = behaviour.GameState.classAbilities[i];

                // Unity's implicit bool conversion skips empty or destroyed ability slots.
                if (ability)
                {
                    // Looks up the class ability by identifier among the active attack abilities;
                    // the instance from that list, not the class ability, is what gets stored.
                    if (Util.HasAbilityInList(abilityData.attackAbilities[State.Active], ability.AbilityIdentifier, out Ability actionAbility))
                    {
                        // Type tests come first and the name tests inside each type are final: an
                        // overlap attack whose name contains none of Strike, Pulse or Mega stays
                        // unbound and never reaches the name-only tests further down. Within one
                        // branch the first matching substring wins.
                        if (actionAbility is AbOverlapAttack)
                        {
                            if (actionAbility.AbilityName.Contains("Strike")) { abCycloneStrike = actionAbility; }
                            else if (actionAbility.AbilityName.Contains("Pulse")) { abSoundPulse = actionAbility; }
                            else if (actionAbility.AbilityName.Contains("Mega")) { abFusionMegaShot = actionAbility; }
                        }
                        else if (actionAbility is AbOverwatch)
                        {
                            // Either substring binds the overwatch field.
                            if (actionAbility.AbilityName.Contains("Aware") || actionAbility.AbilityName.Contains("Over"))
                            {
                                abAwareness = actionAbility;
                            }
                        }
                        else if (actionAbility is AbDualAbility)
                        {
                            if (actionAbility.AbilityName.Contains("Distance"))
                            {
                                abDistanceBarrier = actionAbility;
                            }
                            else if (actionAbility.AbilityName.Contains("Sharp"))
                            {
                                abSharpshooter = actionAbility;
                            }
                            else if (actionAbility.AbilityName.Contains("Omni"))
                            {
                                abOmniTool = actionAbility;
                            }
                            else if (actionAbility.AbilityName.Contains("Stungu"))
                            {
                                abStunguard = actionAbility;
                            }
                        }
                        else if (actionAbility is AbDropDown)
                        {
                            if (actionAbility.AbilityName.Contains("Starseeker")) { abStarseekerMissile = actionAbility; }
                        }
                        else if (actionAbility is AbBuffSelf)
                        {
                            // Tactical is tested before Action, so a name containing both binds
                            // the retreat field.
                            if (actionAbility.AbilityName.Contains("Tactical")) { abTacticalRetreat = actionAbility; }
                            else if (actionAbility.AbilityName.Contains("Action")) { abCallToAction = actionAbility; }
                            else if (actionAbility.AbilityName.Contains("Deton")) { abDetonator = actionAbility; }
                        }
                        else if (actionAbility is AbAutoBounceAttack)
                        {
                            if (actionAbility.AbilityName.Contains("Wing")) { abWingSlice = actionAbility; }
                        }
                        else if (actionAbility is AbDelayedNodeAttack)
                        {
                            if (actionAbility.AbilityName.Contains("Time")) { abTimeMissile = actionAbility; }
                            else if (actionAbility.AbilityName.Contains("Drone")) { abDroneCall = actionAbility; }
                        }
                        else if (actionAbility is AbTargetLock)
                        {
                            // For these types the class alone decides the binding; the name is not
                            // checked.
                            abTargetLock = actionAbility;
                        }
                        else if (actionAbility is AbDaggerTornado)
                        {
                            abDaggerTornado = actionAbility;
                        }
                        else if (actionAbility is AbTackle)
                        {
                            abTackle = actionAbility;
                        }
                        else if (actionAbility is AbPass)
                        {
                            abPass = actionAbility;
                        }
                        else if (actionAbility is AbPathAttack)
                        {
                            if (actionAbility.AbilityName.Contains("Tracking")) { abTracking = actionAbility; }
                        }
                        else if (actionAbility is AbMarkTarget)
                        {
                            if (actionAbility.AbilityName.Contains("Acquisition")) { abTargetAcquisition = actionAbility; }
                            else if (actionAbility.AbilityName.Contains("MarkTarget")) { abMarkTarget = actionAbility; }
                        }
                        else if (actionAbility is AbUnderHerWing)
                        {
                            abWing = actionAbility;
                        }
                        else if (actionAbility is AbJump)
                        {
                            abJump = actionAbility;
                        }
                        else if (actionAbility.AbilityName.Contains("BlasterShot") || actionAbility.AbilityName.Contains("DeadlyShot")
                                 || actionAbility.AbilityName.Contains("ChargedBlaster") || actionAbility.AbilityName.Contains("Shotgun")
                                 || actionAbility.AbilityName.Contains("Burn") || actionAbility.AbilityName.Contains("Tyran")
                                 || actionAbility.AbilityName.Contains("Sonic"))
                        {
                            abShot = actionAbility;
                        }
                        else if (actionAbility.AbilityName.Contains("Stinger")) { abStinger = actionAbility; }
                        else if (actionAbility.AbilityName.Contains("LegSweep")) { abLegSweep = actionAbility; }
                        else if (actionAbility.AbilityName.Contains("Jaw")) { abChompJaw = actionAbility; }
                        else if (actionAbility.AbilityName.Contains("AxeSlash")) { abAxeSlash = actionAbility; }
                        else if (actionAbility.AbilityName.Contains("Poison")) { abPoisonBlast = actionAbility; }
                        else if (actionAbility.AbilityName.Contains("Wave")) { abWaveCannon = actionAbility; }
                        else if (actionAbility.AbilityName.Contains("Mace")) { abFusionMace = actionAbility; }
                    }
                }
            }
        }

        // Reflection on the runtime type with NonPublic | Instance returns this class's private
        // and protected fields when the object is an AttackGoal. For a subclass instance, .NET
        // does not return private fields declared in base classes, so only the protected ability
        // fields declared here would be found.
        FieldInfo[] fields = this.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
        for (int i = 0; i < fields.Length; i++)
        {
            // Exact type comparison, so a field declared as an Ability subclass is not picked up.
            if (fields[i].FieldType == typeof(Ability))
            {
                Ability ab = fields[i].GetValue(this) as Ability;
                // Unbound fields add no entries, so abilities the owner lacks never enter
                // availableAbilities.
                if (ab != null)
                {
                    GOAPAbilityAttribute[] abilityAttributes = fields[i].GetCustomAttributes<GOAPAbilityAttribute>().ToArray();
                    for (int  j = 0; j < abilityAttributes.Length; j++)
                    {
                        // An attribute adds at most one entry, for the first action with its name;
                        // attributes whose action is not configured add nothing.
                        for (int actionIndex = 0; actionIndex < actions.Length; actionIndex++)
                        {
                            if (abilityAttributes[j].ActionName == actions[actionIndex].actionName)
                            {
                                ActionAbility actionAbility = new ActionAbility()
                                {
                                    actionName = abilityAttributes[j].ActionName,
                                    rangeType = abilityAttributes[j].RangeType,
                                    ability = ab,
                                    useCustomValidCheck = abilityAttributes[j].UseCustomValidCheck
                                };
                                availableAbilities.Add(actionAbility);
                                break;
                            }
                        }
                    }
                }
            }
        }

        // One shove-capable ability is enough to set canShove.
        for (int i = 0; i < availableAbilities.Count; i++)
        {
            if (availableAbilities[i].ability.TryGetStat(Ability.Stat.ShoveStrength, out int shove) && shove > 0)
            {
                canShove = true;
            }
        }

        // Sets hasMoveAction when MOVE_ACTION is configured, and loads jump nodes when a jump
        // ability is bound and a configured action name contains "Jump", as both jump action names
        // do.
        for (int i = 0; i < actions.Length; i++)
        {
            if (actions[i].actionName == MOVE_ACTION)
            {
                hasMoveAction = true;
            }

            if (abJump != null && actions[i].actionName.Contains("Jump"))
            {
                jumpPoints = GM.Inst.JumpPoints;
            }
        }
    }

    /// <summary>
    /// Decides whether this goal can run this turn. It resets hitByBounce and invalidTargets,
    /// rejects owners that cannot attack or that fall outside the turn delay, then looks for at
    /// least one candidate of the current target type accepted by IsActorInAnyRange or
    /// IsAnyAbilityInRange. Those probes set canKillTarget and add to invalidTargets, and later
    /// planning steps read both. The result is true only when a candidate was found.
    /// </summary>
    public override bool IsValid(AIBehaviour behaviour)
    {
        // Reset before the probes so flags and exclusions from the previous evaluation do not
        // carry into this one.
        hitByBounce = false;
        invalidTargets.Clear();

        if (!behaviour.Owner.CanAttack)
        {
            return false;
        }

        // Evaluated only when a delay is configured and the turn count differs from it; on turn
        // turnDelay itself all three rules pass.
        if (turnDelay > 0 && behaviour.GameState.turnsActive != turnDelay)
        {
            if (behaviour.GameState.turnsActive < turnDelay)
            {
                return false;
            }
            else if (delayRule == TurnDelayRule.OnOnly)
            {
                return false;
            }
            else if (delayRule == TurnDelayRule.Repeat && behaviour.GameState.turnsActive % turnDelay != 0)
            {
                // Repeat lands here for turns that are not multiples: with turnDelay 4, turn 9 is
                // rejected while turn 8 passes since 8 % 4 is 0.
                return false;
            }
        }

        bool isValid = true;
        bool targetFound = false;
        // This local shadows the targetType field, so the branches below see the value after the
        // Marked substitution.
        var targetType = GetTargetType(behaviour);

        if (targetType == AttackTargetType.Marked)
        {
            // GetTargetType answers Marked only when markedTarget is non-null, so it can be
            // dereferenced here.
            if (behaviour.GameState.markedTarget.IsAlive(State.Active))
            {
                if (IsActorInAnyRange(behaviour.GameState.markedTarget, behaviour))
                {
                    targetFound = true;
                }
            }
        }
        else if (targetType == AttackTargetType.Mission)
        {
            foreach (Actor actor in behaviour.GameState.opposingActors)
            {
                // Mission targets are living opponents carrying the AtDefendMe attribute; the
                // first one in range settles it.
                if (actor.IsAlive(State.Active) && actor.TryGetAttribute(out AtDefendMe attrib, State.Active))
                {
                    if (IsActorInAnyRange(actor, behaviour))
                    {
                        targetFound = true;
                        break;
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.Priority)
        {
            foreach (Actor actor in behaviour.GameState.opposingActors)
            {
                // Only living opponents whose AtNamedBot name equals priorityTarget qualify.
                if (actor.IsAlive(State.Active) && actor.TryGetAttribute(out AtNamedBot atNamedBot, State.Active))
                {
                    if (atNamedBot.BotName == priorityTarget && IsActorInAnyRange(actor, behaviour))
                    {
                        targetFound = true;
                        break;
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.Self)
        {
            // Self is valid when the owner's own tile passes the range probe.
            targetFound = IsActorInAnyRange(behaviour.Owner, behaviour);
        }
        else if (targetType == AttackTargetType.Weakest || targetType == AttackTargetType.Closest_Self)
        {
            // Weakest and Closest_Self share this test: one living opponent in range is enough,
            // and the choice between candidates happens in GetTargetActor.
            foreach (Actor actor in behaviour.GameState.opposingActors)
            {
                if (actor.IsAlive(State.Active)
                    && IsActorInAnyRange(actor, behaviour))
                {
                    targetFound = true;
                    break;
                }
            }
        }
        else if (targetType == AttackTargetType.Friendly)
        {
            // Friendly needs at least one other team member. The team is read through actorTeam
            // and copied into a new list before iterating.
            if (GM.Inst.TryGetTeamData(behaviour.GameState.actorTeam, out TeamData teamData))
            {
                List<Actor> team = new List<Actor>(teamData.Actors);

                if (team.Count > 1)
                {
                    // In Cube mode a cube holder allowed to pass looks for a teammate reachable by
                    // an available ability; without the cube, an owner with abStunguard bound
                    // looks for a teammate that has no AbIncomingDamageMod ability.
                    if (LM.Inst.TryGetCurrentGameMode(out GameMode gameMode) && gameMode == GameMode.Cube)
                    {
                        if (CubeStep.IsActorHoldingCube(behaviour.Owner) && CommonBase<CommonAI>.Inst.CanPassCube())
                        {
                            foreach (Actor friendly in team)
                            {
                                // No break here: the loop keeps scanning after a hit, but the
                                // result stays true.
                                if (friendly != behaviour.Owner && IsAnyAbilityInRange(behaviour, friendly))
                                {
                                    targetFound = true;
                                }
                            }
                        }
                        else if (!CubeStep.IsActorHoldingCube(behaviour.Owner) && abStunguard != null)
                        {
                            foreach (Actor friendly in team)
                            {
                                if (friendly != behaviour.Owner
                                    && !friendly.TryGetAbilityOfType(out AbIncomingDamageMod incMod, State.Active)
                                    && IsActorInAnyRange(friendly, behaviour))
                                {
                                    targetFound = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Outside Cube mode a Friendly target is a damaged teammate eligible for
                        // healing.
                        foreach (Actor friendly in team)
                        {
                            if (friendly != behaviour.Owner && friendly.IsAlive(State.Active) && friendly.TryGetAttribute(out AtHP hp, State.Active) && hp.HP < hp.maxHp)
                            {
                                float health = (float)hp.HP / (float)hp.maxHp;

                                // By operator precedence this reads (named bot && health <=
                                // bossHealThreshold) || health <= gruntHealThreshold, so a
                                // teammate of either kind qualifies at or below the grunt
                                // threshold. With a boss threshold of 0.5 and a grunt threshold of
                                // 0.3, a named bot at 40% passes and an unnamed one at 40% does
                                // not.
                                if (friendly.TryGetAttribute<AtNamedBot>(out _, State.Active) && health <= CommonBase<CommonAI>.Inst.bossHealThreshold || health <= CommonBase<CommonAI>.Inst.gruntHealThreshold)
                                {
                                    if (IsActorInAnyRange(friendly, behaviour))
                                    {
                                        targetFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }
        else if (targetType == AttackTargetType.Flag_Player
                 || targetType == AttackTargetType.Flag_AI)
        {
            foreach (Actor actor in behaviour.GameState.opposingActors)
            {
                // dropdown values still need to work when flag is dropped
                if (actor.IsAlive(State.Active)
                    && GM.Inst.TryGetActorAbilityData(actor, State.Calc, out ActorAbilityData data)
                    && Util.HasAbilityInList<AbHoldingFlag>(data.allAbilities[State.Calc], out AbHoldingFlag flagAb))
                {
                    // Flag_AI wants carriers of a Computer-team flag and Flag_Player carriers of a
                    // Player-team flag; GetTargetType is called again but returns the same value
                    // as the branch test above.
                    if ((GetTargetType(behaviour) == AttackTargetType.Flag_AI && Util.Is<Team>(flagAb.FlagTeam, Team.Computer) || GetTargetType(behaviour) == AttackTargetType.Flag_Player && Util.Is<Team>(flagAb.FlagTeam, Team.Player)))
                    {
                        if (IsActorInAnyRange(actor, behaviour))
                        {
                            targetFound = true;
                            break;
                        }
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.Flag_Any)
        {
            foreach (Actor actor in behaviour.GameState.opposingActors)
            {
                // dropdown values still need to work when flag is dropped
                if (actor.IsAlive(State.Active)
                    && GM.Inst.TryGetActorAbilityData(actor, State.Calc, out ActorAbilityData data)
                    && Util.HasAbilityInList(data.allAbilities[State.Calc], typeof(AbHoldingFlag)))
                {
                    // A carrier of a flag of either team counts once it is in range.
                    if (IsActorInAnyRange(actor, behaviour))
                    {
                        targetFound = true;
                        break;
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.Closest_AllyFlagHolder)
        {
            if (GM.Inst.TryGetCurrentTeam(out TeamData teamData))
            {
                // It only matters that some current-team member holds either team's flag; the
                // opponent found in range need not be near that holder.
                foreach (Actor friendly in teamData.Actors)
                {
                    if (ProtectGoal.IsActorHoldingFlag(friendly, Team.Computer) || ProtectGoal.IsActorHoldingFlag(friendly, Team.Player))
                    {
                        foreach (Actor actor in behaviour.GameState.opposingActors)
                        {
                            if (actor.IsAlive(State.Active) && IsActorInAnyRange(actor, behaviour))
                            {
                                targetFound = true;
                                break;
                            }
                        }
                    }

                    if (targetFound)
                    {
                        break;
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.CubeHolder)
        {
            foreach (Actor actor in behaviour.GameState.opposingActors)
            {
                if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out ActorAbilityData data)
                    && Util.HasAbilityInList(data.allAbilities[State.Active], typeof(AbHoldingCube)))
                {
                    // With abStunguard bound, cube holders that already have AbDisarmed are
                    // skipped.
                    if (abStunguard != null && Util.HasAbilityInList(data.allAbilities[State.Active], typeof(AbDisarmed)))
                    {
                        continue;
                    }

                    if (IsActorInAnyRange(actor, behaviour))
                    {
                        targetFound = true;
                    }
                    else
                    {
                        // When the holder is out of range and no stunguard is bound, the goal is
                        // still valid if some other opponent stands on one of the eight tiles
                        // around the holder and CanActorBeShoved finds a side from which the owner
                        // can shove it. sqrMagnitude <= 2 admits offsets such as (1,0,0) and
                        // (1,1,0) but not (1,1,1) or (2,0,0).
                        foreach (Actor disarmTarget in behaviour.GameState.opposingActors)
                        {
                            Vector3Int diff = actor.ActiveState.coord - disarmTarget.ActiveState.coord;

                            if (diff.sqrMagnitude <= 2 && disarmTarget != actor && abStunguard == null && CanActorBeShoved(behaviour.Owner, disarmTarget, out _))
                            {
                                targetFound = true;
                            }
                        }
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.Environment)
        {
            // Environment is valid when an environment actor passes the range probe; whether a
            // shove or blast can make use of it is settled in GetTargetActor and IsAbilityValid.
            foreach (var environmentActor in behaviour.GameState.environmentActors)
            {
                if (IsActorInAnyRange(environmentActor, behaviour))
                {
                    targetFound = true;
                    break;
                }
            }
        }

        isValid &= targetFound;
        return isValid;
    }

    /// <summary>
    /// Tells whether the owner can reach actor with something, after first setting canKillTarget
    /// for this actor. If at least one configured action has an abilityValidFunc, only those
    /// functions are consulted and the first that accepts returns true; the class-ability geometry
    /// fallback runs only when no action has such a function. Being virtual, a subclass can replace
    /// this test.
    /// </summary>
    protected virtual bool IsActorInAnyRange(Actor actor, AIBehaviour behaviour)
    {
        bool hasRangeFunc = false;

        if (!Util.Is<Team>(actor.Team, Team.Computer))
        {
            // Non-Computer targets get their kill-shot permission from CommonAI.CanTakeKillShot,
            // looked up by the target's name.
            canKillTarget = CommonBase<CommonAI>.Inst.CanTakeKillShot(actor.name);
        }
        else
        {
            canKillTarget = true;
        }

        for (int i = 0; i < actions.Length; i++)
        {
            // Records that a range function exists even when this one rejects, which decides
            // whether the fallback below runs.
            hasRangeFunc |= actions[i].abilityValidFunc != null;

            if (actions[i].abilityValidFunc != null && actions[i].abilityValidFunc(behaviour.Owner, actor))
            {
                return true;
            }
        }

        // Fallback: tests each class ability with a range type inferred from its class, Overwatch
        // for AbOverwatch, Overlap for AbOverlapAttack, AoE when its AbilityRange stat is 0, else
        // Default, passing true where other calls pass hasMoveAction or willMoveInRange.
        if (!hasRangeFunc)
        {
            foreach (Ability ability in behaviour.GameState.classAbilities)
            {
                if (ability)
                {
                    AIM.RangeType rangeType = AIM.RangeType.Default;

                    if (ability is AbOverwatch)
                    { rangeType = AIM.RangeType.Overwatch; }
                    else if (ability is AbOverlapAttack)
                    { rangeType = AIM.RangeType.Overlap; }
                    else if (ability.TryGetStat(Ability.Stat.AbilityRange, out int range) && range == 0)
                    { rangeType = AIM.RangeType.AoE; }

                    if (AIM.IsTargetInAbilityRange(behaviour.Owner.ActiveState.coord, actor.ActiveState.coord, ability, true, rangeType, maxAPUse))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Starts a planning pass: clears goalAchieved and the per-branch flags, forgets the previous
    /// target and delegates the choice to SetStartStateInternal. overrideTarget, envShoveDirection
    /// and invalidTargets are left as they are.
    /// </summary>
    public override bool SetStartState(AIBehaviour behaviour)
    {
        goalAchieved = false;
        requireMovement = false;
        willMoveInRange = false;
        isJumping = false;
        activeAttackAbility = null;
        targetActor = null;

        return SetStartStateInternal(behaviour);
    }

    /// <summary>
    /// Picks the target and reports whether one exists; a null target makes the start fail, so the
    /// generators that dereference targetActor do not run without one.
    /// </summary>
    protected virtual bool SetStartStateInternal(AIBehaviour behaviour)
    {
        targetActor = GetTargetActor(behaviour);

        return targetActor != null;
    }

    /// <summary>
    /// Clears what one plan branch committed to but keeps targetActor, so the next branch plans
    /// against the same target.
    /// </summary>
    protected override void OnResetQueueBranch(AIBehaviour behaviour)
    {
        requireMovement = false;
        willMoveInRange = false;
        isJumping = false;
        activeAttackAbility = null;
    }

    /// <summary>
    /// Asks the current action for an alternative target unless the current target is the marked
    /// one, in which case overrideTarget is left as it was. The returned value replaces
    /// overrideTarget even when it is null, which clears an earlier override.
    /// </summary>
    protected override void CheckForTargetOverride(AIBehaviour behaviour, GoalAction currAction)
    {
        if (behaviour.GameState.markedTarget == null || behaviour.GameState.markedTarget != targetActor)
        {
            overrideTarget = currAction.overrideTargetFunc(behaviour);
        }
    }

    /// <summary>
    /// Picks the target for the current target type, mostly among living opponents in
    /// filteredActors and mostly only if IsAnyAbilityInRange finds an ability that reaches it;
    /// Mission, Priority, Self and CubeHolder skip that reach test. Most branches assign the
    /// targetActor field and the method returns it at the end, while the Weakest branch returns its
    /// own local. SetStartState nulls targetActor beforehand, so a branch that finds nothing yields
    /// null.
    /// </summary>
    protected Actor GetTargetActor(AIBehaviour behaviour)
    {
        GM game = GM.Inst;
        Grid grid = game.Grid;

        AIGameState state = behaviour.GameState;
        Actor ai = behaviour.Owner;
        filteredActors.Clear();

        // Dead opponents are dropped once here, so later branches need not test IsAlive.
        foreach (Actor oppActor in state.opposingActors)
        {
            if (oppActor.IsAlive(State.Active))
            {
                filteredActors.Add(oppActor);
            }
        }

        AttackTargetType targetType = GetTargetType(behaviour);
        if (targetType == AttackTargetType.Marked)
        {
            // The marked target is taken only if it is alive and an available ability reaches it;
            // otherwise targetActor stays null.
            if (behaviour.GameState.markedTarget.IsAlive(State.Active) && IsAnyAbilityInRange(behaviour, behaviour.GameState.markedTarget))
            {
                targetActor = behaviour.GameState.markedTarget;
            }
        }
        else if (targetType == AttackTargetType.Self)
        {
            targetActor = behaviour.Owner;
        }
        else if (targetType == AttackTargetType.Mission)
        {
            foreach (Actor actor in filteredActors)
            {
                if (actor.TryGetAttribute(out AtDefendMe at, State.Active))
                {
                    targetActor = actor;
                    break;
                }
            }
        }
        else if (targetType == AttackTargetType.Weakest)
        {
            // Lowest current HP among reachable opponents; the strict comparison keeps the earlier
            // actor on ties, so HPs 5, 3, 3 in list order pick the first 3.
            Actor weakest = null;
            int lowestHp = int.MaxValue;

            foreach (Actor actor in filteredActors)
            {
                actor.TryGetAttribute(out AtHP hp, State.Active);
                if (hp.HP < lowestHp && IsAnyAbilityInRange(behaviour, actor))
                {
                    lowestHp = hp.HP;
                    weakest = actor;
                }
            }

            return weakest;
        }
        else if (targetType == AttackTargetType.Priority)
        {
            foreach (Actor actor in filteredActors)
            {
                if (actor.TryGetAttribute(out AtNamedBot at, State.Active) && at.BotName == priorityTarget)
                {
                    targetActor = actor;
                    break;
                }
            }
        }
        else if (targetType == AttackTargetType.Friendly)
        {
            // Reads the team through TryGetCurrentTeam, whereas IsValid reads the team named by
            // GameState.actorTeam.
            if (GM.Inst.TryGetCurrentTeam(out TeamData teamData))
            {
                List<Actor> team = teamData.Actors;

                if (team.Count > 1)
                {
                    if (LM.Inst.TryGetCurrentGameMode(out GameMode gameMode) && gameMode == GameMode.Cube)
                    {
                        // A cube holder targets the reachable AI teammate with the largest
                        // distance to some enemy. The inner loop compares each enemy distance with
                        // one running maximum, so a teammate at distances 4 and 7 beats one at 5
                        // and 6, because 7 is the largest figure seen.
                        if (CubeStep.IsActorHoldingCube(behaviour.Owner))
                        {
                            int furthestLength = 0;

                            foreach (Actor friendly in team)
                            {
                                if (friendly != behaviour.Owner && friendly.TryGetAttribute(out AtAIBehaviour fai, State.Active) && IsAnyAbilityInRange(behaviour, friendly))
                                {
                                    foreach (Actor enemy in state.opposingActors)
                                    {
                                        int dist = AdvanceGoal.GetDistanceToActor(fai.Behaviour, enemy);

                                        if (dist > furthestLength)
                                        {
                                            targetActor = friendly;
                                            furthestLength = dist;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without the cube, teammates lacking an AbIncomingDamageMod ability
                            // are ranked by distance from the owner: the nearest reachable cube
                            // holder wins, else the nearest reachable teammate not holding the
                            // cube.
                            AbIncomingDamageMod shield = null;
                            Actor cubeHolder = null;
                            Actor other = null;

                            int cubeHolderDist = int.MaxValue;
                            int otherDist = int.MaxValue;

                            foreach (Actor friendly in team)
                            {
                                if (friendly != behaviour.Owner && !friendly.TryGetAbilityOfType(out shield, State.Active))
                                {
                                    bool holding = CubeStep.IsActorHoldingCube(friendly);
                                    int dist = AdvanceGoal.GetDistanceToActor(behaviour, friendly);

                                    if (holding && dist < cubeHolderDist && IsAnyAbilityInRange(behaviour, friendly))
                                    {
                                        cubeHolderDist = dist;
                                        cubeHolder = friendly;
                                    }
                                    else if (!holding && dist < otherDist && IsAnyAbilityInRange(behaviour, friendly))
                                    {
                                        otherDist = dist;
                                        other = friendly;
                                    }
                                }
                            }

                            if (cubeHolder)
                            {
                                targetActor = cubeHolder;
                            }
                            else if (other)
                            {
                                targetActor = other;
                            }
                        }
                    }
                    else
                    {
                        // A damaged, reachable named bot at or below bossHealThreshold is taken at
                        // once; otherwise the reachable teammate with the lowest HP ratio at or
                        // below gruntHealThreshold wins. Because the second test is an else-if on
                        // the same teammate, a named bot above the boss threshold can still be
                        // chosen through the grunt rule.
                        float lowestHealth = float.MaxValue;

                        foreach (Actor friendly in team)
                        {
                            if (friendly != behaviour.Owner && friendly.IsAlive(State.Active) && friendly.TryGetAttribute(out AtHP hp, State.Active) && hp.HP < hp.maxHp)
                            {
                                float health = (float)hp.HP / (float)hp.maxHp;

                                if (friendly.TryGetAttribute<AtNamedBot>(out _, State.Active) && health <= CommonBase<CommonAI>.Inst.bossHealThreshold && IsAnyAbilityInRange(behaviour, friendly))
                                {
                                    targetActor = friendly;
                                    break;
                                }
                                else if (health <= CommonBase<CommonAI>.Inst.gruntHealThreshold && health < lowestHealth && IsAnyAbilityInRange(behaviour, friendly))
                                {
                                    lowestHealth = health;
                                    targetActor = friendly;
                                }
                            }
                        }
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.Flag_Player
                 || targetType == AttackTargetType.Flag_AI)
        {
            // First reachable carrier, in list order, of a flag whose team matches the target
            // type; the flag is read from calc-state abilities as in IsValid.
            foreach (Actor actor in filteredActors)
            {
                if (GM.Inst.TryGetActorAbilityData(actor, State.Calc, out ActorAbilityData data)
                    && Util.HasAbilityInList(data.allAbilities[State.Calc], out AbHoldingFlag flagAb))
                {
                    if ((GetTargetType(behaviour) == AttackTargetType.Flag_AI && Util.Is<Team>(flagAb.FlagTeam, Team.Computer) || GetTargetType(behaviour) == AttackTargetType.Flag_Player && Util.Is<Team>(flagAb.FlagTeam, Team.Player)))
                    {
                        if (IsAnyAbilityInRange(behaviour, actor))
                        {
                            targetActor = actor;
                            break;
                        }
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.Flag_Any)
        {
            // lowestHP holds the smallest distance so far, so the nearest reachable carrier of a
            // flag of either team wins.
            int lowestHP = int.MaxValue;

            foreach (Actor actor in filteredActors)
            {
                if (GM.Inst.TryGetActorAbilityData(actor, State.Calc, out ActorAbilityData data)
                    && Util.HasAbilityInList(data.allAbilities[State.Calc], typeof(AbHoldingFlag)))
                {
                    int dist = AdvanceGoal.GetDistanceToActor(behaviour, actor);

                    if (dist < lowestHP && IsAnyAbilityInRange(behaviour, actor))
                    {
                        targetActor = actor;
                        lowestHP = dist;
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.Closest_AllyFlagHolder)
        {
            // For each current-team member nearer than the best so far that carries either team's
            // flag and has AtAIBehaviour, scans living opponents for the one closest to that
            // holder, measured by GetDistanceToActor from the holder's own behaviour. Ties on that
            // measure fall back to the straight-line calc-state distance to the holder. The
            // IsAnyAbilityInRange test inside the loop checks the holder, not the opponent.
            if (GM.Inst.TryGetCurrentTeam(out TeamData teamData))
            {
                List<Actor> team = teamData.Actors;
                int closestDistance = int.MaxValue;

                foreach (Actor friendly in team)
                {
                    int dist = AdvanceGoal.GetDistanceToActor(behaviour, friendly);

                    if (dist < closestDistance)
                    {
                        if (ProtectGoal.IsActorHoldingFlag(friendly, Team.Computer) || ProtectGoal.IsActorHoldingFlag(friendly, Team.Player))
                        {
                            if (friendly.TryGetAttribute(out AtAIBehaviour att, State.Active))
                            {
                                int _closestDistance = int.MaxValue;
                                float secondaryClosestDistance = float.MaxValue;

                                foreach (Actor oppActor in filteredActors)
                                {
                                    if (IsAnyAbilityInRange(behaviour, friendly))
                                    {
                                        dist = AdvanceGoal.GetDistanceToActor(att.Behaviour, oppActor);

                                        // Example: two opponents at path distance 3 from the
                                        // holder, with straight-line distances 2.2 and 1.4; the
                                        // second replaces the first through the tie branch below.
                                        if (dist < _closestDistance)
                                        {
                                            _closestDistance = dist;
                                            secondaryClosestDistance = (oppActor.CalcState.coord - friendly.CalcState.coord).magnitude;
                                            targetActor = oppActor;
                                        }
                                        else if (dist == _closestDistance)
                                        {
                                            float sec = (oppActor.CalcState.coord - friendly.CalcState.coord).magnitude;
                                            if (sec < secondaryClosestDistance)
                                            {
                                                _closestDistance = dist;
                                                secondaryClosestDistance = sec;
                                                targetActor = oppActor;
                                            }
                                        }
                                    }
                                }

                                if (_closestDistance < int.MaxValue)
                                {
                                    closestDistance = dist;
                                }
                            }
                        }
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.CubeHolder)
        {
            // Prefers the nearest opponent cube holder that has a free ground tile within 1.5 of
            // it inside the owner's accessible area; lowestHP holds that distance.
            int lowestHP = int.MaxValue;

            foreach (Actor actor in filteredActors)
            {
                if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out ActorAbilityData data)
                    && Util.HasAbilityInList(data.allAbilities[State.Active], typeof(AbHoldingCube)))
                {
                    if (grid.TryFindNearestValidSurroundingNode(actor.ActiveState.coord, out Vector3Int coord, V3IStep.VoluntaryMovement, OccupySpace.Ground, behaviour.Owner.ActiveState.accessibleArea, 1.5f))
                    {
                        int dist = AdvanceGoal.GetDistanceToActor(behaviour, actor);

                        if (dist < lowestHP)
                        {
                            targetActor = actor;
                            lowestHP = dist;
                        }
                    }
                    else
                    {
                        // If the holder has no such free tile, picks an opponent on one of its
                        // eight neighbouring tiles that CanActorBeShoved can push, provided the
                        // standing tile's path weight is below lowestHP. There is no break, so the
                        // last opponent passing the test wins.
                        foreach (Actor oppActor in filteredActors)
                        {
                            Vector3Int diff = actor.ActiveState.coord - oppActor.ActiveState.coord;

                            if (diff.sqrMagnitude <= 2 && oppActor != actor && CanActorBeShoved(ai, oppActor, out (Vector3Int shoveCoord, CoordTargetInfo info) cursor) && cursor.info.weight < lowestHP)
                            {
                                targetActor = oppActor;
                            }
                        }
                    }
                }
            }
        }
        else if (targetType == AttackTargetType.Environment)
        {
            // Environment targeting picks an environment actor to hit or shove into opponents.
            // envAtak, actorsInRange and _actorHP hold the best candidate so far; envAtkHP limits
            // which opponents the shove search considers, starting unbounded and dropping to the
            // HP of the opponent behind the last accepted shove.
            Actor envAtak = null;
            int envAtkHP = int.MaxValue;

            int _actorHP = int.MaxValue;
            int actorsInRange = 0;
            (Actor actor, int actorsInRange, int hp) data = default;

            // Scores one environment actor against the best so far; it needs AtHP no higher than
            // _actorHP. An actor with AbExplodeOnDeath counts living opponents inside its blast,
            // measured from its calc-state tile, and is accepted when reachable and either
            // strictly weaker or catching more opponents. Others are accepted only when strictly
            // weaker and reachable, with a count of 0. Example: best has HP 4 and catches 1; an
            // exploding actor with HP 4 catching 2 is accepted, one with HP 4 catching 1 is not.
            bool CheckEnv(Actor envActor, out(Actor, int, int) data)
            {
                data = default(ValueTuple<Actor, int, int>);

                if (envActor.TryGetAttribute(out AtHP _hp, State.Active) && _hp.HP <= _actorHP)
                {
                    int _actorsInRange = 0;

                    if (envActor.TryGetAbilityOfType(out AbExplodeOnDeath attribExplode, State.Active))
                    {
                        var nodes = attribExplode.GetAreaOfEffect(envActor.CalcState.coord, envActor.CalcState.coord);

                        foreach (Actor enemy in filteredActors)
                        {
                            _actorsInRange += nodes.ContainsKey(enemy.ActiveState.coord) ? 1 : 0;
                        }

                        if (IsAnyAbilityInRange(behaviour, envActor) && (_hp.HP < _actorHP || _actorsInRange > actorsInRange))
                        {
                            data = (envActor, _actorsInRange, _hp.HP);
                            return true;
                        }
                    }
                    else if (_actorHP > _hp.HP && IsAnyAbilityInRange(behaviour, envActor))
                    {
                        data = (envActor, 0, _hp.HP);
                        return true;
                    }
                }

                return false;
            }

            // Each environment actor is tried in turn; the captured best values make later ones
            // compete against earlier winners.
            foreach (Actor envActor in behaviour.GameState.environmentActors)
            {
                // An environment actor with a living opponent on one of its eight neighbouring
                // tiles can be used without a shove, so envShoveDirection is reset to zero when it
                // wins.
                bool adjacent = false;
                data = default;

                foreach (Actor attackable in filteredActors)
                {
                    adjacent |= (attackable.ActiveState.coord - envActor.ActiveState.coord).sqrMagnitude <= 2;
                }

                if (adjacent && CheckEnv(envActor, out data))
                {
                    (envAtak, actorsInRange, _actorHP) = data;
                    envShoveDirection = Vector3Int.zero;
                }
                else if (canShove)
                {
                    // Otherwise, with a shove ability, try pushing the environment actor toward an
                    // opponent. dir runs from the environment actor to the opponent, and a
                    // direction already excluded in invalidTargets is skipped.
                    foreach (Actor shoveActor in filteredActors)
                    {
                        if (!shoveActor.TryGetAttribute(out AtHP hp, State.Active) || hp.HP <= envAtkHP)
                        {
                            Vector3Int dir = shoveActor.ActiveState.coord - envActor.ActiveState.coord;
                            if (!invalidTargets.Contains(envActor, Util.ToNormalDirection(dir)))
                            {
                                foreach (ActionAbility actionAbility in availableAbilities)
                                {
                                    if (actionAbility.ability.TryGetStat(Ability.Stat.ShoveStrength, out int shove) && shove > 0)
                                    {
                                        ActionStep tempAction;

                                        ActionData shoveAction = ActionData.Create(behaviour.Owner, Vector3Int.zero, Vector3Int.zero);
                                        // Simulates adding a shove in that direction to a scratch
                                        // action; StoppedPreAdd means the shove could not start,
                                        // so this ability is skipped.
                                        StepAddResult result = ActionGenerator.TryAddShoveToAction(envActor, Util.ToNormalDirection(dir), shove, shoveAction, null, out tempAction);

                                        if (result == StepAddResult.StoppedPreAdd)
                                        {
                                            continue;
                                        }

                                        if (CheckEnv(envActor, out data))
                                        {
                                            // The owner's normalised direction to the environment
                                            // actor must equal dir, putting the owner on the far
                                            // side from the opponent, and RaycastOverGrid between
                                            // them must return false. Failing that, some tile in
                                            // the accessible area within the movement budget must
                                            // meet the same two conditions.
                                            if (Util.ToNormalDirection(envActor.ActiveState.coord - ai.ActiveState.coord) == Util.ToNormalDirection(dir)
                                                && !grid.RaycastOverGrid(ai.ActiveState.coord, envActor.ActiveState.coord, out _, OccupySpace.Ground, State.Active, ai.Team, envActor))
                                            {
                                                (envAtak, actorsInRange, _actorHP) = data;
                                                envShoveDirection = Util.ToNormalDirection(dir);
                                                envAtkHP = hp.HP;
                                            }
                                            else if (ai.TryGetAttribute(out AtMoveRange moveRange, State.Active))
                                            {
                                                // The budget is the range for maxAPUse - 1 AP: with
                                                // maxAPUse 3, tiles whose path weight exceeds the
                                                // range for 2 AP are skipped.
                                                int range = moveRange.GetRangeForAp(maxAPUse - 1);

                                                foreach(var pair in ai.ActiveState.accessibleArea)
                                                {
                                                    if(pair.Value.weight > range)
                                                    {
                                                        continue;
                                                    }

                                                    if(Util.ToNormalDirection(envActor.ActiveState.coord - pair.Key) == Util.ToNormalDirection(dir) 
                                                        && !grid.RaycastOverGrid(pair.Key, envActor.ActiveState.coord, out _, OccupySpace.Ground, State.Active, ai.Team, envActor))
                                                    {
                                                        (envAtak, actorsInRange, _actorHP) = data;
                                                        envShoveDirection = Util.ToNormalDirection(dir);
                                                        envAtkHP = hp.HP; 
                                                        break;
                                                    }
                                                } 
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Assigned after each environment actor, so the final value is the best across the
                // whole list, or null when none qualified.
                targetActor = envAtak;
            }
        }
        else
        {
            // Closest_Self, and values without a branch above, take the reachable opponent with
            // the smallest GetDistanceToActor value; ties keep the earlier one.
            int shortestDist = int.MaxValue;

            foreach (Actor actor in filteredActors)
            {
                if (IsAnyAbilityInRange(behaviour, actor))
                {
                    int dist = AdvanceGoal.GetDistanceToActor(behaviour, actor);

                    if (targetActor == null || dist < shortestDist)
                    {
                        shortestDist = dist;
                        targetActor = actor;
                    }
                }
            }
        }

        return targetActor;
    }

    /// <summary>
    /// Returns true as soon as one available ability can reach potentialTarget. Entries flagged for
    /// a custom check ask the action with the same name for its abilityValidFunc verdict; the
    /// others must pass CanTargetActor in calc state within maxAPUse and then IsAbilityValid with
    /// the attribute's range type. An empty availableAbilities yields false.
    /// </summary>
    private bool IsAnyAbilityInRange(AIBehaviour behaviour, Actor potentialTarget)
    {
        foreach (ActionAbility actionAbility in availableAbilities)
        {
            if(actionAbility.useCustomValidCheck)
            {
                foreach(GoalAction action in actions)
                {
                    // Custom-check entries expect the matching action to have an abilityValidFunc,
                    // which is invoked directly.
                    if(action.actionName == actionAbility.actionName && action.abilityValidFunc(behaviour.Owner, potentialTarget))
                    {
                        return true;
                    }
                }
            }
            else if (actionAbility.ability.CanTargetActor(potentialTarget, State.Calc, maxAPUse) 
                && IsAbilityValid(actionAbility.ability, behaviour.Owner, potentialTarget, actionAbility.rangeType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Full test of one ability on one target, with side effects. In order: the ability must be
    /// usable and the pair not excluded; kill rules may forbid it and record exclusions; the
    /// owner's target type limits which abilities fit, healing, pass and stunguard for Friendly,
    /// self-range for Self, a usable adjacency or shove for Environment; the range check comes
    /// last, with a jump point fallback. canKillTarget and invalidTargets may change along the way.
    /// </summary>
    protected bool IsAbilityValid(Ability ability, Actor owner, Actor target, AIM.RangeType rangeType = AIM.RangeType.Default)
    {
        bool isValid = ability != null && ability.IsUsable;

        if (isValid && !invalidTargets.Contains(target, ability))
        {
            // When CanAbilityKillTarget returns false with immunityLost set, the ability is
            // refused for this target, the pair is recorded and canKillTarget is cleared.
            if (!AIM.CanAbilityKillTarget(ability, target, out bool immunityLost))
            {
                isValid &= !immunityLost;
                if (immunityLost)
                {
                    canKillTarget = false;
                    invalidTargets.Add(InvalidActor.Create(target, ability));
                    Util.ConditionalDebugLog($"DYNAMIC DIFF: {target} just lost immunity, cant attack with {ability.name}", owner);
                }
            }
            else if (Util.Is<Team>(target.Team, Team.Player))
            {
                // A shot that can kill a Player-team target is allowed only while canKillTarget
                // holds; a refusal is recorded per ability, so later checks for the same pair stop
                // at the Contains test above.
                isValid &= canKillTarget;
                if (canKillTarget)
                {
                    Util.ConditionalDebugLog($"DYNAMIC DIFF: roll passed: {owner} taking killshot on {target}", owner);
                }
                else
                {
                    Util.ConditionalDebugLog($"DYNAMIC DIFF: roll failed: {owner} cannot take killshot on {target}", owner);
                    invalidTargets.Add(InvalidActor.Create(target, ability));
                }
            }
        }
        else
        {
            isValid = false;
        }

        if (owner.TryGetAttribute<AtAIBehaviour>(out var attrib, State.Active))
        {
            // Friendly goals accept only abilities with a positive Heal stat, the bound pass
            // ability or the bound stunguard ability, compared by AbilityIdentifier. Precedence
            // groups the stat tests: (has Heal && heal > 0) || pass || stunguard.
            if (isValid && GetTargetType(attrib.Behaviour) == AttackTargetType.Friendly)
            {
                isValid &= ability.TryGetStat(Ability.Stat.Heal, out int heal) && heal > 0
                    || (abPass != null && ability.AbilityIdentifier == abPass.AbilityIdentifier)
                    || (abStunguard != null && ability.AbilityIdentifier == abStunguard.AbilityIdentifier);
            }

            // Self goals accept only abilities whose AbilityRange stat is 0.
            if (isValid && GetTargetType(attrib.Behaviour) == AttackTargetType.Self)
            {
                isValid &= ability.TryGetStat(Ability.Stat.AbilityRange, out int range)
                    && range == 0;
            }

            // Environment goals need an opponent either adjacent to the environment actor or
            // reachable by shoving the environment actor next to it from a tile the owner can get
            // to. The first opponent giving such a point ends the search.
            if (isValid && GetTargetType(attrib.Behaviour) == AttackTargetType.Environment)
            {
                bool hasValidShovePoint = false;

                foreach(Actor oppenent in attrib.Behaviour.GameState.opposingActors)
                {
                    Vector3Int diff = oppenent.ActiveState.coord - target.ActiveState.coord;

                    // If the environment actor's blast could kill this opponent or would strip its
                    // immunity, and either immunity is lost or killing is not allowed, the
                    // opponent is excluded for this ability and the environment actor is excluded
                    // for this ability (no shove) or for shoves from this direction, and the next
                    // opponent is tried.
                    if (target.TryGetAbilityOfType(out AbExplodeOnDeath attribExplode)
                        && (AIM.CanAbilityKillTarget(attribExplode, oppenent, out bool explosionImmunityLost) || explosionImmunityLost))
                    {
                        if (explosionImmunityLost || !canKillTarget)
                        {
                            invalidTargets.Add(InvalidActor.Create(oppenent, ability));
                            if (!ability.TryGetStat(Ability.Stat.ShoveStrength, out int shoveAbility) || shoveAbility == 0)
                            {
                                invalidTargets.Add(InvalidActor.Create(target, ability));
                            }
                            else
                            {
                                invalidTargets.Add(InvalidActor.Create(target, Util.ToNormalDirection(diff)));
                            }

                            continue;
                        }
                    }

                    if (!invalidTargets.Contains(target, Util.ToNormalDirection(diff)))
                    {
                        // Adjacency, sqrMagnitude <= 2 covering the eight surrounding tiles, is
                        // enough without a shove.
                        hasValidShovePoint = diff.sqrMagnitude <= 2;

                        if (!hasValidShovePoint && ability.TryGetStat(Ability.Stat.ShoveStrength, out int shove) && shove > 0)
                        {
                            // Builds the shove as if cast from the tile one step from the
                            // environment actor on the side away from the opponent, then inspects
                            // its steps for Player-team actors whose calc HP would drop to 0 or
                            // below.
                            ActionData shoveData = ability.GetAction(target.ActiveState.coord - Util.ToNormalDirection(diff), target.ActiveState.coord);

                            bool canShoveUnkillableTarget = false;

                            foreach (ActionStep step in shoveData.steps)
                            {
                                if (step.actorValue && Util.Is<Team>(step.actorValue.Team, Team.Player)
                                    && step.actorValue.TryGetAttribute(out AtHP calcHP, State.Calc) && calcHP.HP <= 0)
                                {
                                    // Such a death is allowed only when the victim is not
                                    // unkillable and canKillTarget holds; otherwise this direction
                                    // is recorded as invalid and the next opponent is tried.
                                    bool action1 = GM.Inst.AIM.IsActorUnkillable(step.actorValue);

                                    if(action1)
                                    {
                                        GM.Inst.AIM.RemoveUnkillableStatus(oppenent);
                                        invalidTargets.Add(InvalidActor.Create(target, Util.ToNormalDirection(diff)));
                                        canShoveUnkillableTarget = true;

                                        Util.ConditionalDebugLog($"DYNAMIC DIFF: Cant kill unkillable target {step.actorValue} with shove");
                                    }

                                    if (!canKillTarget)
                                    {
                                        invalidTargets.Add(InvalidActor.Create(target, Util.ToNormalDirection(diff)));
                                        canShoveUnkillableTarget = true;

                                        Util.ConditionalDebugLog($"DYNAMIC DIFF: Cant kill target {step.actorValue} with shove");
                                    }
                                }
                            }

                            if (canShoveUnkillableTarget)
                            {
                                continue;
                            }

                            // Recomputes the offset against the environment actor's calc-state
                            // tile rather than its active one, and requires the opponent to be
                            // adjacent to that tile.
                            diff = oppenent.ActiveState.coord - target.CalcState.coord;
                            hasValidShovePoint = diff.sqrMagnitude <= 2;

                            // The owner must also reach, within the range for maxAPUse - 1 AP, a
                            // tile whose normalised direction to the environment actor equals diff
                            // and from which RaycastOverGrid returns false. diff has just passed
                            // the adjacency test, so each component is -1, 0 or 1.
                            if (hasValidShovePoint && owner.TryGetAttribute(out AtMoveRange moveRange, State.Active))
                            {
                                int range = moveRange.GetRangeForAp(maxAPUse - 1);

                                bool canSnap = false;

                                foreach(var pair in owner.ActiveState.accessibleArea)
                                {
                                    if(pair.Value.weight > range)
                                    {
                                        continue;
                                    }

                                    if(Util.ToNormalDirection(target.ActiveState.coord - pair.Key) == diff
                                        && !GM.Inst.Grid.RaycastOverGrid(pair.Key, target.ActiveState.coord, out _, OccupySpace.Ground, State.Active, owner.Team, target))
                                    {
                                        canSnap = true;
                                        break;
                                    }
                                }

                                hasValidShovePoint &= canSnap;
                            }
                        }

                        if (hasValidShovePoint)
                        {
                            break;
                        }
                    }
                }

                Vector3Int dummy = default;
                _ = ActionData.Create(null, dummy, dummy);
                isValid &= hasValidShovePoint;
            }
        }
        else
        {
            // An owner without AtAIBehaviour skips the target-type filters and only logs an error.
            Debug.LogError(owner.name + " doesn't have an AI Attribute but is trying to use " + ability.name, owner.gameObject);
        }

        if (isValid)
        {
            // An ability with AbilityRange 0 is checked as AoE even if the caller passed another
            // range type.
            if (rangeType != AIM.RangeType.AoE && ability.TryGetStat(Ability.Stat.AbilityRange, out int abRange) && abRange == 0)
            {
                rangeType = AIM.RangeType.AoE;
            }

            // hasMoveAction is the movement flag here, so the answer depends on whether a move
            // action is configured.
            isValid &= AIM.IsTargetInAbilityRange(owner.ActiveState.coord, target.ActiveState.coord, ability, hasMoveAction, rangeType, maxAPUse);

            // With jump nodes loaded, a target out of normal range still counts when a jump point
            // puts it in range.
            if(!isValid && jumpPoints != null)
            {
                isValid = TryFindOffensiveJumpPoint(target, ability, rangeType, out _);
            }
        }

        return isValid;
    }

    /// <summary>
    /// Precondition shared by most single-target ability actions. It aims at overrideTarget when
    /// set, else targetActor, and requires an owner able to attack, no committed attack, a usable
    /// ability, a pair not excluded and CanTargetActor acceptance in active state. The range test
    /// runs from the owner's active tile to the target's calc tile with willMoveInRange, falling
    /// back to a jump point search while isJumping.
    /// </summary>
    protected bool CanAbilityBeUsed(Actor owner, Ability ability, AIM.RangeType rangeType = AIM.RangeType.Default)
    {
        var attackTarget = overrideTarget ? overrideTarget : targetActor;

        bool canUseAbility = owner.CanAttack;
        canUseAbility &= activeAttackAbility == null && ability != null && attackTarget != null && ability.IsUsable;

        if (canUseAbility)
        {
            canUseAbility &= !invalidTargets.Contains(attackTarget, ability);
        }
        if(canUseAbility)
        {
            canUseAbility &= ability.CanTargetActor(attackTarget, State.Active, maxAPUse);
        }
        // When an environment shove side is set and no move is planned yet, both inner branches
        // reject, so the ability becomes usable only after MoveStateUpdate has set
        // willMoveInRange.
        if(canUseAbility && envShoveDirection != Vector3Int.zero)
        {
            if(!willMoveInRange)
            {
                if(Util.ToNormalDirection(targetActor.ActiveState.coord - owner.ActiveState.coord) == envShoveDirection 
                    && GM.Inst.Grid.RaycastOverGrid(owner.ActiveState.coord, targetActor.ActiveState.coord, out _, OccupySpace.Ground, State.Active, owner.Team, targetActor))
                {
                    canUseAbility = false;
                }
                else
                {
                    canUseAbility = false;
                }
            }
        }

        if (canUseAbility)
        {
            canUseAbility &= AIM.IsTargetInAbilityRange(owner.ActiveState.coord, attackTarget.CalcState.coord, ability, willMoveInRange, rangeType, maxAPUse);

            if(!canUseAbility && isJumping)
            {
                canUseAbility = TryFindOffensiveJumpPoint(attackTarget, ability, rangeType, out _);
            }
        }

        return canUseAbility;
    }

    /// <summary>
    /// Looks for a tile next to target from which the first actor could shove it onto a tile on the
    /// opposite side. Neighbours are the ground nodes within 1.5 of the target; one counts when it
    /// is in the first actor's accessible area at an AP cost below maxAPUse, or the actor has no
    /// AtMoveRange, and its mirror tile is also a neighbour. Example: target (4,4,0), standing tile
    /// (3,4,0), diff (1,0,0), landing tile (5,4,0). The first fit in dictionary order is returned;
    /// failure gives Util.NULL_V3I.
    /// </summary>
    bool CanActorBeShoved(Actor attacker, Actor target, out (Vector3Int shoveCoord, CoordTargetInfo info) attackCoord)
    {
        surroundingNodes.Clear();
        GM.Inst.Grid.GetNodesInRange(target.ActiveState.coord, surroundingNodes, int.MaxValue, 1.5f, State.Active, OccupySpace.Ground, V3IStep.VoluntaryMovement, RangeMode.Free);

        foreach (var pair in surroundingNodes)
        {
            if (attacker.ActiveState.accessibleArea.TryGetValue(pair.Key, out CoordTargetInfo info))
            {
                if (!attacker.TryGetAttribute(out AtMoveRange mr, State.Active) || mr.GetApCostOfRange(info.weight) < maxAPUse)
                {
                    Vector3Int diff = target.ActiveState.coord - pair.Key;

                    Vector3Int shoveCoord = target.ActiveState.coord + diff;

                    if (surroundingNodes.ContainsKey(shoveCoord))
                    {
                        attackCoord = (pair.Key, info);
                        return true;
                    }
                }
            }
        }
        attackCoord = (Util.NULL_V3I, default(CoordTargetInfo));

        return false;
    }

    /// <summary>
    /// Finds the availableAbilities entry sharing ability's identifier; with no break, the last
    /// matching entry is returned, which matters for abShot when several shot actions were paired.
    /// </summary>
    private bool TryGetActionAbility(Ability ability, out ActionAbility actionAbility)
    {
        bool found = false;
        actionAbility = default;
        foreach (var abilityData in availableAbilities)
        {
            if (abilityData.ability.AbilityIdentifier == ability.AbilityIdentifier)
            {
                found = true;
                actionAbility = abilityData;
            }
        }

        return found;
    }

    #region GOAP ACTIONS
    #region CLASS A ABILITY
    /// <summary>
    /// The array element is passed by ref, so GetAttackAction may write back into
    /// gameState.classAbilities[0].
    /// </summary>
    [GOAPAction("Class Ability A Attack")]
    ActionData AttackTargetWithClassAbilityA(Actor actor, AIGameState gameState)
    {
        return ActionGenerator.GetAttackAction(actor, targetActor.CalcState.coord, ref gameState.classAbilities[0]);
    }
    /// <summary>
    /// Commits the attack: records the ability and marks the goal achieved.
    /// </summary>
    [GOAPAction("Class Ability A Attack", false, true)]
    void AttackWithClassAbilityAStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = gameState.classAbilities[0];

        goalAchieved = true;
    }
    /// <summary>
    /// requireMovement bypasses the range test; otherwise the target must be in range between
    /// calc-state tiles with the movement flag true.
    /// </summary>
    [GOAPAction("Class Ability A Attack", true)]
    bool CanAttackTargetWithClassAbilityA(Actor actor, AIGameState gameState)
    {
        bool condition = actor.CanAttack && activeAttackAbility == null;
        bool moveInRange = requireMovement || AIM.IsTargetInAbilityRange(actor.CalcState.coord, targetActor.CalcState.coord,
            gameState.classAbilities[0], true, AIM.RangeType.Default, maxAPUse);

        return condition && moveInRange;
    }
    #endregion

    #region CLASS B ABILITY
    [GOAPAction("Class Ability B Attack")]
    ActionData AttackTargetWithClassAbilityB(Actor actor, AIGameState gameState)
    {
        return ActionGenerator.GetAttackAction(actor, targetActor.CalcState.coord, ref gameState.classAbilities[1]);
    }
    [GOAPAction("Class Ability B Attack", false, true)]
    void AttackWithClassAbilityBStateChange(Actor actor, AIGameState gameState)
    {
        goalAchieved = true;
        activeAttackAbility = gameState.classAbilities[1];
    }
    /// <summary>
    /// Same test as ability A, also requiring slot 1 to hold an ability.
    /// </summary>
    [GOAPAction("Class Ability B Attack", true)]
    bool CanAttackTargetWithClassAbilitBy(Actor actor, AIGameState gameState)
    {
        bool condition = actor.CanAttack && activeAttackAbility == null && gameState.classAbilities[1] != null;
        bool moveInRange = requireMovement || AIM.IsTargetInAbilityRange(actor.CalcState.coord, targetActor.CalcState.coord,
            gameState.classAbilities[1], true, AIM.RangeType.Default, maxAPUse);

        return condition && moveInRange;
    }
    #endregion

    /// <summary>
    /// Working path list for CalculateMoveAction; the generic route replaces it with the list
    /// returned by CalculateMovePath.
    /// </summary>
    private List<Vector3Int> moveActionPath = new List<Vector3Int>();

    #region Move Action
    const string MOVE_ACTION = "Move";

    /// <summary>
    /// Generates the move step. With envShoveDirection set it walks to the cheapest tile within the
    /// maxAPUse - 1 AP budget from which the environment target lies in the shove direction with
    /// RaycastOverGrid false; with a committed tackle on a target not holding the cube it walks to
    /// the standing tile CanActorBeShoved finds. Otherwise, or when those routes fail, it follows
    /// CalculateMovePath toward the target and returns null for an empty path.
    /// </summary>
    [GOAPAction(MOVE_ACTION)]
    protected ActionData CalculateMoveAction(Actor actor, AIGameState gameState)
    {
        Vector3Int actorCoord = actor.ActiveState.coord;
        // The override target, when set, is the destination of the generic route.
        Vector3Int targetCoord = overrideTarget != null ? overrideTarget.ActiveState.coord : targetActor.ActiveState.coord;

        moveActionPath.Clear();

        if(envShoveDirection != Vector3Int.zero && actor.TryGetAttribute(out AtMoveRange moveRange, State.Active))
        {
            int range = moveRange.GetRangeForAp(maxAPUse - 1);

            int lowestLength = int.MaxValue;
            foreach (var pair in actor.ActiveState.accessibleArea)
            {
                if (pair.Value.weight > range)
                {
                    continue;
                }

                if (pair.Value.weight < lowestLength && Util.ToNormalDirection(targetActor.ActiveState.coord - pair.Key) == envShoveDirection
                    && !GM.Inst.Grid.RaycastOverGrid(pair.Key, targetActor.ActiveState.coord, out _, OccupySpace.Ground, State.Active, actor.Team, targetActor))
                {
                    // Keeps the lowest path weight: aligned tiles with weights 3, 2 and 5 pick the
                    // weight-2 tile.
                    targetCoord = pair.Key;
                    lowestLength = pair.Value.weight;
                }
            }

            // If a tile was found but no path to it exists, the log fires and the generic route
            // below heads for that tile, since targetCoord already points at it.
            if(lowestLength < int.MaxValue && GM.Inst.Grid.CalculatePath(actorCoord, targetCoord, moveActionPath, int.MaxValue, float.MaxValue, actor.GetMoveSpace(State.Calc), State.Active, 
                V3IStep.VoluntaryMovement, null, actor))
            {
                ActionData action = ActionGenerator.GetMovementAction(actor, moveActionPath, true);

                return action;
            }
            else
            {
                Util.ConditionalDebugLog("Failed to move to path to correct shove position");
            }
        }
        else if(activeAttackAbility is AbTackle && !targetActor.TryGetAbilityOfType(out AbHoldingCube cube, State.Active))
        {
            if(CanActorBeShoved(actor, targetActor, out var calcShoveData))
            {
                Util.ConditionalDebugLog("Moving to shove target");

                // Tackle route: path straight to the standing tile for the shove.
                ActionData action = ActionGenerator.GetMovementAction(actor, calcShoveData.shoveCoord, true, true);
                return action;
            }
            else
            {
                Debug.LogError($"Failed to check shove coord for target {targetActor}", actor);
            }
        }

        // Generic route toward targetCoord, cut where the committed ability first reaches the
        // target.
        moveActionPath = CalculateMovePath(actor, targetCoord);

        if (moveActionPath.Count > 0)
        {
            ActionData action = ActionGenerator.GetMovementAction(actor, moveActionPath, true);

            return action;
        }
        else
        {
            return null;
        }
    }
    /// <summary>
    /// After a planned move, later preconditions pass willMoveInRange to their range tests.
    /// </summary>
    [GOAPAction(MOVE_ACTION, false, true)]
    protected void MoveStateUpdate(Actor actor, AIGameState gameState)
    {
        requireMovement = false;
        willMoveInRange = true;
    }
    /// <summary>
    /// Only the actor's CanMove flag gates moving.
    /// </summary>
    [GOAPAction(MOVE_ACTION, true)]
    protected bool CanMove(Actor actor, AIGameState gameState)
    {
        return actor.CanMove;
    }
    /// <summary>
    /// Cost scales with the action points the move would take: baseCost 10 and a path whose length
    /// costs 2 AP give 20. An empty path, or an owner without AtMoveRange, keeps baseCost.
    /// </summary>
    [GOAPAction(MOVE_ACTION, false, false, false, true)]
    protected int MoveActionCost(int baseCost, Actor actor)
    {
        Vector3Int targetCoord = overrideTarget != null ? overrideTarget.ActiveState.coord : targetActor.ActiveState.coord;
        List<Vector3Int> path = CalculateMovePath(actor, targetCoord);

        if (path.Count > 0 && actor.TryGetAttribute(out AtMoveRange moveRange, State.Active))
        {
            return baseCost * moveRange.GetApCostOfRange(path.Count);
        }
        else
        {
            return baseCost;
        }
    }

    /// <summary>
    /// Builds a path from the caster to the free tile nearest targetCoord, then trims it at the
    /// first non-blocking step from which the committed ability covers targetCoord. Coverage uses
    /// the overwatch range for AbOverwatch, the area around the step when AbilityRange is 0, and
    /// the plain range otherwise; overlap attacks switch to their area when the tile toward the
    /// target is in range. activeAttackAbility must be set. With no free tile or no AbilityRange
    /// stat the list comes back empty.
    /// </summary>
    protected List<Vector3Int> CalculateMovePath(Actor caster, Vector3Int targetCoord)
    {
        Vector3Int currentCoord = caster.ActiveState.coord;
        List<Vector3Int> path = new List<Vector3Int>();

        if (!GM.Inst.Grid.TryFindNearestValidSurroundingNode(currentCoord, targetCoord, out Vector3Int casterTargetCoord, V3IStep.VoluntaryMovement, OccupySpace.Ground, State.Calc, 1.5f))
        {
            return path;
        }

        if (activeAttackAbility.TryGetStat(Ability.Stat.AbilityRange, out int range))
        {
            bool isOverwatch = activeAttackAbility is AbOverwatch;

            if (GM.Inst.Grid.CalculatePath(currentCoord, casterTargetCoord, path, int.MaxValue, float.MaxValue, caster.GetMoveSpace(State.Calc), State.Active, V3IStep.VoluntaryMovement, null, caster))
            {
                for (int i = 0; i < path.Count; i++)
                {
                    if (!GM.Inst.Grid.IsCoordBlocking(path[i], OccupySpace.Ground, State.Active, V3IStep.VoluntaryMovement))
                    {
                        Dictionary<Vector3Int, CoordTargetInfo> targetNodes;
                        if (isOverwatch)
                        {
                            targetNodes = activeAttackAbility.GetOverwatchRange(path[i]);
                        }
                        else if (range == 0)
                        {
                            targetNodes = activeAttackAbility.GetAreaOfEffect(path[i], path[i]);
                        }
                        else
                        {
                            targetNodes = activeAttackAbility.GetRange(path[i]);

                            if (activeAttackAbility is AbOverlapAttack)
                            {
                                Dir dir = Util.ToDir(targetCoord - path[i]);
                                if (targetNodes.ContainsKey(Util.Plus(path[i], dir)))
                                {
                                    targetNodes = activeAttackAbility.GetAreaOfEffect(path[i], Util.Plus(path[i], dir));
                                }
                            }
                        }

                        if (targetNodes.ContainsKey(targetCoord))
                        {
                            // Example: a 6-tile path first covering the target at index 2 keeps
                            // indices 0 to 2, removing 3 tiles from index 3.
                            if (i < path.Count - 1)
                            {
                                path.RemoveRange(i + 1, path.Count - (i + 1));
                            }
                            break;
                        }
                    }
                }
            }
        }

        return path;
    }
    #endregion

    #region Scout/BlasterShot
    const string BLASTER_SHOT_ACTION = "Scout/BlasterShot";

    /// <summary>
    /// Attacks the target's calc-state tile with the shared abShot field, passed by ref to
    /// GetAttackAction.
    /// </summary>
    [GOAPAction(BLASTER_SHOT_ACTION, false)]
    ActionData AttackTargetWithBlasterShot(Actor actor, AIGameState gameState)
    {
        return ActionGenerator.GetAttackAction(actor, targetActor.CalcState.coord, ref abShot);
    }
    /// <summary>
    /// Also called by the charged blaster, deadly shot, energy shotgun and laser burn state
    /// changes.
    /// </summary>
    [GOAPAction(BLASTER_SHOT_ACTION, false, true)]
    protected void AttackWithBlasterShotStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abShot;

        goalAchieved = true;
    }
    /// <summary>
    /// Standard precondition; see CanAbilityBeUsed.
    /// </summary>
    [GOAPAction(BLASTER_SHOT_ACTION, true)]
    protected bool CanAttackTargetWithBlasterShot(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abShot);
    }
    /// <summary>
    /// Has the (owner, target) shape that IsActorInAnyRange and IsAnyAbilityInRange call
    /// abilityValidFunc with; it runs the full IsAbilityValid test with the Default range type.
    /// </summary>
    [GOAPAction(BLASTER_SHOT_ACTION, false, false, true)]
    protected bool IsBlasterShotValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abShot, owner, target);
    }
    #endregion
    #region Scout/Awareness
    const string OVERWATCH_ACTION = "Scout/Awareness";

    [GOAPAction(OVERWATCH_ACTION, false)]
    ActionData AttackTargetWithAwareness(Actor actor, AIGameState gameState)
    {
        // Awareness is cast on the owner's own active tile rather than at the target.
        return abAwareness.GetAction(actor.ActiveState.coord, actor.ActiveState.coord);
    }
    [GOAPAction(OVERWATCH_ACTION, false, true)]
    void AttackWithAwarenessStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abAwareness;

        goalAchieved = true;
    }
    [GOAPAction(OVERWATCH_ACTION, true)]
    bool CanAttackTargetWithAwareness(Actor actor, AIGameState gameState)
    {
        // Uses the Overwatch range type, matching its GOAPAbility attribute.
        return CanAbilityBeUsed(actor, abAwareness, AIM.RangeType.Overwatch);
    }
    [GOAPAction(OVERWATCH_ACTION, false, false, true)]
    bool IsAwarenessAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abAwareness, owner, target, AIM.RangeType.Overwatch);
    }
    #endregion
    #region Scout/DistanceBarrier
    const string DISTANCE_BARRIER_ACTION = "Scout/DistanceBarrier";

    [GOAPAction(DISTANCE_BARRIER_ACTION, false)]
    ActionData AttackTargetWithDistanceBarrier(Actor actor, AIGameState gameState)
    {
        return ActionGenerator.GetAttackAction(actor, targetActor.CalcState.coord, ref abDistanceBarrier);
    }
    [GOAPAction(DISTANCE_BARRIER_ACTION, false, true)]
    void AttackWithDistanceBarrierStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abDistanceBarrier;

        goalAchieved = true;
    }
    [GOAPAction(DISTANCE_BARRIER_ACTION, true)]
    bool CanAttackTargetWithDistanceBarrier(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abDistanceBarrier);
    }
    [GOAPAction(DISTANCE_BARRIER_ACTION, false, false, true)]
    bool IsDistanceBarrierValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abDistanceBarrier, owner, target);
    }
    #endregion

    #region Brawler/ChargedBlaster
    const string CHARGED_BLASTER_ACTION = "Brawler/ChargedBlaster";

    [GOAPAction(CHARGED_BLASTER_ACTION, false)]
    ActionData AttackTargetWithChargedBlaster(Actor owner, AIGameState gameState)
    {
        // The charged blaster reuses abShot and delegates its state change, precondition and
        // validity to the blaster shot methods.
        return ActionGenerator.GetAttackAction(owner, targetActor.CalcState.coord, ref abShot);
    }
    [GOAPAction(CHARGED_BLASTER_ACTION, false, true)]
    void AttackWithChargedBlasterStateChange(Actor actor, AIGameState gameState)
    {
        AttackWithBlasterShotStateChange(actor, gameState);
    }
    [GOAPAction(CHARGED_BLASTER_ACTION, true)]
    bool CanAttackTargetWithChargedBlaster(Actor owner, AIGameState gameState)
    {
        return CanAttackTargetWithBlasterShot(owner, gameState);
    }
    [GOAPAction(CHARGED_BLASTER_ACTION, false, false, true)]
    bool IsChargedBlasterAbilityValid(Actor owner, Actor target)
    {
        return IsBlasterShotValid(owner, target);
    }
    #endregion

    #region Brawler/ChompJaw
    const string CHOMP_JAW_ACTION = "Brawler/ChompJaw";

    [GOAPAction(CHOMP_JAW_ACTION, false)]
    ActionData AttackTargetWithChompJaw(Actor actor, AIGameState gameState)
    {
        Vector3Int coord = targetActor.CalcState.coord;

        // A self-centred version, with AbilityRange 0, is aimed at the owner's calc tile instead
        // of the target's.
        if (abChompJaw.TryGetStat(Ability.Stat.AbilityRange, out int range) && range == 0)
        {
            coord = actor.CalcState.coord;
        }

        return ActionGenerator.GetAttackAction(actor, coord, ref abChompJaw);
    }
    [GOAPAction(CHOMP_JAW_ACTION, false, true)]
    void AttackWithChompJawStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abChompJaw;

        goalAchieved = true;
    }
    [GOAPAction(CHOMP_JAW_ACTION, true)]
    bool CanAttackTargetWithChompJaw(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abChompJaw);
    }
    [GOAPAction(CHOMP_JAW_ACTION, false, false, true)]
    bool IsChompJawAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abChompJaw, owner, target);
    }
    #endregion

    #region Seeker/DeadlyShot
    const string DEADLY_SHOT_ACTION = "Seeker/DeadlyShot";

    [GOAPAction(DEADLY_SHOT_ACTION, false)]
    ActionData AttackTargetWithDeadlyShot(Actor owner, AIGameState gameState)
    {
        return ActionGenerator.GetAttackAction(owner, targetActor.CalcState.coord, ref abShot);
    }
    [GOAPAction(DEADLY_SHOT_ACTION, false, true)]
    void AttackWithDeadlyShotStateChange(Actor actor, AIGameState gameState)
    {
        AttackWithBlasterShotStateChange(actor, gameState);
    }
    [GOAPAction(DEADLY_SHOT_ACTION, true)]
    bool CanAttackTargetWithDeadlyShot(Actor owner, AIGameState gameState)
    {
        return CanAttackTargetWithBlasterShot(owner, gameState);
    }
    [GOAPAction(DEADLY_SHOT_ACTION, false, false, true)]
    bool IsDeadlyShotAbilityValid(Actor owner, Actor target)
    {
        return IsBlasterShotValid(owner, target);
    }
    #endregion

    #region Seeker/LegSweep
    const string LEG_SWEEP_ACTION = "Seeker/LegSweep";

    [GOAPAction(LEG_SWEEP_ACTION, false)]
    ActionData AttackTargetWithLegSweep(Actor actor, AIGameState gameState)
    {
        Vector3Int coord = targetActor.CalcState.coord;

        // Same self-centred rule as the chomp jaw: AbilityRange 0 aims at the owner's calc tile.
        if (abLegSweep.TryGetStat(Ability.Stat.AbilityRange, out int range) && range == 0)
        {
            coord = actor.CalcState.coord;
        }

        return ActionGenerator.GetAttackAction(actor, coord, ref abLegSweep);
    }
    [GOAPAction(LEG_SWEEP_ACTION, false, true)]
    void AttackWithLegSweepStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abLegSweep;

        goalAchieved = true;
    }
    [GOAPAction(LEG_SWEEP_ACTION, true)]
    bool CanAttackTargetWithLegSweep(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abLegSweep);
    }
    [GOAPAction(LEG_SWEEP_ACTION, false, false, true)]
    bool IsLegSweepAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abLegSweep, owner, target);
    }
    #endregion

    #region Autobot/Stinger
    const string STINGER_ACTION = "Autobot/Stinger";

    [GOAPAction(STINGER_ACTION, false)]
    ActionData AttackTargetWithStinger(Actor actor, AIGameState gameState)
    {
        // Built directly by the ability from active-state tiles, not through ActionGenerator.
        return abStinger.GetAction(actor.ActiveState.coord, targetActor.ActiveState.coord);
    }
    [GOAPAction(STINGER_ACTION, false, true)]
    void AttackWithStingerStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abStinger;

        goalAchieved = true;
    }
    [GOAPAction(STINGER_ACTION, true)]
    bool CanAttackTargetWithStinger(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abStinger);
    }
    [GOAPAction(STINGER_ACTION, false, false, true)]
    bool IsStingerValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abStinger, owner, target);
    }
    #endregion

    #region Autobot/CycloneStrike
    const string CYCLONE_STRIKE_ACTION = "Autobot/CycloneStrike";

    [GOAPAction(CYCLONE_STRIKE_ACTION, false)]
    ActionData AttackTargetWithCycloneStrike(Actor owner, AIGameState gameState)
    {
        // Overlap attacks aim at the first tile from the owner toward the target; the direction
        // comes from active tiles while the start tile is the owner's calc tile.
        Dir dir = Util.ToDir(targetActor.ActiveState.coord - owner.ActiveState.coord);
        Vector3Int line = Util.Plus(owner.CalcState.coord, dir);

        return abCycloneStrike.GetAction(owner.ActiveState.coord, line);
    }
    [GOAPAction(CYCLONE_STRIKE_ACTION, false, true)]
    void AttackWithCycloneStrikeStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abCycloneStrike;

        goalAchieved = true;
    }
    [GOAPAction(CYCLONE_STRIKE_ACTION, true)]
    bool CanAttackTargetWithCycloneStrike(Actor actor, AIGameState gameState)
    {
        // Skips CanAbilityBeUsed, so neither the exclusion set nor CanTargetActor is consulted;
        // only the attack flag, commitment, targetActor and the overlap range are checked.
        bool canUseAbility = actor.CanAttack;
        canUseAbility &= activeAttackAbility == null && abCycloneStrike != null && targetActor != null;

        if (canUseAbility)
        {
            // this is correct as its constant, using calc pos will not work as it will be changed by the time you use
            canUseAbility &= AIM.IsTargetInAbilityRange(actor.ActiveState.coord, targetActor.CalcState.coord,
                abCycloneStrike, willMoveInRange, AIM.RangeType.Overlap, maxAPUse);
        }

        return canUseAbility;
    }
    [GOAPAction(CYCLONE_STRIKE_ACTION, false, false, true)]
    bool IsCycloneStrikeValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abCycloneStrike, owner, target, AIM.RangeType.Overlap);
    }
    #endregion

    #region Autobot/Sharpshooter
    const string SHARPSHOOTER_ACTION = "Autobot/Sharpshooter";

    [GOAPAction(SHARPSHOOTER_ACTION, false)]
    ActionData AttackTargetWithSharpshooter(Actor actor, AIGameState gameState)
    {
        return abSharpshooter.GetAction(actor.ActiveState.coord, targetActor.ActiveState.coord);
    }
    [GOAPAction(SHARPSHOOTER_ACTION, false, true)]
    void AttackWithSharpshooterStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abSharpshooter;

        goalAchieved = true;
    }
    [GOAPAction(SHARPSHOOTER_ACTION, true)]
    bool CanAttackTargetWithSharpshooter(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abSharpshooter);
    }
    [GOAPAction(SHARPSHOOTER_ACTION, false, false, true)]
    bool IsSharpshooterValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abSharpshooter, owner, target);
    }
    #endregion

    #region Autobot/AxeSlash
    const string AXE_SLASH_ACTION = "Autobot/AxeSlash";

    [GOAPAction(AXE_SLASH_ACTION, false)]
    ActionData AttackTargetWithAxeSlash(Actor actor, AIGameState gameState)
    {
        Vector3Int coord = targetActor.CalcState.coord;

        // Same self-centred rule as the chomp jaw: AbilityRange 0 aims at the owner's calc tile.
        if (abAxeSlash.TryGetStat(Ability.Stat.AbilityRange, out int range) && range == 0)
        {
            coord = actor.CalcState.coord;
        }

        return ActionGenerator.GetAttackAction(actor, coord, ref abAxeSlash);
    }
    [GOAPAction(AXE_SLASH_ACTION, false, true)]
    void AttackWithAxeSlashStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abAxeSlash;

        goalAchieved = true;
    }
    [GOAPAction(AXE_SLASH_ACTION, true)]
    bool CanAttackTargetWithAxeSlash(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abAxeSlash);
    }
    [GOAPAction(AXE_SLASH_ACTION, false, false, true)]
    bool IsAxeSlashAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abAxeSlash, owner, target);
    }
    #endregion
    #region Commander Helpers
    /// <summary>
    /// Convenience overload using the actor's active tile.
    /// </summary>
    protected bool IsOppenentNearby(Actor actor, int range)
    {
        return IsOppenentNearby(actor.ActiveState.coord, range);
    }

    /// <summary>
    /// Assigned in OnLevelStartInternal; IsOppenentNearby and the override methods pass it to
    /// GetActorsInRange.
    /// </summary>
    System.Func<Actor, bool> oppTeamFilter;
    /// <summary>
    /// Reports whether a Player-team actor within range tiles of coord has an open line to it.
    /// Actors are gathered in calc state from the nodes in range, and each whose RaycastOverGrid
    /// call returns true is counted; the answer is true when at least one is left uncounted. No
    /// actors in range yields false, since 0 counted equals 0 found.
    /// </summary>
    bool IsOppenentNearby(Vector3Int coord, int range)
    {
        nearbyOpponents.Clear();
        GM.Inst.Grid.GetNodesInRange(coord, nearbyOpponents, int.MaxValue, range, State.Active, 0, V3IStep.VoluntaryMovement, RangeMode.Free);

        List<Actor> oppenents = new List<Actor>();
        if (GM.Inst.Grid.GetActorsInRange(nearbyOpponents, State.Calc, oppenents, oppTeamFilter))
        {
            int counted = 0;

            foreach (Actor oppenent in oppenents)
            {
                if (GM.Inst.Grid.RaycastOverGrid(oppenent.ActiveState.coord, coord, out _, OccupySpace.Ground, State.Active, Team.Player, oppenent))
                {
                    counted++;
                }
            }

            return counted != oppenents.Count;
        }

        return false;
    }
    #endregion
    #region Mark Target
    const string MARK_TARGET_ACTION = "Commander/MarkTarget";

    [GOAPAction(MARK_TARGET_ACTION, false)]
    ActionData AttackTargetWithMarkTarget(Actor actor, AIGameState gameState)
    {
        // Aims the mark at the target's calc tile.
        return ActionGenerator.GetAttackAction(actor, targetActor.CalcState.coord, ref abMarkTarget);
    }
    [GOAPAction(MARK_TARGET_ACTION, false, true)]
    void AttackWithMarkTargetStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abMarkTarget;

        goalAchieved = true;
    }
    [GOAPAction(MARK_TARGET_ACTION, true)]
    bool CanAttackTargetWithMarkTarget(Actor actor, AIGameState gameState)
    {
        bool canUseAbility = actor.CanAttack;
        canUseAbility &= activeAttackAbility == null && abMarkTarget != null;
        // Only one actor may be marked at a time, so the action is blocked while
        // AbMarked.MarkedActor is set. CanTargetActor is asked with 3 AP rather than maxAPUse, and
        // the range test below uses both actors' active tiles.
        canUseAbility &= AbMarked.MarkedActor == null;

        canUseAbility &= abMarkTarget.CanTargetActor(targetActor, State.Calc, 3);

        if (canUseAbility)
        {
            // this is correct as its constant, using calc pos will not work as it will be changed by the time you use
            canUseAbility &= AIM.IsTargetInAbilityRange(actor.ActiveState.coord, targetActor.ActiveState.coord,
                abMarkTarget, willMoveInRange, AIM.RangeType.Default, maxAPUse);
        }

        return canUseAbility;
    }
    [GOAPAction(MARK_TARGET_ACTION, false, false, true)]
    bool IsMarkTargetAbilityValid(Actor owner, Actor target)
    {
        // Mirrors the precondition with hasMoveAction as the movement flag and without
        // IsAbilityValid, so kill rules and exclusions do not apply to marking.
        if (AbMarked.MarkedActor == null && AIM.IsTargetInAbilityRange(owner.ActiveState.coord, target.ActiveState.coord, abMarkTarget,
            hasMoveAction, AIM.RangeType.Default, maxAPUse) && abMarkTarget.CanTargetActor(target, State.Active, 3))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion
    #region Tactical Retreat
    const string TACTICAL_RETREAT_ACTION = "Commander/TacticalRetreat";

    [GOAPAction(TACTICAL_RETREAT_ACTION, false)]
    protected ActionData UseTacticalRetreat(Actor owner, AIGameState gameState)
    {
        // Tactical retreat is cast on the owner's own tile.
        return abTacticalRetreat.GetAction(owner.ActiveState.coord, owner.ActiveState.coord);
    }
    [GOAPAction(TACTICAL_RETREAT_ACTION, false, true)]
    protected void TacticalRetreatStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abTacticalRetreat;

        goalAchieved = true;
    }
    [GOAPAction(TACTICAL_RETREAT_ACTION, true)]
    protected bool CanUseTacticalRetreat(Actor owner, AIGameState gameState)
    {
        bool canUseAbility = owner.CanAttack;
        // Allowed only for a Self goal with no Player-team actor having an open line to the owner
        // within tacticalRetreatRange.
        canUseAbility &= activeAttackAbility == null && abTacticalRetreat != null && GetTargetType(gameState) == AttackTargetType.Self;

        if (canUseAbility)
        {
            canUseAbility &= !IsOppenentNearby(owner, CommonBase<CommonAI>.Inst.tacticalRetreatRange);
        }

        return canUseAbility;
    }
    [GOAPAction(TACTICAL_RETREAT_ACTION, false, false, true)]
    protected bool IsTacticalRetreatValid(Actor owner, Actor target)
    {
        // Validity adds that the owner must be damaged, with HP below maxHp.
        if (owner.TryGetAttribute(out AtAIBehaviour att, State.Active) && abTacticalRetreat != null
            && GetTargetType(att.Behaviour) == AttackTargetType.Self && owner.TryGetAttribute(out AtHP hp, State.Active)
            && hp.HP < hp.maxHp && !IsOppenentNearby(owner, CommonBase<CommonAI>.Inst.tacticalRetreatRange))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion
    #region Call To Action
    const string CALL_TO_ACTION_ACTION = "Commander/CallToAction";

    [GOAPAction(CALL_TO_ACTION_ACTION, false)]
    protected ActionData UseCallToAction(Actor owner, AIGameState gameState)
    {
        // Call to action is cast on the owner's own tile.
        return abCallToAction.GetAction(owner.ActiveState.coord, owner.ActiveState.coord);
    }
    [GOAPAction(CALL_TO_ACTION_ACTION, false, true)]
    protected void CallToActionStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abCallToAction;

        goalAchieved = true;
    }
    [GOAPAction(CALL_TO_ACTION_ACTION, true)]
    protected bool CanUseCallToAction(Actor owner, AIGameState gameState)
    {
        bool canUseAbility = owner.CanAttack;
        canUseAbility &= activeAttackAbility == null && abCallToAction != null && GetTargetType(gameState) == AttackTargetType.Self;

        if (canUseAbility)
        {
            // Allowed only while the current team is smaller than spawnTeamSizeLimit.
            canUseAbility &= GM.Inst.TryGetCurrentTeam(out TeamData teamData) && teamData.Actors.Count < gameState.spawnTeamSizeLimit;
        }

        return canUseAbility;
    }
    [GOAPAction(CALL_TO_ACTION_ACTION, false, false, true)]
    protected bool IsCallToActionValid(Actor owner, Actor target)
    {
        // Validity repeats the precondition's Self and team-size tests, reading the limit from the
        // owner's behaviour.
        if (GM.Inst.TryGetCurrentTeam(out TeamData teamData) && owner.TryGetAttribute(out AtAIBehaviour att, State.Active) && abCallToAction != null
            && GetTargetType(att.Behaviour) == AttackTargetType.Self && teamData.Actors.Count < att.Behaviour.GameState.spawnTeamSizeLimit)
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion
    #region Jump
    const string JUMP_OFFENSIVE_ACTION = "Commander/Jump/Offensive";

    /// <summary>
    /// Finds the jump node or neighbouring tile from which the committed ability hits the most
    /// opponents while still including the key target. It needs activeAttackAbility to appear in
    /// availableAbilities so its range type is known, and returns null with a log when nothing
    /// fits.
    /// </summary>
    [GOAPAction(JUMP_OFFENSIVE_ACTION, false)]
    protected ActionData UseJumpOffensive(Actor owner, AIGameState gameState)
    {
        List<Actor> allTargets = gameState.opposingActors;

        Actor keyTarget = overrideTarget ? overrideTarget : targetActor;

        if (TryGetActionAbility(activeAttackAbility, out ActionAbility actionAbility) && TryFindOffensiveJumpPoint(allTargets, activeAttackAbility, actionAbility.rangeType, out Vector3Int foundCoord, keyTarget))
        {
            return abJump.GetAction(owner.ActiveState.coord, foundCoord);
        }

        Util.ConditionalDebugLog("Failed to find jump point for activeAttackABility");
        return null;
    }
    [GOAPAction(JUMP_OFFENSIVE_ACTION, false, true)]
    protected void JumpOffensiveStateChange(Actor actor, AIGameState gameState)
    {
        // Marks that a jump is planned, which enables the jump fallbacks in later preconditions.
        isJumping = true;
    }
    [GOAPAction(JUMP_OFFENSIVE_ACTION, true)]
    protected bool CanUseJumpOffensive(Actor owner, AIGameState gameState)
    {
        // Requires jump nodes and an owner able to both attack and move.
        return owner.CanAttack && owner.CanMove && jumpPoints != null;
    }
    /// <summary>
    /// Single-target search over jump nodes in list order. For an occupied node it returns the
    /// first neighbouring tile within 1.5 from which target is in range; for a free node it takes
    /// the node itself. The first success ends the search, coord stays Util.NULL_V3I when none
    /// fits, and the movement flag is false in these range tests.
    /// </summary>
    private bool TryFindOffensiveJumpPoint(Actor target, Ability ability, AIM.RangeType rangeType, out Vector3Int coord)
    {
        coord = Util.NULL_V3I;

        foreach (Node node in jumpPoints.JumpNodes)
        {
            if (node.GetActors(State.Active).Count > 0)
            {
                surroundingNodes.Clear();
                GM.Inst.Grid.GetNodesInRange(node.Coord, surroundingNodes, int.MaxValue, 1.5f, State.Active, OccupySpace.Ground, V3IStep.VoluntaryMovement, RangeMode.Free);

                foreach (var pair in surroundingNodes)
                {
                    if (AIM.IsTargetInAbilityRange(pair.Key, target.ActiveState.coord, ability, false, rangeType, maxAPUse))
                    {
                        coord = pair.Key;
                        return coord != Util.NULL_V3I;
                    }
                }
            }
            else if (AIM.IsTargetInAbilityRange(node.Coord, target.ActiveState.coord, ability, false, rangeType, maxAPUse))
            {
                coord = node.Coord;
                break;
            }
        }

        return coord != Util.NULL_V3I;
    }

    /// <summary>
    /// Multi-target search: scores candidate tiles by how many opponents the ability reaches from
    /// them and keeps the best, requiring keyTarget among the hits when one is given. For an
    /// occupied node the candidates are its neighbouring tiles; for a free node the node itself.
    /// The strict comparison against an initial 0 means a tile hitting nobody is never chosen, and
    /// hitting the whole list stops early.
    /// </summary>
    private bool TryFindOffensiveJumpPoint(List<Actor> allTargets, Ability ability, AIM.RangeType rangeType, out Vector3Int coord, Actor keyTarget = null)
    {
        coord = Util.NULL_V3I;

        int highestHitCount = 0;
        List<Node> nodes = jumpPoints.JumpNodes;

        foreach (Node node in nodes)
        {
            int hitCount = 0;
            (int up, int right, int down, int left) lineHitCount = default;
            bool foundKeyTarget = keyTarget == null;
            bool invalidFound = false;

            if (node.GetActors(State.Active).Count > 0)
            {
                surroundingNodes.Clear();
                GM.Inst.Grid.GetNodesInRange(node.Coord, surroundingNodes, int.MaxValue, 1.5f, State.Active, OccupySpace.Ground, V3IStep.VoluntaryMovement, RangeMode.Free);

                foreach (var pair in surroundingNodes)
                {
                    hitCount = 0;
                    lineHitCount = default;
                    foundKeyTarget = keyTarget == null;

                    foreach (Actor target in allTargets)
                    {
                        // An excluded opponent ends scoring for this node: the break leaves the
                        // target loop and then, below, the neighbour loop.
                        if(invalidTargets.Contains(target, ability))
                        {
                            invalidFound = true;
                            break;
                        }

                        if (AIM.IsTargetInAbilityRange(pair.Key, target.ActiveState.coord, ability,
                            false, rangeType, maxAPUse))
                        {
                            if (target == keyTarget)
                            {
                                foundKeyTarget = true;
                            }
                            // Overlap attacks hit one line, so hits are tallied per direction and
                            // the best direction counts; other range types count each reachable
                            // opponent. Example: up 2, right 0, down 1, left 1 gives hitCount 2.
                            if (rangeType != AIM.RangeType.Overlap)
                            {
                                hitCount++;
                            }
                            else
                            {
                                // Direction is measured from the jump node, not from the
                                // neighbouring tile being scored.
                                Dir dir = Util.ToDir(target.ActiveState.coord - node.Coord);

                                switch (dir)
                                {
                                    case Dir.Up:
                                        lineHitCount.up++;
                                        break;
                                    case Dir.Right:
                                        lineHitCount.right++;
                                        break;
                                    case Dir.Down:
                                        lineHitCount.down++;
                                        break;
                                    case Dir.Left:
                                        lineHitCount.left++;
                                        break;
                                }
                            }
                        }
                    }

                    if (invalidFound)
                    {
                        break;
                    }

                    if (rangeType == AIM.RangeType.Overlap)
                    {
                        hitCount = Mathf.Max(lineHitCount.up, lineHitCount.right);
                        hitCount = Mathf.Max(hitCount, lineHitCount.down);
                        hitCount = Mathf.Max(hitCount, lineHitCount.left);
                    }

                    if (hitCount > highestHitCount && foundKeyTarget)
                    {
                        coord = pair.Key;
                        highestHitCount = hitCount;

                        // Leaves the neighbour loop only; later nodes are still scored but cannot
                        // beat a hit count equal to the whole list.
                        if (hitCount == allTargets.Count)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (Actor target in allTargets)
                {
                    if(invalidTargets.Contains(target, ability))
                    {
                        invalidFound = true;
                        break;
                    }

                    if (AIM.IsTargetInAbilityRange(node.Coord, target.ActiveState.coord, ability,
                        false, rangeType, maxAPUse))
                    {
                        if (target == keyTarget)
                        {
                            foundKeyTarget = true;
                        }
                        if (rangeType != AIM.RangeType.Overlap)
                        {
                            hitCount++;
                        }
                        else
                        {
                            Dir dir = Util.ToDir(target.ActiveState.coord - node.Coord);

                            switch (dir)
                            {
                                case Dir.Up:
                                    lineHitCount.up++;
                                    break;
                                case Dir.Right:
                                    lineHitCount.right++;
                                    break;
                                case Dir.Down:
                                    lineHitCount.down++;
                                    break;
                                case Dir.Left:
                                    lineHitCount.left++;
                                    break;
                            }
                        }
                    }
                }

                // For a free node an excluded opponent ends the whole node search.
                if (invalidFound)
                {
                    break;
                }

                if (rangeType == AIM.RangeType.Overlap)
                {
                    hitCount = Mathf.Max(lineHitCount.up, lineHitCount.right);
                    hitCount = Mathf.Max(hitCount, lineHitCount.down);
                    hitCount = Mathf.Max(hitCount, lineHitCount.left);
                }

                if (hitCount > highestHitCount && foundKeyTarget)
                {
                    coord = node.Coord;
                    highestHitCount = hitCount;
                    
                    if(hitCount == allTargets.Count)
                    {
                        break;
                    }
                }
            }
        }

        return coord != Util.NULL_V3I;
    }

    const string JUMP_DEFENSIVE_ACTION = "Commander/Jump/Defensive";

    [GOAPAction(JUMP_DEFENSIVE_ACTION, false)]
    protected ActionData UseJumpDefensive(Actor owner, AIGameState gameState)
    {
        // Runs the defensive search for the owner; it still requires the committed ability to be
        // found in availableAbilities, though the search itself does not take it.
        List<Actor> allTargets = gameState.opposingActors;

        if (TryGetActionAbility(activeAttackAbility, out ActionAbility actionAbility) && TryFindDefensiveJumpPoint(allTargets, owner, out Vector3Int foundCoord))
        {
            return abJump.GetAction(owner.ActiveState.coord, foundCoord);
        }

        Util.ConditionalDebugLog("Failed to find jump point for activeAttackABility");
        return null;
    }
    [GOAPAction(JUMP_DEFENSIVE_ACTION, false, true)]
    protected void JumpDefensiveStateChange(Actor actor, AIGameState gameState)
    {
        isJumping = true;
    }
    [GOAPAction(JUMP_DEFENSIVE_ACTION, true)]
    protected bool CanUseJumpDefensive(Actor owner, AIGameState gameState)
    {
        // Needs jump nodes, an owner able to attack and move, and a Player-team actor with an open
        // line to the owner within detonationThreatRange.
        return owner.CanAttack && owner.CanMove && jumpPoints != null && IsOppenentNearby(owner, CommonBase<CommonAI>.Inst.detonationThreatRange);
    }
    /// <summary>
    /// Picks the tile maximising the squared distance to the nearest living opponent whose
    /// RaycastOverGrid call to that tile returns true. Free nodes are scored directly, occupied
    /// ones through their neighbouring tiles, and the node the owner stands on is skipped. A tile
    /// with no such opponent is not scored, and furthestDistance starting at 0 keeps the winner at
    /// least one step away. Example: nearest squared distances 9 and 16 at two nodes pick the
    /// second.
    /// </summary>
    private bool TryFindDefensiveJumpPoint(List<Actor> allTargets, Actor owner, out Vector3Int coord)
    {
        coord = Util.NULL_V3I;

        float furthestDistance = 0;
        List<Node> nodes = jumpPoints.JumpNodes;

        foreach (Node node in nodes)
        {
            if (node.Coord != owner.ActiveState.coord)
            {
                int closestTarget = int.MaxValue;

                if (node.GetActors(State.Active).Count == 0)
                {
                    foreach (Actor target in allTargets)
                    {
                        if (target.IsAlive(State.Active)
                            && GM.Inst.Grid.RaycastOverGrid(target.ActiveState.coord, node.Coord, out _, OccupySpace.Ground, State.Active, Team.Player, owner))
                        {
                            Vector3Int norm = target.ActiveState.coord - node.Coord;
                            int dist = norm.sqrMagnitude;
                            if (dist < closestTarget)
                            {
                                closestTarget = dist;
                            }
                        }
                    }

                    if (closestTarget < int.MaxValue && closestTarget > furthestDistance)
                    {
                        furthestDistance = closestTarget;
                        coord = node.Coord;
                    }
                }
                else
                {
                    surroundingNodes.Clear();
                    GM.Inst.Grid.GetNodesInRange(node.Coord, surroundingNodes, int.MaxValue, 1.5f, State.Active, OccupySpace.Ground, V3IStep.VoluntaryMovement, RangeMode.Free);

                    foreach (var pair in surroundingNodes)
                    {
                        closestTarget = int.MaxValue;

                        foreach (Actor target in allTargets)
                        {
                            if (target.IsAlive(State.Active)
                                && GM.Inst.Grid.RaycastOverGrid(target.ActiveState.coord, pair.Key, out _, OccupySpace.Ground, State.Active, Team.Player, owner))
                            {
                                Vector3Int norm = target.ActiveState.coord - pair.Key;
                                int dist = norm.sqrMagnitude;
                                if (dist < closestTarget)
                                {
                                    closestTarget = dist;
                                }
                            }
                        }

                        if (closestTarget < int.MaxValue && closestTarget > furthestDistance)
                        {
                            furthestDistance = closestTarget;
                            coord = pair.Key;
                        }
                    }
                }
            }
        }

        return coord != Util.NULL_V3I;
    }
    #endregion
    #region Slipstream
    #region Under Her Wing
    const string UNDER_HER_WING_ACTION = "Commander/Slipstream/UnderHerWings";

    [GOAPAction(UNDER_HER_WING_ACTION, false)]
    ActionData AttackTargetWithUnderHerWing(Actor owner, AIGameState gameState)
    {
        // A local copy is passed by ref, so a write-back from GetAttackAction lands in the local,
        // not in abWing; the ability is cast on the owner's own calc tile.
        Ability ability = abWing;
        return ActionGenerator.GetAttackAction(owner, owner.CalcState.coord, ref ability);
    }
    [GOAPAction(UNDER_HER_WING_ACTION, false, true)]
    void AttackWithUnderHerWingStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abWing;

        goalAchieved = true;
    }
    [GOAPAction(UNDER_HER_WING_ACTION, true)]
    bool CanAttackTargetWithUnderHerWing(Actor actor, AIGameState gameState)
    {
        bool canUseAbility = actor.CanAttack;
        canUseAbility &= activeAttackAbility == null && abWing != null;

        if (canUseAbility)
        {
            // Range is tested as AoE from the owner's active tile to the target's calc tile,
            // without CanAbilityBeUsed's exclusion or CanTargetActor checks.
            canUseAbility &= AIM.IsTargetInAbilityRange(actor.ActiveState.coord, targetActor.CalcState.coord,
                abWing, willMoveInRange, AIM.RangeType.AoE, maxAPUse);
        }

        return canUseAbility;
    }
    [GOAPAction(UNDER_HER_WING_ACTION, false, false, true)]
    bool IsUnderHerWingAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abWing, owner, target);
    }
    #endregion
    #region Tracking
    const string TRACKING_ACTION = "Commander/Slipstream/Tracking";

    [GOAPAction(TRACKING_ACTION, false)]
    ActionData AttackTargetWithTracking(Actor owner, AIGameState gameState)
    {
        // Path attack: rather than the target's tile it aims at the furthest valid tile from the
        // owner's calc tile in the target's normalised direction, limited by the distance in the
        // ability's range data and by its range area. Without an AbilityRange stat it aims at the
        // target's calc tile.
        Vector3Int targetCoord = targetActor.CalcState.coord;
        Vector3Int currentCoord = owner.CalcState.coord;
        Vector3Int dir = targetCoord - currentCoord;

        if (abTracking.TryGetStat(Ability.Stat.AbilityRange, out int range))
        {
            Ability.RangeData rangeData = CommonBase<CommonAbility>.Inst.GetRangeData(range);

            var area = abTracking.GetRange(currentCoord);

            targetCoord = GM.Inst.Grid.GetFurthestValidCoordInDirection(currentCoord, Util.ToNormalDirection(dir),
                owner, V3IStep.VoluntaryMovement, State.Calc, rangeData.distance, area);
        }

        return abTracking.GetAction(currentCoord, targetCoord);
    }
    [GOAPAction(TRACKING_ACTION, false, true)]
    void AttackWithTrackingStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abTracking;

        goalAchieved = true;
    }
    [GOAPAction(TRACKING_ACTION, true)]
    bool CanAttackTargetWithTracking(Actor actor, AIGameState gameState)
    {
        bool canUseAbility = actor.CanAttack;
        canUseAbility &= activeAttackAbility == null && abTracking != null;

        if (canUseAbility)
        {
            // this is correct as its constant, using calc pos will not work as it will be changed by the time you use
            canUseAbility &= AIM.IsTargetInAbilityRange(actor.ActiveState.coord, targetActor.ActiveState.coord,
                abTracking, willMoveInRange, AIM.RangeType.Default, maxAPUse);
        }

        return canUseAbility;
    }
    [GOAPAction(TRACKING_ACTION, false, false, true)]
    bool IsTrackingAbilityValid(Actor owner, Actor target)
    {
        if (IsAbilityValid(abTracking, owner, target, AIM.RangeType.Default))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion
    #region TargetAcquisition
    const string TARGET_ACQUISITION_ACTION = "Commander/Slipstream/TargetAcquisition";

    [GOAPAction(TARGET_ACQUISITION_ACTION, false)]
    ActionData AttackTargetWithTargetAcquisition(Actor actor, AIGameState gameState)
    {
        // Aims at the target's calc tile.
        return ActionGenerator.GetAttackAction(actor, targetActor.CalcState.coord, ref abTargetAcquisition);
    }
    [GOAPAction(TARGET_ACQUISITION_ACTION, false, true)]
    void AttackWithTargetAcquisitionStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abTargetAcquisition;

        goalAchieved = true;
    }
    [GOAPAction(TARGET_ACQUISITION_ACTION, true)]
    bool CanAttackTargetWithTargetAcquisition(Actor actor, AIGameState gameState)
    {
        bool canUseAbility = actor.CanAttack;
        canUseAbility &= activeAttackAbility == null && abTargetAcquisition != null;

        // CanTargetActor is asked with 3 AP, and the range test below uses both actors' active
        // tiles.
        canUseAbility &= abTargetAcquisition.CanTargetActor(targetActor, State.Calc, 3);

        if (canUseAbility)
        {
            // this is correct as its constant, using calc pos will not work as it will be changed by the time you use
            canUseAbility &= AIM.IsTargetInAbilityRange(actor.ActiveState.coord, targetActor.ActiveState.coord,
                abTargetAcquisition, willMoveInRange, AIM.RangeType.Default, maxAPUse);
        }

        return canUseAbility;
    }
    [GOAPAction(TARGET_ACQUISITION_ACTION, false, false, true)]
    bool IsTargetAcquisitionAbilityValid(Actor owner, Actor target)
    {
        // Adds a CanTargetActor check in active state with 3 AP to the full IsAbilityValid test.
        if (IsAbilityValid(abTargetAcquisition, owner, target, AIM.RangeType.Default) && abTargetAcquisition.CanTargetActor(target, State.Active, 3))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion

    #endregion
    #region Shadow

    #region TargetLock
    const string TARGET_LOCK_ACTION = "Commander/Shadow/TargetLock";

    [GOAPAction(TARGET_LOCK_ACTION, false)]
    ActionData AttackTargetWithTargetLock(Actor owner, AIGameState gameState)
    {
        // Aimed from the owner's active tile at the target's calc tile.
        return abTargetLock.GetAction(owner.ActiveState.coord, targetActor.CalcState.coord);
    }
    [GOAPAction(TARGET_LOCK_ACTION, false, true)]
    void AttackWithTargetLockStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abTargetLock;

        goalAchieved = true;
    }
    [GOAPAction(TARGET_LOCK_ACTION, true)]
    bool CanAttackTargetWithTargetLock(Actor actor, AIGameState gameState)
    {
        // Also refused while a Player-team actor has an open line to the owner within
        // tacticalRetreatRange.
        return CanAbilityBeUsed(actor, abTargetLock) && !IsOppenentNearby(actor, CommonBase<CommonAI>.Inst.tacticalRetreatRange);
    }
    [GOAPAction(TARGET_LOCK_ACTION, false, false, true)]
    bool IsTargetLockAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abTargetLock, owner, target) && abTargetLock.CanTargetActor(target, State.Active, 3) && !IsOppenentNearby(owner, CommonBase<CommonAI>.Inst.tacticalRetreatRange);
    }
    #endregion
    #region DaggerTornado
    const string DAGGER_TORNADO_ACTION = "Commander/Shadow/DaggerTornado";

    [GOAPAction(DAGGER_TORNADO_ACTION, false)]
    ActionData AttackTargetWithDaggerTornado(Actor owner, AIGameState gameState)
    {
        Vector3Int originalCoord = targetActor.ActiveState.coord;

        Vector3Int currentCoord = owner.ActiveState.coord;
        // dir points from the target toward the owner and is passed as is, so the ability aims at
        // the furthest valid tile beyond the owner on the side away from the target, using Vehicle
        // stepping. Example: owner (3,3,0) and target (5,3,0) give dir (-2,0,0).
        Vector3Int dir = currentCoord - targetActor.ActiveState.coord;

        Vector3Int coord = originalCoord;

        if (abDaggerTornado.TryGetStat(Ability.Stat.AbilityRange, out int range))
        {
            int distance = CommonBase<CommonAbility>.Inst.GetRangeData(range).distance;

            coord = GM.Inst.Grid.GetFurthestValidCoordInDirection(owner.ActiveState.coord, dir, owner, V3IStep.Vehicle, 
                State.Calc, distance, abDaggerTornado.GetRange(owner.ActiveState.coord));
        }

        ActionData action = abDaggerTornado.GetAction(owner.ActiveState.coord, coord);

        return action;
    }
    [GOAPAction(DAGGER_TORNADO_ACTION, false, true)]
    void AttackWithDaggerTornadoStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abDaggerTornado;

        goalAchieved = true;
    }
    [GOAPAction(DAGGER_TORNADO_ACTION, true)]
    bool CanAttackTargetWithDaggerTornado(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abDaggerTornado, AIM.RangeType.AoE);
    }
    [GOAPAction(DAGGER_TORNADO_ACTION, false, false, true)]
    bool IsDaggerTornadoAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abDaggerTornado, owner, target, AIM.RangeType.AoE);
    }
    #endregion

    #region EnergyShotgun
    const string ENERGY_SHOTGUN_ACTION = "Commander/Shadow/EnergyShotgun";

    [GOAPAction(ENERGY_SHOTGUN_ACTION, false)]
    ActionData AttackTargetWithEnergyShotgun(Actor actor, AIGameState gameState)
    {
        // The energy shotgun reuses abShot and the blaster shot methods.
        return ActionGenerator.GetAttackAction(actor, targetActor.CalcState.coord, ref abShot);
    }
    [GOAPAction(ENERGY_SHOTGUN_ACTION, false, true)]
    void AttackWithEnergyShotgunStateChange(Actor actor, AIGameState gameState)
    {
        AttackWithBlasterShotStateChange(actor, gameState);
    }
    [GOAPAction(ENERGY_SHOTGUN_ACTION, true)]
    bool CanAttackTargetWithEnergyShotgun(Actor actor, AIGameState gameState)
    {
        return CanAttackTargetWithBlasterShot(actor, gameState);
    }
    [GOAPAction(ENERGY_SHOTGUN_ACTION, false, false, true)]
    bool IsEnergyShotgunAbilityValid(Actor owner, Actor target)
    {
        return IsBlasterShotValid(owner, target);
    }
    #endregion
    #endregion
    #region Starscream
    #region Time Missile
    const string TIME_MISSILE_ACTION = "Commander/Starscream/Time Missile";

    [GOAPAction(TIME_MISSILE_ACTION, false)]
    ActionData AttackTargetWithTimeMissile(Actor owner, AIGameState gameState)
    {
        // Aimed at the free tile next to the target that is nearest the owner, searched with Run
        // stepping; returns null when there is none.
        if (GM.Inst.Grid.TryFindNearestValidSurroundingNode(targetActor.ActiveState.coord, owner.ActiveState.coord, out Vector3Int coord, V3IStep.Run, OccupySpace.Ground, State.Active))
        {
            return abTimeMissile.GetAction(owner.ActiveState.coord, coord);
        }
        return null;
    }
    [GOAPAction(TIME_MISSILE_ACTION, false, true)]
    void AttackWithTimeMissileStateChange(Actor actor, AIGameState gameState)
    {
        goalAchieved = true;
        activeAttackAbility = abTimeMissile;
    }
    [GOAPAction(TIME_MISSILE_ACTION, true)]
    bool CanAttackTargetWithTimeMissile(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abTimeMissile);
    }
    [GOAPAction(TIME_MISSILE_ACTION, false, false, true)]
    bool IsTimeMissileAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abTimeMissile, owner, target);
    }
    #endregion
    #region Wing Slice

    const string WING_SLICE_ACTION = "Commander/Starscream/Wing Slice";

    [GOAPAction(WING_SLICE_ACTION, false)]
    ActionData AttackTargetWithWingSlice(Actor owner, AIGameState gameState)
    {
        // Aims at the override target when one is set.
        var target = overrideTarget != null ? overrideTarget.ActiveState.coord : targetActor.ActiveState.coord;

        return abWingSlice.GetAction(owner.ActiveState.coord, target);
    }
    [GOAPAction(WING_SLICE_ACTION, false, true)]
    void AttackWithWingSliceStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abWingSlice;

        goalAchieved = true;
    }
    [GOAPAction(WING_SLICE_ACTION, true)]
    bool CanAttackTargetWithWingSlice(Actor actor, AIGameState gameState)
    {
        // Passes when either the override target or the main target is in range; the &= true lines
        // keep the earlier result unchanged.
        bool canUseAbility = actor.CanAttack;
        canUseAbility &= activeAttackAbility == null && abWingSlice != null && targetActor != null;

        if (canUseAbility)
        {
            if (overrideTarget && AIM.IsTargetInAbilityRange(actor.ActiveState.coord, overrideTarget.CalcState.coord,
                abWingSlice, willMoveInRange, AIM.RangeType.Default, maxAPUse))
            {
                canUseAbility &= true;
            }
            else if (AIM.IsTargetInAbilityRange(actor.ActiveState.coord, targetActor.CalcState.coord, abWingSlice,
                willMoveInRange, AIM.RangeType.Default, maxAPUse))
            {
                canUseAbility &= true;
            }
            else
            {
                canUseAbility = false;
            }
        }

        return canUseAbility;
    }
    [GOAPAction(WING_SLICE_ACTION, false, false, true)]
    bool IsWingSliceAbilityValid(Actor owner, Actor target)
    {
        if (IsAbilityValid(abWingSlice, owner, target))
        {
            return true;
        }

        // If the full test fails, a target not excluded for this ability that it can target in
        // active state is still accepted, and hitByBounce is set so OverrideBounceTarget examines
        // the bounce area.
        if (!invalidTargets.Contains(target, abWingSlice))
        {
            if (abWingSlice.CanTargetActor(target, State.Active, maxAPUse))
            {
                hitByBounce = true;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// With hitByBounce, examines targetable actors in the ability's area toward targetActor and,
    /// among those not excluded and in range, steers overrideTarget toward Player-friendly actors
    /// and away from Computer-friendly ones, starting from the existing overrideTarget. Otherwise,
    /// for Closest_Self or Weakest goals, returns null when the current line already catches two or
    /// more Player-team actors, or the first in-range opponent whose own line would.
    /// </summary>
    [GOAPAction(WING_SLICE_ACTION, false, false, false, false, true)]
    Actor OverrideBounceTarget(AIBehaviour behaviour)
    {
        if (targetActor == null)
        {
            return null;
        }

        Actor ai = behaviour.Owner;
        AIGameState gameState = behaviour.GameState;

        if (hitByBounce)
        {
            nearbyOpponents.Clear();
            nearbyOpponents = abWingSlice.GetAreaOfEffect(ai.ActiveState.coord, targetActor.ActiveState.coord);

            List<Actor> oppenents = new List<Actor>(4);
            if (GM.Inst.Grid.GetActorsInRange(nearbyOpponents, State.Active, oppenents, (actor) => { return actor.IsTargetable(State.Calc); }))
            {
                foreach (Actor oppenent in oppenents)
                {
                    if (!invalidTargets.Contains(oppenent, abWingSlice) && AIM.IsTargetInAbilityRange(ai.ActiveState.coord, oppenent.ActiveState.coord, abWingSlice,
                        willMoveInRange, AIM.RangeType.Default, maxAPUse))
                    {
                        // Later candidates replace the current pick only to gain a Player-friendly
                        // actor or to drop a Computer-friendly one.
                        if (!overrideTarget)
                        {
                            overrideTarget = oppenent;
                        }
                        else
                        {
                            // Start priorizing between friendly fire hits, ideally wed always know what the player intended to hit.

                            if (!Util.IsFriend(overrideTarget.Team, Team.Player) && Util.IsFriend(oppenent.Team, Team.Player))
                            {
                                overrideTarget = oppenent;
                            }
                            else if (Util.IsFriend(overrideTarget.Team, Team.Computer) && !Util.IsFriend(oppenent.Team, Team.Computer))
                            {
                                overrideTarget = oppenent;
                            }
                        }
                    }
                }
            }

            if (overrideTarget != null)
            {
                return overrideTarget;
            }
        }

        if (GetTargetType(behaviour) == AttackTargetType.Closest_Self || GetTargetType(behaviour) == AttackTargetType.Weakest)
        {
            var nodes = abWingSlice.GetAreaOfEffect(ai.ActiveState.coord, targetActor.ActiveState.coord);

            List<Actor> retreatTargets = new List<Actor>(4);
            if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count >= 2)
            {
                return null;
            }

            foreach (Actor oppenent in gameState.opposingActors)
            {
                if (!invalidTargets.Contains(oppenent, abWingSlice) && AIM.IsTargetInAbilityRange(ai.ActiveState.coord, oppenent.ActiveState.coord, abWingSlice,
                    willMoveInRange, AIM.RangeType.Default, maxAPUse))
                {
                    nodes = abWingSlice.GetAreaOfEffect(ai.ActiveState.coord, oppenent.ActiveState.coord);

                    retreatTargets.Clear();
                    if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count >= 2)
                    {
                        return oppenent;
                    }
                }
            }
        }

        return null;
    }
    #endregion
    #region Starseeker Missile
    const string STARSEEKER_MISSILE_ACTION = "Commander/Starscream/Starseeker Missile";

    [GOAPAction(STARSEEKER_MISSILE_ACTION, false)]
    ActionData AttackTargetWithStarseekerMissile(Actor owner, AIGameState gameState)
    {
        // Find the missile jump coord near the target, or if im too close to them, move far for close up safety
        if (GM.Inst.Grid.TryFindNearestValidSurroundingNode(owner.ActiveState.coord, targetActor.ActiveState.coord, out Vector3Int coord, V3IStep.Vehicle, OccupySpace.Ground, State.Active))
        {
            return abStarseekerMissile.GetAction(owner.ActiveState.coord, coord);
        }
        else
        {
            return abStarseekerMissile.GetAction(owner.ActiveState.coord, targetActor.ActiveState.coord);
        }
    }
    [GOAPAction(STARSEEKER_MISSILE_ACTION, false, true)]
    void AttackWithStarseekerMissileStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abStarseekerMissile;

        goalAchieved = true;
    }
    [GOAPAction(STARSEEKER_MISSILE_ACTION, true)]
    bool CanAttackTargetWithStarseekerMissile(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abStarseekerMissile);
    }
    [GOAPAction(STARSEEKER_MISSILE_ACTION, false, false, true)]
    bool IsStarseekerMissileAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abStarseekerMissile, owner, target);
    }
    #endregion
    #region Detonator
    const string DETONATOR_ACTION = "Commander/Starscream/Detonator";

    [GOAPAction(DETONATOR_ACTION, false)]
    protected ActionData UseDetonator(Actor owner, AIGameState gameState)
    {
        // The detonator is cast on the owner's own tile.
        return abDetonator.GetAction(owner.ActiveState.coord, owner.ActiveState.coord);
    }
    [GOAPAction(DETONATOR_ACTION, false, true)]
    protected void DetonatorStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abDetonator;

        goalAchieved = true;
    }
    [GOAPAction(DETONATOR_ACTION, true)]
    protected bool CanUseDetonator(Actor owner, AIGameState gameState)
    {
        bool canUseAbility = owner.CanAttack;
        // Requires the configured type, not GetTargetType, to be Self, plus a planned jump, a
        // Player-team actor with an open line to the owner within detonationThreatRange, and a
        // defensive jump point without such an actor around it.
        canUseAbility &= activeAttackAbility == null && abDetonator != null && targetType == AttackTargetType.Self && isJumping;

        if (canUseAbility)
        {
            canUseAbility &= IsOppenentNearby(owner, CommonBase<CommonAI>.Inst.detonationThreatRange);

            if(canUseAbility)
            {
                if(TryFindDefensiveJumpPoint(gameState.opposingActors, owner, out Vector3Int coord) && !IsOppenentNearby(coord, CommonBase<CommonAI>.Inst.detonationThreatRange))
                {
                    canUseAbility = true;
                }
                else
                {
                    canUseAbility = false;
                }
            }
        }

        return canUseAbility;
    }
    [GOAPAction(DETONATOR_ACTION, false, false, true)]
    protected bool IsDetonatorValid(Actor owner, Actor target)
    {
        // Validity checks jumpPoints in place of isJumping; the other conditions match the
        // precondition.
        if (abDetonator != null && targetType == AttackTargetType.Self && jumpPoints != null
            && IsOppenentNearby(owner, CommonBase<CommonAI>.Inst.detonationThreatRange) && owner.TryGetAttribute(out AtAIBehaviour att, State.Active)
            && TryFindDefensiveJumpPoint(att.Behaviour.GameState.opposingActors, owner, out Vector3Int coord) && !IsOppenentNearby(coord, CommonBase<CommonAI>.Inst.detonationThreatRange)
            )
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion
    #endregion
    #region Soundwave
    #region SonicShock

    const string SONIC_SHOCK_ACTION = "Commander/Soundwave/Sonic Shock";

    [GOAPAction(SONIC_SHOCK_ACTION, false)]
    ActionData AttackTargetWithSonicShock(Actor owner, AIGameState gameState)
    {
        // Sonic shock shares abShot; its state change and checks call the same helpers as the
        // blaster shot.
        return ActionGenerator.GetAttackAction(owner, targetActor.CalcState.coord, ref abShot);
    }
    [GOAPAction(SONIC_SHOCK_ACTION, false, true)]
    void AttackWithSonicShockStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abShot;

        goalAchieved = true;
    }
    [GOAPAction(SONIC_SHOCK_ACTION, true)]
    bool CanAttackTargetWithSonicShock(Actor owner, AIGameState gameState)
    {
        return CanAbilityBeUsed(owner, abShot);
    }
    [GOAPAction(SONIC_SHOCK_ACTION, false, false, true)]
    bool IsSonicShockAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abShot, owner, target);
    }
    #endregion
    #region LaserBurn

    const string LASER_BURN_ACTION = "Commander/Soundwave/Laser Burn";

    [GOAPAction(LASER_BURN_ACTION, false)]
    ActionData AttackTargetWithLaserBurn(Actor owner, AIGameState gameState)
    {
        // Laser burn reuses abShot and the blaster shot methods.
        return ActionGenerator.GetAttackAction(owner, targetActor.CalcState.coord, ref abShot);
    }
    [GOAPAction(LASER_BURN_ACTION, false, true)]
    protected void AttackWithLaserBurnStateChange(Actor actor, AIGameState gameState)
    {
        AttackWithBlasterShotStateChange(actor, gameState);
    }
    [GOAPAction(LASER_BURN_ACTION, true)]
    protected bool CanAttackTargetWithLaserBurn(Actor owner, AIGameState gameState)
    {
        return CanAttackTargetWithBlasterShot(owner, gameState);
    }
    [GOAPAction(LASER_BURN_ACTION, false, false, true)]
    protected bool IsLaserBurnValid(Actor owner, Actor target)
    {
        return IsBlasterShotValid(owner, target);
    }
    #endregion
    #region Sound Pulse
    const string SOUND_PULSE_ACTION = "Commander/Soundwave/Sound Pulse";

    [GOAPAction(SOUND_PULSE_ACTION, false)]
    ActionData AttackTargetWithSoundPulse(Actor owner, AIGameState gameState)
    {
        // Same aiming rule as the cyclone strike: the first tile toward the target from the
        // owner's calc tile.
        Dir dir = Util.ToDir(targetActor.ActiveState.coord - owner.ActiveState.coord);
        Vector3Int line = Util.Plus(owner.CalcState.coord, dir);

        return abSoundPulse.GetAction(owner.ActiveState.coord, line);
    }
    [GOAPAction(SOUND_PULSE_ACTION, false, true)]
    void AttackWithSoundPulseStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abSoundPulse;
        goalAchieved = true;
    }
    [GOAPAction(SOUND_PULSE_ACTION, true)]
    bool CanAttackTargetWithSoundPulse(Actor actor, AIGameState gameState)
    {
        bool canUseAbility = actor.CanAttack;
        canUseAbility &= activeAttackAbility == null && abSoundPulse != null && targetActor != null;

        if (canUseAbility)
        {
            canUseAbility &= AIM.IsTargetInAbilityRange(actor.ActiveState.coord, targetActor.CalcState.coord,
                abSoundPulse, willMoveInRange, AIM.RangeType.Overlap, maxAPUse);
        }

        return canUseAbility;
    }
    [GOAPAction(SOUND_PULSE_ACTION, false, false, true)]
    bool IsSoundPulseValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abSoundPulse, owner, target, AIM.RangeType.Overlap);
    }
    #endregion
    #endregion
    #region Shockwave
    #region Drone Call
    const string DRONE_CALL_ACTION = "Commander/Shockwave/DroneCall";

    [GOAPAction(DRONE_CALL_ACTION, false)]
    ActionData AttackTargetWithDroneCall(Actor owner, AIGameState gameState)
    {
        // Aims at the first non-blocking tile in the ability's range, in dictionary order; with
        // none, Util.NULL_V3I is passed on to GetAttackAction.
        Vector3Int coord = Util.NULL_V3I;
        var nodes = abDroneCall.GetRange(owner.CalcState.coord);

        foreach (Vector3Int node in nodes.Keys)
        {
            if (!GM.Inst.Grid.IsCoordBlocking(node, OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement))
            {
                coord = node;
                break;
            }
        }

        return ActionGenerator.GetAttackAction(owner, coord, ref abDroneCall);
    }
    [GOAPAction(DRONE_CALL_ACTION, false, true)]
    void AttackWithDroneCallStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abDroneCall;

        goalAchieved = true;
    }
    [GOAPAction(DRONE_CALL_ACTION, true)]
    bool CanAttackTargetWithDroneCall(Actor actor, AIGameState gameState)
    {
        // Only checks that the ability exists and is usable; the targeting rules live in
        // IsDroneCallAbilityValid.
        return abDroneCall != null && abDroneCall.IsUsable;
    }
    [GOAPAction(DRONE_CALL_ACTION, false, false, true)]
    bool IsDroneCallAbilityValid(Actor owner, Actor target)
    {
        // Valid for a Self goal when the owner can attack, fewer team members than
        // spawnTeamSizeLimit have the fixed display-name key below, a Player-team actor has an
        // open line to the owner within tacticalRetreatRange, and a free tile lies in range. An
        // owner without AtAIBehaviour skips the type and count tests.
        bool condition = owner.CanAttack && abDroneCall != null && abDroneCall.IsUsable;

        if (owner.TryGetAttribute(out AtAIBehaviour abh, State.Active))
        {
            condition &= GetTargetType(abh.Behaviour) == AttackTargetType.Self;
        }

        if (condition)
        {
            int drones = 0;
            if (owner.TryGetAttribute(out AtAIBehaviour abh1, State.Active) && GM.Inst.TryGetTeamData(owner.Team, out TeamData teamData))
            {
                foreach (Actor actor in teamData.Actors)
                {
                    // Counts team members whose displayName localisation key equals this fixed
                    // number.
                    if (actor.displayName.LocalisationKey == 1778) { drones++; }
                }

                condition &= drones < abh1.Behaviour.GameState.spawnTeamSizeLimit;
            }
        }

        if(condition)
        {
            condition &= IsOppenentNearby(owner, CommonBase<CommonAI>.Inst.tacticalRetreatRange);
        }

        if (condition)
        {
            var nodes = abDroneCall.GetRange(owner.CalcState.coord);
            bool value = false;
            foreach (Vector3Int node in nodes.Keys)
            {
                value = !GM.Inst.Grid.IsCoordBlocking(node, OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement);
                if (value) { break; }
            }

            condition &= value;
        }

        return condition;
    }
    #endregion
    #region WaveCannon
    const string WAVE_CANNON_ACTION = "Commander/Shockwave/WaveCannon";

    [GOAPAction(WAVE_CANNON_ACTION, false)]
    ActionData AttackTargetWithWaveCannon(Actor owner, AIGameState gameState)
    {
        // The wave cannon is cast on the owner's own calc tile.
        return ActionGenerator.GetAttackAction(owner, owner.CalcState.coord, ref abWaveCannon);
    }
    [GOAPAction(WAVE_CANNON_ACTION, false, true)]
    void AttackWithWaveCannonStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abWaveCannon;

        goalAchieved = true;
    }
    [GOAPAction(WAVE_CANNON_ACTION, true)]
    bool CanAttackTargetWithWaveCannon(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abWaveCannon, AIM.RangeType.AoE);
    }
    [GOAPAction(WAVE_CANNON_ACTION, false, false, true)]
    bool IsWaveCannonAbilityValid(Actor owner, Actor target)
    {
        if (IsAbilityValid(abWaveCannon, owner, target, AIM.RangeType.AoE))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// Centres the blast on the free tile next to the target that lies in the owner's accessible
    /// area. Two or more Player-team actors inside means no change and null. Otherwise, for
    /// Closest_Self or Weakest, the first opponent in range whose own neighbour-centred blast would
    /// catch two or more is returned; failing that it returns targetActor itself.
    /// </summary>
    [GOAPAction(WAVE_CANNON_ACTION, false, false, false, false, true)]
    Actor OverrideWaveCannonTarget(AIBehaviour behaviour)
    {
        Actor ai = behaviour.Owner;
        AIGameState gameState = behaviour.GameState;

        if (GM.Inst.Grid.TryFindNearestValidSurroundingNode(targetActor.ActiveState.coord, out Vector3Int coord, V3IStep.VoluntaryMovement, OccupySpace.Ground, ai.ActiveState.accessibleArea, 1.5f))
        {
            var nodes = abWaveCannon.GetAreaOfEffect(coord, coord);

            List<Actor> retreatTargets = new List<Actor>(4);
            if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count >= 2)
            {
                Util.ConditionalDebugLog("No actor change need");
                return null;
            }

            if (GetTargetType(behaviour) == AttackTargetType.Closest_Self || GetTargetType(behaviour) == AttackTargetType.Weakest)
            {
                foreach (Actor oppenent in gameState.opposingActors)
                {
                    if (!invalidTargets.Contains(oppenent, abWaveCannon) && AIM.IsTargetInAbilityRange(ai.ActiveState.coord, oppenent.ActiveState.coord, abWaveCannon,
                hasMoveAction, AIM.RangeType.AoE, maxAPUse)
                        && GM.Inst.Grid.TryFindNearestValidSurroundingNode(oppenent.ActiveState.coord, out Vector3Int _coord, V3IStep.VoluntaryMovement,
                        OccupySpace.Ground, ai.ActiveState.accessibleArea, 1.5f))
                    {
                        nodes = abWaveCannon.GetAreaOfEffect(_coord, _coord);

                        retreatTargets.Clear();
                        if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count >= 2)
                        {
                            Util.ConditionalDebugLog($"Changing target to {oppenent.name}");
                            return oppenent;
                        }
                    }
                }
            }
        }

        return targetActor;
    }
    #endregion
    #region PoisonousBlast
    const string POISON_BLAST_ACTION = "Commander/Shockwave/PoisonousBlast";

    [GOAPAction(POISON_BLAST_ACTION, false)]
    ActionData AttackTargetWithPoisonBlast(Actor owner, AIGameState gameState)
    {
        // Aims at the override target's active tile when set, else the target's.
        Vector3Int target = overrideTarget ? overrideTarget.ActiveState.coord : targetActor.ActiveState.coord;
        return ActionGenerator.GetAttackAction(owner, target, ref abPoisonBlast);
    }
    [GOAPAction(POISON_BLAST_ACTION, false, true)]
    protected void AttackWithPoisonBlastStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abPoisonBlast;

        goalAchieved = true;
    }
    [GOAPAction(POISON_BLAST_ACTION, true)]
    protected bool CanAttackTargetWithPoisonBlast(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abPoisonBlast);
    }
    [GOAPAction(POISON_BLAST_ACTION, false, false, true)]
    protected bool IsPoisonBlastValid(Actor owner, Actor target)
    {
        if (IsAbilityValid(abPoisonBlast, owner, target))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// Like the wave cannon override, but the area runs from the owner toward the target, and only
    /// exclusion and range, not a free neighbouring tile, gate the other opponents.
    /// </summary>
    [GOAPAction(POISON_BLAST_ACTION, false, false, false, false, true)]
    Actor OverridePoisonBlastTarget(AIBehaviour behaviour)
    {
        Actor ai = behaviour.Owner;
        AIGameState gameState = behaviour.GameState;

        var nodes = abPoisonBlast.GetAreaOfEffect(ai.ActiveState.coord, targetActor.ActiveState.coord);

        List<Actor> retreatTargets = new List<Actor>(4);
        if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count >= 2)
        {
            Util.ConditionalDebugLog("No actor change need");
            return null;
        }

        if (GetTargetType(behaviour) == AttackTargetType.Closest_Self || GetTargetType(behaviour) == AttackTargetType.Weakest)
        {
            foreach (Actor oppenent in gameState.opposingActors)
            {
                if (!invalidTargets.Contains(oppenent, abPoisonBlast) && AIM.IsTargetInAbilityRange(ai.ActiveState.coord, oppenent.ActiveState.coord, abPoisonBlast,
                    hasMoveAction, AIM.RangeType.Default, maxAPUse))
                {
                    nodes = abPoisonBlast.GetAreaOfEffect(ai.ActiveState.coord, oppenent.ActiveState.coord);

                    retreatTargets.Clear();
                    if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count >= 2)
                    {
                        Util.ConditionalDebugLog($"Changing target to {oppenent.name}");
                        return oppenent;
                    }
                }
            }
        }

        return targetActor;
    }
    #endregion
    #region OmniTool
    const string OMNI_TOOL_ACTION = "Commander/Shockwave/OmniTool";

    [GOAPAction(OMNI_TOOL_ACTION, false)]
    ActionData AttackTargetWithOmniTool(Actor owner, AIGameState gameState)
    {
        return ActionGenerator.GetAttackAction(owner, targetActor.CalcState.coord, ref abOmniTool);
    }
    [GOAPAction(OMNI_TOOL_ACTION, false, true)]
    void AttackWithOmniToolStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abOmniTool;

        goalAchieved = true;
    }
    [GOAPAction(OMNI_TOOL_ACTION, true)]
    bool CanAttackTargetWithOmniTool(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abOmniTool);
    }
    [GOAPAction(OMNI_TOOL_ACTION, false, false, true)]
    bool IsOmniToolValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abOmniTool, owner, target);
    }
    #endregion
    #endregion
    #region Megatron
    #region FusionMace
    const string FUSION_MACE_ACTION = "Commander/Megatron/FusionMace";

    [GOAPAction(FUSION_MACE_ACTION, false)]
    ActionData AttackTargetWithFusionMace(Actor owner, AIGameState gameState)
    {
        // Aimed at the target's calc tile.
        Vector3Int target = targetActor.CalcState.coord;
        return ActionGenerator.GetAttackAction(owner, target, ref abFusionMace);
    }
    [GOAPAction(FUSION_MACE_ACTION, false, true)]
    void AttackWithFusionMaceStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abFusionMace;

        goalAchieved = true;
    }
    [GOAPAction(FUSION_MACE_ACTION, true)]
    bool CanAttackTargetWithFusionMace(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abFusionMace, AIM.RangeType.Default);
    }
    [GOAPAction(FUSION_MACE_ACTION, false, false, true)]
    bool IsFusionMaceAbilityValid(Actor owner, Actor target)
    {
        if (IsAbilityValid(abFusionMace, owner, target))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// Same scheme as the wave cannon override, with a null check on targetActor before the search.
    /// </summary>
    [GOAPAction(FUSION_MACE_ACTION, false, false, false, false, true)]
    Actor OverrideFusionMaceTarget(AIBehaviour behaviour)
    {
        Actor ai = behaviour.Owner;
        AIGameState gameState = behaviour.GameState;

        if (targetActor != null && GM.Inst.Grid.TryFindNearestValidSurroundingNode(targetActor.ActiveState.coord, out Vector3Int coord, V3IStep.VoluntaryMovement, OccupySpace.Ground, ai.ActiveState.accessibleArea, 1.5f))
        {
            var nodes = abFusionMace.GetAreaOfEffect(coord, coord);

            List<Actor> retreatTargets = new List<Actor>(4);
            if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count >= 2)
            {
                Util.ConditionalDebugLog("No actor change need");
                return null;
            }

            if (GetTargetType(behaviour) == AttackTargetType.Closest_Self || GetTargetType(behaviour) == AttackTargetType.Weakest)
            {
                foreach (Actor oppenent in gameState.opposingActors)
                {
                    if (!invalidTargets.Contains(oppenent, abFusionMace) && AIM.IsTargetInAbilityRange(ai.ActiveState.coord, oppenent.ActiveState.coord, abFusionMace,
                        hasMoveAction, AIM.RangeType.AoE, maxAPUse)
                        && GM.Inst.Grid.TryFindNearestValidSurroundingNode(oppenent.ActiveState.coord, out Vector3Int _coord, V3IStep.VoluntaryMovement,
                        OccupySpace.Ground, ai.ActiveState.accessibleArea, 1.5f))
                    {
                        nodes = abFusionMace.GetAreaOfEffect(_coord, _coord);

                        retreatTargets.Clear();
                        if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count >= 2)
                        {
                            Util.ConditionalDebugLog($"Changing target to {oppenent.name}");
                            return oppenent;
                        }
                    }
                }
            }
        }

        return targetActor;
    }
    #endregion
    #region TyrannicalBlast
    const string TYRANICAL_BLAST_ACTION = "Commander/Megatron/TyrannicalBlast";

    [GOAPAction(TYRANICAL_BLAST_ACTION, false)]
    ActionData AttackTargetWithTyrannicalBlast(Actor owner, AIGameState gameState)
    {
        return ActionGenerator.GetAttackAction(owner, targetActor.CalcState.coord, ref abShot);
    }
    [GOAPAction(TYRANICAL_BLAST_ACTION, false, true)]
    void AttackWithTyrannicalBlastStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abShot;

        goalAchieved = true;
    }
    [GOAPAction(TYRANICAL_BLAST_ACTION, true)]
    bool CanAttackTargetWithTyrannicalBlast(Actor owner, AIGameState gameState)
    {
        return CanAbilityBeUsed(owner, abShot);
    }
    [GOAPAction(TYRANICAL_BLAST_ACTION, false, false, true)]
    bool IsTyrannicalBlastAbilityValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abShot, owner, target);
    }
    #endregion
    #region FusionMegaShot
    const string FUSION_MEGA_SHOT_ACTION = "Commander/Megatron/FusionMegaShot";

    [GOAPAction(FUSION_MEGA_SHOT_ACTION, false)]
    ActionData AttackTargetWithFusionMegaShot(Actor owner, AIGameState gameState)
    {
        // This local shadows the field and prefers the override target; aiming follows the overlap
        // rule of the first tile from the owner's calc tile toward it.
        Actor targetActor = overrideTarget ? overrideTarget : this.targetActor;
        Vector3Int target = targetActor.ActiveState.coord;
        Vector3Int currentCoord = owner.ActiveState.coord;
        Dir dir = Util.ToDir(target - currentCoord);
        Vector3Int line = Util.Plus(owner.CalcState.coord, dir);

        return abFusionMegaShot.GetAction(owner.ActiveState.coord, line);
    }
    [GOAPAction(FUSION_MEGA_SHOT_ACTION, false, true)]
    void AttackWithFusionMegaShotStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abFusionMegaShot;
        goalAchieved = true;
    }
    [GOAPAction(FUSION_MEGA_SHOT_ACTION, true)]
    bool CanAttackTargetWithFusionMegaShot(Actor actor, AIGameState gameState)
    {
        bool canUseAbility = actor.CanAttack;

        Actor targetActor = overrideTarget ? overrideTarget : this.targetActor;
        canUseAbility &= activeAttackAbility == null && abFusionMegaShot != null && targetActor != null;

        if (canUseAbility)
        {
            // Range runs from the owner's active tile to the chosen target's calc tile, with an
            // overlap-range jump fallback while isJumping.
            canUseAbility &= AIM.IsTargetInAbilityRange(actor.ActiveState.coord, targetActor.CalcState.coord,
                abFusionMegaShot, willMoveInRange, AIM.RangeType.Overlap, maxAPUse);

            if (!canUseAbility && isJumping)
            {
                canUseAbility = TryFindOffensiveJumpPoint(targetActor, abFusionMegaShot, AIM.RangeType.Overlap, out _);
            }
        }

        return canUseAbility;
    }
    [GOAPAction(FUSION_MEGA_SHOT_ACTION, false, false, true)]
    bool IsFusionMegaShotValid(Actor owner, Actor target)
    {
        return IsAbilityValid(abFusionMegaShot, owner, target, AIM.RangeType.Overlap);
    }

    /// <summary>
    /// Tries to make the overlap shot catch more opponents. requiredCount is half the opposing list
    /// rounded up, so 5 opponents need 3, and a current line meeting it returns null. For
    /// Closest_Self or Weakest goals it looks for a better line, from the best multi-target jump
    /// point in four directions, or else from the free tile beside each in-range opponent, and
    /// returns the actor giving the most Player-team hits above the current count; otherwise null.
    /// </summary>
    [GOAPAction(FUSION_MEGA_SHOT_ACTION, false, false, false, false, true)]
    Actor OverrideFusionMegaShotTarget(AIBehaviour behaviour)
    {
        if (targetActor == null)
        {
            return null;
        }

        Actor ai = behaviour.Owner;
        AIGameState gameState = behaviour.GameState;

        Vector3Int coord = targetActor.ActiveState.coord;

        int requiredCount = Mathf.CeilToInt(behaviour.GameState.opposingActors.Count / 2.0f);
        int maxCount = 0;

        var nodes = abFusionMegaShot.GetAreaOfEffect(ai.ActiveState.coord, coord);

        List<Actor> retreatTargets = new List<Actor>(6);
        if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count >= requiredCount)
        {
            Util.ConditionalDebugLog("No actor change need");
            return null;
        }

        maxCount = retreatTargets.Count;

        if (GetTargetType(behaviour) == AttackTargetType.Closest_Self || GetTargetType(behaviour) == AttackTargetType.Weakest)
        {
            Actor bestChoice = null;

            if (jumpPoints != null && TryFindOffensiveJumpPoint(gameState.opposingActors, abFusionMegaShot, AIM.RangeType.Overlap, out Vector3Int foundJumpPoint))
            {

                // Casts 0 through 3 to Dir to try four directions from the jump point; the first
                // actor in the best area's list becomes the target.
                for (int i = 0; i < 4; i++)
                {
                    nodes = abFusionMegaShot.GetAreaOfEffect(foundJumpPoint, foundJumpPoint + Util.ToVector3Int((Dir)i));

                    retreatTargets.Clear();
                    if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count > maxCount)
                    {
                        Util.ConditionalDebugLog($"Changing target to {retreatTargets[0].name} hitting {retreatTargets.Count} targets");

                        maxCount = retreatTargets.Count;
                        bestChoice = retreatTargets[0];
                    }
                }

                if (bestChoice)
                {
                    return bestChoice;
                }
            }
            else
            {
                foreach (Actor oppenent in gameState.opposingActors)
                {
                    if (!invalidTargets.Contains(oppenent, abFusionMegaShot) && AIM.IsTargetInAbilityRange(ai.ActiveState.coord, oppenent.ActiveState.coord, abFusionMegaShot,
                        hasMoveAction, AIM.RangeType.Overlap, maxAPUse)
                        && GM.Inst.Grid.TryFindNearestValidSurroundingNode(oppenent.ActiveState.coord, out Vector3Int _coord, V3IStep.VoluntaryMovement, OccupySpace.Ground, ai.ActiveState.accessibleArea, 1.5f))
                    {
                        // The line is built from the tile one step back from _coord, as seen from
                        // the owner, through _coord.
                        Dir dir = Util.ToDir(_coord - ai.ActiveState.coord);
                        nodes = abFusionMegaShot.GetAreaOfEffect(Util.Minus(_coord, dir), _coord);

                        retreatTargets.Clear();
                        if (GM.Inst.Grid.GetActorsInRange(nodes, State.Active, retreatTargets, oppTeamFilter) && retreatTargets.Count > maxCount)
                        {
                            Util.ConditionalDebugLog($"Changing target to {oppenent.name} hitting {retreatTargets.Count} targets");
                            maxCount = retreatTargets.Count;
                            bestChoice = oppenent;
                        }
                    }
                }

                if (bestChoice)
                {
                    return bestChoice;
                }
            }
        }

        return null;
    }
    #endregion
    #endregion
    #region Cube
    #region Tackle
    const string TACKLE_ACTION = "Cube/Tackle";

    [GOAPAction(TACKLE_ACTION, false)]
    ActionData AttackTargetWithTackle(Actor owner, AIGameState gameState)
    {
        // Tackle aims between calc tiles; CalculateMoveAction supplies a standing tile for it once
        // the tackle is committed.
        return abTackle.GetAction(owner.CalcState.coord, targetActor.CalcState.coord);
    }
    [GOAPAction(TACKLE_ACTION, false, true)]
    void AttackWithTackleStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abTackle;

        goalAchieved = true;
    }
    [GOAPAction(TACKLE_ACTION, true)]
    bool CanAttackTargetWithTackle(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abTackle);
    }
    [GOAPAction(TACKLE_ACTION, false, false, true)]
    bool IsTackleAbilityValid(Actor owner, Actor target)
    {
        if (IsAbilityValid(abTackle, owner, target))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion
    #region Stunguard
    const string STUNGUARD_ACTION = "Cube/Stunguard";

    [GOAPAction(STUNGUARD_ACTION, false)]
    ActionData AttackTargetWithStunguard(Actor owner, AIGameState gameState)
    {
        // Aims from the owner's calc tile at the target's calc tile; IsAbilityValid lets stunguard
        // through for Friendly goals.
        return abStunguard.GetAction(owner.CalcState.coord, targetActor.CalcState.coord);
    }
    [GOAPAction(STUNGUARD_ACTION, false, true)]
    void AttackWithStunguardStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abStunguard;

        goalAchieved = true;
    }
    [GOAPAction(STUNGUARD_ACTION, true)]
    bool CanAttackTargetWithStunguard(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abStunguard);
    }
    [GOAPAction(STUNGUARD_ACTION, false, false, true)]
    bool IsStunguardAbilityValid(Actor owner, Actor target)
    {
        if (IsAbilityValid(abStunguard, owner, target))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion
    #region Pass
    const string PASS_ACTION = "Cube/Pass";

    [GOAPAction(PASS_ACTION, false)]
    ActionData AttackTargetWithPass(Actor owner, AIGameState gameState)
    {
        // Logs the receiver, then aims from the owner's calc tile at the teammate's;
        // IsAbilityValid lets the pass through for Friendly goals.
        Util.ConditionalDebugLog($"Passing cube to {targetActor}");
        return abPass.GetAction(owner.CalcState.coord, targetActor.CalcState.coord);
    }
    [GOAPAction(PASS_ACTION, false, true)]
    void AttackWithPassStateChange(Actor actor, AIGameState gameState)
    {
        activeAttackAbility = abPass;

        goalAchieved = true;
    }
    [GOAPAction(PASS_ACTION, true)]
    bool CanAttackTargetWithPass(Actor actor, AIGameState gameState)
    {
        return CanAbilityBeUsed(actor, abPass);
    }
    [GOAPAction(PASS_ACTION, false, false, true)]
    bool IsPassAbilityValid(Actor owner, Actor target)
    {
        if (IsAbilityValid(abPass, owner, target))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion
    #endregion
    #endregion
}
