/*
 * Animates a two-form grid avatar, a bot body and an alternate vehicle body, each with its own
 * AnimationController and AnimationSet; the private form field decides which pair
 * CurrentController and CurrentAnimationSet return. OnLevelStart creates the controllers, renderer
 * caches, the shared transition table, IK tweens and event callbacks, so every other member
 * depends on it having run. Movement requests go through MoveOverGridRoutine, which picks a run,
 * drive, fly or shove coroutine; these move Owner.transform node by node or along Bezier segments
 * held in the shared ctd, write the intended facing into rotationWS and call onEnteredNodeCallback
 * as nodes are reached. LateUpdate ticks the active animators and IK weights, then copies
 * rotationWS onto both form roots unless root motion is playing. TryAnimateToForm switches form at
 * once and plays the transform clips, while SetActiveGOsForFormRoutine later settles which form's
 * objects stay on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Syvebex.Common;
using RoboRyanTron.SearchableEnum;
using FMODUnity;
using FMOD.Studio;
using RootMotion.FinalIK;

public class TransformerAvatar : Avatar
{
    #region FIELDS
    /// <summary>
    /// Hands the serialized value to the base Avatar; ShoveOverGridBot also uses the same value as
    /// the move duration of every node it slides over.
    /// </summary>
    public override float ShoveTimePerNode { get { return shoveTimePerNode; } }
    [SerializeField]
    private float shoveTimePerNode = 0.25f;
    /// <summary>
    /// Seconds per unit of curve length for the vehicle form: the drive and fly routines multiply
    /// it by a segment's approximate Bezier length to get its traversal time, and divide clip
    /// lengths by it to get clip speeds.
    /// </summary>
    [SerializeField]
    private float altMovementTimePerTile = 0.25f;
    /// <summary>
    /// Relative turn of each step of the latest path, rebuilt at the start of every
    /// MoveOverGridRoutine call and handed to the run, drive and fly routines for IsPatternComingUp
    /// checks. Created with room for 32 entries.
    /// </summary>
    private List<Dir> lastCalculatedPathDirs = new List<Dir>(32);

    /// <summary>
    /// Root objects of the two bodies; each carries the Animator its controller is built from in
    /// OnLevelStart, and outside a transform only the one matching form is left active by
    /// SetActiveGOsForForm.
    /// </summary>
    public GameObject botForm;
    public GameObject altForm;

    /// <summary>
    /// Every renderer under each form, inactive ones included; transforms toggle these to show one
    /// body or both.
    /// </summary>
    private Renderer[] botMRs;
    /// <summary>
    /// Subset of the bot renderers that carry an AffectedBySkinChange component; UpdateSkin assigns
    /// skin materials to these only, and OnDestroy destroys the materials they return.
    /// </summary>
    private Renderer[] botMRsForSkins;
    private Renderer[] altMRs;
    private Renderer[] altMRsForSkins;
    /// <summary>
    /// Every renderer under this avatar, gathered in OnLevelStart; OnAddedToGrid scans it for
    /// hologram-capable materials and HologramRoutine reads its bounds to find the sweep's top
    /// height.
    /// </summary>
    private Renderer[] renderers;

    private const float HOLOGRAM_PARTICLE_TIMEOUT = 5.0f;

    /// <summary>
    /// Queue of special clips for RunOverGridBot; entry 0 plays instead of the run loop, and it is
    /// removed once the nodes assigned to it are used up.
    /// </summary>
    private List<QueuedAnimationData> queuedClips = new List<QueuedAnimationData>(4);
    /// <summary>
    /// Material instances whose shader is the core actor or silhouette shader. SetMaterialFloats
    /// writes only to these, so shader effects and hologram values do nothing until OnAddedToGrid
    /// fills the list.
    /// </summary>
    private List<Material> materials = new List<Material>();

    /// <summary>
    /// Downed loop the bot idles in while dead. ShoveOverGridBot and DamagedRoutine overwrite it,
    /// and ResurrectRoutine uses it to pick the matching resurrect clip before resetting it to the
    /// front loop.
    /// </summary>
    private AnimClip deathAnim = AnimClip.Death_Front_Loop;
    [SerializeField]
    private bool rootMotionAroundCorners;
    [SerializeField]
    private int maxVFXTriggers = 1;

    /// <summary>
    /// Controller layer indices. The bot controller gets both layers in OnLevelStart while the alt
    /// controller gets only Main; RefreshIdle and TryExitCover fade out layer 1 before changing
    /// idle.
    /// </summary>
    public enum AnimLayer
    {
        Main = 0,
        AdditiveLayerOne = 1,
        MAX
    }

    /// <summary>
    /// Which body is current. Only TryAnimateToForm and SetForm change the form field, and IsBot,
    /// IsAlt, CurrentController and CurrentAnimationSet all branch on it.
    /// </summary>
    public enum Form
    {
        Bot,
        Vehicle,
        MAX
    }
    /// <summary>
    /// Starts at its default value, Bot, which is why OnLevelStart can register the idle callback
    /// on CurrentController and expect the bot controller.
    /// </summary>
    private Form form;

    /// <summary>
    /// Set by UpdateNodeState from whether the node gives cover.
    /// </summary>
    public enum IdleState
    {
        Default,
        Cover,
        MAX
    }
    [HideInInspector]
    public IdleState idleState;

    /// <summary>
    /// Set by PrecalculateAnimationData: Left or Right when the action points within 45 degrees of
    /// a covered side, otherwise Mid.
    /// </summary>
    public enum LeanDir
    {
        Left,
        Mid,
        Right,
        MAX
    }
    [HideInInspector]
    public LeanDir leanDir;

    /// <summary>
    /// Grid coordinate set by SetAimTarget and read by RefreshIdle's targeting branches and
    /// AimAtTargetRoutine, which notices changes to it every frame and turns when it moves.
    /// </summary>
    private Vector3Int aimTarget = Vector3Int.zero;
    /// <summary>
    /// Intended world facing. Routines write it and LateUpdate copies it onto both form roots and
    /// the trajectory anchor, so writing a form's rotation directly is overwritten next frame
    /// unless IsPlayingRootMotion is set.
    /// </summary>
    private Quaternion rotationWS;
    /// <summary>
    /// Built in OnLevelStart from each form's Animator; null before that, which SetTimeScale guards
    /// against.
    /// </summary>
    private AnimationController botController;
    private AnimationController altController;
    [SerializeField]
    private AnimationSet botAnimationSet;
    [SerializeField]
    private AnimationSet altAnimationSet;

    #endregion

    #region ROUTINES
    /// <summary>
    /// Each Routine field runs one coroutine for one kind of action, so methods can test IsRunning,
    /// stop it, or hand out its wait.
    /// </summary>
    private Routine aimAtTargetRoutine = new Routine();
    private Routine runOffGridRoutine = new Routine();
    /// <summary>
    /// Maps a path index to the ground actor standing on that node; RunOverGridBot fills it before
    /// the run so those nodes play a vault clip, and holds one actor per node index.
    /// </summary>
    private Dictionary<int, Actor> vaultingActors = new Dictionary<int, Actor>(16);
    private Routine moveFromNodeToNodeRoutine = new Routine();
    private Routine rootMotionAnimationRoutine = new Routine();
    private Routine turnToFaceCoordRoutine = new Routine();
    private Routine transformToJetRoutine = new Routine();
    private Routine setActiveGOsForFormRoutine = new Routine();
    private Routine hologramRoutine = new Routine();
    private Routine resurrectRoutine = new Routine();
    private Routine damagedRoutine = new Routine();

    #endregion

    #region IK

    /// <summary>
    /// Built in OnLevelStart and registered on the current controller. Every movement routine
    /// removes it before moving and adds it back afterwards, so incidental idles never interrupt
    /// movement clips.
    /// </summary>
    private System.Action<AnimationEventType> idleLoopedCallback;

    [Header("IK")]

    #region AIM_AND_LOOK_FIELDS
    [SerializeField]
    private AimIK lookAtIK;
    /// <summary>
    /// Tween driving SetLookAtWeight; LateUpdate advances it every frame, and StartIK or StopIK set
    /// its target weight and fade time.
    /// </summary>
    private AnimValue<float> lookAtAnimValue;

    [SerializeField]
    private AimIK rightArmAimIK;

    [SerializeField]
    private AimIK leftArmAimIK;

    /// <summary>
    /// Tween driving SetAimAtWeight for both arm solvers at once.
    /// </summary>
    private AnimValue<float> aimAtAnimValue;


    #endregion
    #endregion

    /// <summary>
    /// Particle type exposed to the base class through LandingVFXType.
    /// </summary>
    [Header("FX")]
    #region FX

    [SerializeField, SearchableEnum]
    private ParticleType landingPFX = ParticleType.None;

    /// <summary>
    /// transformCallback spawns this type at the exhaust anchors on even trigger counts and
    /// exhaustTrailPFX on odd ones; leaving it at None turns off exhaust spawning altogether.
    /// </summary>
    [SerializeField, SearchableEnum]
    private ParticleType exhaustPFX = ParticleType.None;

    [SerializeField, SearchableEnum]
    private ParticleType exhaustTrailPFX = ParticleType.None;

    /// <summary>
    /// Dissolve particle spawned by HologramRoutine; OnAddedToGrid and OnDestroy hide it if one is
    /// still around.
    /// </summary>
    private ParticlePrefab hologramParticle;
    /// <summary>
    /// The one aura currently shown; PlayAuraEffect replaces it only when a different particle type
    /// is requested.
    /// </summary>
    private ParticlePrefab activeAuraPS;
    /// <summary>
    /// Latest exhaust particles per side; the next VFXTrigger stops them before spawning new ones,
    /// and a transform that does not start from the bot removes them.
    /// </summary>
    private ParticlePrefab leftExhaustPP;
    private ParticlePrefab rightExhaustPP;
    /// <summary>
    /// VFXTrigger events handled in the current transform. Even counts spawn exhaustPFX and odd
    /// counts exhaustTrailPFX; it resets when it reaches maxVFXTriggers or when a transform starts
    /// from the vehicle.
    /// </summary>
    private int xformVFXTriggerCount = 0;
    /// <summary>
    /// Exhaust callback built in OnLevelStart and registered only while a transform out of the bot
    /// form is playing.
    /// </summary>
    private System.Action<AnimationEventType> transformCallback;

    #endregion

    #region SFX
    [SerializeField]
    private FMODSoundAsset transformSFX;
    /// <summary>
    /// Created once in OnLevelStart, and only when transformSFX is valid. TryAnimateToForm starts
    /// it when leaving the bot and sets its TransformOut parameter on the way back.
    /// </summary>
    private EventInstance transformSFXInstance;

    /// <summary>
    /// Guids of the last per-clip transform sounds linked through GM.Inst.SM; StopSounds,
    /// SetSoundVolume and SetForm look the instances up again by these keys.
    /// </summary>
    private System.Guid customTransformFromSFXGuid;
    private System.Guid customTransformToSFXGuid;
    #endregion

    #region MISC
    /// <summary>
    /// Cover state for the owner's current or destination node, rewritten by CheckCoverStatus and
    /// cleared by TryExitCover. It is a struct, so CoverData hands out a copy and changes must go
    /// through this field.
    /// </summary>
    private CoverAnimData coverAnimData;

    /// <summary>
    /// Looked up by name in OnLevelStart; only materials using one of these two shaders are cached
    /// for hologram and shader-effect writes.
    /// </summary>
    private Shader coreActorShader;
    private Shader actorSilhouetteShader;

    /// <summary>
    /// Reused buffers: IsCoverProtecting fills enemies after clearing it, and
    /// TryGetNearestTeamCoord passes oppActors to the grid query.
    /// </summary>
    private List<Actor> enemies = new List<Actor>();
    private List<Actor> oppActors = new List<Actor>();

    /// <summary>
    /// Static, so the first avatar to run OnLevelStart fills it and every avatar shares it. Maps an
    /// ordered (from idle, to idle) pair to the clip queued between them.
    /// </summary>
    private static Dictionary<TransitionKey, AnimClip> transitionAnims;

    /// <summary>
    /// One curve-traversal state reused for every segment of the drive and fly routines; it is only
    /// set up when Owner exists at level start.
    /// </summary>
    private CTD ctd;
    private Routine attackRoutine = new Routine();
    #endregion

    /// <summary>
    /// Derived from rotationWS rather than the transform, so it gives the intended facing even
    /// mid-turn, before LateUpdate applies it.
    /// </summary>
    public override Vector3 Forward { get { return rotationWS * Vector3.forward; } }

    #region PROPERTIES
    public bool IsBot
    {
        get { return form == Form.Bot; }
    }

    public bool IsAlt
    {
        // True for every form other than Bot, the vehicle included.
        get { return form != Form.Bot; }
    }

    /// <summary>
    /// True while SetActiveGOsForFormRoutine is still waiting to settle the form objects after
    /// TryAnimateToForm; the movement routines poll it before going on.
    /// </summary>
    public bool IsAnimatingTransform
    {
        get { return setActiveGOsForFormRoutine.IsRunning; }
    }
    #endregion

    #region ABSTRACT_AVATAR_IMPLEMENTATIONS

    /// <summary>
    /// Clears both the transform and rotationWS; clearing only the transform would be undone by the
    /// next LateUpdate.
    /// </summary>
    public void ResetRotation()
    {
        transform.rotation = Quaternion.identity;
        rotationWS = Quaternion.identity;
    }

    public AnimationSet _BotAnimationSet { get { return botAnimationSet; } }
    public AnimationSet _AltAnimationSet { get { return altAnimationSet; } }

    #endregion

    #region HELPER_PROPERTIES

    /// <summary>
    /// Treats the lower foot as planted: true when the left foot is at or below the right one, and
    /// also true whenever either foot anchor is missing, which makes IsRightFootPlanted false in
    /// that case.
    /// </summary>
    private bool IsLeftFootPlanted
    {
        get
        {
            Transform leftFoot;
            bool usingLeftFoot = TryGetAnchorPoint(Avatar.AnchorPoint.LeftFoot, out leftFoot);
            Transform rightFoot;
            bool usingRightFoot = TryGetAnchorPoint(Avatar.AnchorPoint.RightFoot, out rightFoot);

            return !(usingLeftFoot && usingRightFoot) || leftFoot.position.y <= rightFoot.position.y;
        }
    }

    private bool IsRightFootPlanted { get { return !IsLeftFootPlanted; } }

    public CoverAnimData CoverData { get { return coverAnimData; } }

    public override ParticleType LandingVFXType
    {
        get { return landingPFX; }
    }

    #endregion

    #region OVERRIDES

    /// <summary>
    /// Passes the base time scale on to both controllers; either may still be null before
    /// OnLevelStart, hence the checks.
    /// </summary>
    protected override void SetTimeScale()
    {
        base.SetTimeScale();
        if (botController != null)
        {
            botController.TimeScale = TimeScale;
        }
        if (altController != null)
        {
            altController.TimeScale = TimeScale;
        }
    }

    /// <summary>
    /// Bot controller for Form.Bot; every other form value gets the alt controller.
    /// </summary>
    protected override AnimationController CurrentController
    {
        get
        {
            if (form == Form.Bot)
            {
                return botController;
            }
            else
            {
                return altController;
            }
        }
    }

    protected override AnimationSet CurrentAnimationSet
    {
        get
        {
            if (form == Form.Bot)
            {
                return botAnimationSet;
            }
            else
            {
                return altAnimationSet;
            }
        }
    }


    /// <summary>
    /// Works on the named form's controller regardless of the current form, passing 0 as the second
    /// argument; Form.MAX does nothing.
    /// </summary>
    public void RemoveCallbackFromController(Form form, System.Action<AnimationEventType> callback)
    {
        if (form == Form.Bot)
        {
            botController.RemoveEventCallback(callback, 0);
        }
        else if (form == Form.Vehicle)
        {
            altController.RemoveEventCallback(callback, 0);
        }
    }

    public void AddCallbackToController(Form form, System.Action<AnimationEventType> callback)
    {
        if (form == Form.Bot)
        {
            botController.AddEventCallback(callback, 0);
        }
        else if (form == Form.Vehicle)
        {
            altController.AddEventCallback(callback, 0);
        }
    }

    public override void SetAimTarget(Vector3Int target)
    {
        aimTarget = target;
    }

    /// <summary>
    /// Runs each time the actor is added to the grid. Any hologram fade is stopped and the skin
    /// reapplied, then the material cache is rebuilt so it holds the instances now on the renderers
    /// after UpdateSkin assigned new arrays.
    /// </summary>
    public override void OnAddedToGrid(State state)
    {
        base.OnAddedToGrid(state);

        //Reset hologram stuff
        if (hologramRoutine != null && hologramRoutine.IsRunning)
        {
            hologramRoutine.Stop();
        }
        if (hologramParticle != null)
        {
            hologramParticle.gameObject.SetActive(false);
        }
        UpdateSkin();

        materials.Clear();
        // Walks sharedMaterials only to test shaders, then takes the instanced material at the
        // same index j, so only matching slots are cached.
        for (int i = 0; i < renderers.Length; ++i)
        {
            for (int j = 0; j < renderers[i].sharedMaterials.Length; ++j)
            {
                Material sharedMat = renderers[i].sharedMaterials[j];
                if (sharedMat != null)
                {
                    if (sharedMat.shader == coreActorShader || sharedMat.shader == actorSilhouetteShader)
                    {
                        //Note that getting .materials makes an instance, better to cache once on level start than frequently
                        materials.Add(renderers[i].materials[j]);
                    }
                }
            }
        }

        // Puts the hologram value of every freshly cached material at the same starting value,
        // whatever fade ran before.
        SetMaterialFloats(ShaderPID._HologramTime, 100.0f);

        // Only for the Active state: faces the nearest non-friendly actor, or the cover coordinate
        // when there is no foe and the owner is in cover, snapping there with a zero-time LookAt.
        if (state == State.Active)
        {
            //Look at closest foe, or the cover node facing towards an opponent if in cover
            Vector3Int toLookAt = Util.NULL_V3I;
            // Without a team attribute no foe is searched, and only the cover fallback can apply.
            if (Owner.TryGetAttribute(out AtTeam team, State.Active))
            {
                float closestImpactedActor = float.MaxValue;
                foreach (Actor a in GM.Inst.Grid.GetActors(state))
                {
                    if (a.TryGetAttribute(out AtTeam teamA, State.Active) && !Util.IsFriend(team.team, teamA.team))
                    {
                        // Compares squared grid distances; e.g. foes at offsets (2,0,0) and
                        // (0,0,3) give 4 and 9, so the first is chosen. Ties keep the earlier
                        // actor because the test is strict.
                        float distance = (Owner.ActiveState.coord - a.ActiveState.coord).sqrMagnitude;
                        if (distance < closestImpactedActor)
                        {
                            closestImpactedActor = distance;
                            toLookAt = a.ActiveState.coord;
                        }
                    }
                }
            }
            if (toLookAt == Util.NULL_V3I && Owner.InAnyCover(state))
            {
                CheckCoverStatus(Owner.ActiveState.coord);
                toLookAt = coverAnimData.coverCoord;
            }

            if (toLookAt != Util.NULL_V3I)
            {
                LookAt(toLookAt, 0);
            }
        }
    }

    /// <summary>
    /// Sets the Avatar to be using the skin the Owner Actor specifies
    /// </summary>
    public void UpdateSkin()
    {
        //Skins only setup for Actors right now, no use retrieving for avatars that have any number of Actors
        if (Owner.TryGetAttribute(out AtNamedBot actorName, State.Active))
        {
            // Skins apply only when the owner has a named-bot attribute and skin data exists for
            // that name; otherwise the renderers keep their materials.
            if (CommonBase<CommonProgressionData>.Inst.TryGetSkinDataForActor(actorName.BotName, out SkinData skinData))
            {
                // The saved selection is clamped below at 0, so a stored -1 picks skin 0.
                int selectedSkinIdx = Mathf.Max(0, SLM.SaveDataGame.GetSelectedSkin(actorName.BotName));
                SkinData.SkinMaterialData skinMtlData = skinData.skins[selectedSkinIdx];

                // Each form's array is the skin's materials plus the outline material in the last
                // slot; e.g. two bot materials give three entries with the outline at index 2. The
                // same array goes to every skinnable renderer of that form.
                Material[] botMtls = new Material[skinMtlData.botMaterials.Length + 1];
                for (int i = 0; i < skinMtlData.botMaterials.Length; ++i) { botMtls[i] = skinMtlData.botMaterials[i]; }
                botMtls[botMtls.Length - 1] = skinData.outlineMaterial;
                foreach (Renderer renderer in botMRsForSkins)
                {
                    renderer.materials = botMtls;
                }

                Material[] altMtls = new Material[skinMtlData.altMaterials.Length + 1];
                for (int i = 0; i < skinMtlData.altMaterials.Length; ++i) { altMtls[i] = skinMtlData.altMaterials[i]; }
                altMtls[altMtls.Length - 1] = skinData.outlineMaterial;
                foreach (Renderer renderer in altMRsForSkins)
                {
                    renderer.materials = altMtls;
                }
            }
        }
    }

    /// <summary>
    /// Sets up everything the other members use: shaders, renderer caches, the shared transition
    /// table, both controllers, cover data, the transform sound, callbacks, curve data and IK
    /// tweens, ending with the bot form's objects active.
    /// </summary>
    public override void OnLevelStart(Actor owner)
    {
        base.OnLevelStart(owner);

        coreActorShader = Shader.Find("Lightweight Render Pipeline/Custom/CoreActor");
        actorSilhouetteShader = Shader.Find("Custom/ActorSilhouette");

        renderers = GetComponentsInChildren<Renderer>(true);

        // Initial facing comes from the trajectory anchor when there is one, otherwise from the
        // bot form root.
        if (TryGetAnchorPoint(AnchorPoint.TrajectoryAnchor, out Transform rotationTransform))
        {
            rotationWS = rotationTransform.rotation;
        }
        else
        {
            rotationWS = botForm.transform.rotation;
        }

        // Filled only while null, so later avatars reuse the first avatar's table. Several pairs
        // share one clip, e.g. passive idle and active idle both enter aim idle through
        // ActiveIdle_Trans_AimIdle.
        if (transitionAnims == null)
        {
            transitionAnims = new Dictionary<TransitionKey, AnimClip>();

            transitionAnims.Add(new TransitionKey(AnimClip.ActiveIdle_Loop, AnimClip.PassiveIdle_Loop), AnimClip.ActiveIdle_Trans_PassiveIdle);
            transitionAnims.Add(new TransitionKey(AnimClip.PassiveIdle_Loop, AnimClip.ActiveIdle_Loop), AnimClip.PassiveIdle_Trans_ActiveIdle);
            transitionAnims.Add(new TransitionKey(AnimClip.ActiveIdle_Loop, AnimClip.AimIdle_Loop), AnimClip.ActiveIdle_Trans_AimIdle);
            transitionAnims.Add(new TransitionKey(AnimClip.PassiveIdle_Loop, AnimClip.AimIdle_Loop), AnimClip.ActiveIdle_Trans_AimIdle);
            transitionAnims.Add(new TransitionKey(AnimClip.AimIdle_Loop, AnimClip.ActiveIdle_Loop), AnimClip.AimIdle_Trans_ActiveIdle);
            transitionAnims.Add(new TransitionKey(AnimClip.AimIdle_Loop, AnimClip.PassiveIdle_Loop), AnimClip.AimIdle_Trans_ActiveIdle);
            transitionAnims.Add(new TransitionKey(AnimClip.ActiveIdle_SmallCover_Loop, AnimClip.AimIdle_Loop), AnimClip.SmallCover_Exit);
            transitionAnims.Add(new TransitionKey(AnimClip.AimIdle_Loop, AnimClip.ActiveIdle_SmallCover_Loop), AnimClip.SmallCover_Halt_Into);
            transitionAnims.Add(new TransitionKey(AnimClip.ActiveIdle_SmallCover_Loop, AnimClip.ActiveIdle_Loop), AnimClip.SmallCover_Exit);
            transitionAnims.Add(new TransitionKey(AnimClip.ActiveIdle_Loop, AnimClip.ActiveIdle_SmallCover_Loop), AnimClip.SmallCover_Halt_Into);
            transitionAnims.Add(new TransitionKey(AnimClip.ActiveIdle_SmallCover_Loop, AnimClip.PassiveIdle_Loop), AnimClip.SmallCover_Exit);
            transitionAnims.Add(new TransitionKey(AnimClip.PassiveIdle_Loop, AnimClip.ActiveIdle_SmallCover_Loop), AnimClip.SmallCover_Halt_Into);
            transitionAnims.Add(new TransitionKey(AnimClip.PassiveIdle_Loop, AnimClip.Duck_Loop), AnimClip.PassiveIdle_Trans_Duck);
            transitionAnims.Add(new TransitionKey(AnimClip.Duck_Loop, AnimClip.PassiveIdle_Loop), AnimClip.Duck_Trans_PassiveIdle);
            transitionAnims.Add(new TransitionKey(AnimClip.InjuredAbility_MatrixShield_Loop, AnimClip.ActiveIdle_Loop), AnimClip.InjuredAbility_MatrixShield_Exit);
            transitionAnims.Add(new TransitionKey(AnimClip.InjuredAbility_MatrixShield_Loop, AnimClip.PassiveIdle_Loop), AnimClip.InjuredAbility_MatrixShield_Exit);
        }

        // Missing foot anchors only log an error; IsLeftFootPlanted then always reports the left
        // foot as planted.
        bool usingLeftFoot = TryGetAnchorPoint(AnchorPoint.LeftFoot, out Transform leftFoot);
        bool usingRightFoot = TryGetAnchorPoint(AnchorPoint.RightFoot, out Transform rightFoot);
        if (!usingLeftFoot || !usingRightFoot)
        {
            Debug.LogError(name + " is missing their feet Transforms, this will intefere with animations", gameObject);
        }

        Animator botAnimator = botForm.GetComponent<Animator>();
        Animator altAnimator = altForm.GetComponent<Animator>();

        // The bot controller gets a base layer and a second layer flagged true, matching
        // AnimLayer.AdditiveLayerOne; each set's dictionary is populated before its infos are
        // read.
        botController = new AnimationController(botAnimator);
        botAnimationSet.PopulateAnimDictionary();
        botController.AddAnimationLayer(botAnimationSet.GetAllAnimationInfos(), false);
        botController.AddAnimationLayer(botAnimationSet.GetAllAnimationInfos(), true);

        // The alt controller gets only the base layer.
        altController = new AnimationController(altAnimator);
        altAnimationSet.PopulateAnimDictionary();
        altController.AddAnimationLayer(altAnimationSet.GetAllAnimationInfos(), false);

        // One temporary list collects the skinnable renderers of both forms, cleared between them.
        List<Renderer> tempStorageForSkinnableMRs = new List<Renderer>();
        botMRs = botForm.GetComponentsInChildren<Renderer>(includeInactive: true);
        foreach (Renderer renderer in botMRs)
        {
            if (renderer.GetComponent<AffectedBySkinChange>())
            {
                tempStorageForSkinnableMRs.Add(renderer);
            }
        }
        botMRsForSkins = tempStorageForSkinnableMRs.ToArray();
        tempStorageForSkinnableMRs.Clear();

        altMRs = altForm.GetComponentsInChildren<Renderer>(includeInactive: true);
        foreach (Renderer renderer in altMRs)
        {
            if (renderer.GetComponent<AffectedBySkinChange>())
            {
                tempStorageForSkinnableMRs.Add(renderer);
            }
        }
        altMRsForSkins = tempStorageForSkinnableMRs.ToArray();

        idleState = IdleState.Default;
        leanDir = LeanDir.Mid;

        coverAnimData = new CoverAnimData();
        coverAnimData.ResetCoverData();

        // The vehicle body starts inactive; SetActiveGOsForForm at the end applies the same state
        // together with renderer visibility.
        altForm.SetActive(false);

        // Scales the VehicleRoot anchor to zero; when the anchor is missing only a conditional log
        // is written.
        if (TryGetAnchorPoint(AnchorPoint.VehicleRoot, out Transform vehicleRoot))
        {
            vehicleRoot.transform.localScale = Vector3.zero;
        }
        else
        {
            Util.ConditionalDebugLog("No VehicleRoot anchor point found for " + name + ", set to avoid scaling issues on Transform!");
        }

        // The instance is created once per level start; OnDestroy stops and releases it.
        if (transformSFX.IsValid)
        {
            transformSFXInstance = RuntimeManager.CreateInstance(transformSFX.EventGuid);
        }
        else
        {
            Util.ConditionalDebugLog("Invalid transform SFX on " + name);
        }

        //Sets up idle anim refresh (for when a random idle plays, we then choose another incidental random idle see GetRandomIdleAnim())
        idleLoopedCallback = (AnimationEventType type) =>
        {
            // Runs on each IdleLooped event while in bot form, and only when CM.Inst.IsPlaying is
            // false.
            if (type == AnimationEventType.IdleLooped && IsBot)
            {
                // Rolls 0 to 100 against incidentalIdleChance; e.g. a chance of 25 plays an
                // incidental idle on roughly one loop in four.
                if (!CM.Inst.IsPlaying && UnityEngine.Random.Range(0.0f, 100.0f) < botAnimationSet.incidentalIdleChance)
                {
                    AnimClip incidentalIdleToPlay = default(AnimClip);
                    // The incidental clip comes from the passive or active list to match the idle
                    // that just looped; any other idle gets none.
                    if ((lastPlayedIdle == AnimClip.PassiveIdle_Loop && botAnimationSet.TryGetPassiveIdle(out incidentalIdleToPlay))
                        || (lastPlayedIdle == AnimClip.ActiveIdle_Loop && botAnimationSet.TryGetActiveIdle(out incidentalIdleToPlay)))
                    {
                        TryPlay(incidentalIdleToPlay, out AnimationHandle incidentalHandle);
                    }

                }
            }
        };

        // Registered on the bot controller, since form is still Bot at this point on a fresh
        // instance.
        CurrentController.AddEventCallback(idleLoopedCallback);
        // ctd is only set up when Owner exists; the drive and fly routines use it.
        if (Owner != null)
        {
            ctd = new CTD();
            ctd.Setup(Owner.transform);
        }

        // Both IK weights start at 0 with no fade, so IK has no influence until StartIK raises
        // them.
        lookAtAnimValue = new AnimValue<float>(SetLookAtWeight);
        aimAtAnimValue = new AnimValue<float>(SetAimAtWeight);
        lookAtAnimValue.Play(0, 0);
        aimAtAnimValue.Play(0, 0);

        //Vfx callback for exhaust
        transformCallback = (AnimationEventType eventType) =>
        {
            // Each VFXTrigger stops the previous exhaust particles (with a 0.15 timeout on even
            // counts, 0 on odd) and, when exhaustPFX is set, spawns exhaustPFX on even counts or
            // exhaustTrailPFX on odd ones at whichever exhaust anchors exist.
            if (eventType == AnimationEventType.VFXTrigger)
            {
                if (exhaustPFX != ParticleType.None)
                {
                    float timeout = xformVFXTriggerCount % 2 == 0 ? 0.15f : 0;
                    leftExhaustPP?.StopParticles(timeout, true);
                    rightExhaustPP?.StopParticles(timeout, true);

                    ParticleType pType = xformVFXTriggerCount % 2 == 0 ? exhaustPFX : exhaustTrailPFX;

                    if (TryGetAnchorPoint(AnchorPoint.LeftExhaust, out Transform leftAnchor)) { leftExhaustPP = PSM.Inst.Play(
                        pType, leftAnchor); }
                    if (TryGetAnchorPoint(AnchorPoint.RightExhaust, out Transform rightAnchor)) { rightExhaustPP = PSM.Inst.Play(
                        pType, rightAnchor); }
                }

                // The count advances even when exhaustPFX is None, so the callback still
                // unregisters after maxVFXTriggers events; e.g. with 2, trigger 0 spawns exhaust,
                // trigger 1 spawns the trail and then unregisters.
                ++xformVFXTriggerCount;
                if (xformVFXTriggerCount >= maxVFXTriggers)
                {
                    xformVFXTriggerCount = 0;
                    CurrentController.RemoveEventCallback(transformCallback);
                }
            }
        };

        // Applies the Bot form's active objects and renderer visibility once setup is done.
        SetActiveGOsForForm();
    }

    /// <summary>
    /// Stops a running hologram fade so it does not keep writing materials after the level ends.
    /// </summary>
    public override void OnLevelEnd()
    {
        base.OnLevelEnd();
        if (hologramRoutine != null && hologramRoutine.IsRunning)
        {
            hologramRoutine.Stop();
        }
    }

    /// <summary>
    /// Picks the idle loop for the current form and state and plays it through TrySetIdle, queueing
    /// a transition clip when the idle actually changes. The bot checks in order: the selected
    /// ability's targeting anim, an owner idle override, small cover, then active or passive idle.
    /// Dead bots use a death loop and the vehicle always uses the drive loop.
    /// </summary>
    public override void RefreshIdle(float normalizedOffset = 0, Ability selectedAbility = null, bool updateCover = false, bool skipTransition = false)
    {
        if (!CanRefreshIdle)
        {
            return;
        }

        // Fades the additive layer over 0.1 s before the base refresh runs.
        CurrentController.StopLayer((int)AnimLayer.AdditiveLayerOne, 0.1f);
        base.RefreshIdle();

        //Id prefer to not set this instead of setting it when not needed
        AnimClip toPlay = AnimClip.PassiveIdle_Loop;
        // With no ability selected, look-at IK fades out and aim tracking stops.
        if (selectedAbility == null)
        {
            StopAimAtTarget();
        }

        if (updateCover)
        {
            CheckCoverStatus(Owner.ActiveState.coord, true);
        }

        // Any form value other than Bot or Vehicle keeps the passive idle default.
        switch (form)
        {
            case Form.Bot:
                // Living bots, or any bot while CM.Inst.IsPlaying is true, take the living branch;
                // other bots fall to the death loop.
                if (Owner.IsAlive(State.Active) || CM.Inst.IsPlaying)
                {
                    // Targeting anims apply only for an ability owned by this avatar's Owner that
                    // defines the TargettingAnim stat.
                    if (selectedAbility != null && selectedAbility.Owner == Owner &&
                        selectedAbility.TryGetStat(Ability.Stat.TargettingAnim, out int targetAnim))
                    {
                        switch ((TargettingAnim)targetAnim)
                        {
                            case TargettingAnim.AimGun:
                                //Once this is running we shouldn't need to worry about it, we calc idle/cover based on whether animation plays
                                if (!aimAtTargetRoutine.IsRunning)
                                {
                                    // Started once and left running; AimAtTargetRoutine ends by
                                    // itself when the aim idle stops being the last played clip.
                                    aimAtTargetRoutine.Start(AimAtTargetRoutine());
                                }
                                toPlay = AnimClip.AimIdle_Loop;
                                break;
                            // If active idle is already playing, only turns toward aimTarget over
                            // 0.35 s and returns, skipping TrySetIdle and any transition.
                            case TargettingAnim.RaiseFist:
                                //Note this can only come from the grapple place ctr that comes after a Place adjacent
                                StopAimAtTarget();
                                toPlay = AnimClip.ActiveIdle_Loop;
                                if (lastPlayedIdle == toPlay)
                                {
                                    LookAt(aimTarget, 0.35f);
                                    return;
                                }
                                break;
                            case TargettingAnim.ThrowGrenade:
                                // Turns toward aimTarget when it lies outside -50 to 95 degrees of
                                // Forward, or whenever no turn is running; e.g. a target 120
                                // degrees right always starts a turn, one at 30 degrees only if
                                // none is running.
                                float grenadeTurn = Vector3.SignedAngle(Forward, aimTarget - transform.position, new Vector3(0, 1, 0));
                                if (grenadeTurn < -50.0f || grenadeTurn > 95.0f || !turnToFaceCoordRoutine.IsRunning)
                                {
                                    turnToFaceCoordRoutine.Start(TurnToFaceCoord(aimTarget, AnimClip.ActiveIdle_Loop, 1));
                                }
                                toPlay = AnimClip.ActiveIdle_Loop;
                                break;
                            // Any other targeting anim re-enters RefreshIdle with only the offset,
                            // so selectedAbility is null there and the default branches decide.
                            default:
                                RefreshIdle(normalizedOffset);
                                return;
                        }
                    }
                    else if (Owner.TryGetIdleAnim(State.Active, out AnimClip weOverride))
                    {
                        toPlay = weOverride;
                    }
                    else
                    {
                        // Small cover takes priority over the active or passive choice.
                        if (coverAnimData.inCover && coverAnimData.inSmallCover)
                        {
                            toPlay = AnimClip.ActiveIdle_SmallCover_Loop; 
                        }
                        else
                        {
                            // Active idle only for the actor GM.Inst.TryGetCurrentActor reports;
                            // every other living bot idles passively.
                            toPlay = GM.Inst.TryGetCurrentActor(out Actor currentActor) && currentActor == Owner ? AnimClip.ActiveIdle_Loop : AnimClip.PassiveIdle_Loop;
                        }
                    }
                }
                else
                {
                    // A bot already in the back death loop keeps it; otherwise deathAnim is used.
                    toPlay = lastPlayedIdle == AnimClip.Death_Back_Loop ? AnimClip.Death_Back_Loop : deathAnim;
                }
                break;
            case Form.Vehicle:
                toPlay = AnimClip.Transform_Drive_Loop;
                break;
            default:
                break;
        }
        // Comparing lastPlayedIdle before and after TrySetIdle keys the transition on what really
        // played, including the passive idle fallback.
        AnimClip prevIdle = lastPlayedIdle;

        TrySetIdle(toPlay, overrideOutroAnim: AnimClip.PassiveIdle_Loop, normalizedStartTime: normalizedOffset); //Passive idle as fail safe in case active idle doesn't exist
        AnimClip currentIdle = lastPlayedIdle;
        // Example: going from PassiveIdle_Loop to AimIdle_Loop queues ActiveIdle_Trans_AimIdle; an
        // unlisted pair, an unchanged idle or skipTransition queues nothing.
        if(!skipTransition && prevIdle != currentIdle && transitionAnims.TryGetValue(new TransitionKey(prevIdle, currentIdle), out AnimClip currentToTransition))
        {
            TryQueue(currentToTransition);
        }
    }

    #region DISCRETE_ACTION_ROUTINE_LAUNCHERS
    /// <summary>
    /// Stops any running look-at first so the newest target wins; the returned wait ends when the
    /// new turn finishes.
    /// </summary>
    public override WaitWhile LookAt(Vector3 target, float lookAtTime = 0.35F, bool easeInOut = false)
    {
        if (lookAtRoutine.IsRunning)
        { lookAtRoutine.Stop(); }
        return lookAtRoutine.Start(LookAtRoutine(target, lookAtTime, easeInOut));
    }

    /// <summary>
    /// Turns the Avatar's rotation at the transform level, in world space, that the AnimationController is allowed to animate according to the animations defined in AnimationSet.cs.
    /// </summary>
    protected override IEnumerator LookAtRoutine(Vector3 target, float lookAtTime, bool easeInOut)
    {
        // Lerps rotationWS from its current value toward target over lookAtTime of unscaled
        // Time.deltaTime, then snaps to the exact end rotation. A lookAtTime of 0 skips the loop
        // and snaps at once.
        Quaternion startRot = rotationWS;
        Quaternion endRot = Quaternion.LookRotation(target - transform.position);
        float t = 0;

        while (t < lookAtTime)
        {
            t += Time.deltaTime;
            // percent can pass 1 on the last frame; Quaternion.Lerp clamps it, and the assignment
            // after the loop makes the end exact.
            float percent = easeInOut ? MathfX.EaseInOutCurve(t / lookAtTime) : t / lookAtTime;
            rotationWS = Quaternion.Lerp(startRot, endRot, percent);
            yield return null;
        }
        rotationWS = endRot;
    }

    /// <summary>
    /// Yaw relative to the current rotationWS, e.g. angle 90 turns a quarter to the right. Zero
    /// time applies it at once and returns WaitNone.
    /// </summary>
    public override WaitWhile Rotate(float angle, float time, bool easeInOut = false)
    {
        if (time == 0)
        {
            rotationWS = rotationWS * Quaternion.AngleAxis(angle, Vector3.up);
            return Routine.WaitNone;
        }
        return rotateRoutine.Start(RotateRoutine(angle, time, easeInOut));
    }

    /// <summary>
    /// Same lerp as LookAtRoutine, but the end rotation is a yaw offset from the facing at the
    /// start.
    /// </summary>
    protected override IEnumerator RotateRoutine(float angle, float time, bool easeInOut)
    {
        Quaternion startRot = rotationWS;
        Quaternion endRot = startRot * Quaternion.AngleAxis(angle, Vector3.up);
        float t = 0;

        while (t < time)
        {
            t += Time.deltaTime;
            float percent = easeInOut ? MathfX.EaseInOutCurve(t / time) : t / time;
            rotationWS = Quaternion.Lerp(startRot, endRot, percent);
            yield return null;
        }
        rotationWS = endRot;
    }

    /// <summary>
    /// Starts the duck so its transition clip ends at delay: the routine waits delay minus the clip
    /// length first. E.g. delay 1.2 s with a 0.5 s transition waits 0.7 s; a delay shorter than the
    /// clip starts at once. Only passive idle has a transition into Duck_Loop in the table; without
    /// one this returns WaitNone and a transition time of 0.
    /// </summary>
    public override WaitWhile Duck(float delay, out float duckTransitionTime)
    {
        //Starting a Duck more than delay seconds before delay would force a stall
        duckTransitionTime = 0;
        if (transitionAnims.TryGetValue(new TransitionKey(lastPlayedIdle, AnimClip.Duck_Loop), out AnimClip transAnim) && CurrentAnimationSet.TryGetAnimationInfo(transAnim, out AnimationInfo animInfo))
        {
            duckTransitionTime = animInfo.clip.length;
            float adjustedDelay = 0;
            if (delay > duckTransitionTime)
            {
                adjustedDelay = delay - duckTransitionTime;
            }
            return duckRoutine.Start(DuckRoutine(adjustedDelay, AnimClip.Duck_Loop, transAnim));
        }
        else
        {
            return Routine.WaitNone;
        }
    }

    #region INVERSE_KINEMATIC_ANIMATION
    /// <summary>
    /// Sets the solver target and fades the weight to 1 over transitionTime. Both arms share
    /// aimAtAnimValue, so with two arms the same tween is started twice.
    /// </summary>
    public override void StartIK(IKType type, Vector3 targetPosition, float transitionTime)
    {
        switch (type)
        {
            case IKType.Aim:
                if (rightArmAimIK != null)
                {
                    rightArmAimIK.solver.IKPosition = targetPosition;
                    aimAtAnimValue.Play(1, transitionTime);
                }

                if (leftArmAimIK != null)
                {
                    leftArmAimIK.solver.IKPosition = targetPosition;
                    aimAtAnimValue.Play(1, transitionTime);
                }
                break;
            case IKType.LookAt:
                if (lookAtIK != null)
                {
                    lookAtIK.solver.IKPosition = targetPosition;
                    lookAtAnimValue.Play(1, transitionTime);
                }
                break;
            default:
                Debug.LogError(string.Format("Unsupported IKType {0} in TransformerAvatar!", type), gameObject);
                break;
        }
    }

    /// <summary>
    /// Fades the weight to 0; the null checks allow calls before OnLevelStart.
    /// </summary>
    public override void StopIK(IKType type, float transitionTime)
    {
        switch (type)
        {
            case IKType.Aim:
                aimAtAnimValue?.Play(0, transitionTime);
                break;
            case IKType.LookAt:
                lookAtAnimValue?.Play(0, transitionTime);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Moves the solver targets without touching the weights.
    /// </summary>
    public override void UpdateIKTarget(IKType type, Vector3 targetPosition)
    {
        switch (type)
        {
            case IKType.Aim:
                if (rightArmAimIK != null)
                {
                    rightArmAimIK.solver.IKPosition = targetPosition;
                }

                if (leftArmAimIK != null)
                {
                    leftArmAimIK.solver.IKPosition = targetPosition;
                }
                break;
            case IKType.LookAt:
                if (lookAtIK != null)
                {
                    lookAtIK.solver.IKPosition = targetPosition;
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Reports whether the weight tween is still running, not whether IK currently has any weight.
    /// </summary>
    public override bool IsAnimatingIK(IKType type)
    {
        switch (type)
        {
            case IKType.Aim:
                return aimAtAnimValue.IsAnimating;
            case IKType.LookAt:
                return lookAtAnimValue.IsAnimating;
            default:
                return false;
        }
    }

    /// <summary>
    /// Fades only the look-at weight; the arm aim weight is left as it is.
    /// </summary>
    private void StopAimAtTarget()
    {
        lookAtAnimValue.Play(0, 0.1f);
        if (aimAtTargetRoutine.IsRunning)
        {
            aimAtTargetRoutine.Stop();
        }
    }

    /// <summary>
    /// Tween callback for lookAtAnimValue; also turns the solver's fixTransforms off on every
    /// update.
    /// </summary>
    private void SetLookAtWeight(float weight)
    {
        if (lookAtIK != null)
        {
            lookAtIK.solver.IKPositionWeight = weight;
            lookAtIK.fixTransforms = false;
        }
    }

    /// <summary>
    /// Tween callback for aimAtAnimValue, applying the same weight to whichever arm solvers exist.
    /// </summary>
    private void SetAimAtWeight(float weight)
    {
        if (rightArmAimIK != null)
        {
            rightArmAimIK.fixTransforms = false;
            rightArmAimIK.solver.IKPositionWeight = weight;
        }
        if (leftArmAimIK != null)
        {
            leftArmAimIK.fixTransforms = false;
            leftArmAimIK.solver.IKPositionWeight = weight;
        }
    }
    #endregion
    #endregion

    /// <summary>
    /// Ticks the animators of whichever forms are active, then the IK tweens, then copies
    /// rotationWS to both form roots and the trajectory anchor. While root motion plays the copy is
    /// skipped so the clip drives the rotation.
    /// </summary>
    protected void LateUpdate()
    {
        if (botForm.activeInHierarchy)
        {
            botController.UpdateAnimator();
        }
        if (altForm.activeInHierarchy)
        {
            altController.UpdateAnimator();
        }

        // Update IK
        AnimValue<float>.Update(lookAtAnimValue);
        AnimValue<float>.Update(aimAtAnimValue);

        if (!IsPlayingRootMotion)
        {
            botForm.transform.rotation = rotationWS;
            if (TryGetAnchorPoint(AnchorPoint.TrajectoryAnchor, out Transform trajectory))
            {
                trajectory.rotation = rotationWS;
            }
            altForm.transform.rotation = rotationWS;
        }
    }

    #region ACTION_COROUTINES
    //No animation just a point to always look at, kind of outdated / overkill given CommonAbilities faceEnemyInCoverRange setup (when used as opposed to fetching Aiming IK)
    private IEnumerator AimAtTargetRoutine()
    {
        // Tracks aimTarget with look-at IK at a point offset by Util.V3_UP_3_QUARTERS, turning the
        // body when the target leaves the -50 to 95 degree window, for as long as the aim idle or
        // its entry transition is the last played clip.
        Vector3Int currentCoord = aimTarget;
        Vector3 lookAtPos = aimTarget + Util.V3_UP_3_QUARTERS;
        // Waits while aimTarget still equals our own rounded position.
        while (currentCoord == transform.position.ToVector3Int())
        {
            yield return null;
        }

        StartIK(IKType.LookAt, lookAtPos, 0.1f);
        yield return null; //We need to wait a frame for the weight to update or we'll snap first

        // Turn time defaults to 0.35 s, or the left turn clip's length (the right one if there is
        // no left). The IK fade is 10% of it, e.g. 0.08 s for a 0.8 s clip.
        float turnTime = 0.35f;
        if (CurrentAnimationSet.TryGetAnimationInfo(AnimClip.Idle_Turn_Left, out AnimationInfo anim)
            || CurrentAnimationSet.TryGetAnimationInfo(AnimClip.Idle_Turn_Right, out anim))
        {
            turnTime = anim.clip.length;
        }
        float IKLerpTime = turnTime * 0.1f;

        bool requiresInitialTurn = true;

        bool hasTransition = CurrentAnimationSet.TryGetAnimationInfo(AnimClip.ActiveIdle_Trans_AimIdle, out AnimationInfo transInfo);
        if (CurrentAnimationSet.TryGetAnimationInfo(AnimClip.AimIdle_Loop, out AnimationInfo aimIdleLoop))
        {
            // The loop ends when another clip replaces the aim idle, which is how a RefreshIdle
            // that picks another idle ends the tracking.
            while (lastPlayedAnimInfo == aimIdleLoop || (hasTransition && lastPlayedAnimInfo == transInfo))
            {
                // Moves the look point toward the target at 10 units per scaled second, only while
                // aimTarget differs from our own coordinate.
                if (currentCoord != transform.position.ToVector3Int())
                {
                    Vector3 toLookAt = aimTarget + Util.V3_UP_3_QUARTERS;
                    lookAtPos = Vector3.MoveTowards(lookAtPos, toLookAt, 10.0f * ScaledDeltaTime);
                    UpdateIKTarget(IKType.LookAt, lookAtPos);
                }

                //Turn if we haven't or if we've reached a new target
                if (currentCoord != aimTarget || requiresInitialTurn)
                {
                    // Same turn window as RefreshIdle's grenade case; targets inside it are
                    // followed by head IK alone.
                    currentCoord = aimTarget;
                    float possibleFutureTurn = Vector3.SignedAngle(Forward, currentCoord - transform.position, new Vector3(0, 1, 0));
                    if (possibleFutureTurn < -50.0f || possibleFutureTurn > 95.0f)
                    //Or if we're trying to look at someone behind us so we don't pop out from behind Optimus
                    {
                        StopIK(IKType.LookAt, IKLerpTime);

                        turnToFaceCoordRoutine.Start(TurnToFaceCoord(currentCoord, AnimClip.AimIdle_Loop, 1));
                        // Waits the turn time minus the fade, so the fade back in finishes as the
                        // turn ends; e.g. a 0.8 s turn waits 0.72 s, then fades in over 0.08 s.
                        yield return aimAtTargetRoutine.WaitForSeconds(turnTime - IKLerpTime);

                        StartIK(IKType.LookAt, aimTarget, IKLerpTime);
                    }
                    requiresInitialTurn = false;
                }

                yield return null;
            }
        }
        else
        {
            // Without an aim idle clip, a single turn toward the target is made and tracking
            // stops.
            yield return turnToFaceCoordRoutine.Start(TurnToFaceCoord(currentCoord, AnimClip.AimIdle_Loop, 1));
        }

        //Stop tracking and let idle calc something else
        StopIK(IKType.LookAt, 0.1f);
    }
    #endregion
    #endregion

    protected override IEnumerator MoveOverGridRoutine(List<Vector3Int> path, V3IStep moveContext = V3IStep.Run, System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, TransformData transFromVehClips = default, bool checkForCover = true, float overrideMovementTime = float.MaxValue, MovementData movementData = default)
    {
        // Entry k holds the turn from the step into path[k] to the step into path[k+1]; entry 0
        // compares the first step with itself. Callers therefore pass i - 1 when looking ahead
        // from the step into path[i].
        lastCalculatedPathDirs.Clear();
        if (path.Count > 1)
        {
            Vector3Int prevDirection = path[1] - path[0];
            for (int i = 1; i < path.Count; ++i)
            {
                Vector3Int direction = path[i] - path[i - 1];


                lastCalculatedPathDirs.Add(Util.GetRelativeDir(prevDirection, direction));

                prevDirection = direction;
            }
        }


        // Voluntary moves: the Vehicle context drives, or flies when the owner has AbFlying; any
        // other voluntary move runs, with paths of two nodes or fewer going to the single-tile
        // routine.
        if ((moveContext & V3IStep.VoluntaryMovement) != 0)
        {
            bool isFlying = GM.Inst.TryGetActorAbilityData(Owner, State.Active, out ActorAbilityData abilityData) 
                && Util.HasAbilityInList(abilityData.allAbilities[State.Active], typeof(AbFlying));
            if (moveContext == V3IStep.Vehicle)
            {
                if (!isFlying)
                {
                    // This method has no yield, so it returns the chosen routine's enumerator
                    // itself for the caller to drive.
                    return DriveOverGridAlt(path, lastCalculatedPathDirs, onEnteredNodeCallback, transFromVehClips, checkForCover);
                }
                else
                {
                    return FlyOverGridAlt(path, lastCalculatedPathDirs, onEnteredNodeCallback, transFromVehClips, checkForCover, movementData, overrideMovementTime);
                }
            }
            else
            {
                if (path.Count <= 2)
                {
                    return RunSingleTileBot(path, onEnteredNodeCallback, checkForCover, movementData);
                }
                else
                {
                    return RunOverGridBot(path, lastCalculatedPathDirs, onEnteredNodeCallback, checkForCover, movementData);
                }
            }
        }
        else if ((moveContext & V3IStep.InvoluntaryMovement) != 0)
        {
            // Involuntary moves build ShoveData: impact variants end on a knockdown start clip,
            // throw variants begin with the thrown start clip. Cover is left without an exit
            // animation.
            ShoveData shoveData = new ShoveData() { endWithImpact = (moveContext == V3IStep.ShoveWithImpact || moveContext == V3IStep.ThrowWithImpact), isThrow = (moveContext == V3IStep.Throw || moveContext == V3IStep.ThrowWithImpact) };
            TryExitCover(out _, false);
            // A non-negative dot between Forward and the first step means we face the way we are
            // pushed, i.e. hit from behind.
            Vector3Int dir = (path[1] - transform.position).ToVector3Int();
            bool facingSameDirAsShove = Vector3.Dot(Forward, dir) >= 0;
            // The facing snaps over 0.1 s onto the shove axis: back toward where the push came
            // from when we faced against it, otherwise along the push.
            if (!facingSameDirAsShove)
            {
                LookAt(path[0] + (path[0] - path[1]), 0.1f, true);
            }
            else
            {
                LookAt(path[0] + (path[1] - path[0]), 0.1f, true);
            }

            if (!shoveData.isThrow)
            {
                // Clip sides follow the hit side: hit from behind plays back-to-front and lands
                // face down, hit from the front plays front-to-back and lands on the back.
                shoveData.shoveClip = facingSameDirAsShove ? AnimClip.HitReaction_BackToFront_Mid : AnimClip.HitReaction_FrontToBack_Mid;
                shoveData.downedClip = facingSameDirAsShove ? AnimClip.Death_Front_Loop : AnimClip.Death_Back_Loop;
                shoveData.recoverClip = facingSameDirAsShove ? AnimClip.Death_Front_Ressurect : AnimClip.Death_Back_Ressurect;
                if (!shoveData.endWithImpact)
                {
                    shoveData.endShoveClip = facingSameDirAsShove ? AnimClip.HitReaction_BackToFront_Land : AnimClip.HitReaction_FrontToBack_Land;
                }
            }
            else
            {
                shoveData.throwClip = AnimClip.HitReaction_Thrown_Start;
                shoveData.shoveClip = AnimClip.HitReaction_Thrown_Mid;
                shoveData.endShoveClip = AnimClip.Knockdown_BackHit_Land;
                shoveData.downedClip = AnimClip.Death_Front_Loop;
                shoveData.recoverClip = AnimClip.Death_Front_Ressurect;
            }
            // Impact replaces any land clip chosen above, including the thrown knockdown.
            if (shoveData.endWithImpact)
            {
                shoveData.endShoveClip = facingSameDirAsShove ? AnimClip.Knockdown_BackHit_Start : AnimClip.Knockdown_FrontHit_Start;
            }
            // movementData.bool0 is passed as forceStayDownAfterShove.
            return ShoveOverGridBot(path, lastCalculatedPathDirs, shoveData, onEnteredNodeCallback, movementData.bool0);
        }

        // Contexts with neither flag fall back to the base movement.
        return base.MoveOverGridRoutine(path, moveContext, onEnteredNodeCallback, transFromVehClips, checkForCover, overrideMovementTime);
    }

    #region MOVEMENT_OVERRIDES
    public struct ShoveData
    {
        ///<summary>Shove path in this situation is start (usually 2) shove/throw anim, n straight move tiles, optional end sequence</summary>
        public bool isThrow;
        public AnimClip throwClip; //Utilized for isThrow
        public AnimClip shoveClip;
        public AnimClip downedClip;
        public AnimClip recoverClip;
        public bool endWithImpact;
        public AnimClip endShoveClip;
    }

    /// <summary>
    /// Plays the shove or throw clips and slides the avatar node to node without rotating,
    /// shoveTimePerNode per node. A throw first waits for its clip's StartMove event and moves the
    /// first step separately, so the loop then starts at index 2. End, downed and recover clips are
    /// queued up front; afterwards a bot alive in the Calc state and not forced down returns to
    /// passive idle, otherwise deathAnim becomes the downed clip.
    /// </summary>
    public IEnumerator ShoveOverGridBot(List<Vector3Int> path, List<Dir> pathDirs, ShoveData shoveData, System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, bool forceStayDownAfterShove = false)
    {

        AnimationHandle throwHandle = default;
        MoveFromAToBData data = default;
        // data for the throw's first step is only filled when the throw clip plays.
        if (shoveData.isThrow && TryPlay(shoveData.throwClip, out throwHandle))
        {
            data = new MoveFromAToBData()
            {
                startPosWS = path[0],
                endPosWS = path[1],
                startRotWS = rotationWS,
                endRotWS = Quaternion.LookRotation(path[1] - path[0]),
                currentTime = 0,
                preMoveTimer = 0,
                postMoveTimer = 0,
                startMoveTime = 0,
                endMoveTime = shoveTimePerNode,
                rotationMode = MoveFromAToBData.RotationMode.NoRotation,
                runCallbackOnArrival = true,
                arrivalCallbackCoord = path[1],
                onEnteredNodeCallback = onEnteredNodeCallback
            };

            // Holds the slide until the throw clip reaches its StartMove event.
            while (throwHandle.IsWaitingForEventOrEnd(AnimationEventType.StartMove))
            {
                yield return null;
            }
        }

        // Plays the common knockdown particle at the owner's coordinate whenever the event type
        // configured for it fires on the current controller.
        System.Action<AnimationEventType> impactCallback = (AnimationEventType eventType) =>
        {
            Ability.PFXData knockdownPFX = CommonBase<CommonGraphics>.Inst.knockdownPFX;
            if (knockdownPFX.eventType == eventType)
            {
                PSM.Inst.PlayAt(knockdownPFX.particleType, Owner.ActiveState.coord, true, knockdownPFX.postEventDelay);
            }
        };
        AddCallbackToCurrentController(impactCallback);

        AnimationInfo animInfo = null;
        // Nodes covered by the mid clip: path count minus the end nodes (1 with impact, else 2)
        // minus 1 for a throw's first node. E.g. a 1.0 s clip with exit 0.9 over 3 nodes at 0.25 s
        // per node plays at 0.9 / 3 / 0.25 = 1.2. With no nodes left the speed stays
        // max(shoveTimePerNode × path count, 1).
        int nodesPerAnimClip = 2;
        float animTimeScale = Mathf.Max(shoveTimePerNode * path.Count, 1.0f);
        if (CurrentAnimationSet.TryGetAnimationInfo(shoveData.shoveClip, out animInfo))
        {
            int nodesInShoveAnim = path.Count - (shoveData.endWithImpact ? 1 : nodesPerAnimClip) - (shoveData.isThrow ? 1 : 0);
            if (nodesInShoveAnim > 0)
            {
                animTimeScale = animInfo.clip.length * animInfo.normalizedExitTime / nodesInShoveAnim / shoveTimePerNode;
            }
            // The transition argument is shoveTimePerNode times the base PER_NODE_MOVE_TIME.
            TryPlay(shoveData.shoveClip, out AnimationHandle animHandle, AnimClip.None, shoveTimePerNode * PER_NODE_MOVE_TIME, animTimeScale);
        }

        // Queued first so the land or knockdown clip follows the mid clip before the downed loop.
        TryQueue(shoveData.endShoveClip);

        if (CurrentAnimationSet.TryGetAnimationInfo(shoveData.downedClip, out AnimationInfo animInfoDownedLoop))
        {
            // Downed loop speed is 1 over its exit length, e.g. a 2 s clip with exit 1.0 plays at
            // 0.5; it is queued with float.MaxValue as its transition argument.
            float loopTime = animInfoDownedLoop.clip.length * animInfoDownedLoop.normalizedExitTime;
            animTimeScale = 1 / loopTime;
            TryQueue(shoveData.downedClip, float.MaxValue, 0, animTimeScale);
        }

        // Aliveness is read from the Calc state, so the recover clip follows only when the pending
        // outcome leaves the owner alive.
        if (Owner.IsAlive(State.Calc) && !forceStayDownAfterShove)
        {
            TryQueue(shoveData.recoverClip);
        }

        if (shoveData.isThrow)
        {
            yield return moveFromNodeToNodeRoutine.Start(MoveFromNodeToNode(data));
        }
        isMoving = true;
        // A throw already moved path[0] to path[1] above, so the loop continues from index 2.
        int nodeIdx = shoveData.isThrow ? 2 : 1;
        for (int i = nodeIdx; i < path.Count; i++)
        {
            data = new MoveFromAToBData()
            {
                startPosWS = path[i - 1],
                endPosWS = path[i],
                startRotWS = rotationWS,
                endRotWS = Quaternion.LookRotation(path[i] - path[i - 1]),
                currentTime = 0,
                preMoveTimer = 0,
                postMoveTimer = 0,
                startMoveTime = 0,
                endMoveTime = shoveTimePerNode,
                rotationMode = MoveFromAToBData.RotationMode.NoRotation,
                runCallbackOnArrival = true,
                arrivalCallbackCoord = path[i],
                onEnteredNodeCallback = onEnteredNodeCallback
            };

            yield return moveFromNodeToNodeRoutine.Start(MoveFromNodeToNode(data));
        }
        isMoving = false;

        // Same Calc-state check as above decides between standing up and staying down.
        if (Owner.IsAlive(State.Calc) && !forceStayDownAfterShove)
        {
            TrySetIdle(overrideIdleAnim: AnimClip.PassiveIdle_Loop, overrideOutroAnim: AnimClip.ActiveIdle_Loop);
        }
        else
        {
            deathAnim = shoveData.downedClip;
            TrySetIdle(overrideIdleAnim: deathAnim, overrideOutroAnim: AnimClip.Death_Front_Loop);
        }

        // Waits until layer 0 plays an idle, so the queued clips finish and their knockdown event
        // can still fire before the callback is removed.
        while (!IsLayerPlayingIdle(0))
        {
            yield return null;
        }

        RemoveCallbackFromCurrentController(impactCallback);
    }

    /// <summary>
    /// One-step run: exits cover, turns to the target node, runs path[0]'s entry callbacks, then
    /// moves while the run loop plays. With int0 = 2 it waits only half the step time before
    /// playing animClip2 as the stop clip and does not wait for the move to finish; with int0 of 1
    /// it waits for the whole move. Afterwards the idle callback is re-added and the idle
    /// refreshed.
    /// </summary>
    public IEnumerator RunSingleTileBot(List<Vector3Int> path, System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, bool checkForCover = true, MovementData movementData = default)
    {
        // Defaults when the caller gave no movement data: run loop, the right-turn stop clip in
        // both stop slots, and int0 = 2 tiles per loop cycle.
        if(!movementData.Setup)
        {
            movementData.int0 = 2;
            movementData.animClip0 = AnimClip.Navigation_Run_Loop;
            movementData.animClip1 = AnimClip.Navigation_Run_Turn_Right_Stop;
            movementData.animClip2 = AnimClip.Navigation_Run_Turn_Right_Stop;
        }

        int startNode = 0; //path size 2
        int endNode = 1;


        if (startNode == endNode)
        {
            yield break;
        }

        // Clamped into the path; a one-node path clamps both ends to 0.
        startNode = Mathf.Clamp(startNode, 0, path.Count - 1);
        endNode = Mathf.Clamp(endNode, 0, path.Count - 1);

        if (TryExitCover(out WaitUntil exitRoutine))
        {
            yield return exitRoutine;
        }

        //Face desired node first
        yield return turnToFaceCoordRoutine.Start(TurnToFaceCoord(path[endNode]));

        //Callback for before we start moving / after turn
        if (onEnteredNodeCallback != null && path.Count > 0)
        {
            // Waits returned by the callback pause the routine before any movement starts.
            List<WaitWhile> entryCallbacks = onEnteredNodeCallback(path[0]);
            foreach (WaitWhile w in entryCallbacks)
            {
                if (w != Routine.WaitNone)
                {
                    yield return w;
                }
            }
        }

        // Incidental idles are switched off for the move and switched back on at the end.
        CurrentController.RemoveEventCallback(idleLoopedCallback);

        ClipPostMovementData postMoveClip = new ClipPostMovementData();
        postMoveClip.Reset();
        MoveFromAToBData data = new MoveFromAToBData();
        data.startPosWS = path[startNode];
        data.endPosWS = path[endNode];
        data.startRotWS = rotationWS;
        data.endRotWS = Quaternion.LookRotation(path[endNode] - path[startNode]);
        data.endMoveTime = PER_NODE_MOVE_TIME;
        data.endRotTime = 0.35f;
        data.runCallbackOnArrival = true;
        data.arrivalCallbackCoord = path[endNode];
        data.animSpeed = 1;
        data.onEnteredNodeCallback = onEnteredNodeCallback;

        // Updates coverAnimData for the destination; its inCover flag later decides whether to
        // turn toward the cover.
        if (checkForCover)
        {
            CheckCoverStatus(path[endNode]);
            if (coverAnimData.inCover)
            {
                postMoveClip.clip = coverAnimData.inSmallCover ? AnimClip.WalkRun_SmallCover_IntoOutOf : AnimClip.WalkRun_MedCover_OutTo;
            }
        }

        TrySetIdle(overrideIdleAnim: movementData.animClip0);

        // The move starts at the loop's current clip time modulo its length, so motion lines up
        // with where the loop already is. A time past 85% is shifted negative to wait through the
        // wrap; e.g. length 1.0 and clip time 2.9: 2.9 % 1.0 = 0.9 > 0.85, so the start becomes
        // -0.1.
        data.startMoveTime = CurrentController.GetClipTime(lastPlayedAnimInfo, 0);
        // Falls back to 0.5 s when no clip info is known.
        data.endMoveTime = (lastPlayedAnimInfo != null ? lastPlayedAnimInfo.clip.length : 0.5f);
        data.startMoveTime = data.startMoveTime % data.endMoveTime;
        if (data.startMoveTime > data.endMoveTime * 0.85f)
        {
            data.startMoveTime = data.startMoveTime - data.endMoveTime;
        }
        if (lastPlayedAnimInfo != null)
        {
            // The step spans 1/int0 of the loop, e.g. 0.5 s of a 1.0 s loop that covers two tiles.
            float time = lastPlayedAnimInfo.clip.length / movementData.int0;
            data.endMoveTime = time;
            SetupMoveAToBEventTimings(ref data, lastPlayedAnimInfo);
        }

        isMoving = true;
        WaitWhile moveWait = moveFromNodeToNodeRoutine.Start(MoveFromNodeToNode(data));

        WaitUntil haltComplete = null;
        if (movementData.int0 > 1)
        {
            // Waits half the step time, e.g. 0.25 s of a 0.5 s step, then plays the stop clip
            // while MoveFromNodeToNode keeps moving.
            yield return moveOverGridRoutine.WaitForSeconds(data.endMoveTime * 0.5f);

            if (TryPlay(movementData.animClip2, out AnimationHandle playClipHandle))
            {
                haltComplete = playClipHandle.waitUntilDone;
            }
        }
        else
        {
            yield return moveWait;
        }

        isMoving = false;

        TrySetIdle(overrideIdleAnim: AnimClip.ActiveIdle_Loop, overrideOutroAnim: AnimClip.PassiveIdle_Loop);
        if (checkForCover)
        {
            // In cover, yaws toward the cover coordinate over 0.3 s.
            if (coverAnimData.inCover)
            {
                float angle = Vector3.SignedAngle(Forward, coverAnimData.coverCoord - path[endNode], Vector3.up);
                Rotate(angle, 0.3f);
            }
        }

        // The halt clip has to finish before incidental idles come back and the idle is refreshed.
        if (haltComplete != null)
        {
            yield return haltComplete;
        }
        CurrentController.AddEventCallback(idleLoopedCallback);
        RefreshIdle();
    }

    /// <summary>
    /// A second call while a run is in progress joins it by returning its wait instead of starting
    /// again.
    /// </summary>
    public WaitWhile RunOffGridWait(Vector3Int target, System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, System.Action<float, TransformerAvatar> onStartRunning = null)
    {
        if (runOffGridRoutine.IsRunning)
        { return runOffGridRoutine.WaitWhileRunning; }
        return runOffGridRoutine.Start(RunOffGrid(target, onEnteredNodeCallback, onStartRunning));
    }

    /// <summary>
    /// Runs in a straight line to any target, lerping Owner.transform by time instead of following
    /// grid nodes. Whenever the rounded position changes it sets the owner's Active node there and
    /// runs the entry callback, pausing the run for any waits it returns.
    /// </summary>
    public IEnumerator RunOffGrid(Vector3Int target, System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, System.Action<float, TransformerAvatar> onStartRunning = null)
    {
        // Origin is the owner's rounded position; distance is straight-line, so diagonals take
        // longer than their tile count.
        Vector3Int origin = Owner.transform.position.ToVector3Int();
        float distance = (origin - target).magnitude;
        if (origin == target)
        {
            yield break;
        }
        if (TryExitCover(out WaitUntil exitRoutine, true))
        {
            yield return exitRoutine;
        }
        yield return turnToFaceCoordRoutine.Start(TurnToFaceCoord(target));

        if (onEnteredNodeCallback != null)
        {
            List<WaitWhile> entryCallbacks = onEnteredNodeCallback(origin);
            foreach (WaitWhile w in entryCallbacks)
            {
                if (w != Routine.WaitNone)
                {
                    yield return w;
                }
            }
        }

        CurrentController.RemoveEventCallback(idleLoopedCallback);
        isMoving = true;

        AnimationHandle wait = default;
        TrySetIdle(overrideIdleAnim: AnimClip.Navigation_Run_Loop);

        // Run time per unit is half the run loop's exit length, since the loop spans two tiles,
        // falling back to MovementTimePerTile. E.g. a 1.0 s loop with exit 1.0 gives 0.5 s per
        // unit, so a target 4 units away takes 2 s.
        float animTime = MovementTimePerTile;
        if (TryGetAnimationInfo(AnimClip.Navigation_Run_Loop, out AnimationInfo animInfo))
        {
            animTime = animInfo.clip.length * 0.5f * animInfo.normalizedExitTime;
        }
        //Divide distance by 2 since these loop clips are cycling every tile and clipTime deals with clips of 2 tiles with 2 triggers
        animTime *= distance;
        onStartRunning?.Invoke(animTime, this);
        isMoving = true;

        Vector3Int lastPosition = origin;
        Vector3 startPos = origin;
        Vector3 endPos = target;
        float timer = 0;
        LookAt(endPos);
        float lastDistance = distance;
        while (timer < animTime)
        {
            // Scaled by the owner's avatar time scale, so slow motion stretches the run.
            timer += Time.deltaTime * Owner.Avatar.TimeScale;
            Owner.transform.position = Vector3.Lerp(startPos, endPos, timer / animTime);
            Vector3Int currentCoord = Owner.transform.position.ToVector3Int();

            //Play stop anim near end as if youre slowing down (don't do over cover due to risk of incomplete run anim)
            float currentDistance = (Owner.transform.position - endPos).sqrMagnitude;
            // Fires once, on the frame the squared distance to the end first drops below 1; the
            // planted foot picks the halt clip, and Halt_to_Idle is queued after it.
            if (currentDistance < 1 && lastDistance >= 1)
            {
                if (TryPlay(IsLeftFootPlanted ? AnimClip.Navigation_Run_Halt_LeftPlant : AnimClip.Navigation_Run_Halt_RightPlant, out wait))
                {
                    TryQueue(AnimClip.Navigation_Run_Halt_to_Idle);
                }
            }
            lastDistance = currentDistance;

            //Check if we've entered a new node
            if (currentCoord != lastPosition)
            {
                Owner.SetNode(State.Active, currentCoord);
                lastPosition = currentCoord;
                if (onEnteredNodeCallback != null)
                {
                    List<WaitWhile> whiles = onEnteredNodeCallback(currentCoord);
                    foreach (WaitWhile w in whiles)
                    {
                        if (w != Routine.WaitNone)
                        {
                            yield return w;
                        }
                    }
                }
            }

            yield return null;
        }

        // Snaps exactly onto the target, since the last frame's lerp may stop short.
        Owner.transform.position = endPos;

        if (Owner.TryGetOverheadUI(out UIActorOverheadPanel overheadPanel))
        {
            overheadPanel.Show(true, false);
        }
        isMoving = false;

        CurrentController.AddEventCallback(idleLoopedCallback);
        RefreshIdle();
    }

    /// <summary>
    /// Moves one step while playing a caller-chosen clip, without rotating during the move.
    /// overrideStartNode n selects path[n] to path[n+1] when 0 &lt;= n &lt; path.Count - 1, else
    /// the first step; e.g. n = 2 on five nodes moves path[2] to path[3]. The move lasts
    /// endMoveTime when non-negative, else the clip's duration.
    /// </summary>
    public IEnumerator RunSingleTileBotCustomAnim(List<Vector3Int> path, AnimClip animClip, System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, float endMoveTime = -1, int overrideStartNode = -1)
    {
        bool useOverrideStartNode = overrideStartNode >= 0 && overrideStartNode < path.Count - 1;
        int startNode = useOverrideStartNode ? overrideStartNode : 0; //path size 2
        int endNode = useOverrideStartNode ? overrideStartNode + 1 : 1;

        if (TryExitCover(out WaitUntil exitRoutine, true))
        {
            yield return exitRoutine;
        }

        //Face desired node first
        yield return turnToFaceCoordRoutine.Start(TurnToFaceCoord(path[endNode]));

        CurrentController.RemoveEventCallback(idleLoopedCallback);

        ClipPostMovementData postMoveClip = new ClipPostMovementData();
        postMoveClip.Reset();
        MoveFromAToBData data = new MoveFromAToBData();
        data.startPosWS = path[startNode];
        data.endPosWS = path[endNode];

        Util.ConditionalDebugLog("START: " + path[startNode].ToString() + " END: " + path[endNode].ToString());

        data.startRotWS = rotationWS;
        data.endRotWS = Quaternion.LookRotation(path[endNode] - path[startNode]);
        data.rotationMode = MoveFromAToBData.RotationMode.NoRotation;
        data.endMoveTime = PER_NODE_MOVE_TIME;
        data.endRotTime = 0.35f;
        data.runCallbackOnArrival = true;
        data.arrivalCallbackCoord = path[endNode];
        data.animSpeed = 1;
        data.onEnteredNodeCallback = onEnteredNodeCallback;
        data.postMoveTimer = 0;

        TryPlay(animClip, out AnimationHandle stopHandle);

        // A negative endMoveTime means the whole clip duration is used.
        data.endMoveTime = endMoveTime >= 0 ? endMoveTime : GetAnimDuration(animClip);

        isMoving = true;
        // Waiting for the clip after the move keeps its event callbacks alive until it ends.
        yield return moveFromNodeToNodeRoutine.Start(MoveFromNodeToNode(data));
        isMoving = false;
        //Wait for clip to finish, otherwise the callback will be thrown out
        yield return stopHandle.waitUntilDone;

        CurrentController.AddEventCallback(idleLoopedCallback);
        RefreshIdle();
    }

    /// <summary>
    /// Multi-node run: exits cover, makes ground actors on the path duck for a vault, turns back
    /// into the bot if in vehicle form, faces path[1], then steps node by node. Each step plays
    /// either the head of the special-clip queue or the run loop, taking its timing from how far
    /// the clip is through its cycle. Afterwards it returns to vehicle form if it started there and
    /// settles into the cover or active idle.
    /// </summary>
    public IEnumerator RunOverGridBot(List<Vector3Int> path, List<Dir> pathDirs, System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, bool checkForCover = true, MovementData movementData = default)
    {
        if (TryExitCover(out WaitUntil exitRoutine, true))
        {
            yield return exitRoutine;
        }

        CurrentController.RemoveEventCallback(idleLoopedCallback);
        bool previousAnimWasQueued = false;

        // Defaults: run loop, left and right halt clips for the final stop, int0 = 2 nodes per
        // loop cycle, and bool0 false so corners are cut diagonally.
        if(!movementData.Setup)
        {
            movementData.int0 = 2;
            movementData.animClip0 = AnimClip.Navigation_Run_Loop;
            movementData.animClip1 = AnimClip.Navigation_Run_Halt_LeftPlant;
            movementData.animClip2 = AnimClip.Navigation_Run_Halt_RightPlant;
            movementData.bool0 = false;
        }

        queuedClips.Clear();
        AnimClip playingQueuedClip = AnimClip.None;

        AnimClip queuedEndClip = AnimClip.None;

        int nodesPerAnimClip = 2;
        int currentNodeInClip = 1;

        float firstDuckWaitTime = 0;
        // Estimated time per step, used only to schedule the ducks of actors being vaulted.
        float timePerMove = MovementTimePerTile * 0.75f;

        vaultingActors.Clear();
        // Ground-occupying living actors on later nodes get vaulted; on the final node actors of
        // the Transformers team are skipped.
        for (int i = 1; i < path.Count; ++i)
        {
            List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(State.Active, path[i]);
            foreach (Actor a in actors)
            {
                if (i != path.Count - 1 || (a.Team & Team.Transformers) == 0) //Don't want to vault into / over Transformers
                {
                    if (a.ActiveState.occupyingSpace == OccupySpace.Ground && a.IsAlive(State.Active))
                    {
                        vaultingActors.Add(i, a);
                        // Each actor's duck transition is timed to end when we reach the node
                        // before it; e.g. at 0.4 s per move, an actor on node 3 finishes ducking
                        // at 0.8 s.
                        a.Avatar.Duck((i - 1) * timePerMove, out float duckTransitionTime);
                        // The first vaulted actor's transition length minus its delay; e.g. a 1.0
                        // s transition on node 2 at 0.4 s per move gives 0.6 s of extra wait
                        // before starting. Zero or negative adds no extra wait.
                        if (vaultingActors.Count == 1)
                        {
                            firstDuckWaitTime = duckTransitionTime - ((i - 1) * timePerMove);
                        }
                    }
                }
            }
        }

        bool transformedToRun = false;

        // A vehicle form turns back into the bot before running; transformedToRun brings it back
        // into vehicle form afterwards.
        if (IsAlt && TryAnimateToForm(Form.Vehicle, Form.Bot, out AnimationHandle transformHandle, out float transformTime))
        {
            transformedToRun = true;
            yield return moveOverGridRoutine.WaitForSeconds(transformTime);
        }
       
        // The turn runs alongside the duck wait below; the loop waits for whichever takes longer.
        turnToFaceCoordRoutine.Start(TurnToFaceCoord(path[1]));

        
        float duckTimer = 0;
        while (turnToFaceCoordRoutine.IsRunning || duckTimer <= firstDuckWaitTime)
        {
            duckTimer += ScaledDeltaTime;
            yield return null;
        }

        //Get start move animation to not stutter
        Actor vaultedActor = null;

        if (onEnteredNodeCallback != null && path.Count > 0)
        {
            List<WaitWhile> entryCallbacks = onEnteredNodeCallback(path[0]);
            foreach (WaitWhile w in entryCallbacks)
            {
                if (w != Routine.WaitNone)
                {
                    yield return w;
                }
            }
        }

        isMoving = true;

        for (int i = 1; i < path.Count; ++i)
        {
            MoveFromAToBData data = new MoveFromAToBData();
            data.startPosWS = path[i - 1];
            data.endPosWS = path[i];
            data.startRotWS = rotationWS;
            data.endRotWS = Quaternion.LookRotation(path[i] - path[i - 1]);
            data.endMoveTime = PER_NODE_MOVE_TIME;
            data.runCallbackOnArrival = true;
            data.arrivalCallbackCoord = path[i];
            data.animSpeed = 1f;

            // A vault node queues the vault clip over two nodes, at half speed when it is the last
            // node.
            if (vaultingActors.TryGetValue(i, out vaultedActor))
            {
                nodesPerAnimClip = 2;
                currentNodeInClip = 1;

                float speed = (i == path.Count - 1) ? 0.5f : 1f;
                queuedClips.Add(new QueuedAnimationData(AnimClip.Navigation_Vault_Run, speed));
            }

            // With nothing queued, a zig-zag ahead (Up, Left, Up, Left or its Right mirror) queues
            // a halt then a turn-start clip of one node each, the turn side following pathDirs[i].
            if (queuedClips.Count == 0)
            {
                if (IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left, Dir.Up, Dir.Left)
                    || IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right, Dir.Up, Dir.Right))
                {
                    nodesPerAnimClip = currentNodeInClip = 1;

                    queuedClips.Add(new QueuedAnimationData(IsLeftFootPlanted ? AnimClip.Navigation_Run_Halt_LeftPlant : AnimClip.Navigation_Run_Halt_RightPlant));
                    queuedClips.Add(new QueuedAnimationData(pathDirs[i] == Dir.Left ? AnimClip.Navigation_Run_Turn_Left_Start : AnimClip.Navigation_Run_Turn_Right_Start));
                }
            }

            // Corner ahead with no vault on the next node. bool0 only aims the end rotation at the
            // next step; otherwise the move cuts the corner straight from path[i-1] to path[i+1]
            // with animSpeed 1/√2 (about 0.707), firing the corner node's callback halfway. The
            // pattern needs pathDirs[i], which exists only when path[i+1] does.
            if (!vaultingActors.TryGetValue(i + 1, out Actor futureVaultedActor))
            {
                if (IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right) || IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left)
                   || IsPatternComingUp(pathDirs, i - 1, Dir.Left, Dir.Right) || IsPatternComingUp(pathDirs, i - 1, Dir.Right, Dir.Left))
                {
                    if (movementData.bool0)
                    {
                        data.endRotWS = Quaternion.LookRotation(path[i + 1] - path[i]);
                    }
                    else
                    {
                        data.animSpeed = 1f / Mathf.Sqrt(2);

                        data.runCallbackOnHalfway = true;
                        data.halfwayCallbackCoord = path[i];
                        // Consumes the corner node, so the loop's own increment continues from the
                        // node after it.
                        ++i;
                        data.endPosWS = path[i];
                        data.endRotWS = Quaternion.LookRotation(path[i] - path[i - 2]);
                        data.runCallbackOnArrival = true;
                        data.arrivalCallbackCoord = path[i];
                    }
                }
            }

            // Angle from the current facing to this step, used for the turn-stop test below.
            float finalAngleFromDir = Vector3.SignedAngle(Forward, data.endPosWS - data.startPosWS, new Vector3(0, 1, 0));
            // Final node: queues a one-node stop clip, the planted-foot halt clip for longer paths
            // or the right-turn stop for a single step.
            if (i == path.Count - 1)
            {
                nodesPerAnimClip = currentNodeInClip = 1;

                if(path.Count > 2)
                {
                    queuedClips.Add(new QueuedAnimationData(IsLeftFootPlanted ? movementData.animClip1 : movementData.animClip2));
                }
                else
                {
                    queuedClips.Add(new QueuedAnimationData(AnimClip.Navigation_Run_Turn_Right_Stop));
                }

                // With cover checks, the end clip is halt-to-idle in the open or a cover entry
                // clip, and the end rotation faces the nearest enemy within faceEnemyInCoverRange,
                // else the cover.
                if (checkForCover)
                {
                    CheckCoverStatus(path[i]);
                    if (!coverAnimData.inCover)
                    {
                        queuedEndClip = AnimClip.Navigation_Run_Halt_to_Idle;
                    }
                    else
                    {
                        queuedEndClip = coverAnimData.inSmallCover ? AnimClip.WalkRun_SmallCover_IntoOutOf : AnimClip.WalkRun_MedCover_OutTo;
                        if (TryGetNearestTeamCoord(path[path.Count - 1], Owner.Team.Is(Team.Player) ? Team.Computer : Team.Player, CommonBase<CommonAbility>.Inst.faceEnemyInCoverRange, out Vector3Int closestEnemy))
                        {
                            data.endRotWS = Quaternion.LookRotation(closestEnemy - path[path.Count - 1]);
                        }
                        else
                        {
                            data.endRotWS = Quaternion.LookRotation(coverAnimData.coverCoord - path[path.Count - 1]);
                        }
                    }
                }
            }

            // Turns sharper than 30 degrees with nothing queued play a walk turn-stop clip for
            // this node, picked by turn side and planted foot; e.g. -45 degrees with the left foot
            // planted plays Walk_Turn_Left_Stop_LeftPlant.
            if (queuedClips.Count == 0 && !movementData.bool0)
            {
                //Only play turn stop and walk clips starting at speed 1 since our run loop only uses 1 speed for our intermediate node moement loops as well
                if (Mathf.Abs(finalAngleFromDir) > 30)
                {
                    bool turnLeft = finalAngleFromDir < 0;
                    AnimClip leftTurnStopWalk = finalAngleFromDir < 0 ? AnimClip.Walk_Turn_Left_Stop_LeftPlant : AnimClip.Walk_Turn_Right_Stop_LeftPlant;
                    AnimClip rightTurnStopWalk = turnLeft ? AnimClip.Walk_Turn_Left_Stop_RightPlant : AnimClip.Walk_Turn_Right_Stop_RightPlant;

                    nodesPerAnimClip = currentNodeInClip = 1;
                    queuedClips.Add(new QueuedAnimationData(IsLeftFootPlanted ? leftTurnStopWalk : rightTurnStopWalk));
                }
            }

            // Starts the queue head when nothing special is playing, passing the surface sound and
            // particle values of the node being entered.
            if (playingQueuedClip == AnimClip.None && queuedClips.Count > 0)
            {
                Node currentNode = GM.Inst.Grid.GetNearestNode(path[i]);
                if(TryPlay(queuedClips[0].animClip, out AnimationHandle _, AnimClip.None, float.MaxValue, queuedClips[0].animSpeed, 0,EventParameter.Surface, CommonBase<CommonSurface>.Inst.GetSFXValue(currentNode.SurfaceParam), CommonBase<CommonSurface>.Inst.GetPFXValue(currentNode.SurfaceParam)))
                {
                    playingQueuedClip = queuedClips[0].animClip;
                    previousAnimWasQueued = true;
                }
                else
                {
                    playingQueuedClip = AnimClip.None;
                }
            }


            // queuedEndClip is only set on the last step, so the end clip is queued once, after
            // the stop clip.
            if (queuedEndClip != AnimClip.None && CurrentAnimationSet.TryGetAnimationInfo(queuedEndClip, out AnimationInfo endClipInfo))
            {
                Node currentNode = GM.Inst.Grid.GetNearestNode(Owner.ActiveState.coord);
                float sfxValue = CommonBase<CommonSurface>.Inst.GetSFXValue(currentNode.SurfaceParam);
                ParticleType pfxValue = CommonBase<CommonSurface>.Inst.GetPFXValue(currentNode.SurfaceParam);
                TryQueue(queuedEndClip, float.MaxValue, 0, 1, 0, EventParameter.Surface, sfxValue, pfxValue);
            }


            // Run loop when nothing special plays. After a queued clip with the right foot
            // planted, the loop starts halfway and the step counts as the cycle's second node so
            // footfalls stay aligned; if TrySetIdle fails, each step uses a whole clip.
            if (playingQueuedClip == AnimClip.None)
            {
                //Assuming only clip startup/end animations result in a footstep, always at end of clip (otherwise does weird stuff with blend timing)
                Node currentNode = GM.Inst.Grid.GetNearestNode(path[i]);
                if(TrySetIdle(movementData.animClip0, AnimClip.None, normalizedStartTime: previousAnimWasQueued && IsRightFootPlanted ? 0.5f : 0, speed: data.animSpeed, parameter: EventParameter.Surface, paramValue: CommonBase<CommonSurface>.Inst.GetSFXValue(currentNode.SurfaceParam), particleType: CommonBase<CommonSurface>.Inst.GetPFXValue(currentNode.SurfaceParam)))
                {
                    nodesPerAnimClip = movementData.int0;
                    if(previousAnimWasQueued)
                    {
                        currentNodeInClip = previousAnimWasQueued && IsRightFootPlanted ? 2 : 1;
                    }
                }
                else
                {
                    nodesPerAnimClip = currentNodeInClip = 1;
                }
                previousAnimWasQueued = false;
            }

            // Same start-time alignment as RunSingleTileBot: current clip time modulo its length,
            // shifted negative past 85%.
            data.startMoveTime = CurrentController.GetClipTime(lastPlayedAnimInfo, 0);
            data.endMoveTime = (lastPlayedAnimInfo != null ? lastPlayedAnimInfo.clip.length : 0.5f);
            data.startMoveTime = data.startMoveTime % data.endMoveTime;
            if (data.startMoveTime > data.endMoveTime * 0.85f)
            {
                data.startMoveTime = data.startMoveTime - data.endMoveTime;
            }
            if (lastPlayedAnimInfo != null)
            {
                // The step ends at its share of the clip; e.g. a 1.0 s loop over 2 nodes ends the
                // first node at 0.5 s and the second at 1.0 s.
                float time = lastPlayedAnimInfo.clip.length / nodesPerAnimClip;
                data.endMoveTime = time * currentNodeInClip;
            }
            // After the last node of a clip cycle the counter wraps to 1 and the queue head is
            // removed, letting the next queued clip start on the following step.
            currentNodeInClip++;
            if (currentNodeInClip > nodesPerAnimClip)
            {
                if (queuedClips.Count > 0)
                {
                    queuedClips.RemoveAt(0);
                    playingQueuedClip = AnimClip.None;
                }
                currentNodeInClip = 1;
            }
            if (lastPlayedAnimInfo != null)
            {
                SetupMoveAToBEventTimings(ref data, lastPlayedAnimInfo);
            }
            data.currentTime = data.startMoveTime;
            // Clips flagged autoSmoothGridRotation rotate with ease-in-out and others rotate
            // linearly; with no clip info, ease-in-out is used.
            bool autoRotate = lastPlayedAnimInfo != null && !lastPlayedAnimInfo.autoSmoothGridRotation;
            data.rotationMode = autoRotate ? MoveFromAToBData.RotationMode.Flat : MoveFromAToBData.RotationMode.EaseInOut;

            data.onEnteredNodeCallback = onEnteredNodeCallback;
            yield return moveFromNodeToNodeRoutine.Start(MoveFromNodeToNode(data));

            //Start ducking once we hit the halfway point of the first node movement leading to a vaulting point
            vaultedActor?.Avatar?.RefreshIdle();
        }

        isMoving = false;

        if (transformedToRun && TryAnimateToForm(Form.Bot, Form.Vehicle, out transformHandle, out transformTime))
        {
            yield return moveOverGridRoutine.WaitForSeconds(transformTime);
        }
        CurrentController.AddEventCallback(idleLoopedCallback);

        // Without cover checks or cover at the end, the bot settles into active idle; small cover
        // uses its own loop.
        if (!checkForCover || !coverAnimData.inCover)
        {
            TrySetIdle(overrideIdleAnim: AnimClip.ActiveIdle_Loop, overrideOutroAnim: AnimClip.PassiveIdle_Loop);
        }
        else
        {
            AnimClip toPlay = coverAnimData.inSmallCover ? AnimClip.ActiveIdle_SmallCover_Loop : AnimClip.ActiveIdle_Loop;
            TrySetIdle(overrideIdleAnim: toPlay, overrideOutroAnim: AnimClip.PassiveIdle_Loop);
        }

        // footstepPFX comes from the base class; it is stopped and cleared here so it does not
        // outlive the run.
        if (footstepPFX)
        {
            footstepPFX.StopParticles();
            footstepPFX = null;
        }
        RefreshIdle();
    }

    /// <summary>
    /// Drives the vehicle form over the Grid along Bezier curves, transforming back to the bot form near the end of the path
    /// </summary>
    public IEnumerator DriveOverGridAlt(List<Vector3Int> path, List<Dir> pathDirs, System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, TransformData transformData = default(TransformData), bool checkForCover = true)
    {
        // Cover is left with its exit animation before any turn or transform.
        if (TryExitCover(out WaitUntil exitRoutine, true))
        {
            yield return exitRoutine;
        }

        ClipPostMovementData postMoveClip = new ClipPostMovementData();
        postMoveClip.Reset();
        // Overhead UI is switched off here and back on with ShowAllOverheadUI once the drive ends.
        UIM.Inst.ShowOverheadUIOnAllExceptActor(Owner, false);

        yield return turnToFaceCoordRoutine.Start(TurnToFaceCoord(path[1]));

        // Transforms into the vehicle if needed and waits until the form objects have settled.
        if (form != Form.Vehicle && TryAnimateToForm(form, Form.Vehicle, out AnimationHandle toVehicleHandle, out float toVehicleTime))
        {
            while (IsAnimatingTransform)
            {
                yield return null;
            }
        }

        TrySetIdle(AnimClip.Transform_Drive_Loop, AnimClip.None);

        bool easedIn = false;
        Vector3 newPosition = Owner.transform.position;
        // Index where the vehicle starts turning back into the bot: triggerXNodesBeforeEnd before
        // the last node, floored at 0. E.g. 6 nodes and 2 before the end gives index 3;
        // default(TransformData) has 0, so the last node.
        int transformOutIdx = Mathf.Max(0, path.Count - 1 - transformData.triggerXNodesBeforeEnd);

        if (onEnteredNodeCallback != null && path.Count > 0)
        {
            // The start node's callback runs, but its returned waits are not yielded, unlike later
            // node callbacks.
            onEnteredNodeCallback(path[0]);
        }

        isMoving = true;

        // ctd is reset at the start of every segment; one segment may consume several nodes by
        // advancing i.
        for (int i = 1; i < path.Count; ++i)
        {
            ParticleType spinPFX = ParticleType.None;
            ctd.Reset();
            ctd.rotationAWS = rotationWS;
            ctd.rotationMode = CTD.RotationMode.Constant;

            //Transform out on the trigger node and run straight to the end of the path
            bool startedTransformOut = false;
            // On the trigger node, unless transforms are skipped or suppressed, the vehicle-to-bot
            // clips start and the rest of the path becomes one straight curve to the last node.
            // Its time is the transform time, or the bot clip's EndMove event time when it has
            // one; with rootMotion the clip moves the avatar and rotation goes from the current
            // facing to transformData.rotationWS.
            if (!transformData.skipTransform && !transformData.forceNoEndXformTrigger && i == transformOutIdx && form != Form.Bot)
            {
                if (TryAnimateToForm(form, Form.Bot, out ctd.animHandle, out float transformTime, transformData.vehClip, transformData.botClip, transformData.rootMotion ? 0f : float.MaxValue))
                {
                    ctd.traversalTime = transformTime;
                    if (TryGetAnimationEvent(transformData.botClip, AnimationEventType.EndMove, out AnimationEvent endMoveEvent))
                    {
                        ctd.traversalTime = endMoveEvent.eventTime;
                    }
                    ctd.interpolation = CTD.Interp.Flat;
                    ctd.shape = CTD.CurveShape.StraightToEnd;
                    ctd.rootMotion = transformData.rootMotion;
                    ctd.animClip = transformData.botClip;
                    ctd.rotationMode = transformData.rootMotion ? CTD.RotationMode.AToB : CTD.RotationMode.Constant;
                    ctd.rotationAWS = rotationWS;
                    ctd.rotationBWS = transformData.rotationWS;
                    startedTransformOut = true;
                }
            }

            if (!startedTransformOut)
            {
                // Shape for the coming corner, tested in order: drift (only with
                // rootMotionAroundCorners and no transform playing), then plain turn. A corner
                // counts when its turn is the step into the transform node, or when an Up-turn-Up
                // run ahead does not touch pathDirs[transformOutIdx].
                if (!IsAnimatingTransform && rootMotionAroundCorners
                    && ((i + 1 == transformOutIdx && IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left))
                    || IsPatternComingUp(pathDirs, i - 1, transformOutIdx, Dir.Up, Dir.Left, Dir.Up)))
                {
                    ctd.shape = CTD.CurveShape.DriftLeft;
                }
                else if (!IsAnimatingTransform && rootMotionAroundCorners
                    && ((i + 1 == transformOutIdx && IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right))
                    || IsPatternComingUp(pathDirs, i - 1, transformOutIdx, Dir.Up, Dir.Right, Dir.Up)))
                {
                    ctd.shape = CTD.CurveShape.DriftRight;
                }
                else if ((i + 1 == transformOutIdx && IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left))
                    || IsPatternComingUp(pathDirs, i - 1, transformOutIdx, Dir.Up, Dir.Left, Dir.Up))
                {
                    ctd.shape = CTD.CurveShape.TurnLeft;
                }
                else if ((i + 1 == transformOutIdx && IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right))
                    || IsPatternComingUp(pathDirs, i - 1, transformOutIdx, Dir.Up, Dir.Right, Dir.Up))
                {
                    ctd.shape = CTD.CurveShape.TurnRight;
                }
            }

            //Sets up the Bezier curve for the CTD as a straight line by default
            ctd.SetCurvePoint(0, path[i - 1]);
            // Default straight Bezier: inner control points at one and two thirds along the step
            // direction from Util.ToNormalDirection; for a one-unit step along x from the origin,
            // (0.333,0,0) and (0.667,0,0).
            ctd.SetCurvePoint(3, path[i]);
            Vector3 normalLocalDir = (Vector3)Util.ToNormalDirection(path[i] - path[i - 1]);
            Vector3 firstFrac = ctd.GetCurvePoint(0) + (normalLocalDir * 0.33333f);
            ctd.SetCurvePoint(1, firstFrac);
            Vector3 secondFrac = ctd.GetCurvePoint(0) + (normalLocalDir * 0.66666f);
            ctd.SetCurvePoint(2, secondFrac);

            // Node callbacks for the remaining nodes get trigger times from MathfX.Percent over
            // the index range from the step start to the last node. The loop leaves i at
            // path.Count, so the outer loop ends after this segment.
            if (ctd.shape.Is(CTD.CurveShape.StraightToEnd))
            {
                Vector3Int startCoord = path[i - 1];
                Vector3Int endCoord = path[path.Count - 1];
                float startIdx = i - 1f;
                float endIdx = path.Count - 1f;
                ctd.SetCurvePoint(0, startCoord);
                ctd.SetCurvePoint(1, Vector3.Lerp(startCoord, endCoord, 0.333f));
                ctd.SetCurvePoint(2, Vector3.Lerp(startCoord, endCoord, 0.667f));
                ctd.SetCurvePoint(3, endCoord);
                while (i < path.Count)
                {
                    ctd.AddNodeData(MathfX.Percent(startIdx, endIdx, i), path[i], onEnteredNodeCallback);
                    ++i;
                }
            }
            else if (ctd.shape.Is(CTD.CurveShape.Drift))
            {
                // Drift shapes are only chosen when rootMotionAroundCorners is set, so drift
                // segments always use root motion. Rotation goes from the current facing to 90
                // degrees left or right of the first control direction, with the side's turn clip
                // and dust-spin particle.
                if (rootMotionAroundCorners)
                {
                    ctd.rootMotion = true;
                }
                ctd.rotationMode = CTD.RotationMode.AToB;
                ctd.rotationBWS = Quaternion.Euler(0, ctd.shape.Is(CTD.CurveShape.DriftLeft) ? -90 : 90, 0) * Quaternion.LookRotation(ctd.GetCurvePoint(1) - ctd.GetCurvePoint(0));
                if (ctd.shape.Is(CTD.CurveShape.DriftLeft))
                {
                    ctd.animClip = AnimClip.Transform_Turn_Left;
                    spinPFX = ParticleType.VFXHandler_DustspinLeft;
                }
                else if (ctd.shape.Is(CTD.CurveShape.DriftRight))
                {
                    ctd.animClip = AnimClip.Transform_Turn_Right;
                    spinPFX = ParticleType.VFXHandler_DustspinRight;
                }
            }
            else if (ctd.shape.Is(CTD.CurveShape.Turn))
            {
                // Turn: both inner control points sit on the corner node, so the curve bends
                // through it to the node after; callbacks fire at 0.5 and 1.0 and the facing
                // rotates 90 degrees toward the turn side.
                ctd.AddNodeData(0.5f, path[i], onEnteredNodeCallback);
                ctd.SetCurvePoint(1, path[i]);
                ctd.SetCurvePoint(2, path[i]);
                ++i;
                ctd.SetCurvePoint(3, path[i]);
                ctd.AddNodeData(1.0f, path[i], onEnteredNodeCallback);
                ctd.rotationMode = CTD.RotationMode.AToB;
                ctd.rotationBWS = Quaternion.Euler(0, ctd.shape.Is(CTD.CurveShape.TurnLeft) ? -90 : 90, 0) * Quaternion.LookRotation(ctd.GetCurvePoint(1) - ctd.GetCurvePoint(0));
            }
            else
            {
                // An Up then sideways step starts a zig-zag; following alternating Left/Right
                // steps are absorbed, and the curve runs from the first to the last in-between
                // node to the next node.
                Vector3Int firstBetweenCoord = path[i];
                List<Vector3Int> betweenCoords = new List<Vector3Int>();
                if (IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left) || IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right))
                {
                    betweenCoords.Add(path[i]);
                    ++i;
                    while (IsPatternComingUp(pathDirs, i - 1, Dir.Left, Dir.Right) || IsPatternComingUp(pathDirs, i - 1, Dir.Right, Dir.Left))
                    {
                        betweenCoords.Add(path[i]);
                        ++i;
                    }
                }

                if (betweenCoords.Count > 0)
                {
                    // Callbacks spread evenly over the in-between nodes, e.g. three nodes fire at
                    // 1/3, 2/3 and 1.0, then the end node at 1.0. With an even count the side turn
                    // clip plays toward the side the end lies on; a zero cross product means a
                    // straight line and no clip.
                    bool evenTurns = betweenCoords.Count % 2 == 0;
                    float equalTriggersForBetweenTiles = 1.0f / betweenCoords.Count;
                    for (int j = 0; j < betweenCoords.Count; ++j)
                    {
                        ctd.AddNodeData((j + 1) * equalTriggersForBetweenTiles, betweenCoords[j], onEnteredNodeCallback);
                    }
                    ctd.SetCurvePoint(1, firstBetweenCoord);
                    ctd.SetCurvePoint(2, betweenCoords[betweenCoords.Count - 1]);
                    ctd.SetCurvePoint(3, path[i]);
                    ctd.AddNodeData(1.0f, path[i], onEnteredNodeCallback);

                    if (evenTurns)
                    {
                        Vector3 cross = Vector3.Cross(Forward, ctd.GetCurvePoint(3) - ctd.GetCurvePoint(0));
                        float cross2d = Vector3.Dot(cross.normalized, Vector3.up);
                        //It's a straight line, keep rolling
                        if (cross2d != 0)
                        {
                            ctd.animClip = cross2d < 0 ? AnimClip.Transform_Turn_Left : AnimClip.Transform_Turn_Right;
                        }
                    }
                }
                else
                {
                    // A plain straight step turns toward the next step as it goes.
                    ctd.rotationMode = CTD.RotationMode.LookAhead;
                }
            }

            // Segments without callbacks get one at the end; for root-motion clips it fires at the
            // EndMove event's fraction of the clip, e.g. EndMove at 0.6 s in a 1.2 s clip fires at
            // 0.5.
            if (ctd.nodeDatas.Count == 0)
            {
                float triggerTime = 1;
                if (ctd.rootMotion && ctd.animClip != AnimClip.None && TryGetAnimationInfo(ctd.animClip, out AnimationInfo rootInfo) && rootInfo.TryGetAnimationEvent(AnimationEventType.EndMove, out AnimationEvent rootEndMove))
                {
                    triggerTime = Mathf.Clamp01(rootEndMove.eventTime / rootInfo.clip.length);
                }
                ctd.AddNodeData(triggerTime, path[i], onEnteredNodeCallback);
            }

            // Time follows curve length unless a transform is animating, in which case the
            // transform branch's time stays; e.g. 0.25 s per tile over a 2-unit curve gives 0.5 s.
            if (!IsAnimatingTransform)
            {
                ctd.traversalTime = altMovementTimePerTile * ctd.ApproximateCurveDistance();
            }

            // Scales a non-root-motion clip so its exit length matches the curve time; e.g. a 0.75
            // s clip over a 1.5-unit curve at 0.25 s per tile plays at 0.75 / 1.5 / 0.25 = 2.
            if (ctd.animClip != AnimClip.None && !ctd.rootMotion && CurrentAnimationSet.TryGetAnimationInfo(ctd.animClip, out AnimationInfo clipInfo))
            {
                float totalAnimTime = clipInfo.clip.length * clipInfo.normalizedExitTime;
                ctd.animSpeed = totalAnimTime / ctd.ApproximateCurveDistance() / altMovementTimePerTile;
            }

            // On the last node, cover decides the post-move clip, started with no transition.
            if (checkForCover && i == path.Count - 1)
            {
                CheckCoverStatus(path[i]);
                if (coverAnimData.inCover)
                {
                    postMoveClip.clip = coverAnimData.inSmallCover ? AnimClip.WalkRun_SmallCover_IntoOutOf : AnimClip.Transform_Drive_Stop_Med_Cover;
                    postMoveClip.transitionTime = 0;
                }
            }

            if (spinPFX == ParticleType.VFXHandler_DustspinRight || spinPFX == ParticleType.VFXHandler_DustspinLeft)
            {
                if (TryGetAnchorPoint(AnchorPoint.VehicleRear, out Transform rearAnchor))
                {
                    PSM.Inst.Play(spinPFX, rearAnchor);
                    Util.ConditionalDebugLog("Playing particle effect");
                }
                else
                {
                    Util.ConditionalDebugLog("Failed to find rear anchor point");
                }
            }

            // Starts the segment clip unless the transform branch already started one into
            // ctd.animHandle; root-motion clips get a transition argument of 0.
            if (!ctd.animHandle.IsValid && ctd.animClip != AnimClip.None)
            {
                TryPlay(ctd.animClip, out ctd.animHandle, AnimClip.None, ctd.rootMotion ? 0f : float.MaxValue, ctd.animSpeed);
            }

            //Travel along the Bezier curve and rotate to the appropriate orientation
            float traversalTimer = 0;
            int nodeDataIdx = 0;
            // Turn-rate cap of 1080 degrees per second scaled by traversal time, e.g. 540 degrees
            // per second on a 0.5 s segment.
            float maxDegreesPerSecond = 1080.0f * ctd.traversalTime;
            float percent = 0;

            // Only the first segment eases in; a root-motion drift clears easedIn afterwards so
            // the next segment eases in again.
            if (!easedIn)
            {
                ctd.interpolation = CTD.Interp.EaseIn;
                easedIn = true;
            }

            // Root motion: both form roots take the start rotation and the clip moves them;
            // callbacks fire as the clip's normalized time passes their trigger times, without
            // yielding their waits. After EndMove the vehicle resumes the drive loop, the owner
            // snaps to the curve end and rotationWS takes the final facing.
            if (ctd.rootMotion && ctd.animHandle.IsValid)
            {
                IsPlayingRootMotion = true;
                botForm.transform.rotation = ctd.rotationAWS;
                altForm.transform.rotation = ctd.rotationAWS;

                while (ctd.animHandle.IsWaitingForEventOrEnd(AnimationEventType.EndMove))
                {
                    while (nodeDataIdx < ctd.nodeDatas.Count && ctd.nodeDatas[nodeDataIdx].normalizedTriggerTime <= ctd.animHandle.NormalizedClipTime)
                    {
                        CTD.NodeData nodeData = ctd.nodeDatas[nodeDataIdx];
                        if (nodeData.onEnteredNodeCallback != null)
                        {
                            nodeData.onEnteredNodeCallback(nodeData.coord);
                        }
                        ++nodeDataIdx;
                    }
                    yield return null;
                }

                if (form != Form.Bot)
                {
                    TryPlay(AnimClip.Transform_Drive_Loop, out AnimationHandle driveHandle, AnimClip.None, 0f);
                }
                Owner.transform.position = ctd.GetCurvePoint(3);
                IsPlayingRootMotion = false;

                switch (ctd.rotationMode)
                {
                    case CTD.RotationMode.Constant:
                    case CTD.RotationMode.LookAhead:
                        if (ctd.GetCurvePoint(3) != ctd.GetCurvePoint(0))
                        {
                            rotationWS = Quaternion.LookRotation(ctd.GetCurvePoint(3) - ctd.GetCurvePoint(0));
                        }
                        break;
                    case CTD.RotationMode.AToB:
                        rotationWS = ctd.rotationBWS;
                        break;
                    default:
                        break;
                }

                // Callbacks not yet fired run now, and their waits are yielded.
                while (nodeDataIdx < ctd.nodeDatas.Count)
                {
                    CTD.NodeData nodeData = ctd.nodeDatas[nodeDataIdx];
                    if (nodeData.onEnteredNodeCallback != null)
                    {
                        List<WaitWhile> entryCallbacks = nodeData.onEnteredNodeCallback(nodeData.coord);
                        foreach (WaitWhile w in entryCallbacks)
                        {
                            if (w != Routine.WaitNone)
                            {
                                yield return w;
                            }
                        }
                    }
                    ++nodeDataIdx;
                }
            }
            else
            {
                // Curve branch: moves along the Bezier by eased time, rotates per rotationMode,
                // and fires node callbacks whose trigger time has passed, yielding their waits
                // before the transform moves that frame.
                while (traversalTimer < ctd.traversalTime)
                {
                    traversalTimer += ScaledDeltaTime;
                    percent = Mathf.Clamp01(traversalTimer / ctd.traversalTime);
                    float curvePercent = percent;
                    if (ctd.interpolation == CTD.Interp.EaseIn)
                    {
                        curvePercent = MathfX.EaseInCurve(percent);
                    }
                    else if (ctd.interpolation == CTD.Interp.EaseOut)
                    {
                        curvePercent = MathfX.EaseOutCurve(percent);
                    }
                    else if (ctd.interpolation == CTD.Interp.EaseInOut)
                    {
                        curvePercent = MathfX.EaseInOutCurve(percent);
                    }

                    newPosition = ctd.GetPointOnCurve(curvePercent);
                    switch (ctd.rotationMode)
                    {
                        case CTD.RotationMode.Constant:
                            // Constant looks 0.05 ahead on the curve and turns toward it at the
                            // capped rate.
                            Vector3 lookAhead = ctd.GetPointOnCurve(curvePercent + 0.05f);
                            if (lookAhead != Owner.transform.position)
                            {
                                rotationWS = Quaternion.RotateTowards(rotationWS, Quaternion.LookRotation(lookAhead - Owner.transform.position), maxDegreesPerSecond * ScaledDeltaTime);
                            }
                            break;
                        // AToB blends from the start to the end rotation by curve progress.
                        case CTD.RotationMode.AToB:
                            rotationWS = Quaternion.Lerp(ctd.rotationAWS, ctd.rotationBWS, curvePercent);
                            break;
                        // LookAhead blends toward the next step's direction while at least two
                        // nodes follow i, otherwise turns toward the final node at the capped
                        // rate.
                        case CTD.RotationMode.LookAhead:
                            if (i < path.Count - 2 && path[i + 1] != path[i])
                            {
                                rotationWS = Quaternion.Lerp(ctd.rotationAWS, Quaternion.LookRotation(path[i + 1] - path[i]), curvePercent);
                            }
                            else if ((Vector3)path[path.Count - 1] != Owner.transform.position)
                            {
                                rotationWS = Quaternion.RotateTowards(rotationWS, Quaternion.LookRotation((Vector3)path[path.Count - 1] - Owner.transform.position), maxDegreesPerSecond * ScaledDeltaTime);
                            }
                            break;
                        default:
                            break;
                    }

                    // Sets the transform sound's Surface parameter from the node about to trigger,
                    // before its callback runs.
                    if (transformSFXInstance.isValid() && nodeDataIdx < ctd.nodeDatas.Count && ctd.nodeDatas[nodeDataIdx].normalizedTriggerTime <= percent)
                    {
                        Node surfaceNode = GM.Inst.Grid.GetNearestNode(ctd.nodeDatas[nodeDataIdx].coord);
                        transformSFXInstance.setParameterByName(EventParameter.Surface.ToString(), CommonBase<CommonSurface>.Inst.GetSFXValue(surfaceNode.SurfaceParam));
                    }

                    while (nodeDataIdx < ctd.nodeDatas.Count && ctd.nodeDatas[nodeDataIdx].normalizedTriggerTime <= percent)
                    {
                        CTD.NodeData nodeData = ctd.nodeDatas[nodeDataIdx];
                        if (nodeData.onEnteredNodeCallback != null)
                        {
                            List<WaitWhile> entryCallbacks = nodeData.onEnteredNodeCallback(nodeData.coord);
                            foreach (WaitWhile w in entryCallbacks)
                            {
                                if (w != Routine.WaitNone)
                                {
                                    yield return w;
                                }
                            }
                        }
                        ++nodeDataIdx;
                    }

                    Owner.transform.position = newPosition;
                    yield return null;
                }
            }

            // Resetting easedIn makes the next segment after a root-motion drift start gently
            // again.
            if (ctd.shape.Is(CTD.CurveShape.Drift) && rootMotionAroundCorners)
            {
                easedIn = false;
            }
        }
        isMoving = false;
        UIM.Inst.ShowAllOverheadUI(true);

        // Unless skipped or suppressed, the vehicle turns back into the bot at the end; if the
        // trigger node already did so, form is Bot and this is skipped.
        if (form != Form.Bot && !transformData.skipTransform && !transformData.forceNoEndXformTrigger)
        {
            TryAnimateToForm(form, Form.Bot, out AnimationHandle vehicleToBotHandle, out float vehicleToBotTime);
        }

        // One frame passes before polling IsAnimatingTransform, then the routine waits for the
        // form objects to settle.
        yield return null;
        while (IsAnimatingTransform)
        {
            yield return null;
        }

        // Without cover at the end the bot settles into active idle; in cover it first rotates per
        // RotateToCover.
        if (!checkForCover || !coverAnimData.inCover)
        {
            TrySetIdle(overrideIdleAnim: AnimClip.ActiveIdle_Loop, overrideOutroAnim: AnimClip.PassiveIdle_Loop);
        }
        else
        {
            yield return RotateToCover();

            if (coverAnimData.inSmallCover)
            {
                TrySetIdle(overrideIdleAnim: AnimClip.ActiveIdle_SmallCover_Loop, overrideOutroAnim: AnimClip.ActiveIdle_Loop);
            }
            else
            {
                postMoveClip.clip = AnimClip.None;
                TrySetIdle(overrideIdleAnim: AnimClip.ActiveIdle_Loop, overrideOutroAnim: AnimClip.PassiveIdle_Loop);
            }
        }

        // Plays the post-move cover clip; CalculatePostMovementRotation stores the yaw to the
        // cover.
        if (postMoveClip.clip != AnimClip.None && TryPlay(postMoveClip.clip, out AnimationHandle postMoveAnimHandle))
        {
            coverAnimData.CalculatePostMovementRotation(rotationWS, Owner.ActiveState.coord);
            while (!postMoveAnimHandle.isDone())
            {
                // When no separate turn was required, the yaw is applied in step with the clip's
                // normalized time, while the position eases toward the last node at 10× scaled
                // delta per frame.
                if (!coverAnimData.requirePMRotation && coverAnimData.inCover)
                {
                    float currentRotAngle = Mathf.Lerp(0, coverAnimData.pmRotAngle, postMoveAnimHandle.NormalizedClipTime);
                    rotationWS = coverAnimData.pmStartRotWS * Quaternion.AngleAxis(currentRotAngle, Vector3.up);
                }
                Owner.transform.position = Vector3.Lerp(Owner.transform.position, path[path.Count - 1], ScaledDeltaTime * 10);
                yield return null;
            }
        }

        RefreshIdle();
    }

    /// <summary>
    /// Flying path for the vehicle form. It becomes the jet first when needed, then follows Bezier
    /// segments built from path patterns: shifts (Up, side, opposite side) over three nodes, drifts
    /// round single corners, or zig-zags, each with a roll clip toward the side. Reaching the node
    /// triggerXNodesBeforeEnd before the end starts the vehicle-to-bot transform, and later
    /// segments take half its move time with ease-out.
    /// </summary>
    public IEnumerator FlyOverGridAlt(List<Vector3Int> path, List<Dir> pathDirs, System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, TransformData transformData = default(TransformData), bool checkForCover = true, MovementData movementData = default, float overrideMovementTime = float.MaxValue)
    {
        if (TryExitCover(out WaitUntil exitRoutine, true))
        {
            yield return exitRoutine;
        }
        UIM.Inst.ShowOverheadUIOnAllExceptActor(Owner, false);

        ClipPostMovementData postMoveClip = new ClipPostMovementData();
        postMoveClip.Reset();

        // Defaults: drive loop as idle, left and right roll clips for sideways moves.
        if (!movementData.Setup)
        {
            movementData.animClip0 = AnimClip.Transform_Drive_Loop;
            movementData.animClip1 = AnimClip.Transform_RollLeft;
            movementData.animClip2 = AnimClip.Transform_RollRight;
        }

        if (form != Form.Vehicle)
        {
            int googIdxStart = 1;
            // Flight time is (path.Count - 1) tiles minus the bot clip's EndMove time;
            // transforming here happens only if Transform_Into is at least that long. E.g. 5 nodes
            // at 0.25 s give 1.0 s, minus 0.3 s leaves 0.7 s, so a 0.8 s Into clip transforms
            // first.
            float totalFrameMovingJetMode = (path.Count - googIdxStart) * altMovementTimePerTile;
            if (CurrentAnimationSet.TryGetAnimationInfo(transformData.botClip, out AnimationInfo outInfo) && outInfo.TryGetAnimationEvent(AnimationEventType.EndMove, out AnimationEvent outEvent))
            {
                totalFrameMovingJetMode -= outEvent.eventTime;
            }
            if (CurrentAnimationSet.TryGetAnimationInfo(AnimClip.Transform_Into, out AnimationInfo intoInfo) && intoInfo.clip.length >= totalFrameMovingJetMode)
            {
                yield return transformToJetRoutine.Start(TransformToJetRoutine(path[1]));
            }
        }

        bool transformingOut = false;
        float transformTraversalTime = 0;
        TrySetIdle(overrideIdleAnim: movementData.animClip0);

        isMoving = true;

        for (int i = 1; i < path.Count;)
        {
            ctd.Reset();

            bool addedStartNodeData = false;
            // The first segment also adds a callback-free trigger at 0 for path[0].
            if (i == 1)
            {
                ctd.AddNodeData(0.0f, path[i - 1], null);
                addedStartNodeData = true;

                // TryAnimateToForm changes form at once, so this only runs when the pre-transform
                // above did not.
                if (form != Form.Vehicle)
                {
                    yield return transformToJetRoutine.Start(TransformToJetRoutine(path[i]));
                }
            }

            //Check for our grouped start curve patterns first
            if ((i + 3 == path.Count && IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left, Dir.Right))
                || (IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left, Dir.Right, Dir.Up)))
            {
                // Shift needs three pattern entries and drift two; the i + 3 and i + 2 ==
                // path.Count variants accept the pattern without its trailing Up when the path
                // ends right after it.
                ctd.shape = CTD.CurveShape.ShiftLeft;
            }
            else if ((i + 3 == path.Count && IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right, Dir.Left))
                || (IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right, Dir.Left, Dir.Up)))
            {
                ctd.shape = CTD.CurveShape.ShiftRight;
            }
            else if ((i + 2 == path.Count && IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left))
                || (IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left, Dir.Up)))
            {
                ctd.shape = CTD.CurveShape.DriftLeft;
            }
            else if ((i + 2 == path.Count && IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right))
                || (IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right, Dir.Up)))
            {
                ctd.shape = CTD.CurveShape.DriftRight;
            }

            //Sets up the Bezier curve for the CTD, straight is up to the last node and then 1 turn delay tile for optional hard clip turns
            ctd.SetCurvePoint(0, path[i - 1]);
            ctd.SetCurvePoint(3, path[i]);
            Vector3 normalLocalDir = (Vector3)Util.ToNormalDirection(path[i] - path[i - 1]);
            Vector3 firstFrac = ctd.GetCurvePoint(0) + (normalLocalDir * 0.33333f);
            ctd.SetCurvePoint(1, firstFrac);
            Vector3 secondFrac = ctd.GetCurvePoint(0) + (normalLocalDir * 0.66666f);
            ctd.SetCurvePoint(2, secondFrac);

            // 0.5 doubles the roll clip's speed, used for shifts and even zig-zags.
            float speedScalar = 1;
            //If got a curved turn set up this node and the next as the 2 control points
            if (!IsAnimatingTransform && ctd.shape != CTD.CurveShape.Default)
            {
                // Shift: the next three nodes become the inner control points and the end, with
                // callbacks at 0.33, 0.66 and 1.0; i advances two nodes here and one more at the
                // loop end.
                if (ctd.shape.Is(CTD.CurveShape.Shift))
                {
                    ctd.SetCurvePoint(1, (Vector3)path[i]);
                    ctd.AddNodeData(0.33f, path[i], onEnteredNodeCallback);
                    ++i;
                    ctd.SetCurvePoint(2, (Vector3)path[i]);
                    ctd.AddNodeData(0.66f, path[i], onEnteredNodeCallback);
                    ++i;
                    ctd.SetCurvePoint(3, (Vector3)path[i]);
                    ctd.AddNodeData(1.0f, path[i], onEnteredNodeCallback);
                    speedScalar = 0.5f;
                    ctd.rotationMode = CTD.RotationMode.Constant;
                    ctd.animClip = ctd.shape.Is(CTD.CurveShape.ShiftLeft) ? movementData.animClip1 : movementData.animClip2;
                }
                else if (ctd.shape.Is(CTD.CurveShape.Drift))
                {
                    Vector3 normal = (Vector3)Util.ToNormalizedVector3(path[i - 1] - path[i]);
                    Vector3 tangentExit = (Vector3)Util.ToNormalizedVector3(path[i + 1] - path[i]);

                    // Drift: the inner control points sit half of the normalized offset back along
                    // the incoming step and forward along the outgoing one, rounding the corner;
                    // e.g. corner (0,0,1) entered from (0,0,0) and leaving to (1,0,1) gives
                    // (0,0,0.5) and (0.5,0,1).
                    ctd.SetCurvePoint(1, path[i] + (normal * 0.5f));
                    ctd.SetCurvePoint(2, path[i] + (tangentExit * 0.5f));
                    ctd.AddNodeData(0.5f, path[i], onEnteredNodeCallback);
                    ++i;
                    ctd.SetCurvePoint(3, (Vector3)path[i]);
                    ctd.AddNodeData(1.0f, path[i], onEnteredNodeCallback);
                    ctd.rotationMode = CTD.RotationMode.Constant;
                    ctd.animClip = ctd.shape.Is(CTD.CurveShape.DriftLeft) ? movementData.animClip1 : movementData.animClip2;
                }
            }
            else
            {
                List<Vector3Int> betweenCoords = new List<Vector3Int>();
                // Zig-zag: an Up then sideways step absorbs the following alternating Left/Right
                // steps, with callbacks spread evenly over the in-between nodes.
                if (IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Left) || IsPatternComingUp(pathDirs, i - 1, Dir.Up, Dir.Right))
                {
                    betweenCoords.Add(path[i]);
                    ++i;
                    while (IsPatternComingUp(pathDirs, i - 1, Dir.Left, Dir.Right) || IsPatternComingUp(pathDirs, i - 1, Dir.Right, Dir.Left))
                    {
                        betweenCoords.Add(path[i]);
                        ++i;
                    }
                }

                if (betweenCoords.Count > 0)
                {
                    float equalTriggersForBetweenTiles = 1.0f / betweenCoords.Count;
                    for (int j = 0; j < betweenCoords.Count; ++j)
                    {
                        ctd.AddNodeData((j + 1) * equalTriggersForBetweenTiles, betweenCoords[j], onEnteredNodeCallback);
                    }
                    // True for an even count of in-between nodes; those roll at double speed.
                    bool oddTurnsLeft = betweenCoords.Count % 2 == 0;
                    ctd.SetCurvePoint(1, (Vector3)betweenCoords[0]);
                    ctd.SetCurvePoint(2, (Vector3)betweenCoords[betweenCoords.Count - 1]);

                    if (oddTurnsLeft)
                    {
                        speedScalar = 0.5f;
                    }
                    ctd.SetCurvePoint(3, path[i]);
                    ctd.AddNodeData(1.0f, path[i], onEnteredNodeCallback);
                    ctd.rotationMode = CTD.RotationMode.Constant;
                    
                    // The roll side comes from which side of Forward the segment end lies; a zero
                    // cross product keeps no clip.
                    Vector3 cross = Vector3.Cross(Forward, ctd.GetCurvePoint(3) - ctd.GetCurvePoint(0));
                    float cross2d = Vector3.Dot(cross.normalized, Vector3.up);
                    //It's a straight line, keep rolling
                    if (cross2d != 0)
                    {
                        ctd.animClip = cross2d < 0 ? movementData.animClip1 : movementData.animClip2;
                    }
                }
            }

            // Guarantees a callback at the segment end; on the first segment the start entry at 0
            // does not count.
            if (ctd.nodeDatas.Count == 0 || (addedStartNodeData && ctd.nodeDatas.Count == 1))
            {
                ctd.AddNodeData(1, path[i], onEnteredNodeCallback);
            }

            // Clip speed: exit length over curve length, divided by speedScalar and the per-tile
            // time.
            if (ctd.animClip != AnimClip.None && CurrentAnimationSet.TryGetAnimationInfo(ctd.animClip, out AnimationInfo clipInfo))
            {
                float totalAnimTime = clipInfo.clip.length * clipInfo.normalizedExitTime;
                ctd.animSpeed = (totalAnimTime / ctd.ApproximateCurveDistance()) / speedScalar / altMovementTimePerTile;

                float stopTime = float.MaxValue;
                // Roll clips pass their transitionOutTime as the transition argument; other clips
                // pass float.MaxValue.
                if (ctd.animClip == movementData.animClip1 || ctd.animClip == movementData.animClip2)
                {
                    stopTime = clipInfo.transitionOutTime;
                }
                TryPlay(ctd.animClip, out _, AnimClip.None, stopTime, ctd.animSpeed);
            }

            // overrideMovementTime replaces the per-tile time unless left at float.MaxValue.
            float timePerNode = overrideMovementTime == float.MaxValue ? altMovementTimePerTile : overrideMovementTime;
            ctd.traversalTime = timePerNode * ctd.ApproximateCurveDistance();

            // On the last node, cover decides the post-move clip.
            if (i == path.Count - 1 & checkForCover)
            {
                CheckCoverStatus(path[i]);
                if (coverAnimData.inCover)
                {
                    postMoveClip.clip = coverAnimData.inSmallCover ? AnimClip.WalkRun_SmallCover_IntoOutOf : AnimClip.Transform_Drive_Stop_Med_Cover;
                    postMoveClip.transitionTime = 0;
                }
            }

            //Travel along the Bezier curve and rotate to the appropriate orientation
            float traversalTimer = 0;
            bool performedInitialRotation = false;
            int nodeDataIdx = 0;

            // Once the transform out has started, every later segment uses the halved transform
            // time with ease-out.
            if (transformingOut)
            {
                ctd.traversalTime = transformTraversalTime;
                ctd.interpolation = CTD.Interp.EaseOut;
            }
            while (traversalTimer < ctd.traversalTime)
            {
                traversalTimer += ScaledDeltaTime;
                float percent = traversalTimer / ctd.traversalTime;
                // Callbacks whose trigger time has passed fire in list order, each yielding its
                // waits.
                while (nodeDataIdx < ctd.nodeDatas.Count && ctd.nodeDatas[nodeDataIdx].normalizedTriggerTime <= percent)
                {
                    var nodeData = ctd.nodeDatas[nodeDataIdx];
                    // When the callback's node is path[transformOutIdx] and transforms are
                    // allowed, starts the vehicle-to-bot clips and records half the bot clip's
                    // EndMove time, or half the transform time; e.g. EndMove at 0.8 s gives 0.4 s
                    // for later segments.
                    int transformOutIdx = Mathf.Max(0, path.Count - 1 - transformData.triggerXNodesBeforeEnd);
                    if (nodeData.coord == path[transformOutIdx] && !transformData.skipTransform && !transformData.forceNoEndXformTrigger)
                    {
                        TryAnimateToForm(form, Form.Bot, out var hand, out var time, transformData.vehClip, transformData.botClip);

                        transformingOut = true;
                        transformTraversalTime = time;

                        if(TryGetAnimationEvent(transformData.botClip, AnimationEventType.EndMove, out AnimationEvent info))
                        {
                            transformTraversalTime = info.eventTime;
                        }

                        transformTraversalTime *= 0.5f;
                    }

                    if (nodeData.onEnteredNodeCallback != null)
                    {
                        List<WaitWhile> entryCallbacks = nodeData.onEnteredNodeCallback(nodeData.coord);
                        foreach (WaitWhile w in entryCallbacks)
                        {
                            if (w != Routine.WaitNone)
                            {
                                yield return w;
                            }
                        }
                    }
                    ++nodeDataIdx;
                }

                Vector3 newPosition = ctd.GetPointOnCurve(percent);
                // Plain straight segments keep RotationMode.None and face their first movement
                // direction once; Constant segments look 0.1 ahead on the curve every frame.
                if (!performedInitialRotation && ctd.rotationMode == CTD.RotationMode.None)
                {
                    if (newPosition != Owner.transform.position)
                    {
                        rotationWS = Quaternion.LookRotation(newPosition - Owner.transform.position);
                    }
                    performedInitialRotation = true;
                }
                else if (ctd.rotationMode == CTD.RotationMode.Constant)
                {
                    Vector3 lookAt = ctd.GetPointOnCurve(Mathf.Clamp01(percent + 0.1f));
                    if (lookAt != Owner.transform.position)
                    {
                        rotationWS = Quaternion.LookRotation(lookAt - Owner.transform.position);
                    }
                }

                Owner.transform.position = newPosition;
                yield return null;
            }

            // The loop's only increment; segment building above may already have moved i past
            // several nodes.
            ++i;
        }
        isMoving = false;
        UIM.Inst.ShowAllOverheadUI(true);

        // Unless skipped or suppressed, turns back into the bot if the trigger node did not
        // already.
        if (form != Form.Bot && !transformData.skipTransform && !transformData.forceNoEndXformTrigger)
        {
            TryAnimateToForm(form, Form.Bot, out var vehicleToBotHandle, out var vehicleToBotTime);
        }

        //Yield twice, once to finish, last transform found may not be the last to play
        yield return null;   
        while (IsAnimatingTransform)
        {
            yield return null;
        }



        // Without cover at the end, the bot settles into active idle; in cover it first rotates
        // per RotateToCover.
        if (!checkForCover || !coverAnimData.inCover)
        {
            TrySetIdle(overrideIdleAnim: AnimClip.ActiveIdle_Loop, overrideOutroAnim: AnimClip.PassiveIdle_Loop);
        }
        else
        {
            yield return RotateToCover();

            if (coverAnimData.inSmallCover)
            {
                TrySetIdle(overrideIdleAnim: AnimClip.ActiveIdle_SmallCover_Loop, overrideOutroAnim: AnimClip.ActiveIdle_Loop);
            }

            postMoveClip.clip = AnimClip.None;
            TrySetIdle(overrideIdleAnim: AnimClip.ActiveIdle_Loop, overrideOutroAnim: AnimClip.PassiveIdle_Loop);
        }

        // Plays the post-move cover clip, rotating in step with it when no separate turn was
        // required and easing the position onto the last node.
        if (postMoveClip.clip != AnimClip.None)
        {
            if (TryPlay(postMoveClip.clip, out AnimationHandle postMoveAnimHandle))
            {
                coverAnimData.CalculatePostMovementRotation(rotationWS, Owner.ActiveState.coord);
                while (!postMoveAnimHandle.isDone())
                {
                    if (!coverAnimData.requirePMRotation && coverAnimData.inCover)
                    {
                        float currentRotAngle = Mathf.Lerp(0, coverAnimData.pmRotAngle, postMoveAnimHandle.NormalizedClipTime);
                        rotationWS = coverAnimData.pmStartRotWS * Quaternion.AngleAxis(currentRotAngle, Vector3.up);
                    }
                    Owner.transform.position = Vector3.Lerp(Owner.transform.position, path[path.Count - 1], ScaledDeltaTime * 10);
                    yield return null;
                }
            }
        }

        RefreshIdle();
    }

    /// <summary>
    /// Moves Owner.transform from startPosWS to endPosWS as currentTime runs from startMoveTime to
    /// endMoveTime in scaled time, after waiting out preMoveTimer; e.g. start 0, end 0.5, current
    /// 0.25 gives progress 0.5. Rotation uses its own window from startRotTime to startRotTime +
    /// endRotTime, linear or eased, and NoRotation leaves rotationWS alone. The halfway callback
    /// fires once at progress 0.5, the arrival callback after the move, each pausing for its waits;
    /// postMoveTimer then eases the position in before the final snap.
    /// </summary>
    private IEnumerator MoveFromNodeToNode(MoveFromAToBData data, bool useTrajectoryAnchor = true)
    {
        bool hitHalfwayPoint = false;
        // preMoveTimer holds motion until the clip's StartMove event, as set by
        // SetupMoveAToBEventTimings.
        while (data.preMoveTimer > 0)
        {
            yield return null;
            data.preMoveTimer -= ScaledDeltaTime;
        }
        while (data.currentTime < data.endMoveTime)
        {
            float posProgress = MathfX.Percent(data.startMoveTime, data.endMoveTime, data.currentTime);
            // Rotation progress uses its own window, so rotation can finish before or start after
            // the position move.
            float rotProgress = MathfX.Percent(data.startRotTime, data.startRotTime + data.endRotTime, data.currentTime);

            if (data.runCallbackOnHalfway && !hitHalfwayPoint && posProgress >= 0.5f && data.onEnteredNodeCallback != null)
            {
                hitHalfwayPoint = true;
                List<WaitWhile> entryCallbacks = data.onEnteredNodeCallback(data.halfwayCallbackCoord);
                foreach (WaitWhile w in entryCallbacks)
                {
                    if (w != Routine.WaitNone)
                    {
                        yield return w;
                    }
                }
            }

            if (posProgress > 1.0f)
            {
                //Runaway check to avoid extending Physical position beyond cell we'ere trying to move to
                break;
            }

            Owner.transform.position = Vector3.Lerp(data.startPosWS, data.endPosWS, posProgress);
            // A negative startMoveTime makes early progress negative; the unclamped lerp then
            // places the avatar slightly behind the start.
            switch (data.rotationMode)
            {
                case MoveFromAToBData.RotationMode.Flat:
                    rotationWS = Quaternion.Lerp(data.startRotWS, data.endRotWS, rotProgress);
                    break;
                case MoveFromAToBData.RotationMode.EaseInOut:
                    rotationWS = Quaternion.Lerp(data.startRotWS, data.endRotWS, MathfX.EaseInOutCurve(rotProgress));
                    break;
                default:
                    break;
            }
            yield return null;
            data.currentTime += ScaledDeltaTime;
        }

        if (data.runCallbackOnArrival && data.onEnteredNodeCallback != null)
        {
            List<WaitWhile> entryCallbacks = data.onEnteredNodeCallback(data.arrivalCallbackCoord);
            foreach (WaitWhile w in entryCallbacks)
            {
                if (w != Routine.WaitNone)
                {
                    yield return w;
                }
            }
        }

        // After arrival, postMoveTimer covers the clip's tail after EndMove, easing the position
        // toward the end.
        while (data.postMoveTimer > 0)
        {
            Owner.transform.position = Vector3.Lerp(Owner.transform.position, data.endPosWS, ScaledDeltaTime * 10);
            yield return null;
            data.postMoveTimer -= ScaledDeltaTime;
        }

        Owner.transform.position = data.endPosWS;
    }

    /// <summary>
    /// Stops the node-to-node move first, then the base movement routines.
    /// </summary>
    public override void StopMovementRoutines()
    {
        if (moveFromNodeToNodeRoutine.IsRunning)
        {
            moveFromNodeToNodeRoutine.Stop();
        }

        base.StopMovementRoutines();
    }

    public WaitWhile PlayRootMotionAnim(List<Vector3Int> path, int startIdx, int endIdx, AnimClip clip, Quaternion startRotationWS, Quaternion finalRotationWS)
    {
        return rootMotionAnimationRoutine.Start(RootMotionAnim(path, startIdx, endIdx, clip, startRotationWS, finalRotationWS));
    }

    /// <summary>
    /// Sets every node from startIdx to endIdx, inclusive, as the owner's Active node in order, so
    /// the last one stays. The clip's root motion then moves the forms while LateUpdate leaves
    /// rotation alone; afterwards position and both forms' rotation snap to the end values and
    /// active idle starts with transition 0.
    /// </summary>
    private IEnumerator RootMotionAnim(List<Vector3Int> path, int startIdx, int endIdx, AnimClip clip, Quaternion startRotationWS, Quaternion endRotationWS)
    {
        botForm.transform.rotation = startRotationWS;
        altForm.transform.rotation = startRotationWS;
        IsPlayingRootMotion = true;

        for (int i = startIdx; i <= endIdx; ++i)
        {
            Owner.SetNode(State.Active, path[i]);
        }


        if (TryPlay(clip, out AnimationHandle animHandle, AnimClip.None, 0f))
        {
            yield return animHandle.waitUntilDone;
        }
        rotationWS = endRotationWS;

        Owner.transform.position = path[endIdx];
        botForm.transform.rotation = endRotationWS;
        altForm.transform.rotation = endRotationWS;

        TryPlay(AnimClip.ActiveIdle_Loop, out AnimationHandle idle, AnimClip.None, 0f);


        IsPlayingRootMotion = false;
    }

    public WaitWhile TurnToFaceCoordWait(Vector3 coord, AnimClip idleAnim = AnimClip.ActiveIdle_Loop, int layer = 0, float minimumTurn = 40.0f, bool forceIdle = true, float timeOverride = 0f)
    {
        return turnToFaceCoordRoutine.Start(TurnToFaceCoord(coord, idleAnim, layer, minimumTurn, forceIdle, timeOverride));
    }

    /// <summary>
    /// Plays an idle-turn clip toward coord while lerping rotationWS over the clip's scaled length;
    /// turns within minimumTurn degrees (40 by default) are skipped. timeOverride rescales the clip
    /// to last that long, e.g. a 1.2 s clip with timeOverride 0.6 plays at speed 2 and the look-at
    /// takes 0.6 s.
    /// </summary>
    private IEnumerator TurnToFaceCoord(Vector3 coord, AnimClip idleAnim = AnimClip.ActiveIdle_Loop, int layer = 0, float minimumTurn = 40.0f, bool forceIdle = true, float timeOverride = 0f)
    {
        AnimClip turnClip = AnimClip.None;
        float turnDir = Vector3.SignedAngle(Forward, coord - transform.position, new Vector3(0, 1, 0));

        if (Mathf.Abs(turnDir) <= minimumTurn)
        {
            //Small turns just look goofy
            yield break;
        }

        // An exact 180-degree turn has no side, so the facing is nudged one degree to a random
        // side and the angle measured again.
        if (turnDir == 180f || turnDir == -180f)
        {
            bool goLeft = UnityEngine.Random.value >= 0.5f;
            rotationWS = rotationWS * Quaternion.Euler(0, goLeft ? -1 : 1, 0);
            turnDir = Vector3.SignedAngle(Forward, coord - transform.position, new Vector3(0, 1, 0));
        }

        if (turnDir < 0)
        {
            turnClip = AnimClip.Idle_Turn_Left;
        }
        else if (turnDir > 0)
        {
            turnClip = AnimClip.Idle_Turn_Right;
        }
        else
        {
            Debug.LogError("Tried to turn an Actor exactly 180 degrees OR NaN (so we don't know which turn clip to play)");
        }

        // Sets the idle that will play once the turn clip ends.
        TrySetIdle(overrideIdleAnim: idleAnim);

        float timeScale = 1;
        if (timeOverride > 0 && turnClip != AnimClip.None)
        {
            timeScale = GetAnimDuration(turnClip) / timeOverride;
        }

        // The turn clip carries the surface sound value of the owner's current node.
        if (TryPlay(turnClip, out AnimationHandle animHandle, AnimClip.None, transitionTime: float.MaxValue, speed: timeScale, layer: layer
            ,parameter: EventParameter.Surface, paramValue: CommonBase<CommonSurface>.Inst.GetSFXValue(GM.Inst.Grid.GetNearestNode(Owner.ActiveState.coord).SurfaceParam)))
        {
            LookAt(coord, animHandle.GetClipLength() / timeScale);
            yield return null; //Play it lazy just in case, animHandle could'be been bad even if TryPlay succeeded
            yield return animHandle.waitUntilDone;
        }
        else
        {
            // If the clip cannot play, the rotation lerps with easing over 0.35 s instead.
            yield return LookAt(coord, 0.35f, true);
        }

        // A zero-time LookAt snaps exactly onto the target after either path.
        LookAt(coord, 0);
    }

    /// <summary>
    /// Sets up various timing parameters for Move from node A to B
    /// </summary>
    private void SetupMoveAToBEventTimings(ref MoveFromAToBData data, AnimationInfo animInfo)
    {
        //Default setup is for midpoint rotation causing weird counter lean when looped in a run pattern
        data.startRotTime = data.startMoveTime;

        // A StartMove event later than the move start delays motion by the event time minus the
        // clip's current time; e.g. event at 0.2 s with the clip at 0.05 s waits 0.15 s.
        if (animInfo.TryGetAnimationEvent(AnimationEventType.StartMove, out AnimationEvent startMoveEvent) && startMoveEvent.eventTime > data.startMoveTime)
        {
            data.preMoveTimer = startMoveEvent.eventTime;
            data.preMoveTimer -= CurrentController.GetClipTime(animInfo, 0);
        }

        //Note that transform rotation will not necessarily be at the appropriate rotation if AnimationSet.autoSmoothGridRotation is false and StartRotation is < EndRotation
        if (animInfo.TryGetAnimationEvent(AnimationEventType.EndMove, out AnimationEvent endMoveEvent) && endMoveEvent.eventTime < data.endMoveTime)
        {
            // An EndMove event before endMoveTime ends motion at the event and leaves the clip's
            // tail to postMoveTimer; e.g. 1.0 s clip with EndMove at 0.8 s gives postMoveTimer 0.2
            // and endMoveTime 0.8.
            data.postMoveTimer = animInfo.clip.length - endMoveEvent.eventTime;
            data.endMoveTime = animInfo.clip.length - data.postMoveTimer;
        }

        //Rotation end must happen at the end of the move at least
        data.endRotTime = data.endMoveTime - data.startMoveTime;

        // StartRotation and EndRotation events narrow the rotation window when they fall inside
        // the move; endRotTime becomes a duration from startRotTime, e.g. events at 0.2 s and 0.5
        // s give 0.3 s.
        if (animInfo.TryGetAnimationEvent(AnimationEventType.StartRotation, out AnimationEvent startRotEvent) && startRotEvent.eventTime < data.endMoveTime)
        {
            data.startRotTime = startRotEvent.eventTime;
        }
        if (animInfo.TryGetAnimationEvent(AnimationEventType.EndRotation, out AnimationEvent endRotEvent) && endRotEvent.eventTime > data.startRotTime && endRotEvent.eventTime < data.endMoveTime)
        {
            data.endRotTime = endRotEvent.eventTime - data.startRotTime;
        }
    }

    public WaitWhile TransformToJet(Vector3Int lookAt)
    {
        return transformToJetRoutine.Start(TransformToJetRoutine(lookAt));
    }

    /// <summary>
    /// Transforms to vehicle, queues the gain-altitude and into-drive clips with the drive loop as
    /// idle, and waits the transform time. It then turns toward lookAt over the gain-altitude
    /// clip's length (0 without that clip, which snaps) and waits the into-drive clip's StartMove
    /// time.
    /// </summary>
    private IEnumerator TransformToJetRoutine(Vector3Int lookAt)
    {
        TryAnimateToForm(form, Form.Vehicle, out AnimationHandle transformHandle, out float transformTime);

        TryQueue(AnimClip.Transform_GainAltitude);
        TryQueue(AnimClip.Transform_IntoDrive);
        TrySetIdle(overrideIdleAnim: AnimClip.Transform_Drive_Loop);

        yield return transformToJetRoutine.WaitForSeconds(transformTime);

        float timeToLand = 0;
        if (CurrentAnimationSet.TryGetAnimationInfo(AnimClip.Transform_GainAltitude, out AnimationInfo gainInfo))
        {
            timeToLand = gainInfo.clip.length;
        }
        yield return LookAt(lookAt, timeToLand);

        if (CurrentAnimationSet.TryGetAnimationInfo(AnimClip.Transform_IntoDrive, out AnimationInfo intoDriveInfo) && intoDriveInfo.TryGetAnimationEvent(AnimationEventType.StartMove, out AnimationEvent moveEvent))
        {
            yield return transformToJetRoutine.WaitForSeconds(moveEvent.eventTime);
        }
    }
    #endregion

    #region TETHERING_INTERPOLATION_ANIMATION_STATE_MACHINE
    /// <summary>
    /// Options for the vehicle-to-bot transform at a path's end: custom clips, how many nodes
    /// before the last node it starts, root motion with its target rotation, and skip flags.
    /// default(TransformData) has triggerXNodesBeforeEnd 0, unlike the constructor's default of 2,
    /// and the constructor leaves forceNoEndXformTrigger false.
    /// </summary>
    public struct TransformData
    {
        public AnimClip botClip;
        public AnimClip vehClip;
        public int triggerXNodesBeforeEnd;
        public bool rootMotion;
        public Quaternion rotationWS;
        public bool skipTransform;
        /// <summary>
        /// Stay a vehicle at the path end: no transform back to bot (the caller does it later).
        /// </summary>
        public bool forceNoEndXformTrigger;

        public TransformData(AnimClip _botClip = AnimClip.None, AnimClip _vehClip = AnimClip.None, int _triggerXNodesBeforeEnd = 2, bool rootMotion = false, Quaternion rotationWS = default, bool skip = false)
        {
            botClip = _botClip;
            vehClip = _vehClip;
            triggerXNodesBeforeEnd = _triggerXNodesBeforeEnd;
            this.rootMotion = rootMotion;
            this.rotationWS = rotationWS;
            skipTransform = skip;
        }
    }

    /// <summary>
    /// Queued clip and its playback speed for RunOverGridBot.
    /// </summary>
    private struct QueuedAnimationData
    {
        public AnimClip animClip;
        public float animSpeed;

        public QueuedAnimationData(AnimClip clip = AnimClip.None, float speed = 1f)
        {
            animClip = clip;
            animSpeed = speed;
        }
    }

    /// <summary>
    /// Ordered pair keying transitionAnims; with no Equals override, the struct's default value
    /// equality compares both clips, so (A, B) and (B, A) are different keys.
    /// </summary>
    private struct TransitionKey
    {
        private AnimClip animA;
        private AnimClip animB;

        public TransitionKey(AnimClip a, AnimClip b)
        {
            animA = a;
            animB = b;
        }
    }

    /// <summary>
    /// Per-step parameters for MoveFromNodeToNode. Times are seconds of clip time compared with
    /// currentTime, which advances by scaled delta; endRotTime is a duration from startRotTime, not
    /// an absolute time.
    /// </summary>
    private struct MoveFromAToBData
    {
        public Vector3 startPosWS;
        public Vector3 endPosWS;
        public Quaternion startRotWS;
        public Quaternion endRotWS;
        public float preMoveTimer;
        public float startMoveTime;
        public float endMoveTime;
        public float postMoveTimer;
        public float currentTime;
        public float startRotTime;
        public float endRotTime;
        public RotationMode rotationMode;
        public bool runCallbackOnHalfway;
        public bool runCallbackOnArrival;
        public Vector3Int arrivalCallbackCoord;
        public Vector3Int halfwayCallbackCoord;
        public System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback;
        public float animSpeed;

        public enum RotationMode
        {
            Flat = 0,
            EaseInOut = 1,
            NoRotation = 2,
        }
    }

    /// <summary>
    /// Curve traversal data for moving the vehicle form along a Bezier curve
    /// </summary>
    private struct CTD
    {
        /// <summary>
        /// Bezier curve whose four control points the callers set at indices 0 to 3; created in
        /// Setup from the owner's transform.
        /// </summary>
        private BezierCurve curve;
        public float traversalTime;
        public RotationMode rotationMode;
        public Quaternion rotationAWS;
        public Quaternion rotationBWS;
        public AnimClip animClip;
        public float animSpeed;
        /// <summary>
        /// Callback triggers; callers add them in ascending normalizedTriggerTime, and the
        /// traversal loops fire them in list order, stopping at the first one not yet due.
        /// </summary>
        public List<NodeData> nodeDatas;
        public Interp interpolation;
        /// <summary>
        /// Flag values, so Is can test a combined value such as Drift for either side.
        /// </summary>
        public CurveShape shape;
        public bool rootMotion;
        /// <summary>
        /// Handle of a clip already started for this segment; the drive routine plays ctd.animClip
        /// only while this is invalid.
        /// </summary>
        public AnimationHandle animHandle;

        /// <summary>
        /// Must run before Reset, which clears nodeDatas.
        /// </summary>
        public void Setup(Transform transform)
        {
            nodeDatas = new List<NodeData>(32);
            curve = new BezierCurve(transform);
            Reset();
        }

        public void Destroy()
        {
            Reset();
            curve.Destroy();
            nodeDatas = null;
        }

        /// <summary>
        /// Clears per-segment state but keeps the curve points; callers rewrite all four points
        /// each segment.
        /// </summary>
        public void Reset()
        {
            interpolation = Interp.Flat;
            traversalTime = 0;
            rotationMode = RotationMode.None;
            rotationAWS = Quaternion.identity;
            rotationBWS = Quaternion.identity;
            rootMotion = false;
            animClip = AnimClip.None;
            shape = CurveShape.Default;
            animSpeed = 1;
            nodeDatas.Clear();
            animHandle = default(AnimationHandle);
        }

        public void AddNodeData(float normalizedTriggerTime, Vector3Int coord, System.Func<Vector3Int, List<WaitWhile>> callback)
        {
            nodeDatas.Add(new NodeData() { normalizedTriggerTime = normalizedTriggerTime, coord = coord, onEnteredNodeCallback = callback });
        }

        /// <summary>
        /// Out-of-range indices log an error and return Vector3.zero.
        /// </summary>
        public Vector3 GetCurvePoint(int idx)
        {
            if (idx >= 0 && idx < curve.points.Length)
            {
                return curve.points[idx];
            }
            Debug.LogError("Attempt to get out of range index from curve");
            return Vector3.zero;
        }

        /// <summary>
        /// Out-of-range indices log an error and change nothing.
        /// </summary>
        public void SetCurvePoint(int idx, Vector3 position)
        {
            if (idx >= 0 && idx < curve.points.Length)
            {
                curve.points[idx] = position;
                return;
            }
            Debug.LogError("Attempt to set out of range point on curve");
        }

        public Vector3 GetPointOnCurve(float t)
        {
            return curve.GetPoint(t);
        }

        public float ApproximateCurveDistance()
        {
            return curve.CalculateApproximateDistance();
        }

        public enum CurveShape
        {
            Default = 0,
            ShiftLeft = 1,
            ShiftRight = 2,
            DriftLeft = 4,
            DriftRight = 8,
            TurnLeft = 16,
            TurnRight = 32,
            StraightToEnd = 64,
            Shift = ShiftLeft | ShiftRight,
            Drift = DriftLeft | DriftRight,
            Turn = TurnLeft | TurnRight,
        }

        public enum Interp
        {
            Flat = 0,
            EaseIn = 1,
            EaseOut = 2,
            EaseInOut = 3,
        }

        public struct NodeData
        {
            public float normalizedTriggerTime;
            public Vector3Int coord;
            public System.Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback;
        }

        public enum RotationMode
        {
            None = 0,
            Constant = 1,
            AToB = 2,
            LookAhead = 3,
        }
    }

    /// <summary>
    /// Cover state of the owner's node or destination: whether it is in cover, whether the cover
    /// can be vaulted (small), the cover coordinate, and the post-move rotation data used while the
    /// cover entry clip plays.
    /// </summary>
    public struct CoverAnimData
    {
        public bool inCover;
        public bool inSmallCover;
        public bool IsInMedCover { get { return inCover && !inSmallCover; } }
        public Vector3Int coverCoord;

        /// <summary>
        /// Set by RotateToCover; when true a turn routine handles the facing and the post-move clip
        /// does not rotate.
        /// </summary>
        public bool requirePMRotation;
        public Quaternion pmStartRotWS;
        /// <summary>
        /// Yaw the post-move clip applies over its length, always zero or negative.
        /// </summary>
        public float pmRotAngle;

        /// <summary>
        /// Sets all the appropriate vars for a no cover status
        /// </summary>
        public void ResetCoverData()
        {
            // Leaves requirePMRotation as it was.
            inCover = false;
            inSmallCover = false;
            coverCoord = Util.NULL_V3I;
            pmRotAngle = 0;
            pmStartRotWS = Quaternion.identity;
        }

        /// <summary>
        /// Calculates the rotation that should happen at the start of the cover clip
        /// </summary>
        public void CalculatePostMovementRotation(Quaternion rotationWS, Vector3Int ownerCoord)
        {
            pmStartRotWS = rotationWS;
            // Positive angles are shifted by -360 so the angle is never positive, e.g. 30 becomes
            // -330 while -45 stays -45.
            pmRotAngle = Vector3.SignedAngle(rotationWS * Vector3.forward, coverCoord - ownerCoord, Vector3.up);
            if (pmRotAngle > 0)
            {
                pmRotAngle = -360 + pmRotAngle; //This'll keep the lean on the correct end
            }
        }
    }

    /// <summary>
    /// Clip to play after arriving, with its transition time; Reset puts the clip at None and the
    /// time at float.MaxValue.
    /// </summary>
    private struct ClipPostMovementData
    {
        public AnimClip clip;
        public float transitionTime;

        public void Reset()
        {
            clip = AnimClip.None;
            transitionTime = float.MaxValue;
        }
    }

    /// <summary>
    /// Clears cover data, then scans endCoord's neighbours for a node that can give Active-state
    /// cover to the owner's team. The first such node sets inCover and its coordinate; if its first
    /// actor has AbCover, canBeVaulted decides small cover and the scan stops. Without AbCover the
    /// scan stops unless findSmall is set, in which case later cover neighbours overwrite
    /// coverCoord until one with AbCover is found.
    /// </summary>
    public void CheckCoverStatus(Vector3Int endCoord, bool findSmall = false)
    {
        coverAnimData.ResetCoverData();

        // A None team or a coordinate with no node leaves the cleared state.
        Team team = Owner.Team;
        if (team != Team.None)
        {
            if (GM.Inst.Grid.TryGetNodeAtCoord(endCoord, out Node ownerNode))
            {
                foreach (Node coverNode in ownerNode.Neighbours)
                {
                    if (coverNode != null && coverNode.CanProvideCover(State.Active, team, Owner))
                    {
                        coverAnimData.inCover = true;
                        coverAnimData.coverCoord = coverNode.Coord;
                        //Check for small vs medium cover
                        if (GM.Inst.TryGetActorAbilityData(coverNode.GetActors(State.Active)[0], State.Active, out ActorAbilityData data) && Util.HasAbilityInList(data.allAbilities[State.Active], out AbCover cover))
                        {
                            coverAnimData.inSmallCover = cover.canBeVaulted;
                            return;
                        }
                        else if (!findSmall)
                        {
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fades the additive layer, and when in cover with requireAnim, clears cover, sets active idle
    /// and plays the small-cover exit clip, putting its completion into wait; medium cover passes
    /// AnimClip.None. Cover data is cleared in every case.
    /// </summary>
    public bool TryExitCover(out WaitUntil wait, bool requireAnim = true)
    {
        wait = Routine.WaitUntilNone;

        CurrentController.StopLayer((int)AnimLayer.AdditiveLayerOne, 0.1f);

        if (coverAnimData.inCover && requireAnim)
        {
            AnimClip endCoverClip = coverAnimData.inSmallCover ? AnimClip.WalkRun_SmallCover_IntoOutOf : AnimClip.None;
            //Animating out of cover, reset cover values now
            coverAnimData.ResetCoverData();

            TrySetIdle(AnimClip.ActiveIdle_Loop, AnimClip.PassiveIdle_Loop);
            
            if (TryPlay(endCoverClip, out AnimationHandle animHandle))
            {
                wait = animHandle.waitUntilDone;
            }
        }

        coverAnimData.ResetCoverData(); //Just making sure we don't get stuck in an animation loop of no cover
        return false;
    }

    /// <summary>
    /// True if any opposing actor's grid raycast to the owner hits and reports coord as the
    /// blocking position. When the ray reports the owner's own coordinate, it instead checks that
    /// coord, read as a direction, is under 80 degrees from the direction to that enemy.
    /// </summary>
    private bool IsCoverProtecting(Vector3Int coord)
    {
        Grid grid = GM.Inst.Grid;
        Team opposition = Owner.Team.Is(Team.Player) ? Team.Computer : Team.Player;
        enemies.Clear();
        grid.GetActorsInTeam(State.Active, opposition, ref enemies);
        //For each, check whether cast from actor's pos to us stops at the cover position
        foreach (Actor enemy in enemies)
        {
            bool doesEnemyDamageUs = false;

            Vector3Int enemyCoord = enemy.ActiveState.coord;
            Vector3Int ownerCoord = Owner.ActiveState.coord;
            Vector3Int actorProtectingUs;
            doesEnemyDamageUs = grid.RaycastOverGrid(enemyCoord, Owner.ActiveState.coord, out actorProtectingUs, OccupySpace.Ground, State.Active, opposition, enemy) && actorProtectingUs == coord;

            //Now that we've determined IF this coord is protecting us from an enemy, make sure the coord is at least like in our front 180 reasonable angle range (this fails when we're inside an indoor room, enemy actor in a doorway should not find our inside cover valid to protect us)
            if (!doesEnemyDamageUs && actorProtectingUs == ownerCoord)
            {
                Vector3 directionToEnemy = enemyCoord - ownerCoord;
                doesEnemyDamageUs = Mathf.Abs(Vector3.SignedAngle(coord, directionToEnemy.normalized, Vector3.up)) < 80;
            }

            if (doesEnemyDamageUs)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when every actor of oppSubTeam is covered from actorCoord: an attacker passes if the
    /// raycast returns true or CheckForNeighbouringCover does, and a single failure makes the
    /// result false. With no team data or no actors it stays true.
    /// </summary>
    public static bool IsCoverValidVsTeam(Team oppSubTeam, Team oppTeam, Vector3Int actorCoord)
    {
        bool result = true;
        Grid grid = GM.Inst.Grid;
        Team opposition = oppTeam == Team.Computer ? Team.Player : Team.Computer;
        if (GM.Inst.TryGetTeamData(oppSubTeam, out TeamData oppTeamData))
        {
            foreach (Actor attacker in oppTeamData.Actors)
            {
                bool protectsUs = false;

                //Just manually do a direct raycast to verify that the given enemy couldnt damage us directly
                Vector3Int attackerCoord = attacker.ActiveState.coord;
                protectsUs = grid.RaycastOverGrid(attackerCoord, actorCoord, out _, OccupySpace.Ground, State.Active, oppTeam, attacker);

                if (!protectsUs)
                {
                    protectsUs = grid.CheckForNeighbouringCover(attackerCoord, actorCoord, State.Active, opposition);
                }
                result &= protectsUs;
            }
        }
        return result;
    }

    /// <summary>
    /// Nearest actor of team whose squared distance from coord is below maxRange squared; ties keep
    /// the first actor found. Returns false and NULL_V3I when none is in range.
    /// </summary>
    public bool TryGetNearestTeamCoord(Vector3Int coord, Team team, float maxRange, out Vector3Int closestCoord)
    {
        GM.Inst.Grid.GetActorsInTeam(State.Active, team, ref oppActors);
        float closestSqrDist = maxRange * maxRange + float.Epsilon;
        closestCoord = Util.NULL_V3I;
        bool found = false;
        foreach (Actor oppActor in oppActors)
        {
            Vector3Int oppCoord = oppActor.ActiveState.coord;
            float sqrDist = Vector3.SqrMagnitude(coord - oppCoord);
            if (sqrDist < closestSqrDist)
            {
                closestSqrDist = sqrDist;
                closestCoord = oppCoord;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Small cover always needs a turn; medium cover needs one only when the cover lies to the
    /// right (signed angle between 0 and 180), e.g. cover at +90 turns, at -90 it does not. A
    /// required turn faces the nearest enemy in range, or else the cover; otherwise null is
    /// returned.
    /// </summary>
    public WaitWhile RotateToCover()
    {
        coverAnimData.requirePMRotation = false;
        if (coverAnimData.inCover)
        {
            coverAnimData.requirePMRotation = coverAnimData.inSmallCover;
            if (!coverAnimData.requirePMRotation)
            {
                //If our rotation direction IS -90 -> 180 -> 90 -  i.e. not towards the side where we have our leaning anims, set require pm 
                float signX = Vector3.SignedAngle(Forward, coverAnimData.coverCoord - Owner.ActiveState.coord, Vector3.up);
                coverAnimData.requirePMRotation = signX > 0 && signX < 180;
            }

            if (coverAnimData.requirePMRotation)
            {
                if (TryGetNearestTeamCoord(Owner.ActiveState.coord, Owner.Team.Is(Team.Player) ? Team.Computer : Team.Player, CommonBase<CommonAbility>.Inst.faceEnemyInCoverRange, out Vector3Int closestEnemy))
                {
                    return turnToFaceCoordRoutine.Start(TurnToFaceCoord(closestEnemy));
                }
                else
                {
                    return turnToFaceCoordRoutine.Start(TurnToFaceCoord(coverAnimData.coverCoord));
                }
            }
        }
        return null;
    }
    #endregion

    /// <summary>
    /// If the named clip is missing from the current set and the sound comes from a transform
    /// animation, it is looked up in the other form's set and played through the other controller.
    /// Otherwise it plays on the current controller, with a null target when no clip is named or
    /// the lookup failed.
    /// </summary>
    public override void PlaySFXOnCurrentController(Ability.SoundEffect sfxData)
    {
        AnimationController controllerToPlayOn = CurrentController;
        AnimationInfo target = null;
        if (sfxData.targetClip != AnimClip.None && !TryGetAnimationInfo(sfxData.targetClip, out target))
        {
            //If the clip comes from a transform animation, try getting it from the other form's animator
            if (sfxData.triggeredByTransformAnim)
            {
                controllerToPlayOn = botController == CurrentController ? altController : botController;
                AnimationSet otherSet = botAnimationSet == CurrentAnimationSet ? altAnimationSet : botAnimationSet;
                if (otherSet != null)
                {
                    otherSet.TryGetAnimationInfo(sfxData.targetClip, out target);
                }
            }
        }

        controllerToPlayOn?.PlaySFX(sfxData, Owner, 0, target);
    }

    /// <summary>
    /// Only swaps when the particle type differs; the anchor falls back to this transform.
    /// </summary>
    public override void PlayAuraEffect(Ability.PFXData pfxData)
    {
        if (activeAuraPS == null || activeAuraPS.particleType != pfxData.particleType)
        {
            if (!TryGetAnchorPoint(pfxData.anchorPoint, out Transform anchor)) { anchor = transform; }
            if (activeAuraPS != null)
            {
                activeAuraPS.StopParticles(-1, true);
            }
            activeAuraPS = PSM.Inst.Play(pfxData.particleType, anchor);
        }
    }

    /// <summary>
    /// Counts buff and debuff abilities. None of either stops the aura; more debuffs than buffs
    /// switch a buff aura to the debuff aura, and buffs at least equal to debuffs switch a debuff
    /// aura back. E.g. 1 buff and 2 debuffs with the buff aura showing swap to the debuff aura.
    /// </summary>
    public override void OnAuraRemoved()
    {
        //Verify that this actor doesn't currently have any status effects subscribed to the aura PFX asset, otherwise stop and/or switch the shown one
        if (GM.Inst.TryGetActorAbilityData(Owner, State.Active, out ActorAbilityData abilityData))
        {
            int buffCount = 0;
            int debuffCount = 0;
            foreach (Ability ability in abilityData.allAbilities[State.Active])
            {
                buffCount += ability.IsBuff ? 1 : 0;
                debuffCount += ability.IsDebuff ? 1 : 0;
            }

            if (activeAuraPS == null)
            {
                return;
            }
            else if (buffCount == 0 && debuffCount == 0)
            {
                activeAuraPS.StopParticles(-1, true);
                activeAuraPS = null;
            }
            else if (debuffCount > buffCount && activeAuraPS.particleType == CommonBase<CommonGraphics>.Inst.buffAura.particleType)
            {
                activeAuraPS.StopParticles(-1, true);
                PlayAuraEffect(CommonBase<CommonGraphics>.Inst.debuffAura);
            }
            else if (buffCount >= debuffCount && activeAuraPS.particleType == CommonBase<CommonGraphics>.Inst.debuffAura.particleType)
            {
                activeAuraPS.StopParticles(-1, true);
                PlayAuraEffect(CommonBase<CommonGraphics>.Inst.buffAura);
            }
        }
    }

    /// <summary>
    /// Pausing also clears live particles, so resuming starts from an empty system.
    /// </summary>
    public override void PauseAuraEffect(bool pause)
    {
        if (activeAuraPS == null)
        {
            return;
        }
        else if (pause)
        {
            activeAuraPS.PauseParticles();
            activeAuraPS.ClearParticles();
        }
        else
        {
            activeAuraPS.PlayParticles();
        }
    }

    /// <summary>
    /// Writes 1 or 0 to the cached materials; false when the effect has no shader property id.
    /// </summary>
    public override bool TrySetShaderEffectActive(ActorShaderEffect effect, bool isActive)
    {
        if(ShaderPID.TryGetShaderEffect(effect, out int pid))
        {
            SetMaterialFloats(pid, isActive ? 1 : 0);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Turns off only the first two ActorShaderEffect values, by casting 0 and 1.
    /// </summary>
    public override void ResetAllShaderEffects()
    {
        for(int i = 0; i < 2; ++i)
        {
            TrySetShaderEffectActive((ActorShaderEffect)i, false);
        }
    }

    #region MATERIALS
    /// <summary>
    /// Spawns a particle and tweens the transforms from 1 to -1 to simulate a holographic outline disappearing
    /// </summary>
    public WaitWhile HologramOut(float fadeTime, float delay = 0)
    {
        // A request during a running fade returns that fade's wait, even one for the opposite
        // direction, so no second fade starts.
        if (hologramRoutine.IsRunning)
        {
            return hologramRoutine.WaitWhileRunning;
        }
        else
        {
            return hologramRoutine.Start(HologramRoutine(fadeTime, false, delay));
        }
    }

    /// <summary>
    /// Spawns a particle and tweens the transforms from -1 to 1 to simulate a holographic outline appearing
    /// </summary>
    public WaitWhile HologramIn(float fadeTime, float delay = 0)
    {
        if (hologramRoutine.IsRunning)
        {
            return hologramRoutine.WaitWhileRunning;
        }
        else
        {
            return hologramRoutine.Start(HologramRoutine(fadeTime, true, delay));
        }
    }

    /// <summary>
    /// Writes ±1000 directly, with no particle and no fade.
    /// </summary>
    public void ForceHologramToggle(bool isVisible)
    {
        SetMaterialFloats(ShaderPID._HologramTime, isVisible ? 1000 : -1000);
    }


    /// <summary>
    /// Sweeps _HologramTime between a top height and -1 over fadeTime of unscaled time, with a
    /// dissolve particle following the sweep height at the avatar's x and z. The top is the highest
    /// bounds.max.y among active renderers, at least 1; fading in swaps the ends to sweep upward.
    /// After the particle stops being visible it is hidden, and the value ends at 1000 after a fade
    /// in or -1 after a fade out.
    /// </summary>
    private IEnumerator HologramRoutine(float fadeTime, bool fadeIn = false, float delay = 0)
    {
        yield return hologramRoutine.WaitForSeconds(delay);

        float t = 0;
        Vector3 particlePos = transform.position;
        const float ABOVE_HEIGHT = 1;
        const float BELOW_HEIGHT = -1;
        float startHeight = ABOVE_HEIGHT;
        float endHeight = BELOW_HEIGHT;

        //You end up being above your bounding box a lot of the time since your body is elongated on the y-axis
        //Lets base the start of the hologram on the highest enabled object we can see
        foreach (Renderer renderer in renderers)
        {
            if (renderer.gameObject.activeInHierarchy)
            {
                if (renderer.bounds.max.y > startHeight)
                {
                    startHeight = renderer.bounds.max.y;
                }
            }
        }

        if (fadeIn)
        {
            float swap = startHeight;
            startHeight = endHeight;
            endHeight = swap;
        }

        particlePos.y = startHeight;
        hologramParticle = PSM.Inst.PlayAt(ParticleType.VFXHandler_Dissolving, particlePos, true);
        PSM.Inst.TryAddParticleToLiveLoopingUpdate(hologramParticle, fadeTime);
        while (t < fadeTime)
        {
            t += Time.deltaTime;
            float height = Mathf.Lerp(startHeight, endHeight, t / fadeTime);
            SetMaterialFloats(ShaderPID._HologramTime, height);
            particlePos = transform.position;
            particlePos.y = height;
            hologramParticle.transform.position = particlePos;
            yield return null;
        }

        //Wait for the particle to die out at the end
        while (hologramParticle != null && hologramParticle.isVisible)
        {
            yield return null;
        }
        if (hologramParticle != null)
        {
            hologramParticle.gameObject.SetActive(false);
        }
        SetMaterialFloats(ShaderPID._HologramTime, fadeIn ? 1000.0f : -1.0f);
    }

    /// <summary>
    /// Writes only to the instances cached by OnAddedToGrid.
    /// </summary>
    private void SetMaterialFloats(int id, float value)
    {
        for (int i = 0; i < materials.Count; ++i)
        {
            materials[i].SetFloat(id, value);
        }
    }
    #endregion

    #region DAMAGED_ROUTINES
    public override WaitWhile Resurrect()
    {
        return resurrectRoutine.Start(ResurrectRoutine());
    }

    /// <summary>
    /// Picks the resurrect clip matching deathAnim: the front loop gets the front clip, anything
    /// else the back clip. On success it sets passive idle and resets deathAnim to the front loop
    /// before waiting for the clip.
    /// </summary>
    private IEnumerator ResurrectRoutine()
    {
        AnimClip resurrectClip = deathAnim == AnimClip.Death_Front_Loop ? AnimClip.Death_Front_Ressurect : AnimClip.Death_Back_Ressurect;
        if (TryPlay(resurrectClip, out AnimationHandle animHandle, AnimClip.Death_Front_Ressurect))
        {
            TrySetIdle(overrideIdleAnim: AnimClip.PassiveIdle_Loop);
            deathAnim = AnimClip.Death_Front_Loop;
            yield return animHandle.waitUntilDone;
        }
    }

    public override WaitWhile Damaged(bool isLethal, bool fromFront)
    {
        return damagedRoutine.Start(DamagedRoutine(isLethal, fromFront));
    }

    /// <summary>
    /// Lethal hits stop incidental idles, set the death loop as idle (a front hit lands on the
    /// back), play the mid hit reaction and queue the landing clip, then wait until layer 0 is back
    /// on an idle. Non-lethal hits play the passive hit reaction for the side and wait for it.
    /// </summary>
    private IEnumerator DamagedRoutine(bool isLethal, bool fromFront)
    {
        AnimClip damagedClip = AnimClip.None;
        if (fromFront)
        {
            damagedClip = AnimClip.HitReaction_PassiveIdle_Forward;
        }
        else
        {
            damagedClip = AnimClip.HitReaction_PassiveIdle_Back;
        }

        if (isLethal)
        {
            CurrentController.RemoveEventCallback(idleLoopedCallback); 

            //Even if not commandeered as idle, play it as queue after damage anim until it loops, then idle again
            deathAnim = fromFront ? AnimClip.Death_Back_Loop : AnimClip.Death_Front_Loop;
            TrySetIdle(overrideIdleAnim: deathAnim);

            damagedClip = fromFront ? AnimClip.HitReaction_FrontToBack_Mid : AnimClip.HitReaction_BackToFront_Mid;
            AnimClip fallClip = fromFront ? AnimClip.HitReaction_FrontToBack_Land : AnimClip.HitReaction_BackToFront_Land;
            if (TryPlay(damagedClip, out AnimationHandle animHandle, AnimClip.Knockdown_FrontHit))
            {
                TryQueue(fallClip);
                while (!IsLayerPlayingIdle(0))
                {
                    yield return null;
                }
            }
        }
        else
        {
            if (TryPlay(damagedClip, out AnimationHandle animHandle, AnimClip.HitReaction_PassiveIdle_Forward))
            {
                yield return animHandle.waitUntilDone;
            }
        }
    }
    #endregion

    /// <summary>
    /// Releases the transform sound, destroys the materials read from the skinnable renderers,
    /// tears down both controllers, hides particles, destroys the curve data and stops routines.
    /// </summary>
    private void OnDestroy()
    {
        if (!transformSFXInstance.Equals(null))
        {
            transformSFXInstance.release();
        }
        if (hologramRoutine != null && hologramRoutine.IsRunning)
        {
            hologramRoutine.Stop();
        }

        Owner = null;

        botForm = null;
        altForm = null;

        botMRs = null;
        // Reading materials returns the renderer's instances, each of which is destroyed here.
        for (int i = botMRsForSkins.Length - 1; i >= 0; --i)
        {
            foreach (Material mtl in botMRsForSkins[i].materials)
            {
                GameObject.Destroy(mtl);
            }
        }
        botMRsForSkins = null;

        altMRs = null;
        for (int i = altMRsForSkins.Length - 1; i >= 0; --i)
        {
            foreach (Material mtl in altMRsForSkins[i].materials)
            {
                GameObject.Destroy(mtl);
            }
        }
        altMRsForSkins = null;

        renderers = null;

        botController.Destroy();
        botController = null;
        altController.Destroy();
        altController = null;
        CurrentController = null;
        botAnimationSet = null;
        altAnimationSet = null;

        queuedClips.Clear();
        lastPlayedAnimInfo = null;

        footstepPFX = null;
        idleLoopedCallback = null;


        //IK
        lookAtIK = null;
        lookAtAnimValue = null;
        rightArmAimIK = null;
        leftArmAimIK = null;
        aimAtAnimValue = null;

        //FX/VFX
        materials.Clear();

        if (hologramParticle != null && hologramParticle.gameObject != null)
        {
            hologramParticle.gameObject.SetActive(false);
        }
        hologramParticle = null;
        if (activeAuraPS != null && activeAuraPS.gameObject != null)
        {
            activeAuraPS.gameObject.SetActive(false);
        }
        activeAuraPS = null;

        if (leftExhaustPP != null && leftExhaustPP.gameObject != null)
        {
            leftExhaustPP.gameObject.SetActive(false);
        }
        leftExhaustPP = null;

        if (rightExhaustPP != null && rightExhaustPP.gameObject != null)
        {
            rightExhaustPP.gameObject.SetActive(false);
        }
        rightExhaustPP = null;

        transformCallback = null;

        //SFX
        transformSFXInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        transformSFXInstance.release();


        ctd.Destroy();

        StopActiveVFXQueue();

        //Routines
        StopMovementRoutines();
        lookAtRoutine.Stop();
        rotateRoutine.Stop();
        duckRoutine.Stop();
        attackRoutine.Stop();
        setActiveGOsForFormRoutine.Stop();
        transformToJetRoutine.Stop();
    }

    public override WaitWhile Attack(Vector3 targetPosWS, Vector3 startPosWS, AnimClip anim, Trigger attackFrameTrigger = null, System.Action<AnimationEventType> eventCallback = null)
    {
        return attackRoutine.Start(AttackRoutine(targetPosWS, startPosWS, anim, attackFrameTrigger, eventCallback));
    }

    /// <summary>
    /// Turns toward the attack direction, applied from our own position with a 5-degree minimum,
    /// when start and target differ. Registers an AttackFrame callback that trips
    /// attackFrameTrigger plus the caller's callback, plays the clip, waits for it, then
    /// unregisters both.
    /// </summary>
    private IEnumerator AttackRoutine(Vector3 targetPosWS, Vector3 startPosWS, AnimClip anim, Trigger attackFrameTrigger, System.Action<AnimationEventType> eventCallback)
    {
        if (targetPosWS != startPosWS)
        {
            yield return TurnToFaceCoord(transform.position + (targetPosWS - startPosWS), AnimClip.ActiveIdle_Loop, 0, 5.0f);
        }

        System.Action<AnimationEventType> attackFrameTriggerCallback = (AnimationEventType type) =>
        {
            if(type == AnimationEventType.AttackFrame)
            {
                attackFrameTrigger?.Trip();
            }
        };

        CurrentController.AddEventCallback(attackFrameTriggerCallback);
        CurrentController.AddEventCallback(eventCallback);

        if (TryPlay(anim, out AnimationHandle animHandle))
        {
            while (!animHandle.isDone())
            {
                yield return null;
            }
        }

        CurrentController.RemoveEventCallback(attackFrameTriggerCallback);
        CurrentController.RemoveEventCallback(eventCallback);
    }


    #region ANIMATION_SELECTION
    /// <summary>
    /// Checks the four Dir values 0 to 3 for cover; the first covered side within 45 degrees of the
    /// action's direction sets the lean, Left for a negative angle and Right otherwise. E.g. cover
    /// ahead with the target 30 degrees right gives Right; an angle of exactly 0 also gives Right.
    /// </summary>
    public override void PrecalculateAnimationData(ActionData actionData)
    {
        leanDir = LeanDir.Mid;
        for (int i = 0; i < 4; ++i)
        {
            if (Owner.IsInCover((Dir)i))
            {
                Vector3 coverDir = Util.ToVector3Int((Dir)i);
                Vector3 actualPathDir = actionData.targetCoord - actionData.sourceCoord;
                float sign = Vector3.SignedAngle(coverDir, actualPathDir, Vector3.up);
                if (Mathf.Abs(sign) <= 45f)
                {
                    leanDir = sign < 0 ? LeanDir.Left : LeanDir.Right;
                    break;
                }
            }
        }
    }

    public override void UpdateNodeState(bool inCover)
    {
        if (!inCover)
        {
            idleState = IdleState.Default;
        }
        else
        {
            idleState = IdleState.Cover;
        }
    }
    #endregion

    #region MISC
    /// <summary>
    /// Besides the base sounds, stops the shared transform instance and the custom transform
    /// instances found by their stored guids.
    /// </summary>
    public override void StopSounds(FMOD.Studio.STOP_MODE stopMode)
    {
        base.StopSounds(stopMode);
        if (!transformSFXInstance.Equals(null) && transformSFXInstance.isValid())
        {
            transformSFXInstance.stop(stopMode);
        }
        if (GM.Inst.SM.TryGetEventInstance(this, customTransformFromSFXGuid, out EventInstance customFromInstance) && customFromInstance.isValid())
        {
            customFromInstance.stop(stopMode);
        }
        if (GM.Inst.SM.TryGetEventInstance(this, customTransformToSFXGuid, out EventInstance customToInstance) && customToInstance.isValid())
        {
            customToInstance.stop(stopMode);
        }
    }

    /// <summary>
    /// Applies the volume to the same set of transform instances that StopSounds stops.
    /// </summary>
    public override void SetSoundVolume(float volume)
    {
        base.SetSoundVolume(volume);
        if (!transformSFXInstance.Equals(null))
        {
            transformSFXInstance.setVolume(volume);
        }
        if (GM.Inst.SM.TryGetEventInstance(this, customTransformFromSFXGuid, out EventInstance customFromInstance) && customFromInstance.isValid())
        {
            customFromInstance.setVolume(volume);
        }
        if (GM.Inst.SM.TryGetEventInstance(this, customTransformToSFXGuid, out EventInstance customToInstance) && customToInstance.isValid())
        {
            customToInstance.setVolume(volume);
        }
    }

    //Playing a defensive idle while transforming is a bit challenging so we take this approach instead
    public bool TryAnimateToForm(Form startForm, Form targetForm, out AnimationHandle animHandle, out float animTime, AnimClip startFormClip = AnimClip.None, AnimClip targetFormClip = AnimClip.None, float transitionTime = float.MaxValue, bool ignoreIdle = false)
    {
        // Sets form to targetForm immediately and plays the outgoing clip of the start form and
        // the incoming clip of the target form together on their own controllers. animTime is the
        // longer of the two exit lengths; the handle and EndTransform tracking come from the last
        // clip that played. Invalid form values re-apply the current form's objects and return
        // false.
        animTime = 0;

        AnimationController startController = null;
        AnimationController targetController = null;
        AnimationSet startAnimSet = null;
        AnimationSet targetAnimSet = null;
        GameObject startForm_Container = null;
        GameObject targetForm_Container = null;
        AnimClip startFormAnimClip = AnimClip.None;
        AnimClip targetFormAnimClip = AnimClip.None;

        switch (startForm)
        {
            case Form.Bot:
                startController = botController;
                startAnimSet = botAnimationSet;
                startForm_Container = botForm;
                startFormAnimClip = startFormClip == AnimClip.None ? AnimClip.Transform_Into : startFormClip;
                break;
            case Form.Vehicle:
                startController = altController;
                startAnimSet = altAnimationSet;
                startForm_Container = altForm;
                startFormAnimClip = startFormClip == AnimClip.None ? AnimClip.Transform_Out : startFormClip;
                break;
            default:
                break;
        }

        switch (targetForm)
        {
            case Form.Bot:
                targetController = botController;
                targetAnimSet = botAnimationSet;
                targetForm_Container = botForm;
                targetFormAnimClip = targetFormClip == AnimClip.None ? AnimClip.Transform_Out : targetFormClip;
                break;
            case Form.Vehicle:
                targetController = altController;
                targetAnimSet = altAnimationSet;
                targetForm_Container = altForm;
                targetFormAnimClip = targetFormClip == AnimClip.None ? AnimClip.Transform_Into : targetFormClip;
                break;
            default:
                break;
        }

        animHandle = default;
        if (startController == null || startAnimSet == null || startForm_Container == null)
        {
            SetActiveGOsForForm();
            return false;
        }
        if (targetController == null || targetAnimSet == null || targetForm_Container == null)
        {
            SetActiveGOsForForm();
            return false;
        }

        //Plays the idle before transitioning only on the bot form
        if (!ignoreIdle && form == Form.Bot)
        {
            // RefreshIdle runs only when the bot is involved: before the change when leaving the
            // bot, after it when arriving at the bot.
            RefreshIdle();
        }

        form = targetForm;
        

        //Calls to Avatar's abstract which refreshes specific form idle, ignore
        if (!ignoreIdle && form == Form.Bot)
        {
            RefreshIdle();
        }

        bool playedStartAnim = false;
        bool playedEndAnim = false;
        bool hasDisableFromEvent = false;
        AnimationHandle endEventHandle = default;
        if (startAnimSet.TryGetAnimationInfo(startFormAnimClip, out AnimationInfo startAnimInfo))
        {
            lastPlayedAnimInfo = startAnimInfo;
            // Defaults: leaving the bot plays Transform_Into on the bot, leaving the vehicle plays
            // Transform_Out on it; the target side uses the mirror clips.
            animHandle = startController.PlayAnimation(startAnimInfo, 0, transitionTime: transitionTime);
            if (startAnimInfo.TryGetAnimationEvent(AnimationEventType.EndTransform, out AnimationEvent startEventInfo))
            {
                endEventHandle = animHandle;
                hasDisableFromEvent = startAnimInfo.TryGetAnimationEvent(AnimationEventType.DisableFromForm, out AnimationEvent startDisableInfo);
            }

            animTime = startAnimInfo.clip.length * startAnimInfo.normalizedExitTime;
            // A clip sound that plays is linked through GM.Inst.SM and its guid stored, so
            // StopSounds and SetForm can find it.
            playedStartAnim = startAnimInfo.soundFX.TryPlay(out EventInstance transEvent, float.NegativeInfinity, gameObject);
            if (playedStartAnim)
            {
                transEvent.setVolume(avatarVolume);
                GM.Inst.SM.LinkSFXEventInstance(this, startAnimInfo.soundFX.EventGuid, transEvent);
                customTransformFromSFXGuid = startAnimInfo.soundFX.EventGuid;
            }
        }
        if (targetAnimSet.TryGetAnimationInfo(targetFormAnimClip, out AnimationInfo targetAnimInfo))
        {
            lastPlayedAnimInfo = targetAnimInfo;
            animHandle = targetController.PlayAnimation(targetAnimInfo, 0, transitionTime: transitionTime);
            if (targetAnimInfo.TryGetAnimationEvent(AnimationEventType.EndTransform, out AnimationEvent targetEventInfo))
            {
                endEventHandle = animHandle;
                hasDisableFromEvent = targetAnimInfo.TryGetAnimationEvent(AnimationEventType.DisableFromForm, out AnimationEvent targetDisableInfo);
            }
            animTime = Mathf.Max(animTime, targetAnimInfo.clip.length * targetAnimInfo.normalizedExitTime);
            playedEndAnim = targetAnimInfo.soundFX.TryPlay(out EventInstance transEvent, float.NegativeInfinity, gameObject);
            if (playedEndAnim)
            {
                transEvent.setVolume(avatarVolume);
                GM.Inst.SM.LinkSFXEventInstance(this, targetAnimInfo.soundFX.EventGuid, transEvent);
                customTransformToSFXGuid = targetAnimInfo.soundFX.EventGuid;
            }
        }

        // TransformOut value for the return trip: 2 when a per-clip transform sound played, else
        // 1.
        float paramValue = (playedStartAnim || playedEndAnim) ? 2f : 1f;
        // Leaving the bot starts the shared transform sound with TransformOut 0 (or the generic
        // transform-in sound when none is set) and registers the exhaust callback.
        if (startForm == Form.Bot)
        {
            if(transformSFX.IsValid)
            {
                RuntimeManager.AttachInstanceToGameObject(transformSFXInstance, transform, (Rigidbody)null);
                transformSFXInstance.start();
                if (transformSFXInstance.setParameterByName(EventParameter.TransformOut.ToString(), 0) != FMOD.RESULT.OK)
                {
                    Util.ConditionalDebugLog("Failed to set TransformOut");
                }
            }
            else
            {
                CommonBase<CommonSounds>.Inst.genericTransformIn.TryPlay(float.NegativeInfinity, gameObject);
            }
            CurrentController.AddEventCallback(transformCallback);
        }
        else
        {
            // Any other start form resets the exhaust count, unregisters the callback, removes the
            // exhaust particles and sets TransformOut or plays the generic out sound; a failed
            // parameter set fades the sound out.
            xformVFXTriggerCount = 0;
            CurrentController.RemoveEventCallback(transformCallback);
            if (leftExhaustPP != null)
            {
                leftExhaustPP.StopParticles(-1, true);
                leftExhaustPP.gameObject.SetActive(false);
                leftExhaustPP = null;
            }
            if (rightExhaustPP != null)
            {
                rightExhaustPP.StopParticles(-1, true);
                rightExhaustPP.gameObject.SetActive(false);
                rightExhaustPP = null;
            }

            if(transformSFX.IsValid)
            {
                if(!transformSFXInstance.Equals(null))
                {
                    if (transformSFXInstance.setParameterByName(EventParameter.TransformOut.ToString(), paramValue) != FMOD.RESULT.OK)
                    {
                        Util.ConditionalDebugLog("Failed to set TransformOut parameter");
                        transformSFXInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    }
                }
            }
            else
            {
                CommonBase<CommonSounds>.Inst.genericTransformOut.TryPlay(float.NegativeInfinity, gameObject);
            }
        }

        //Set new form ASAP to get movement updating
        targetForm_Container.SetActive(true);
        startForm_Container.SetActive(true);
        // Both bodies are active but renderers are inverted: bot meshes show only when heading to
        // the vehicle and vehicle meshes only when heading to the bot, so the outgoing body stays
        // on screen until SetActiveGOsForFormRoutine shows both.
        foreach (Renderer mesh in botMRs)
        {
            mesh.enabled = (form == Form.Vehicle);
        }
        foreach (Renderer mesh in altMRs)
        {
            mesh.enabled = (form == Form.Bot);
        }
        setActiveGOsForFormRoutine.Start(SetActiveGOsForFormRoutine(animTime, endEventHandle, hasDisableFromEvent));
        return true;
    }

    /// <summary>
    /// Switches form instantly without clips: swaps objects, refreshes idle and stops any transform
    /// sounds at once. A call with the current form does nothing.
    /// </summary>
    public void SetForm(Form targetForm)
    {
        if (form != targetForm)
        {
            form = targetForm;
            SetActiveGOsForForm();
            RefreshIdle();

            if (transformSFXInstance.isValid())
            {
                FMOD.Studio.PLAYBACK_STATE state;
                if (transformSFXInstance.getPlaybackState(out state) == FMOD.RESULT.OK)
                {
                    if (state == FMOD.Studio.PLAYBACK_STATE.PLAYING || state == FMOD.Studio.PLAYBACK_STATE.STARTING)
                    {
                        transformSFXInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                    }
                }
            }
            if (GM.Inst.SM.TryGetEventInstance(this, customTransformFromSFXGuid, out EventInstance customFromInstance) && customFromInstance.isValid())
            {
                customFromInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            }
            if (GM.Inst.SM.TryGetEventInstance(this, customTransformToSFXGuid, out EventInstance customToInstance) && customToInstance.isValid())
            {
                customToInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            }
        }
    }

    /// <summary>
    /// Waits for the EndTransform event while counting down animTime, then shows every renderer of
    /// both forms, optionally waits for DisableFromForm to apply the form early, then waits out the
    /// rest of animTime and applies the form. Without an event handle it only waits animTime; e.g.
    /// animTime 1.5 with EndTransform after 1.0 s waits 0.5 s more.
    /// </summary>
    private IEnumerator SetActiveGOsForFormRoutine(float animTime, AnimationHandle endEventHandle = default, bool hasDisableFromEvent = false)
    {
        if (endEventHandle.Setup)
        {
            while (endEventHandle.IsWaitingForEventOrEnd(AnimationEventType.EndTransform))
            {
                animTime -= ScaledDeltaTime;
                yield return null;
            }
        }

        //Make sure we're seeing the transformed form when we swap, even if we timeout our end timer
        foreach (Renderer mesh in botMRs)
        {
            mesh.enabled = true;
        }
        foreach (Renderer mesh in altMRs)
        {
            mesh.enabled = true;
        }

        //Optionally swap the active form as soon as the disable event fires
        if (hasDisableFromEvent && endEventHandle.Setup)
        {
            while (endEventHandle.IsWaitingForEventOrEnd(AnimationEventType.DisableFromForm))
            {
                animTime -= ScaledDeltaTime;
                yield return null;
            }
            SetActiveGOsForForm();
        }

        while (animTime > 0)
        {
            animTime -= ScaledDeltaTime;
            yield return null;
        }
        SetActiveGOsForForm();
    }

    /// <summary>
    /// Sets the Bot/Vehicle Forms to be active
    /// </summary>
    private void SetActiveGOsForForm(bool forceActive = false)
    {
        // forceActive keeps both objects active, but renderer visibility still follows the form.
        botForm.SetActive(form == Form.Bot || forceActive);
        altForm.SetActive(form == Form.Vehicle || forceActive);

        foreach (Renderer mesh in botMRs)
        {
            mesh.enabled = (form == Form.Bot);
        }
        foreach (Renderer mesh in altMRs)
        {
            mesh.enabled = (form == Form.Vehicle);
        }
    }

    /// <summary>
    /// Same pattern test with no exit index.
    /// </summary>
    private bool IsPatternComingUp(List<Dir> pathDirs, int pathIdx, params Dir[] dirs)
    {
        return IsPatternComingUp(pathDirs, pathIdx, int.MaxValue, dirs);
    }

    /// <summary>
    /// True when pathDirs from pathIdx onward matches dirs in order and no checked index equals
    /// pathExitIdx. A pattern running past the end of pathDirs, or a negative start, fails for any
    /// non-empty dirs. E.g. pathDirs [Up, Left, Up] at index 0 matches (Up, Left) and (Up, Left,
    /// Up) but not (Up, Left, Up, Left).
    /// </summary>
    private bool IsPatternComingUp(List<Dir> pathDirs, int pathIdx, int pathExitIdx, params Dir[] dirs)
    {
        int dirIdx = 0;
        for (; pathIdx >= 0 && pathIdx < pathDirs.Count && dirIdx < dirs.Length; ++pathIdx, ++dirIdx)
        {
            if (pathDirs[pathIdx] != dirs[dirIdx] || pathExitIdx == pathIdx)
            {
                return false;
            }
        }
        if (dirIdx == dirs.Length)
        {
            return true;
        }
        return false;
    }
    #endregion

}
