/*
 * Serves as the base visual body for an Actor: it holds anchor transforms, damage model variants,
 * sound volume and the current animation set and controller, and offers overridable hooks that
 * subclasses fill in. OnLevelStart must run first, since it stores the owner, builds the anchor
 * lookup and resets the model. Most play, queue and idle calls then resolve an AnimClip through
 * CurrentAnimationSet, falling back to a backup clip, and hand the resulting AnimationInfo to
 * CurrentController along with sound and particles. Grid movement, look-at, rotation and ducking
 * each run as coroutines held in their own Routine field, which OnDestroy stops. A queue of buff
 * particle types plays one effect at a time when the owner is selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Subclasses assign CurrentController and CurrentAnimationSet; until they do, animation calls that
/// check for null return false and the controller forwarders do nothing.
/// </summary>
public class Avatar : MonoBehaviour {
    #region Enums and Structs ===================
    /// <summary>
    /// The explicit numbers matter because Unity serializes enum fields as their integer values, so
    /// renumbering would reassign anchors already set in the Inspector; None sits at int.MaxValue
    /// to stay clear of real anchors.
    /// </summary>
    public enum AnchorPoint {
        LeftFoot                    = 0,
        RightFoot                   = 1,
        PrimaryGunMuzzleA           = 2,
        MeleeAnchor                 = 3,
        TrajectoryAnchor            = 4,
        VehicleRoot                 = 5,
        VehicleRear                 = 6,
        WeaponAnchor                = 7,
        BotRootAnchor               = 8,
        PrimaryGunMuzzleB           = 9,
        Chest                       = 10,
        LeftExhaust                 = 11,
        RightExhaust                = 12,
        VehicleFront                = 13,
        Eyes                        = 14,
        SecondaryMeleeAnchor        = 15,
        TurbineLeft                 = 16,
        TurbineRight                = 17,
        SecondaryGunMuzzleA         = 18,

        None                        = int.MaxValue
    }

    [Serializable]
    public struct AnchorPointData {
        /// <summary>
        /// Filled in by OnValidate with the anchor name, plus a null marker when no Transform is
        /// assigned, so each Inspector row can be identified.
        /// </summary>
        [HideInInspector]
        public string editorName;
        public AnchorPoint anchorPoint;
        public Transform data;
    }

    public enum IKType {
        Aim,
        LookAt,
    }

    /// <summary>
    /// Special data used when running MoveOverGrid
    /// </summary>
    public struct MovementData {
        public AnimClip animClip0;
        public AnimClip animClip1;
        public AnimClip animClip2;
        public int int0;
        public bool bool0;

        /// <summary>
        /// Only the parameterized constructor sets this, so default(MovementData) and a no-argument
        /// new MovementData() both report Setup as false.
        /// </summary>
        private bool setup;
        public bool Setup => setup;

        public MovementData(AnimClip _clip0 = AnimClip.None, AnimClip _clip1 = AnimClip.None, AnimClip _clip2 = AnimClip.None, int _int0 = 0, bool _bool0 = false) {
            animClip0 = _clip0;
            animClip1 = _clip1;
            animClip2 = _clip2;
            int0 = _int0;
            bool0 = _bool0;

            setup = true;
        }
    }
    #endregion
    #region Fields and Properties ===============
    public Actor Owner { get; protected set; }

    protected virtual AnimationController CurrentController { get; set; }
    protected virtual AnimationSet CurrentAnimationSet { get; set; }

    /// <summary>
    /// OnLevelStart turns this Inspector list into the anchorPoints dictionary; each anchorPoint
    /// value may appear only once, since Dictionary.Add throws on a duplicate key.
    /// </summary>
    public AnchorPointData[] _anchorPoints = new AnchorPointData[0];
    /// <summary>
    /// Index 0 is shown at level start and DamageModel advances one index per call, so the array
    /// length bounds how many damage steps change the model.
    /// </summary>
    [SerializeField, Tooltip("Element 0 should be the default, only put as many models in as the Actor has HP!")]
    private GameObject[] modelVariants = new GameObject[0];

    public virtual Vector3 Forward { get { return transform.forward; } }

    /// <summary>
    /// TrySetIdle sets this to the inverse of its stopRefresh argument, so subclasses can read it
    /// before refreshing idle.
    /// </summary>
    protected bool CanRefreshIdle { get; private set; } = true;
    protected bool IsPlayingRootMotion { get; set; }

    private float timeScale = 1f;
    /// <summary>
    /// Copied into triggerXNodesBeforeEnd when MoveOverGrid fills in default transform data.
    /// </summary>
    [SerializeField]
    private int nodesFromEndTransform = 1;

    /// <summary>
    /// Applied to every sound started through TryPlaySound; MakeInvisible sets it to 0, and
    /// MakeVisible, OnLevelStart and OnAddedToGrid set it back to 1.
    /// </summary>
    protected float avatarVolume = 1f;

    protected Routine moveOverGridRoutine = new Routine();
    protected Routine lookAtRoutine = new Routine();
    protected Routine rotateRoutine = new Routine();
    protected Routine duckRoutine = new Routine();

    protected AnimationInfo lastPlayedAnimInfo;
    protected AnimClip lastPlayedIdle;

    private int currentModelVariant;
    [SerializeField]
    protected FMODSoundAsset modelDamageSound;

    /// <summary>
    /// Setting this calls the SetTimeScale hook so subclasses can pass the new rate on to their
    /// animation; MoveOverGridRoutine reads it to scale movement time.
    /// </summary>
    public float TimeScale {
        get { return timeScale; }
        set {
            timeScale = value;
            SetTimeScale();
        }
    }

    /// <summary>
    /// Frame time scaled by this avatar's TimeScale, e.g. 0.016 s at TimeScale 0.5 gives 0.008 s.
    /// </summary>
    public float ScaledDeltaTime {
        get { return Time.deltaTime * timeScale; }
    }

    protected virtual void SetTimeScale() {}

    protected const float PER_NODE_MOVE_TIME = 0.25f;
    private Dictionary<AnchorPoint, Transform> anchorPoints;

    /// <summary>
    /// Seconds per path segment in MoveOverGridRoutine unless an override is passed; OnValidate
    /// keeps it at no less than 0.1.
    /// </summary>
    [SerializeField]
    private float movementTimePerTile;
    public float MovementTimePerTile { get { return movementTimePerTile; } }
    public virtual float ShoveTimePerNode { get { return PER_NODE_MOVE_TIME; } }

    [SerializeField]
    protected bool lockRotation;

    protected bool invisible;
    public bool Invisible { get { return invisible; } }

    protected bool isMoving;
    /// <summary>
    /// True only while the movement loop has begun and its Routine is still running, so a stopped
    /// routine reads as not moving even if isMoving was left true.
    /// </summary>
    public bool IsMoving { 
        get { return isMoving && moveOverGridRoutine.IsRunning; } 
    }

    public virtual void SetSoundVolume(float volume) {
        avatarVolume = volume;
    }

    public virtual float GetSoundVolume() {
        return avatarVolume;
    }
    public virtual ParticleType LandingVFXType { get { return ParticleType.None; } }
    // These two are place holder information
    protected ParticlePrefab footstepPFX;

    /// <summary>
    /// Buff effect types waiting to play one at a time; the 6 is only the initial capacity, not a
    /// limit.
    /// </summary>
    protected Queue<ParticleType> selectedVFXQueue = new Queue<ParticleType>(6);

    /// <summary>
    /// The buff effect currently shown from the queue; TryAddVFXQueue checks it so the type already
    /// on screen is not queued again.
    /// </summary>
    protected ParticlePrefab activeBuffVFX;
    private Routine playVFXQueueRoutine = new Routine();

    #endregion
    #region Public Member Functions =============
    public virtual void StopSounds(FMOD.Studio.STOP_MODE stopMode) { }
    public virtual void SetAimTarget(Vector3Int target) { }

    public void MakeInvisible() {
        if (Owner.TryGetOverheadUI(out UIOverheadPanel overheadUI)) {
            overheadUI.Show(false, true);
        }

        invisible = true;
        gameObject.SetActive(false);
        SetSoundVolume(0f);
    }
    public void MakeVisible() {
        invisible = false;
        gameObject.SetActive(true);
        SetSoundVolume(1f);
    }

    /// <summary>
    /// Must run before any anchor, animation or model calls: it stores the owner, rebuilds the
    /// anchor dictionary from the serialized list, fills the current set's clip lookup, shows model
    /// variant 0, and resets visibility, volume and shader effects.
    /// </summary>
    public virtual void OnLevelStart(Actor owner) {
        Owner = owner;

        anchorPoints = new Dictionary<AnchorPoint, Transform>();
        foreach (AnchorPointData point in _anchorPoints) {
            anchorPoints.Add(point.anchorPoint, point.data);
        }

        if (CurrentAnimationSet != null)
            CurrentAnimationSet.PopulateAnimDictionary();

        // Setup Model
        currentModelVariant = 0;
        if (modelVariants.Length > 0) {
            for (int i = 0; i < modelVariants.Length; i++) {
                // Activates only the variant whose index matches, e.g. with three variants only
                // element 0 stays active.
                modelVariants[i].SetActive(currentModelVariant == i);
            }
        }

        gameObject.SetActive(true);
        SetSoundVolume(1f);
        ResetAllShaderEffects();
    }
    public virtual void OnLevelEnd() { }

    public virtual void OnAddedToGrid(State state) {
        if (state == State.Active) {
            // A random normalized start offset keeps the idle from starting at the clip's first
            // frame.
            RefreshIdle(UnityEngine.Random.value);
            SetSoundVolume(1f);
        }
    }

    public virtual void PlaySFXOnCurrentController(Ability.SoundEffect sfxData) {
        if (CurrentController != null) {
            // Target info is looked up only for a real clip; with AnimClip.None the controller
            // receives null.
            AnimationInfo targetInfo = null;
            if(sfxData.targetClip != AnimClip.None) {
                TryGetAnimationInfo(sfxData.targetClip, out targetInfo);
            }

            CurrentController.PlaySFX(sfxData, Owner, 0, targetInfo);
        }
    }

    public virtual void PlayPFXOnCurrentController(Ability.PFXData pfxData) {
        if (CurrentController != null) {
            CurrentController.PlayPFX(pfxData, Owner, 0);
        }
    }

    public virtual void PlayBarkOnCurrentController(BarkType barkType, int dialogueKey, AnimationEventType eventType) {
        if (CurrentController != null) {
            CurrentController.PlayBark(barkType, dialogueKey, Owner, eventType, 0);
        }
    }

    public void AddCallbackToCurrentController(Action<AnimationEventType> callback) {
        if (CurrentController != null) {
            CurrentController.AddEventCallback(callback, 0);
        }
    }

    public void RemoveCallbackFromCurrentController(Action<AnimationEventType> callback) {
        if (CurrentController != null) {
            CurrentController.RemoveEventCallback(callback, 0);
        }
    }

    public virtual void StartIK(IKType type, Vector3 targetPosition, float transitionTime) {

    }

    public virtual void StopIK(IKType type, float transitionTime) {

    }

    public virtual void ForceIKTarget(IKType type, Vector3 targetPosition, float weight = 1f) {

    }

    public virtual void UpdateIKTarget(IKType type, Vector3 targetPosition) {

    }

    public virtual bool IsAnimatingIK(IKType type) {
        return false;
    }

    /// <summary>
    /// When Unity destroys the component, this destroys the controller, drops references, and stops
    /// the VFX queue and all four coroutine Routines.
    /// </summary>
    private void OnDestroy() {
        Owner = null;

        CurrentController?.Destroy();
        CurrentAnimationSet = null;
        CurrentController = null;
        lastPlayedAnimInfo = null;

        footstepPFX = null;

        StopActiveVFXQueue();

        StopMovementRoutines();
        lookAtRoutine.Stop();
        rotateRoutine.Stop();
        duckRoutine.Stop();
    }

    #endregion
    #region Common Animations ===================
    /// <summary>
    /// Advances to the next model variant and plays the damage sound only while the new index is
    /// inside the array; e.g. with three variants, the first two calls show elements 1 and 2, and a
    /// third call only increments the counter, leaving element 2 visible.
    /// </summary>
    public void DamageModel() {
        currentModelVariant++;
        if (modelVariants.Length > 0 && currentModelVariant < modelVariants.Length) {
            modelDamageSound.TryPlay(transform.position, float.NegativeInfinity);
            for (int i = 0; i < modelVariants.Length; i++) {
                modelVariants[i].SetActive(currentModelVariant == i);
            }
        }
    }

    // Movement Routine
    public virtual void StopMovementRoutines() {
        if (moveOverGridRoutine.IsRunning) {
            moveOverGridRoutine.Stop();
        }
    }

    /// <summary>
    /// Probably one of the most important routines, Moves the owner across the grid using the provided path
    /// </summary>
    /// <param name="path">Path the owner will move across, start point should be the Node not world position</param>
    /// <param name="onEnteredNodeCallback">Called everytime the owner enters a Node along the path</param>
    public WaitWhile MoveOverGrid(List<Vector3Int> path, V3IStep moveContext, Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, TransformerAvatar.TransformData transformData = default(TransformerAvatar.TransformData), bool checkForCover = true, float overrideMovementTime = float.MaxValue, MovementData movementData = default(MovementData)) {
        // Cleared before starting so that IsMoving stays false until the routine's loop begins.
        isMoving = false;
        // When the caller gives no clips, both default to the run loop and the transform trigger
        // uses the serialized nodesFromEndTransform; if any clip is provided, the data is left
        // untouched.
        if (transformData.vehClip == AnimClip.None
            && transformData.botClip == AnimClip.None) {
            int animClip = (int)AnimClip.Navigation_Run_Loop;
            AnimClip botClip = (AnimClip)animClip;
            transformData.botClip = (AnimClip)animClip;
            transformData.vehClip = botClip;
            transformData.triggerXNodesBeforeEnd = nodesFromEndTransform;
        }

        return moveOverGridRoutine.Start(MoveOverGridRoutine(path, moveContext, onEnteredNodeCallback, transformData, checkForCover, overrideMovementTime, movementData));
    }
    protected virtual IEnumerator MoveOverGridRoutine(List<Vector3Int> path, V3IStep moveContext, Func<Vector3Int, List<WaitWhile>> onEnteredNodeCallback = null, TransformerAvatar.TransformData transformData = default(TransformerAvatar.TransformData), bool checkForCover = true, float overrideMovementTime = float.MaxValue, MovementData movementData = default(MovementData)) {
        // float.MaxValue marks that no override was given, so the time falls back to
        // MovementTimePerTile.
        var animTime = overrideMovementTime == float.MaxValue ? MovementTimePerTile : overrideMovementTime;

        isMoving = true;

        // IMPORTANT: We start at index 1 because the first node is the node the owner is currently on!
        for (int i = 1; i < path.Count; i++) {
            // get locations for lerping
            Vector3 startPos = path[i - 1];
            Vector3 endPos = path[i];

            float t = 0f;

            // Turns toward the next node over 0.35 s while the position lerp runs; each node
            // issues a new LookAt call.
            LookAt(endPos, 0.35f);

            // Each segment takes animTime seconds, scaled by the owner avatar's TimeScale; e.g.
            // animTime 0.5 at TimeScale 2 finishes in about 0.25 s. Lerp clamps its fraction, so
            // an overshooting last frame cannot carry the owner past endPos.
            while (t < animTime) {
                t += Time.deltaTime * Owner.Avatar.TimeScale;
                Owner.transform.position = Vector3.Lerp(startPos, endPos, t / animTime);

                yield return null;
            }
            // Snaps exactly onto the node, then updates the owner's grid node before any callback
            // sees it.
            Owner.transform.position = endPos;
            Owner.SetNode(State.Active, path[i], true);

            // The callback's waits run in list order, each one finishing before the next;
            // Routine.WaitNone entries are skipped.
            if (onEnteredNodeCallback != null) {
                List<WaitWhile> waitConditions = onEnteredNodeCallback(path[i]);
                foreach (WaitWhile wait in waitConditions) {
                    if (wait != Routine.WaitNone) {
                        yield return wait;
                    }
                }
            }
        }
        // Reached only when every segment finishes; a path with one node or none skips the loop
        // and ends here at once.
        isMoving = false;
    }
    #endregion
    #region Animations ==========================
    public virtual void RefreshIdle(float normalizedOffset = 0f, Ability selectedAbility = null, bool updateCover = false, bool skipTransition = false) { }

    /// <summary>
    /// Makes a clip the controller's default idle, falling back to overrideOutroAnim when the
    /// preferred clip is missing from the set; normalizedStartTime is converted to seconds, e.g.
    /// 0.5 on a 2 s clip starts at 1 s.
    /// </summary>
    public bool TrySetIdle(AnimClip overrideIdleAnim, AnimClip overrideOutroAnim = AnimClip.None, bool forceToIdle = false, float normalizedStartTime = 0f, int layer = 0, float speed = 1.0f, EventParameter parameter = EventParameter.None, float paramValue = 0f, ParticleType particleType = ParticleType.None, bool stopRefresh = false) {
        if (CurrentAnimationSet == null)
            return false;
            

        AnimationInfo info;
        // If our prefered idle is unavailable, try running the backup instead!
        bool foundOriginal = CurrentAnimationSet.TryGetAnimationInfo(overrideIdleAnim, out info);
        if (foundOriginal || CurrentAnimationSet.TryGetAnimationInfo(overrideOutroAnim, out info)) {
            // Records which of the two clips actually resolved.
            lastPlayedIdle = foundOriginal ? overrideIdleAnim : overrideOutroAnim;
            lastPlayedAnimInfo = info;
            CurrentController.SetDefaultAnimation(info, forceToIdle, normalizedStartTime * info.clip.length, layer, speed);

            // Pitch stretching is requested whenever speed differs from 1.
            TryPlaySound(info.soundFX, transform.position, (speed != 1.0f), parameter, paramValue);

            TryPlayParticle(particleType);

            CanRefreshIdle = !stopRefresh;

            return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike TryPlay, the sound and particle are wrapped in a callback handed to QueueAnimation
    /// instead of being started here, and lastPlayedAnimInfo is not updated.
    /// </summary>
    public virtual bool TryQueue(AnimClip animClip, float transitionTime = float.MaxValue, float normalizedStartTime = 0f, float speed = 1.0f, int layer = 0, EventParameter parameter = EventParameter.None, float paramValue = 0f, ParticleType particleType = ParticleType.None) {
        AnimationInfo info;
        if (CurrentAnimationSet != null && CurrentAnimationSet.TryGetAnimationInfo(animClip, out info)) {
            CurrentController.QueueAnimation(info, normalizedStartTime, transitionTime, speed, layer, () => {
                TryPlaySound(info.soundFX, this.transform.position, speed != 1.0f, parameter, paramValue);
                TryPlayParticle(particleType);
            });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tries to run an animation. Checks the active AnimationSet for the clip first and then for the backup.
    /// </summary>
    /// <param name="animClip">The Animation Clip we are trying to get AnimationInfo for</param>
    /// <param name="animHandle">Used to track when an animation transition ends</param>
    /// <param name="transitionTime">Duration of the animation transition</param>
    /// <param name="layer">0 is the main layer, everything else blends on top</param>
    public virtual bool TryPlay(AnimClip animClip, out AnimationHandle animHandle, AnimClip backup = AnimClip.None, float transitionTime = float.MaxValue, float speed = 1.0f, int layer = 0, EventParameter parameter = EventParameter.None, float paramValue = 0f, ParticleType particleType = ParticleType.None) {
        animHandle = default;

        if (CurrentAnimationSet == null) {
            return false;
        }

        AnimationInfo info;
        // Check Idle Set
        if (CurrentAnimationSet.TryGetAnimationInfo(animClip, out info) || CurrentAnimationSet.TryGetAnimationInfo(backup, out info)) {
            lastPlayedAnimInfo = info;
            animHandle = CurrentController.PlayAnimation(info, 0f, false, transitionTime, speed, layer);

            TryPlaySound(info.soundFX, this.transform.position, (speed != 1.0f), parameter, paramValue);

            TryPlayParticle(particleType);

            return true;
        }

        return false;
    }

    /// <summary>
    /// With no controller the layer counts as idle, so ToggleLayer then does nothing.
    /// </summary>
    public bool IsLayerPlayingIdle(int layer = 0) {
        if(CurrentController == null)
            return true;

        return CurrentController.IsLayerInIdle(layer);
    }

    public void ToggleLayer(bool start, int layer = 0) {
        if(start) {
            // Only starts the layer if it is idle, and only stops it if it is not, with a 0.1 s
            // blend.
            if(IsLayerPlayingIdle(layer)) {
                CurrentController?.PlayLayer(layer, 1f, 0.1f);
            }
        }
        else {
            if(!IsLayerPlayingIdle(layer)) {
                CurrentController.StopLayer(layer, 0.1f);
            }
        }
    }

    /// <summary>
    /// Expects CurrentAnimationSet to be assigned; the event is found only when the clip is in the
    /// set and its info holds an event of that type, and otherwise animEvent is the default.
    /// </summary>
    public virtual bool TryGetAnimationEvent(AnimClip clip, AnimationEventType eventType, out AnimationEvent animEvent) {
        AnimationInfo info;
        if (CurrentAnimationSet.TryGetAnimationInfo(clip, out info)) {
            if (info.TryGetAnimationEvent(eventType, out animEvent)) {
                return true;
            }
        }

        animEvent = default;
        return false;
    }

    /// <summary>
    /// Requires both the controller and the set; normalizedStartTime becomes seconds against the
    /// resolved clip's length, and no sound or particle is played.
    /// </summary>
    public virtual bool TryOverrideAnimation(AnimClip anim, out AnimationHandle animationHandle, AnimClip backup = AnimClip.None, float normalizedStartTime = 0f, int layer = 0) {
        animationHandle = default;

        if (CurrentController == null || CurrentAnimationSet == null) {
            return false;
        }

        AnimationInfo animInfo = null;
        if (CurrentAnimationSet.TryGetAnimationInfo(anim, out animInfo) || CurrentAnimationSet.TryGetAnimationInfo(backup, out animInfo)) {
            animationHandle = CurrentController.OverrideAnimation(animInfo, animInfo.clip.length * normalizedStartTime, layer);
            lastPlayedAnimInfo = animInfo;
            return true;
        }

        return false;
    }

    // Used for non-movement based rotation
    public virtual WaitWhile LookAt(Vector3 target, float lookAtTime = 0.35f, bool easeInOut = false) {
        // A locked avatar ignores look-at requests and returns WaitNone at once, as does a zero
        // time, which snaps the facing instantly.
        if (lockRotation) {
            return Routine.WaitNone;
        }

        if (lookAtTime == 0f) {
            transform.LookAt(target);
            return Routine.WaitNone;
        }

        return lookAtRoutine.Start(LookAtRoutine(target, lookAtTime, easeInOut));
    }
    protected virtual IEnumerator LookAtRoutine(Vector3 target, float lookAtTime, bool easeInOut) {
        var startRot = transform.rotation;

        // Taking the target to be a static position for now
        var endRot = Quaternion.LookRotation(target - transform.position);

        var t = 0f;
        // Uses unscaled Time.deltaTime, unlike grid movement; the final assignment after the loop
        // removes any remainder from the last frame.
        while (t < lookAtTime) {
            t += Time.deltaTime;
            float nolmalizedT = easeInOut ? Syvebex.Common.MathfX.EaseInOutCurve(t / lookAtTime) : t / lookAtTime;
            transform.rotation = Quaternion.Lerp(startRot, endRot, nolmalizedT);
            yield return null;
        }

        transform.rotation = endRot;
    }

    /// <summary>
    /// Right-multiplying by the angle-axis rotation turns the avatar around its own up axis; e.g.
    /// angle 90 with time 0 makes an instant quarter turn.
    /// </summary>
    public virtual WaitWhile Rotate(float angle, float time, bool easeInOut = false) {
        if (lockRotation) {
            return Routine.WaitNone;
        }

        if (time == 0f) {
            transform.rotation *= Quaternion.AngleAxis(angle, Vector3.up);
            return Routine.WaitNone;
        }

        return rotateRoutine.Start(RotateRoutine(angle, time, easeInOut));
    }
    protected virtual IEnumerator RotateRoutine(float angle, float time, bool easeInOut) {
        // Start and end rot
        var startRot = transform.rotation;
        var endRot = startRot * Quaternion.AngleAxis(angle, Vector3.up);
        // Save off our start position
        var startPos = transform.position;

        var t = 0f;
        // Same timing as LookAtRoutine: unscaled frame time, then a final snap to endRot.
        while (t < time) {
            t += Time.deltaTime;
            float normalizedT = easeInOut ? Syvebex.Common.MathfX.EaseInOutCurve(t / time) : t / time;
            transform.rotation = Quaternion.Lerp(startRot, endRot, normalizedT);
            yield return null;
        }

        transform.rotation = endRot;
    }

    /// <summary>
    /// The base version reports no transition time and returns the Routine's wait for DuckRoutine,
    /// using the default duck loop and transition clips.
    /// </summary>
    public virtual WaitWhile Duck(float delay, out float duckTransitionTime) {
        duckTransitionTime = 0f;
        return duckRoutine.Start(DuckRoutine(delay, AnimClip.Duck_Loop, AnimClip.PassiveIdle_Trans_Duck));
    }
    protected virtual IEnumerator DuckRoutine(float delay, AnimClip duckClip, AnimClip transitionClip) {
        // Waits out the delay through duckRoutine, then sets the duck loop as idle and plays the
        // transition clip only if that idle was found.
        yield return duckRoutine.WaitForSeconds(delay);

        if (TrySetIdle(duckClip)) {
            TryPlay(transitionClip, out AnimationHandle animHandle);
        }
    }

    #endregion

    /// <summary>
    /// Reads the dictionary built in OnLevelStart; for a missing id it hands back the avatar's own
    /// transform and returns false, so callers still have a place to attach effects.
    /// </summary>
    public virtual bool TryGetAnchorPoint(AnchorPoint id, out Transform anchorPoint) {
        anchorPoint = transform;
        if (!anchorPoints.TryGetValue(id, out anchorPoint)) {
            anchorPoint = transform;
            return false;
        }
        return true;
    }
    #region Util ================================
    /// <summary>
    /// Returns false with no side effects when the asset is invalid or fails to start; otherwise
    /// the instance gets its parameters and avatarVolume, follows this transform, and is released
    /// so FMOD frees it once it stops.
    /// </summary>
    protected bool TryPlaySound(FMODSoundAsset soundAsset, Vector3 worldPosition, bool requireStretch = false, EventParameter parameter = EventParameter.None, float paramValue = 0f) {

        if (soundAsset.IsValid && soundAsset.TryPlay(out var eventInstance)) {
            // Owner sounds require their pitch to be adjusted based on how fast their idle anim is playing
            if (requireStretch)
                eventInstance.setParameterByName(EventParameter.PlayRate.ToString(), 1f);

            if (parameter != EventParameter.None) {
                eventInstance.setParameterByName(parameter.ToString(), paramValue);
            }

            eventInstance.setVolume(avatarVolume);

            FMODUnity.RuntimeManager.AttachInstanceToGameObject(eventInstance, transform);
            eventInstance.release();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps a single held effect: a request for the type already held returns false, and any other
    /// type stops the held one and plays the new one at TrajectoryAnchor. With nothing held, the
    /// lifted comparison against null is always unequal, so the requested type is played.
    /// </summary>
    protected bool TryPlayParticle(ParticleType particleType) {
        if (particleType != footstepPFX?.particleType) {
            // Only handle one particle effect on the avatar at a time, these movement ones
            if (footstepPFX != null) {
                footstepPFX.StopParticles();
            }

            // Falls back to the avatar's own transform when TrajectoryAnchor is absent.
            TryGetAnchorPoint(AnchorPoint.TrajectoryAnchor, out var xform);
            footstepPFX = PSM.Inst.Play(particleType, xform);

            return true;
        }

        return false;
    }

    #region Behavior ============================
    public virtual WaitWhile Damaged(bool isLethal, bool fromFront) { return Routine.WaitNone; }

    public virtual WaitWhile Resurrect() { return Routine.WaitNone; }
    #endregion

    #region VFX =================================
    /// <summary>
    /// Starts the buff queue only when it has entries and is not already running, so repeated
    /// selection does not start a second loop.
    /// </summary>
    public virtual void OnOwnerSelected() {
        if (!playVFXQueueRoutine.IsRunning && selectedVFXQueue.Count > 0) {
            Util.ConditionalDebugLog($"Starting vfx queue size: {selectedVFXQueue.Count}");
            playVFXQueueRoutine.Start(PlayActiveBuffs());
        }
    }

    /// <summary>
    /// Rejects a type that is already queued or currently shown, returning false; queueing alone
    /// plays nothing until OnOwnerSelected.
    /// </summary>
    public bool TryAddVFXQueue(ParticleType particleType) {

        if(!selectedVFXQueue.Contains(particleType)) {
            if(activeBuffVFX?.particleType != particleType) {
                selectedVFXQueue.Enqueue(particleType);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stops and hides the shown effect, drops pending types and stops the loop; OnDestroy calls
    /// this as well.
    /// </summary>
    public void StopActiveVFXQueue() {
        if(activeBuffVFX != null) {
            activeBuffVFX.StopParticles(-1, true);
            activeBuffVFX.gameObject.SetActive(false);
        }
        selectedVFXQueue.Clear();
        playVFXQueueRoutine.Stop(true);
    }

    /// <summary>
    /// Plays queued types one after another at TrajectoryAnchor: a new one is dequeued only when
    /// nothing is playing, and the loop ends once nothing plays and the queue is empty. The routine
    /// starts only with a non-empty queue, so the first pass has an entry to dequeue.
    /// </summary>
    IEnumerator PlayActiveBuffs() {
        TryGetAnchorPoint(AnchorPoint.TrajectoryAnchor, out var xform);

        while (true) {
            if (!(activeBuffVFX?.isPlaying ?? false)) {
                activeBuffVFX = PSM.Inst.Play(selectedVFXQueue.Dequeue(), xform);
            }
            yield return null;

            if(activeBuffVFX != null && activeBuffVFX.isPlaying) {
                // Wait for this buffs vfx to be over
            }
            else if (selectedVFXQueue.Count <= 0) {
                // Break out when emptied and nothing playing
                break;
            }

            // New buffs were found so wait for them to play...
        }
    }

    public virtual void PlayAuraEffect(Ability.PFXData pfxData) { }

    public virtual void OnAuraRemoved() { }

    public virtual void PauseAuraEffect(bool pause) { }
    #endregion
    #region ShaderEffects ==========================
    /// <summary>
    /// Enables a set of shader based effects on the owner's visual model.
    /// </summary>
    public virtual bool TrySetShaderEffectActive(ActorShaderEffect effect, bool isActive) { return false; }

    public virtual void ResetAllShaderEffects() { }
    #endregion
    #endregion Util

    #region Experimental Skill Animations

    public virtual WaitWhile Attack(Vector3 targetPosWS, Vector3 startPosWS, AnimClip anim, Trigger impactTrigger = null, Action<AnimationEventType> eventCallback = null) {
        return Routine.WaitNone;
    }

    public virtual void PrecalculateAnimationData(ActionData actionData) { }

    #endregion

    public virtual void UpdateNodeState(bool inCover) { }

    /// <summary>
    /// Editor upkeep: clamps movement time to at least 0.1 s and relabels anchors, e.g. a Chest
    /// entry without a Transform becomes "Chest [NULL VALUE]".
    /// </summary>
    public void OnValidate() {
        movementTimePerTile = Mathf.Max(movementTimePerTile, 0.1f);

        for (int i = 0; i < _anchorPoints.Length; i++) {
            if (_anchorPoints != null) {
                var point = _anchorPoints[i];
                point.editorName = point.anchorPoint.ToString() + (point.data == null ? " [NULL VALUE]" : "");
                // The struct element is a copy, so it must be written back to the array for the
                // label to stick.
                _anchorPoints[i] = point;
            }
        }
    }

    /// <summary>
    /// Duration up to the clip's exit point, e.g. a 2 s clip with normalizedExitTime 0.75 gives 1.5
    /// s; returns 0 when the set or the clip is missing.
    /// </summary>
    public float GetAnimDuration(AnimClip clip) {
        AnimationInfo animationInfo;
        if(CurrentAnimationSet != null && CurrentAnimationSet.TryGetAnimationInfo(clip, out animationInfo)) {
            return animationInfo.clip.length * animationInfo.normalizedExitTime;
        }

        return 0f;
    }

    /// <summary>
    /// Null-safe lookup against the current set; returns false with null info when no set is
    /// assigned.
    /// </summary>
    public bool TryGetAnimationInfo(AnimClip clip, out AnimationInfo animationInfo) {

        if (CurrentAnimationSet != null) {
            return CurrentAnimationSet.TryGetAnimationInfo(clip, out animationInfo);
        }

        animationInfo = null;
        return false;
    }

}
