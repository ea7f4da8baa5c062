using System;
using System.Collections.Generic;
using Syvebex.Common;
using NaughtyAttributes;
using RoboRyanTron.SearchableEnum;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Serialization;

//A container for Data to be assigned onto an Actor, additional functionality like UI goes here
public abstract class Ability : ScriptableObject
{
    [Header("Data")] [SerializeField] [HideInInspector] private List<StatData> statDatas = new List<StatData>();
    private          Dictionary<Stat, int> stats                        = new Dictionary<Stat, int>();

    public static readonly Dictionary<Stat, StatLookup> StatTypeLookup = new Dictionary<Stat, StatLookup>
    {
        { Stat.ApCost, StatLookup.Create(typeof(int), "AP expenditure on using this Ability") },
        { Stat.EpCost, StatLookup.Create(typeof(EnergonCost), "EP expenditure on using this Ability") },
        { Stat.ActionType, StatLookup.Create(typeof(SelectionType), "Is this an Ability an Attack? An Ultimate? etc.")},
        { Stat.TargettingMode, StatLookup.Create(typeof(TargetMode), "Free (Select any Node), ActorsOnly (Switch between legal Actor targets) or Cardinal (Aim in a straight line)")},
        { Stat.Damage, StatLookup.Create(typeof(int), "How much HP this Ability removes")},
        { Stat.ShoveStrength, StatLookup.Create(typeof(ShoveStrength), "Distance Actors will be shoved")},
        { Stat.AoERadius, StatLookup.Create(typeof(int), "How large the Area of Effect is ")},
        { Stat.AoERadiusMode, StatLookup.Create(typeof(RangeMode), "What shape the Area of Effect is")},
        { Stat.AbilityRange, StatLookup.Create(typeof(AbilityRange), "When targetting the Ability, how far can we aim")},
        { Stat.OverwatchRange, StatLookup.Create(typeof(AbilityRange), "Range of the Ability on different Actors' turn")},
        { Stat.AnimClip, StatLookup.Create(typeof(AnimClip), "Default Animation to play when firing this Ability")},
        { Stat.TargettingAnim, StatLookup.Create(typeof(TargettingAnim), "Default Animation to play when aiming this Ability")},
        { Stat.Heal, StatLookup.Create(typeof(int), "How much HP this Ability gives")},
        { Stat.ActionCamPercent, StatLookup.Create(typeof(int), "Percentage chance of the Cinematic Camera kicking in when Ability is used")},
        { Stat.EpGain, StatLookup.Create(typeof(int), "EP gained on using this Ability")},
        { Stat.StatusChance, StatLookup.Create(typeof(StatusChance), "Chance that buff/debuff will be applied by the attack")},
        { Stat.CameraShakeStrength, StatLookup.Create(typeof(CameraShakeStrength), "How vigorously the camera will shake")},
        { Stat.ProjectileSpeed, StatLookup.Create(typeof(int), "Speed of the projectile vfx")},
        { Stat.HitReaction, StatLookup.Create(typeof(HitReaction), "Reaction type of the target hit by this ability")},
        { Stat.AltHeal, StatLookup.Create(typeof(int), "How much HP this Ability gives to an alternative target")},
        { Stat.AltAnimClip, StatLookup.Create(typeof(AnimClip), "Alternative Animation to play when certain criteria are met")},
        { Stat.ShaderEffect, StatLookup.Create(typeof(ActorShaderEffect), "Shader effect to apply/remove on actors")},
        { Stat.SelfHeal, StatLookup.Create(typeof(int), "How much HP this Ability heals the caster for")},
        { Stat.ProjectileCount, StatLookup.Create(typeof(int), "Number of Projectiles to fire")},
        { Stat.ProjectileDelay, StatLookup.Create(typeof(ProjectileDelay), "Delay between projectiles")},
        { Stat.LeftLeanOverrideAnim, StatLookup.Create(typeof(AnimClip), "Override Animation when leaning left")},
        { Stat.RightLeanOverrideAnim, StatLookup.Create(typeof(AnimClip), "Override Animation when leaning right")},
        { Stat.TurbineIdleAnim, StatLookup.Create(typeof(AnimClip), "Idle Animation for a turbine attack")},
        { Stat.TurbineMainAnim, StatLookup.Create(typeof(AnimClip), "Main animation (not Throw) for a turbine attack")},
        { Stat.ExplosionTriggerDelay, StatLookup.Create(typeof(ExplosionDelay), "delay after explosion animation starts")},
    };

    /// <summary>
    /// Implementations copy data from the given ability into this one.
    /// </summary>
    public abstract void CopyAbility(Ability abil);

    //Metadata / Componentish Type stuff

    private Actor owner;
    public  Actor Owner
    {
        get => owner;
        private set
        {
            owner = value;
            // A null owner is still stored; the error is only logged.
            if (value == null)
            {
                Debug.LogError("Setting Actor to NULL");
            }
        }
    }
    public ID ID { get; private set; }

    [SerializeField] [HideInInspector] private string abilityName;
    public string AbilityName => abilityName;

    [SerializeField] [HideInInspector] private int abilityIdentifier;
    public  int AbilityIdentifier => abilityIdentifier;

    public DisplayString displayName       = new DisplayString(-1);
    public DisplayString displayDescription = new DisplayString(-1);
    public DisplayString displayNameSuffix = new DisplayString(-1);
    
    /// <summary>
    /// A suffix key of -1 means no suffix, and only the plain display name is shown.
    /// </summary>
    public string FullDisplayName =>
        displayNameSuffix.LocalisationKey == -1
            ? displayName.ToString()
            : $"{displayName} {displayNameSuffix}";

    public virtual bool ShowOnTextStack => false;

    [SerializeField] [ShowAssetPreview(64, 64)] private Sprite icon;
    public  Sprite AbilityIcon => icon;
    public void _SetIcon(Sprite sprite) => this.icon = sprite;

    [SerializeField] [ShowAssetPreview(64, 64)] private Sprite statusIcon;
    public  Sprite StatusIcon => statusIcon;
    public  virtual bool StatusIconWhenActivated => false;

    public AbilityDisplayType displayType = AbilityDisplayType.None; //hold over from demo, can't remove incase people believe they should use this over SelectionType
    /// <summary>
    /// A missing ActionType stat reads as None, so the ability counts as neither an attack nor an
    /// ultimate.
    /// </summary>
    private SelectionType SelectionType => TryGetStat(Stat.ActionType, out int type) ? (SelectionType) type : global::SelectionType.None;
    /// <summary>
    /// A missing TargettingMode stat falls back to Free targeting.
    /// </summary>
    public  TargetMode    TargetMode    => TryGetStat(Stat.TargettingMode, out int type) ? (TargetMode) type : TargetMode.Free;

    /// <summary>
    /// Subclasses extend this array to declare which stats they need.
    /// </summary>
    protected virtual Stat[] RequiredStats => new[] { Stat.ActionType, Stat.TargettingMode };

    //Gameplay Stuff  

    public int        APCost => TryGetStat(Stat.ApCost, out int cost) ? cost : 0;        //AP cost for using this Ability
    public EnergonCost EPCost  => TryGetStat(Stat.EpCost, out int cost) ? (EnergonCost) cost : EnergonCost.None; //EP cost for using this Ability

    public virtual bool IsGlobalAbility          => false; //is this ability owner independent (i.e. not belonging to a criminal syndicate) - if so, owner could be null in some code-paths
    public virtual bool OverridesIsBlockingCoord => false; //flag whether this ability overrides whether a coordinate is blocked

    public bool IsUsable { get; set; } //whether we want the player to be able to use this or not
    
    [Header("FX")]
    [SerializeField] private SoundEffect[]                                    abilitySFX = new SoundEffect[0];
    protected                Dictionary<AnimationEventType, FMODSoundAsset>? abilityAAnimSFX;
    public                   SoundEffect[]                    AbilitySFX => this.abilitySFX;

    [SerializeField, Space] private PFXData[]                       abilityPFX = new PFXData[0];
    protected                      Dictionary<VFXType, PFXData>? manualPFXData;
    public                         PFXData[]                    AbilityPFX => this.abilityPFX;

    //AoE/Range data
    protected Dictionary<Vector3Int, CoordTargetInfo>? ultimateNavRange;
    public int UltimateRangeCount => ultimateNavRange?.Count ?? 0;
    
    //Cached Data
    protected (int frame, Vector3Int coord) cachedFrameCoord  = (0, Util.NULL_V3I);
    protected Dictionary<Vector3Int, CoordTargetInfo>?              cachedFrameRange = null;

    //ID might not always be initialized (default construction, etc.), so make sure to initialize it before putting it in a dictionary
    public virtual void CheckIDIsInitialized()
    {
        //initialize non-existent Ids, and outdated IDs
        if (ID.UniqueId == 0 || ID.ResetIteration != global::ID.ResetCount)
        {
            ID = ID.Initialize();
        }
    }

    public bool CanOwnerUseAbility
    {
        get
        {
            if (!IsUsable) return false;

            // An attack or ultimate needs both the usable flag and the matching owner permission.
            // Any other selection type needs only IsUsable.
            if (IsAttack() && Owner.CanAttack) return true;
            if (IsUltimate() && Owner.CanUltimate) return true;

            return (!IsAttack() && !IsUltimate());
        }
    }

    public bool CanOwnerAffordAPCost 
    {
        get 
        {
            // An owner without an active AP attribute can never afford the ability, even when
            // APCost is 0.
            if(!Owner.TryGetAttribute(out AtAP ap, State.Active)) return false;
            
            return ap.ap >= APCost;  
        }
    }

    /// <summary>
    /// Initialization happens on both Serialized Abilities (copied onto an actor at design time) and dynamic Abilities
    ///     Specific actors can make additions for owner specific behaviours
    /// </summary>
    public virtual void Initialize(Actor owner) {

        Owner = owner;
        IsUsable = true;
        
        //SetupStats
        foreach (var data in statDatas)
        {
            // Dictionary.Add throws if statDatas holds the same stat twice, which aborts
            // Initialize before the sound and particle tables are built.
            stats.Add(data.stat, data.data);
        }

        abilityAAnimSFX = new Dictionary<AnimationEventType, FMODSoundAsset>(this.abilitySFX.Length);
        //Filter Sound Effects
        foreach (SoundEffect effect in this.abilitySFX)
        {
            // Each animation event maps to one sound; a second entry is logged and skipped, so the
            // first one listed wins.
            if (this.abilityAAnimSFX.ContainsKey(effect.eventType)) 
            {
                Debug.LogError($"Tried to add a second sound to event: {effect.eventType} can only have one (on Ability {name})", this);
                continue;
            }
                
            // Only sounds played manually, or sounds the avatar must keep hold of, go into the
            // lookup; auto-frame sounds without an avatar link are left to the frame system.
            if(!effect.useAutoFrameSystem || effect.linkToAvatar) this.abilityAAnimSFX.Add(effect.eventType, effect.sound);
        }
        
        //Filter Particle Effects
        manualPFXData = new Dictionary<VFXType, PFXData>(this.abilityPFX.Length);
        foreach (var data in this.abilityPFX)
        {
            // Auto-frame particles never enter the manual table, so they cannot collide with
            // manual trigger types.
            if (data.triggerType == VFXType.AutoFrameEvent) continue;
            // As with sounds, the first particle listed for a trigger type wins and later
            // duplicates are only logged.
            if(manualPFXData.ContainsKey(data.triggerType)) {
                Debug.LogError($"Tried to add a second particle with TriggerType: {data.triggerType} can only have one", this);
                continue;
            }
            manualPFXData.Add(data.triggerType, data);
        }
        
        //pathing data
        ultimateNavRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
        cachedFrameCoord = (0, Util.NULL_V3I);
        cachedFrameRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
        
        // Called last because formatting the description may read stats and the tables built
        // above.
        SetupDescription();
    }

    //Called on for same instance when changed in Inspector, and each time retrieved from prefab
    private void OnDestroy()
    {
        // Every reference is cleared so a destroyed asset keeps nothing alive. Any use of the
        // ability after this point will hit nulls.
        displayDescription = null;
        displayName = null;
        displayNameSuffix = null;
        owner = null;
            
        abilityAAnimSFX?.Clear();
        abilityAAnimSFX = null;
        manualPFXData?.Clear();
        manualPFXData = null;

        ultimateNavRange?.Clear();
        ultimateNavRange = null;
            
        stats?.Clear();
        stats = null;
    }

    /// <summary>
    /// Additional Data Injection call for the player after ability has been combined with in-game data
    /// </summary>
    public void SetupDescription()
    {
        // Stats are rebuilt from the serialized list each time, so a value injected into the
        // dictionary at runtime is lost when the description is set up again.
        stats.Clear();
        foreach (var data in statDatas)
        {
            stats.Add(data.stat, data.data);
        }
        SetupCustomDescription(displayDescription);
    }

    public void SetupCustomDescription(DisplayString displayString)
    {
        if (CommonUI.Inst == null)
        {
            CommonUI.LoadCommonAssetInstance();
        }
        CommonUI.Inst.ApplyCustomFormatting(this, displayString);
        OnSetupCustomDescription(displayString);
    }
    protected virtual void OnSetupCustomDescription(DisplayString displayString)
    {
    }

    //Data lookup
    public bool TryGetStat(Stat stat, out int data)
    {
        // The out value is 0 whenever the stat is absent, so callers that ignore the return value
        // read 0.
        data = 0;

        // ShoveStrength and StatusChance are stored as enum indices and resolved through
        // CommonAbility into real values, so callers get a distance or chance rather than the enum
        // value. Every other stat returns the stored int as is.
        switch (stat)
        {
            case Stat.ShoveStrength:
                if (stats.TryGetValue(stat, out int shoveEnum))
                {
                    data = CommonAbility.Inst.GetShoveDistance(shoveEnum);
                    return true;
                }
                return false;
            
            case Stat.StatusChance:
                if (stats.TryGetValue(stat, out int chanceEnum))
                {
                    data = CommonAbility.Inst.GetStatusChance(chanceEnum);
                    return true;
                }
                return false;
            
            default: return stats.TryGetValue(stat, out data);
        }
    }
    
    public bool TryGetStat<T>(Stat stat, out T data) where T : struct, IConvertible{
        // Enum-typed stats are stored as raw ints, so the generic form boxes the int and unboxes
        // it as T. This only succeeds when T is int; an enum or other struct type throws an
        // invalid cast here.
        if (TryGetStat(stat, out var rawValue))
        {
            data = (T) (object) rawValue;
            return true;
        }
        data = default;
        return false;
    }

    //Logic

    public virtual bool IsAction() => true;

    public bool IsAttack()    => this.SelectionType == global::SelectionType.Attack;
    
    public bool IsUltimate()  => this.SelectionType == global::SelectionType.Ultimate;
    
    public virtual bool IsBuff => false;

    public virtual bool IsDebuff => false;

    public virtual bool IsSelfDamaging => false;
    
    /// <summary>
    /// Called before Avatar has actually ticked turn status/buff timers
    /// </summary>
    public virtual void OnTurnStart(Team team)
    {
    }

    public virtual void OnTurnComplete(Team team)
    {
    }

    public virtual void OnActionEnd(ActionData action)
    {
    }

    public virtual void OnActionCalculationStart()
    {
    }

    public virtual void OnOwnerAddedToGrid(State state)
    {
    }
    public virtual void OnOwnerRemovedFromGrid(State state)
    {
    }

    /// <summary>
    /// Same catch-all as OnOwnerRemovedFromGrid but for circumstances where no state is passed (e.g. hacked an enemy vehicle)
    /// </summary>
    public virtual void OnAbilityAdded() { }
    public virtual void OnAbilityRemoved() { }

    public virtual void OnOwnerSelected()
    {
    }
    
    public virtual void OnUpdateUI()
    {
    }

    //determines whether pathfinding away from coord should be overridden, and if so, whether it should be allowed or disallowed, and what the nextPathNode should be
    public virtual bool OverridePath(Vector3Int coord, Navigation.PathNode prevPathNode, List<Navigation.PathNode> openNodes, out Navigation.PathNode nextPathNode, OccupySpace occupyingSpace, State actorContextState, V3IStep moveContext, Actor ignoreActor)
    {
        //does not support alternative paths or perfom path finding, and will not block further checks
        nextPathNode = null;
        return false;
    }

    //determines whether occupation space (vehicle or ground) should be overridden on an actor
    public virtual bool OnGetMoveSpace(ref OccupySpace space)
    {
        return false;
    }

    //determines whether idle animation should be overridden on an actor
    public virtual bool OnGetIdleAnim(ref AnimClip targetIdle)
    {
        return false;
    }

    //determines whether this ability blocks normal fire on this actor (objectives only)
    public virtual bool OnGetBlocksFire(Team team)
    {
        return false;
    }

    //determines whether this ability causes overlap checks to fail against this actor
    public virtual bool OnGetBlocksOverlap(Team team)
    {
        return false;
    }

    //determines whether the Ability creates a coord that provides cover against enemy fire against any team
    public virtual bool OnGetProvideCover(Team team)
    {
        return false;
    }

    //Check whether a given coordinate is providing cover
    public virtual bool OnCheckCoordForCover(Vector3Int startPos, Vector3Int targetPos, State stateContext, Team teamInCover)
    {
        return false;
    }
    
    //if the ability creates one or more cover square, does the actor bearing the ability get to use them too
    public virtual bool OnGetCanTakeCover()
    {
        return false;
    }
    
    public virtual bool OnGetBlocksVaulting()
    {
        return false;
    }

    public virtual void OnRemovedFromGlobal()
    {
    }

    //AI 
    public virtual bool CanDefeatEnemyActor(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;
        return false;
    }

    public virtual bool CanHealCommander(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;
        return false;
    }
    public virtual bool CanHealNamedGrunt(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;
        return false;
    }

    public virtual bool CanHitMultipleEnemyActors(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;
        return false;
    }

    public virtual bool CanHealMultipleAllyActors(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;
        return false;
    }
    
    public virtual bool CanCaptureFlag(AIBehaviour behaviour, out Vector3Int targetCoord)
    {
        targetCoord = Util.NULL_V3I;
        return false;
    }

    //determines whether target passes specific boolean conditions to be able to be selected as the target of this ability
    public virtual bool CanTargetActor(Actor target, State state, int apLimit = 3 /*default cutoff used in all but turbine logic*/)
    {
        return true;
    }

    //how does this ability interact between steps and with respect to weapon behaviour
    public virtual bool PreActionStep(ActionData action, ActionStep step)
    {
        return true;
    }

    public virtual bool PostActionStep(ActionData action, ActionStep step)
    {
        return true;
    }

    public virtual void PostPathAdded(ActionData action, ActionStep step) {
        //called after new path data is appended that would be used by this ability - say the shove coords or probe coords have been added to danger coords for example
    }
    
    //ui stuff

    public virtual bool CanDamageCoord(Vector3Int coord, Actor target)
    {
        return false;
    }

    public virtual bool IsBlockingCoord(Vector3Int coord, Actor actor, V3IStep moveContext)
    {
        return false;
    }

    private Dictionary<Vector3Int, CoordTargetInfo> emptyDictionary = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    public virtual Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
    {
        // The same shared instance is returned to every caller, so callers must never add to it.
        return emptyDictionary;//never need to access this, but reduces null checking
    }
    
    public virtual Dictionary<Vector3Int, CoordTargetInfo> GetOverwatchRange(Vector3Int sourceCoord)
    {
        return emptyDictionary;
    }

    public virtual Dictionary<Vector3Int, CoordTargetInfo> GetAreaOfEffect(Vector3Int unitCoord, Vector3Int targetCoord)
    {
        return emptyDictionary;
    }

    //no guarantee that coord is valid within range or targetting, etc.
    public virtual ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        // The action is built for whatever coordinates are passed in; range and targeting are not
        // checked here.
        var action = ActionData.Create(Owner, sourceCoord, targetCoord);
        action.LogString = LogString();
        return action;
    }
    
    public virtual void CalculateNavigationRange(Vector3Int sourceCoord)
    {
        //only really valid for Ultimates at the moment - should be called when selecting an ability or when drawing the UI for an ability
        if (TryGetStat(Stat.AbilityRange, out int rng) && rng >= 6)
        {
            var rngData = CommonAbility.Inst.GetRangeData(rng);
            // The null-forgiving operator assumes Initialize has already run; calling this before
            // then throws.
            ultimateNavRange!.Clear();
            Navigation.CalculateNavigationArea(sourceCoord, ultimateNavRange!, rngData.distance, Owner.GetMoveSpace(State.Active), State.Active, V3IStep.Vehicle, Owner, Owner);
            
            //find out if there's an enemy actor around the final edge of our navigateable range, 
            //     and if that's the case, we want to expand our range by one step so the player can ram into the enemy for a few extra squares
            List<(Vector3Int coord, CoordTargetInfo newTarget)> rammingTargets = new List<(Vector3Int coord, CoordTargetInfo newTarget)>();
            foreach (var entry in ultimateNavRange)
            {
                if(!GM.Inst.Grid.TryGetNodeAtCoord(entry.Key, out var startNode)) continue;
                // An edge node whose weight plus one would pass the range distance cannot be
                // extended. For example, with distance 5 a node at weight 4 is kept, since 4+1 is
                // not more than 5, while a node at weight 5 is skipped.
                if(entry.Value.weight + 1 > rngData.distance) continue; //don't consider points that are going to be outside our range eventually

                foreach (var node in startNode.Neighbours)
                {
                    var actors = node.GetActors(State.Active); //includes drones (ignore), vehicles (which have been considered for range), flags (ignore), and grunts (which are blockers)
                    if (actors.Count > 0)
                    {
                        foreach (var occupant in actors)
                        {
                            // Only non-friendly Transformers-team actors add a ramming cell, one
                            // step past the reachable node.
                            if (Util.Is(occupant.Team, Team.Transformers) && !Util.IsFriend(occupant.Team, Owner.Team))
                            {
                                // The same neighbour can be added once for each qualifying
                                // occupant and once for each reachable node next to it. The merge
                                // below keeps the lowest weight among them.
                                rammingTargets.Add((node.Coord, new CoordTargetInfo(entry.Value.weight + 1, false)));
                            }
                        }
                    }
                }
            }

            //include target cells which our path to the destination won't travel through normally
            foreach (var (coord, newTarget) in rammingTargets)
            {
                if (ultimateNavRange.TryGetValue(coord, out var currentTarget))
                {
                    // An existing entry is only replaced when the new path is cheaper.
                    if(currentTarget.weight > newTarget.weight) ultimateNavRange[coord] = newTarget;
                }
                else ultimateNavRange.Add(coord, newTarget);
            }
        }
        else
        {
            Debug.LogError($"{name} Tried to calculate navigation area for none ultimate range!", this);
        }
    }
    
    public virtual void StopPFX() { }

    /// <summary>
    /// Throws if Owner is null, which can happen for global abilities.
    /// </summary>
    public string LogString() => $"{Owner.name} performing {abilityName}";

    public virtual string GetLogString() => $"ABILITY: {this}\r\n\t- Owner: {((object) Owner).ToString()}";

    [Serializable] public struct StatData { public Stat              stat;    public int data; }
    [Serializable] public struct SoundEffect
    {
        [Tooltip("If true, wait for the target Actor to hit a certain frame and play automatically")]
        public bool                    useAutoFrameSystem;
        
        [FormerlySerializedAs("targetType"), Tooltip("If using AutoFrame, the Actor to play the SFX on")]
        public TargetType              targetActor;
        [Tooltip("If using AutoFrame, the Anim clip to play the SFX on (will play on any clip if set to None)")]
        [SearchableEnum] public         AnimClip              targetClip;

        public AnimationEventType      eventType;

        public FMODSoundAsset sound;
        
        [Tooltip("Set to true if there are parameters that need to get set on this sound while it's playing, or more generally if the avatar needs to have access to it")]
        public bool linkToAvatar;

        public bool triggeredByTransformAnim;
        
        /// <summary>
        /// Equality compares only the event type and the sound's event GUID; all other fields are
        /// ignored. Equals overrides without a matching GetHashCode, so equal values can hash
        /// differently in hashed collections.
        /// </summary>
        public static bool operator ==(SoundEffect lhs, SoundEffect rhs) => lhs.eventType == rhs.eventType && lhs.sound.EventGuid == rhs.sound.EventGuid;
        public static bool operator !=(SoundEffect lhs, SoundEffect rhs) => lhs.eventType != rhs.eventType || lhs.sound.EventGuid != rhs.sound.EventGuid;

        public override bool Equals(object obj) => obj != null && obj.GetType() == typeof(SoundEffect) && (SoundEffect) obj == this;
    }

    public enum AltParticleRule
    {   
        None,
        Diagonal,
        Friendly,
        
        /// <summary>
        /// MAX marks the count of rules and is not a real rule.
        /// </summary>
        MAX
    }
    
    [Serializable]
    public struct PFXData : IEquatable<PFXData>
    {
        public VFXType               triggerType;
        [SearchableEnum] public ParticleType          particleType;
        public Avatar.AnchorPoint anchorPoint;
        public AnimationEventType eventType;
        [FormerlySerializedAs("targetType")] 
        public TargetType         targetActor;
        
        [SearchableEnum] public ParticleType altParticleType;
        public AltParticleRule altParticleRule;
        
        [Tooltip("In seconds")]
        public float postEventDelay;
        [Tooltip("In seconds")]
        public float altPostEventDelay;
        [Tooltip("IN SECONDS!")]
        public float loopDuration;
        public float fadeOutTime;
        public bool  attachToAnchor;

        /// <summary>
        /// The total is the start delay plus the loop time. For example, a postEventDelay of 0.5
        /// with a loopDuration of 2 gives 2.5 seconds.
        /// </summary>
        public float TotalDuration    => postEventDelay + loopDuration;
        public float TotalAltDuration    => altPostEventDelay + loopDuration;

        /// <summary>
        /// Equality uses only the trigger type and particle type.
        /// </summary>
        public bool Equals(PFXData obj) => triggerType == obj.triggerType && particleType == obj.particleType;

        public bool TryPlay(Vector3 position, out ParticlePrefab particle, bool dontLoop = false, float overrideDuration = -1.0f, bool useAlt = false)
        {
            // Only the main particle type is checked, so a call with useAlt set does nothing when
            // the main type is unset, even if an alternate type exists.
            if (particleType == default)
            {
                particle = null;
                return false;
            }

            var type = useAlt ? altParticleType : particleType;
            
            particle = PSM.Inst.PlayAt(type, position, true, useAlt? altPostEventDelay : postEventDelay);
            if (particle == null)
            {
                Debug.LogError($"failed to play particle of type {particleType}");
                return false;
            }

            if (particle.loop && !dontLoop)
            {
                float duration = useAlt ? TotalAltDuration : TotalDuration;
                // A non-negative overrideDuration replaces the computed duration; the default of
                // -1 keeps it.
                PSM.Inst.TryAddParticleToLiveLoopingUpdate(particle, overrideDuration >= 0.0f ? overrideDuration : duration);
            }

            return true;
        }

        public bool TryPlay(Actor actor, out ParticlePrefab particle, bool dontLoop = false)
        {
            return TryPlay(actor, out particle, Vector3X.zero, false, dontLoop);
        }

        public bool TryPlay(Actor actor, out ParticlePrefab particle, Transform overrideXform)
        {
            return TryPlay(actor, out particle, Vector3X.zero, false, false, overrideXform);
        }

        public bool TryPlay(Actor actor, out ParticlePrefab particle, Vector3 posOffset, bool offsetIsBackup = false, bool dontLoop = false, Transform overrideXform = null, bool useAlt = false)
        {
            // With useAlt set the call returns early only when both types are unset. Otherwise it
            // goes ahead with the alternate type, which may itself be unset.
            if (particleType == default && (!useAlt || useAlt && altParticleType == default))
            {
                particle = null;
                return false;
            }
            
            bool anchorValid = actor.Avatar.TryGetAnchorPoint(anchorPoint, out Transform xform);
            // An override transform counts as a valid anchor even when the avatar has no such
            // anchor point.
            if (overrideXform)
            {
                xform = overrideXform;
                anchorValid = true;
            }
                

            var type = useAlt ? altParticleType : particleType;
            if (attachToAnchor)
            {
                // For attached particles the offset is used either when the anchor is valid and
                // the offset is not a backup, or when the anchor is missing and the offset is a
                // backup. In every other case it is dropped.
                if ((!anchorValid && !offsetIsBackup) || (anchorValid && offsetIsBackup))
                {
                    posOffset = Vector3X.zero;
                }

                if (xform != null && !xform.gameObject.activeInHierarchy)
                {
                    Debug.LogError($"{xform.name} is inactive but we're trying to play PFX {type} under it",
                        xform.gameObject);
                }
                
                particle = PSM.Inst.Play(type, posOffset, Quaternion.identity, Vector3X.one, xform, false, useAlt? altPostEventDelay : postEventDelay);
                if (particle == null)
                {
                    Debug.LogError($"failed to play particle of type {particleType}");
                    return false;
                }
            }
            else
            {
                //Should only get triggered by an Actor from trigger
                //postEventDelay delt with in ParticleController
                Vector3 pos = xform.position;
                if (!anchorValid && offsetIsBackup)
                {
                    // With no anchor, a backup offset is used as the world position itself.
                    pos = posOffset;
                }
                else if (anchorValid && !offsetIsBackup)
                {
                    pos += posOffset;
                }
                
                particle = PSM.Inst.PlayAt(type, pos, true, useAlt ? altPostEventDelay : postEventDelay);
                if (particle == null)
                {
                    Debug.LogError($"failed to play particle of type {particleType}");
                    return false;
                }
                
                // The particle is rotated to the anchor's facing only when an anchor or override
                // transform exists.
                if (anchorValid) particle.transform.rotation = Quaternion.LookRotation(xform.forward, xform.up);
            }

            if (particle.loop && !dontLoop)
            {
                float duration = useAlt ? TotalAltDuration : TotalDuration;
                // Unlike the position overload, this overload always uses the computed duration
                // and never takes an override.
                PSM.Inst.TryAddParticleToLiveLoopingUpdate(particle, duration);
            }
            
            return true;
        }
    }

    [Serializable]
    public struct RangeData
    {
        public int       distance;
        public RangeMode mode;
    }

    public struct StatLookup
    {
        public Type type;
        public string tooltip;

        public static StatLookup Create(Type type, string tooltip) => new StatLookup { type = type, tooltip = tooltip };
    }
    
    //if you add, remove or change the order of values in this Enum, you need to update the serialised data in the Unity project to match
    public enum Stat
    {
        ApCost,                         //int
        EpCost,                         //EnergonCost (int)
        ActionType,                     //SelectionType (int)
        TargettingMode,                 //TargetMode (int)
        Damage,                         //int
        AoERadius,                      //int
        ShoveStrength,                  //ShoveStrength (int)
        AbilityRange,                   //AbilityRange
        AoERadiusMode,                  //RangeMode (int)
        OverwatchRange,                 //AbilityRange
        AnimClip,                       //AnimClip
        TargettingAnim,                 //TargettingAnim
        Heal,                           //int
        ActionCamPercent,               //int in range [0-100%]
        EpGain,                         //EP (int)
        StatusChance,                   //StatusChance (int)
        CameraShakeStrength,            //CameraShakeStrength (int)
        ProjectileSpeed,                //int
        HitReaction,                    //HitReaction
        AltHeal,                        //int
        AltAnimClip,                    //AnimClip;
        ShaderEffect,                   //ActorShaderEffect (int)
        SelfHeal,                       //int
        ProjectileCount,                //int
        ProjectileDelay,                //ProjectileDelay
        LeftLeanOverrideAnim,           //AnimClip
        RightLeanOverrideAnim,          //AnimClip
        TurbineIdleAnim,                //AnimClip
        TurbineMainAnim,                //AnimClip
        ExplosionTriggerDelay,          //ExplosionDelay
        
        /// <summary>
        /// MAX marks the count of stats and is not a real stat.
        /// </summary>
        MAX
    }
}
