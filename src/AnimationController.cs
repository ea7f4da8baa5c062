/*
 * Drives an Animator through a manually evaluated PlayableGraph in which each layer is a
 * MixerData. A MixerData is an AnimationMixerPlayable that gets one input port per distinct
 * AnimationInfo, registered on demand, and it feeds one input of a shared layer mixer. Public
 * calls that take a layer index check it and forward to that layer. UpdateAnimator must run every
 * frame: it applies layer masks, lets each layer choose its next clip and fire frame events, then
 * advances the whole graph by the scaled delta time. Cross-fades, queued clips, the default clip
 * and pending sound, particle and bark requests are all resolved as clip time passes, and Destroy
 * must come last.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

/// <summary>
/// Holds the graph, its single output and the layer mixer. The list index of each MixerData equals
/// its input on the layer mixer, because layers are only ever appended.
/// </summary>
public class AnimationController
{
	//!Animation
	private Animator animator;
    private PlayableGraph playableGraph;
    private AnimationLayerMixerPlayable layerMixerPlayable;

    /// <summary>
    /// Setting it copies the value into every existing layer, whose own ScaledDeltaTime drives
    /// cross-fade speed and the effect time-out, while the controller's copy scales graph
    /// evaluation. A layer added after a set keeps its own starting value of 1 until TimeScale is
    /// set again.
    /// </summary>
    public float TimeScale
    {
        get
        {
            return timeScale;
        }
        set
        {
            timeScale = value;
            foreach( MixerData mixer in mixers )
            {
                mixer.timeScale = value;
            }
        }
    }
    private float timeScale = 1f;
	private List<MixerData> mixers = new List<MixerData>();

    /// <summary>
    /// Step used for graph evaluation: Time.deltaTime times TimeScale, so a 0.016 s frame at scale
    /// 0.5 advances the graph by 0.008 s.
    /// </summary>
    public float ScaledDeltaTime { get { return Time.deltaTime * TimeScale; } }

    public AnimationController( Animator animator )
    {
        this.animator = animator;

        // The default name pairs the object name with the Animator instance ID. When an Actor sits
        // above the Animator, the actor's display name takes the ID's place; the name only labels
        // the graph.
        string graphName = animator.gameObject.name + "_" + animator.GetInstanceID();
        Actor actor = animator.GetComponentInParent<Actor>();
        if(actor != null)
        {
            graphName = actor.displayName.ToString( true ) + ": " + animator.gameObject.name;
        }

        playableGraph = PlayableGraph.Create( graphName );
        // In manual mode the graph advances only through Evaluate in UpdateAnimator, which is how
        // TimeScale slows or speeds every layer at once.
        playableGraph.SetTimeUpdateMode( DirectorUpdateMode.Manual );
        layerMixerPlayable = AnimationLayerMixerPlayable.Create( playableGraph );

        // The single output binds the graph to the Animator with the layer mixer as its source;
        // layers are later connected into that mixer by AddAnimationLayer.
        AnimationPlayableOutput playableOutput = AnimationPlayableOutput.Create( playableGraph, "AnimationOutput", animator );
        playableOutput.SetSourcePlayable( layerMixerPlayable );

        playableGraph.Play();
    }

    /// <summary>
    /// True when the layer's current clip is its default, or when neither has been set yet. False
    /// for an index with no layer.
    /// </summary>
    public bool IsLayerInIdle( int layerIdx = 0 )
    {
        return IsMixerIdxValid( layerIdx ) && mixers[ layerIdx ].IsInIdle;
    }
    
    /// <summary>
    /// Valid indices run from 0 to the layer count minus 1. Each forwarding method below returns
    /// early, or returns a neutral value, when this check fails.
    /// </summary>
    private bool IsMixerIdxValid( int mixerIdx )
    {
        return mixerIdx >= 0 && mixerIdx < mixers.Count;
    }

    /// <summary>
    /// Forwards to the layer, which first removes the same delegate, so adding it twice still
    /// invokes it only once per event.
    /// </summary>
    public void AddEventCallback( Action<AnimationEventType> callback, int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }

        mixers[ mixerIdx ].AddEventCallback(callback);
    }
    
    public void RemoveEventCallback( Action<AnimationEventType> callback, int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }

        mixers[ mixerIdx ].RemoveEventCallback(callback);
    }

    /// <summary>
    /// Appends a layer and returns its index, which callers pass as mixerIdx afterwards. Example:
    /// on a controller with two layers this returns 2, and the new mixer takes layer-mixer input 2.
    /// </summary>
    public int AddAnimationLayer( AnimationInfo[] animationInfos = null, bool additive = false )
    {
        int mixerIdx = mixers.Count;
        // The lambda captures this layer's index, so layerWeight changes write to the matching
        // layer-mixer input. That pairing holds because layers are never removed or reordered.
        MixerData mixer = new MixerData( playableGraph, AnimationMixerPlayable.Create( playableGraph ), ( float layerWeight ) =>
        {
            layerMixerPlayable.SetInputWeight( mixerIdx, layerWeight );
        } );

        if( animationInfos != null )
        {
            mixer.PopulateController( animationInfos );
        }

        // The layer joins at full weight, so it contributes from the next evaluation unless
        // StopLayer fades it out.
        layerMixerPlayable.AddInput( mixer.mixerPlayable, 0, 1.0f );
        // An additive layer adds its pose on top of the lower layers instead of blending over
        // them.
        layerMixerPlayable.SetLayerAdditive( (uint)mixerIdx, additive );

        mixers.Add( mixer );
        
        return mixerIdx;
    }

	/// <summary>
	/// Registers clips ahead of use so their ports exist before the first play; the layer ignores
	/// clips it already holds.
	/// </summary>
	public void PopulateController( AnimationInfo[] animationInfos, int mixerIdx = 0 )
	{
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }
        
        mixers[ mixerIdx ].PopulateController( animationInfos );
	}
    
	/// <summary>
	/// Forwards to the layer; see MixerData.SetDefaultAnimation for when the new default starts
	/// playing right away.
	/// </summary>
	public void SetDefaultAnimation( AnimationInfo animationInfo, bool forceToIdle = false, float startTime = 0.0f, int mixerIdx = 0, float speed = 1.0f )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }

        mixers[ mixerIdx ].SetDefaultAnimation( animationInfo, forceToIdle, startTime, speed );
    }

    /// <summary>
    /// For an invalid index this returns a default-constructed AnimationHandle rather than one
    /// taken from the layer.
    /// </summary>
    public AnimationHandle OverrideAnimation( AnimationInfo animationInfo, float atTime, int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return new AnimationHandle();
        }
        
        return mixers[ mixerIdx ].OverrideAnimation( animationInfo, atTime );
    }
    
    /// <summary>
    /// A transitionTime of float.MaxValue means no custom fade, so the layer takes the fade time
    /// from the clips themselves.
    /// </summary>
    public void QueueAnimation( AnimationInfo animationInfo, float startTime = 0.0f, float transitionTime = float.MaxValue, float speed = 1.0f, int mixerIdx = 0, Action playStartedCallback = null )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }
        
        mixers[ mixerIdx ].QueueAnimation( animationInfo, startTime, transitionTime, speed, playStartedCallback );
    }

    public AnimationHandle PlayAnimation( AnimationInfo animationInfo, float startTime = 0.0f, bool loop = false, float transitionTime = float.MaxValue, float speed = 1.0f, int mixerIdx = 0)
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return new AnimationHandle();
        }

        return mixers[ mixerIdx ].PlayAnimation( animationInfo, startTime, loop, transitionTime, speed );
    }

    /// <summary>
    /// onClip limits the sound to events of that clip; null accepts whichever clip reaches the
    /// event first.
    /// </summary>
    public void PlaySFX( Ability.SoundEffect sfxData, Actor onActor, int mixerIdx = 0, AnimationInfo onClip = null )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }
        
        mixers[ mixerIdx ].PlaySFX( sfxData, onActor, onClip );
    }

    public void PlayPFX( Ability.PFXData pfxData, Actor onActor, int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }

        mixers[ mixerIdx ].PlayPFX( pfxData, onActor );
    }

    public void PlayBark( BarkType barkType, int dialogueKey, Actor onActor, AnimationEventType eventType, int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }

        mixers[ mixerIdx ].PlayBark( barkType, dialogueKey, onActor, eventType );
    }

    public void StopAnimation( int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }

        mixers[ mixerIdx ].StopAnimation();
    }

    /// <summary>
    /// Fades the whole layer's weight toward the given value over transitionTime. The change
    /// reaches the layer mixer through the callback set in AddAnimationLayer, as UpdateAnimator
    /// steps layerWeight each frame.
    /// </summary>
    public void PlayLayer( int mixerIdx, float weight = 1.0f, float transitionTime = 0.1f )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }

        mixers[ mixerIdx ].layerWeight.Play( weight, transitionTime );
    }
    
    /// <summary>
    /// Same as PlayLayer with a weight of 0. The layer keeps its clips and state; only its
    /// contribution fades.
    /// </summary>
    public void StopLayer( int mixerIdx, float transitionTime = 0.1f )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }

        mixers[ mixerIdx ].layerWeight.Play( 0.0f, transitionTime );
    }

    /// <summary>
    /// Per-frame driver. Each layer first gets the mask of its latest transition target, then runs
    /// its own update, which may start a fade, dequeue a clip or fire events using the times left
    /// by the previous Evaluate. Only after every layer has updated is the graph advanced once, by
    /// the scaled delta.
    /// </summary>
    public void UpdateAnimator()
	{
        for( int i = 0; i < mixers.Count; ++i )
        {
            MixerData mixerData = mixers[ i ];

            // A null mask is skipped, so a layer keeps its previous mask until a transition
            // targets a clip that carries one.
            if( mixerData.CurrMask != null )
            {
                layerMixerPlayable.SetLayerMaskFromAvatarMask( (uint)i, mixerData.CurrMask );
            }

            mixerData.UpdateAnimator();
        }

        playableGraph.Evaluate( ScaledDeltaTime );
    }

	/// <summary>
	/// An invalid index yields a message string, while a valid but empty layer yields null from the
	/// layer.
	/// </summary>
	public string GetCurrentClipName( int mixerIdx = 0 )
	{
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return $"Invalid Animation Layer ({mixerIdx})";
        }

        return mixers[ mixerIdx ].GetCurrentClipName();
    }

    /// <summary>
    /// Returns 0 for a null info, an invalid index, or a clip never registered on that layer.
    /// </summary>
    public float GetClipTime( AnimationInfo info, int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false || info == null )
        {
            return 0.0f;
        }

        return mixers[ mixerIdx ].GetClipTime( info );
    }

    public float GetCurrentClipLength( int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return 0.0f;
        }

        return mixers[ mixerIdx ].GetCurrentClipLength();
    }

    public float GetCurrentClipTime( int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return 0.0f;
        }

        return mixers[ mixerIdx ].GetCurrentClipTime();
    }

    /// <summary>
    /// Sets the playable time of a registered clip without starting it or changing any weight;
    /// clips that are not registered are ignored.
    /// </summary>
    public void ForceSetClipTime( AnimationInfo info, float time, int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            return;
        }

        mixers[ mixerIdx ].ForceSetClipTime( info, time );
    }

    public bool TryGetCurrentClip( out AnimationClip currentClip, int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            currentClip = null;
            return false;
        }

        return mixers[ mixerIdx ].TryGetCurrentClip( out currentClip );
    }

    public bool TryGetDefaultClip( out AnimationClip defaultClip, int mixerIdx = 0 )
    {
        if( IsMixerIdxValid( mixerIdx ) == false )
        {
            defaultClip = null;
            return false;
        }

        return mixers[ mixerIdx ].TryGetDefaultClip( out defaultClip );
    }

    /// <summary>
    /// Order matters. Each layer is destroyed first, and a layer's Destroy also destroys the shared
    /// graph. So whenever at least one layer exists, the IsValid checks below find invalid handles
    /// and skip their own Destroy calls.
    /// </summary>
    public void Destroy()
    {
        foreach( MixerData mixer in mixers )
        {
            mixer.Destroy();
        }

        if( layerMixerPlayable.IsValid() )
        { 
            layerMixerPlayable.Destroy();
        }

        if( playableGraph.IsValid() )
        {
            playableGraph.Destroy();
        }

        animator = null;
    }

    /// <summary>
    /// One layer: a mixer whose input ports each hold a clip playable for one registered
    /// AnimationInfo, keyed by that info's hash code. The mixer's own hash code is a sentinel ID
    /// meaning "no clip", used for both the current and the default clip.
    /// </summary>
    public class MixerData
    {
        /// <summary>
        /// A pending sound, particle or bark request that waits for an animation event type on the
        /// current clip, or on any clip when playOnClip is null. startedTimeOutTime records when
        /// the request was added, for the time-out.
        /// </summary>
        public struct MixerSFXPFXData
        {
            public AnimationEventType eventType;
            public Ability.SoundEffect sfxData;
            public Ability.PFXData pfxData;
            public Actor actor;
            public AnimationInfo playOnClip;
            public float startedTimeOutTime;

            public BarkType barkType;
            public int barkDialogueKey;

            /// <summary>
            /// Each part plays independently: particles when a type is set, sound when the event
            /// reference is valid, and a bark when a bark type is set.
            /// </summary>
            public void Play()
            {
                if( pfxData.particleType != ParticleType.None )
                {
                    pfxData.TryPlay( actor, out _, false );
                }

                if( sfxData.sound.IsValid )
                {
                    // A linked sound is handed to the sound manager along with the actor's Avatar
                    // once it starts. Otherwise the sound is only played at the actor's position.
                    if( sfxData.linkToAvatar && actor != null && actor.Avatar != null )
                    {
                        if( sfxData.sound.TryPlay( out var eventInstance, actor.transform.position, float.NegativeInfinity, null ) )
                        {
                            GM .Inst.SM.LinkSFXEventInstance( actor.Avatar, sfxData.sound.EventGuid, eventInstance );
                        }
                    }
                    else
                    {
                        sfxData.sound.TryPlay( actor.transform.position, float.NegativeInfinity, null );
                    }
                }

                if( barkType != BarkType.None )
                {
                    CommonBase<CommonVO>.Inst.TryPlayBark( barkDialogueKey, actor, false );
                }
            }

            /// <summary>
            /// Lists only the parts that are set, for use in the time-out error message.
            /// </summary>
            public override string ToString()
            {
                string toString = "MixerSFXPFXData";

                if( pfxData.particleType != ParticleType.None )
                {
                    toString += $" PFX {pfxData.particleType}";
                }

                if( sfxData.sound.IsValid )
                {
                    toString += $" SFX {sfxData.sound.eventPath}";
                }

                return toString;
            }
        }

        public PlayableGraph playableGraph;
        public AnimationMixerPlayable mixerPlayable;
        /// <summary>
        /// Weight of the whole layer; its change callback writes into the layer mixer.
        /// </summary>
        public AnimValue<float> layerWeight;

        /// <summary>
        /// Copied from AnimationController.TimeScale; it scales cross-fade progress and the effect
        /// time-out.
        /// </summary>
        public float timeScale = 1.0f;
        public float ScaledDeltaTime { get { return Time.deltaTime * timeScale; } }

        /// <summary>
        /// Keyed by AnimationInfo.GetHashCode, so two infos with equal hash codes share one entry
        /// and one port.
        /// </summary>
        private Dictionary<int, AnimationData> animInfoIDtoAnimData;
        /// <summary>
        /// Per-port fade rate used during a transition. One entry is appended per new port, so its
        /// indices always match the mixer's input ports.
        /// </summary>
        private List<float> transitionMultipliers;
        /// <summary>
        /// Requests added by PlaySFX, PlayPFX and PlayBark; each is removed once it plays or times
        /// out.
        /// </summary>
        private List<MixerSFXPFXData> listeningForSFXPFXDatas = new List<MixerSFXPFXData>( 8 );
        /// <summary>
        /// The layer's own hash code, stored once and used as the "no clip" ID. A dictionary lookup
        /// with it fails, and TransitionToRoutine treats that failure as fading to silence.
        /// </summary>
        private int cachedHashCode;
        private int defaultAnimationID;
        private int currentAnimationID;
        /// <summary>
        /// Also true for a fresh layer, where both IDs hold the sentinel.
        /// </summary>
        public bool IsInIdle { get { return defaultAnimationID == currentAnimationID; } }
        private AvatarMask currMask;
        public AvatarMask CurrMask { get { return currMask; } }

        /// <summary>
        /// Index of the next animation event to fire on the current clip. Events are sorted by
        /// frame when the clip is registered, so firing walks this index forward.
        /// </summary>
        private int animationEventIdx;
        /// <summary>
        /// Clip time seen at the previous update; together with currentTime it bounds the window in
        /// which events fire.
        /// </summary>
        private float previousTime;
        private float currentTime;
        Action<AnimationEventType> animationEventCallback;

        private struct QueuedAnimation
        {
            public int animationID;
            public float transitionTime;
            public double startTime;
            public double speed;
            public Action playStartedCallback;
        }
        /// <summary>
        /// Clips waiting for the current clip to reach its exit point; PlayAnimation and
        /// OverrideAnimation clear this queue.
        /// </summary>
        private Queue<QueuedAnimation> queuedAnimations;

        private Routine transitionToRoutine = new Routine( false );

        public MixerData( PlayableGraph graph, AnimationMixerPlayable mixer, Action<float> onLayerWeightChange )
        {
            playableGraph = graph;
            mixerPlayable = mixer;
            layerWeight = new AnimValue<float>( onLayerWeightChange );
            queuedAnimations = new Queue<QueuedAnimation>( 12 );

            animInfoIDtoAnimData = new Dictionary<int, AnimationData>();
            transitionMultipliers = new List<float>();

            // Both IDs start at the sentinel, so the layer reads as empty and idle until a clip is
            // played.
            cachedHashCode = GetHashCode();
            defaultAnimationID = cachedHashCode;
            currentAnimationID = cachedHashCode;

            UpdateCurrentAnimationIdx( cachedHashCode );
        }

        /// <summary>
        /// Removing first keeps the delegate from being added twice; removing a delegate that is
        /// absent does nothing.
        /// </summary>
        public void AddEventCallback( Action<AnimationEventType> callback )
        {
            RemoveEventCallback( callback );
            animationEventCallback += callback;
        }

        public void RemoveEventCallback( Action<AnimationEventType> callback )
        {
            animationEventCallback -= callback;
        }

        /// <summary>
        /// Requests without an actor are dropped. Otherwise the request waits in the list until the
        /// clip named by onClip, or any clip when it is null, reaches the sound's event type; see
        /// CheckAnimationEvent.
        /// </summary>
        public void PlaySFX( Ability.SoundEffect sfxData, Actor actor, AnimationInfo onClip )
        {
            if( actor == null )
            {
                return;
            }

            listeningForSFXPFXDatas.Add( new MixerSFXPFXData() { playOnClip = onClip, eventType = sfxData.eventType, sfxData = sfxData, startedTimeOutTime = Time.time, actor = actor } );
        }

        public void PlayPFX( Ability.PFXData pfxData, Actor actor )
        {
            if( actor == null )
            {
                return;
            }

            // PFX requests carry no playOnClip, so they fire on whichever clip first reaches their
            // event.
            listeningForSFXPFXDatas.Add( new MixerSFXPFXData() { eventType = pfxData.eventType, pfxData = pfxData, startedTimeOutTime = Time.time, actor = actor } );
        }

        public void PlayBark( BarkType barkType, int dialogueKey, Actor actor, AnimationEventType eventType )
        {
            if( actor == null )
            {
                return;
            }

            // A bark waits for eventType in the same way, then Play passes barkDialogueKey and the
            // actor to the bark player.
            listeningForSFXPFXDatas.Add( new MixerSFXPFXData() { eventType = eventType, actor = actor, barkType = barkType, barkDialogueKey = dialogueKey, startedTimeOutTime = Time.time } );
        }

        public void PopulateController( AnimationInfo[] animationInfos )
        {
            foreach( AnimationInfo animationInfo in animationInfos )
            {
                GetOrAddAnimationDataID( animationInfo );
            }
        }

        private int GetOrAddAnimationDataID( AnimationInfo animationInfo )
        {
            // increment the mixerPorts
            // add the clip to the new port
            // add this new port order to the animations
            int animationDataID = animationInfo.GetHashCode();
            // Registering only once per ID keeps each port and transition multiplier unique to its
            // clip; repeat calls just return the ID.
            if( animInfoIDtoAnimData.ContainsKey( animationDataID ) == false )
            {
                // Sort frame by their appearance
                animationInfo.animationEvents = animationInfo.animationEvents.OrderBy( x => x.eventFrame ).ToArray();

                AnimationData newAnimData = new AnimationData();

                AnimationClip newAnimClip = animationInfo.clip;

                // The new port is the current input count. For example, the third distinct clip on
                // a layer gets port 2, and the count grows to 3.
                newAnimData.mixerPort = mixerPlayable.GetInputCount();
                mixerPlayable.SetInputCount( newAnimData.mixerPort + 1 );
                AnimationClipPlayable inputToAdd = AnimationClipPlayable.Create( playableGraph, newAnimClip );

                // Non-looping clips get a duration so the playable can reach its end.
                // UpdateAnimator divides time by the clip length to find the exit point.
                if( newAnimClip.isLooping == false )
                {
                    inputToAdd.SetDuration( newAnimClip.length );
                }

                playableGraph.Connect( inputToAdd, 0, mixerPlayable, newAnimData.mixerPort );

                newAnimData.animationInfo = animationInfo;
                newAnimData.playable = inputToAdd;
                newAnimData.handle = new AnimationHandle( inputToAdd, newAnimData.mixerPort );

                animInfoIDtoAnimData.Add( animationDataID, newAnimData );

                transitionMultipliers.Add( 0.0f );
            }

            return animationDataID;
        }

        /// <summary>
        /// Replays only when the default changes or a non-zero start time is asked for. Even then
        /// it replays only if the layer is empty, is still showing the old default, or forceToIdle
        /// is set. A clip already playing in front of the default keeps playing, and the new
        /// default is reached after that clip exits. The default is always started looping.
        /// </summary>
        public void SetDefaultAnimation( AnimationInfo animationInfo, bool forceToIdle = false, float startTime = 0.0f, float speed = 1.0f )
        {
            int oldAnimDataId = defaultAnimationID;
            defaultAnimationID = GetOrAddAnimationDataID( animationInfo );

            if( oldAnimDataId != defaultAnimationID || startTime != 0.0f )
            {
                if( currentAnimationID == cachedHashCode || currentAnimationID == oldAnimDataId || forceToIdle )
                {
                    PlayAnimation( animInfoIDtoAnimData[ defaultAnimationID ].animationInfo, startTime, true, float.MaxValue, speed );
                }
            }
        }

        /// <summary>
        /// Cuts straight to the clip with no fade. Any running transition is stopped, the queue is
        /// cleared, and weights snap to 1 on the clip's port and 0 everywhere else. The start time
        /// is clamped to the playable's duration, and the clip's loop flag and the layer mask are
        /// left unchanged.
        /// </summary>
        public AnimationHandle OverrideAnimation( AnimationInfo animationInfo, float atTime )
        {
            if( transitionToRoutine.IsRunning )
            {
                transitionToRoutine.Stop( true );
            }
            
            int animationDataID = GetOrAddAnimationDataID( animationInfo );
            AnimationData animData = animInfoIDtoAnimData[ animationDataID ];
            
            animData.handle.ResetAnimationEvents();

            AnimationClipPlayable playable = animData.playable;
            int mixerPort = animData.mixerPort;

            playable.SetTime( Mathf.Clamp( atTime, 0.0f, (float)playable.GetDuration() ) );
            // Clears any done flag the playable kept from an earlier play of this clip.
            playable.SetDone( false );
            playable.SetSpeed( 1.0 );

            queuedAnimations.Clear();

            for( int i = 0; i < mixerPlayable.GetInputCount(); ++i )
            {
                mixerPlayable.SetInputWeight( i, i != mixerPort ? 0.0f : 1.0f );
            }
            
            // Resets the event index and previous time so events are checked from the start of the
            // clip.
            UpdateCurrentAnimationIdx( animationDataID );
            
            return animData.handle;
        }
        
        /// <summary>
        /// Drops anything queued, registers the clip if it is new and starts a cross-fade to it.
        /// The returned handle belongs to that clip and is the same object for every play of it.
        /// </summary>
        public AnimationHandle PlayAnimation( AnimationInfo animationInfo, float startTime = 0.0f, bool loop = false, float transitionTime = float.MaxValue, float speed = 1.0f )
        {
            queuedAnimations.Clear();
            
            int nextAnimationDataID = GetOrAddAnimationDataID( animationInfo );
            transitionToRoutine.Start( TransitionToRoutine( nextAnimationDataID, startTime, loop, transitionTime, speed ) );
            
            AnimationData animData = animInfoIDtoAnimData[ nextAnimationDataID ];

            animData.handle.ResetAnimationEvents();
            
            return animData.handle;
        }
        
        public void QueueAnimation( AnimationInfo animationInfo, float startTime = 0.0f, float transitionTime = float.MaxValue, float speed = 1.0f, Action playStartedCallback = null )
        {
            // This "idle" means the default animation is playing or the layer is empty, so a new
            // clip interrupts it right away. The caller's transitionTime is ignored in that case
            // and the clip's own times are used.
            bool isCurrStateIdle = currentAnimationID == defaultAnimationID || currentAnimationID == cachedHashCode;

            if( isCurrStateIdle )
            {
                playStartedCallback?.Invoke();
                PlayAnimation( animationInfo, startTime, false, float.MaxValue, speed );
            }
            else
            {
                QueuedAnimation queuedAnimation = new QueuedAnimation()
                {
                    animationID = GetOrAddAnimationDataID( animationInfo ),
                    startTime = startTime,
                    transitionTime = transitionTime,
                    speed = speed,
                    playStartedCallback = playStartedCallback
                };

                queuedAnimations.Enqueue( queuedAnimation );
            }
        }

        /// <summary>
        /// Fades every port to zero by targeting the sentinel ID, which has no dictionary entry.
        /// </summary>
        public void StopAnimation()
        {
            transitionToRoutine.Start( TransitionToRoutine( cachedHashCode ) );
        }

        /// <summary>
        /// Every switch of current clip restarts event tracking at index 0 and time 0.
        /// </summary>
        private void UpdateCurrentAnimationIdx( int newCurrentID )
        {
            currentAnimationID = newCurrentID;
            animationEventIdx = 0;
            previousTime = 0.0f;
        }

        /// <summary>
        /// Cross-fades to nextAnimationID over fromTransitionTime seconds of scaled time. Each
        /// port's rate is fixed at the start as its distance to its target divided by that time:
        /// the target port moves toward 1 and every other port toward 0. Example: port 0 at 1 and
        /// target port 2 at 0 with a 0.25 s fade give rates of 4 each. At 0.05 s per frame both
        /// move 0.2 per frame and reach 0 and 1 after five frames.
        /// </summary>
        private IEnumerator TransitionToRoutine( int nextAnimationID, float startTime = 0.0f, bool loop = false, float customTransitionTime = float.MaxValue, float speed = 1.0f )
        {
            bool currentIsIdle = currentAnimationID == cachedHashCode;

            AnimationData animData;
            AnimationInfo animationInfo = null;
            AnimationClipPlayable playable = new AnimationClipPlayable();
            int nextMixerPort = -1;
            bool nextIsIdle = animInfoIDtoAnimData.TryGetValue( nextAnimationID, out animData ) == false;

            // Going from empty to empty leaves nothing to fade.
            if( nextIsIdle && currentIsIdle )
            {
                yield break;
            }

            if( nextIsIdle == false )
            {
                animData = animInfoIDtoAnimData[ nextAnimationID ];
                animationInfo = animData.animationInfo;

                playable = animData.playable;
                nextMixerPort = animData.mixerPort;

                animData.loop = loop;
                playable.SetSpeed( speed );
            }

            // The fade time comes from the caller when given. Otherwise it is the outgoing clip's
            // transitionOutTime, then the incoming clip's, and finally 0.01 s when neither clip
            // exists.
            float fromTransitionTime;

            if( customTransitionTime != float.MaxValue )
            {
                fromTransitionTime = customTransitionTime;
            }
            else if( currentIsIdle == false )
            {
                fromTransitionTime = animInfoIDtoAnimData[ currentAnimationID ].animationInfo.transitionOutTime;
            }
            else if( nextIsIdle == false )
            {
                fromTransitionTime = animationInfo.transitionOutTime;
            }
            else
            {
                fromTransitionTime = 0.01f;
            }

            // AnimationController.UpdateAnimator picks up this mask; it is null when fading to
            // silence or when the target has no mask.
            currMask = animationInfo?.avatarMask;

            float timerMultiplier = 1.0f / fromTransitionTime;

            ////  Determine the destination transition times:
            for( int i = 0; i < mixerPlayable.GetInputCount(); ++i )
            {
                float weight = mixerPlayable.GetInputWeight( i );

                // With nextMixerPort at -1 for an empty target, every port takes this branch and
                // fades out.
                if( i != nextMixerPort )
                {
                    transitionMultipliers[ i ] = weight / fromTransitionTime;
                }
                else
                {
                    transitionMultipliers[ i ] = ( 1.0f - weight ) / fromTransitionTime;
                }
            }

            // The current ID switches at the start of the fade, so clip queries and event checks
            // already use the incoming clip while it blends in.
            UpdateCurrentAnimationIdx( nextAnimationID );

            if( nextIsIdle == false )
            {
                playable.SetTime( startTime );
                playable.SetDone( false );
            }

            float clampTimer = 0.0f;

            // clampTimer reaches 1 after fromTransitionTime seconds of scaled time, which ends the
            // loop. Ports whose rate is 0 are already at their target and are left alone, and
            // Clamp01 keeps an overshooting last step within range.
            while( clampTimer < 1.0f )
            {
                float deltaTime = ScaledDeltaTime * timerMultiplier;
                clampTimer = Mathf.Clamp01( clampTimer + deltaTime );

                for( int i = 0; i < mixerPlayable.GetInputCount(); ++i )
                {
                    if( transitionMultipliers[ i ] > 0.0f )
                    {
                        float newWeight = 0.0f;
                        if( i != nextMixerPort )
                        {
                            newWeight = mixerPlayable.GetInputWeight( i ) - ( transitionMultipliers[ i ] * ScaledDeltaTime );
                        }
                        else
                        {
                            newWeight = mixerPlayable.GetInputWeight( i ) + ( transitionMultipliers[ i ] * ScaledDeltaTime );
                        }

                        mixerPlayable.SetInputWeight( i, Mathf.Clamp01( newWeight ) );
                    }
                }

                yield return null;
            }
        }

        /// <summary>
        /// Steps the layer weight. Then, when a clip is current, it checks whether that clip has
        /// passed its exit point while no fade is running. Example: a 2 s clip with
        /// normalizedExitTime 0.8 exits once its time reaches 1.6 s, and a looping clip exits at 2
        /// s.
        /// </summary>
        public void UpdateAnimator()
        {
            AnimValue<float>.Update( layerWeight );

            if( currentAnimationID != cachedHashCode )
            {
                AnimationData animData = animInfoIDtoAnimData[ currentAnimationID ];
                AnimationInfo info = animData.animationInfo;
                AnimationClipPlayable playable = animData.playable;

                float normalizedExitTimer = animData.loop ? 1.0f : info.normalizedExitTime;

                if( playable.GetTime() / info.clip.length >= normalizedExitTimer && transitionToRoutine.IsRunning == false )
                {
                    // The next clip is the head of the queue if there is one, otherwise the
                    // default. Without a queue, a looping clip carries over its wrapped time and
                    // speed, so a looping default that reaches its end fades into itself in phase.
                    // For example, at time 2.03 on a 2 s clip it restarts at 0.03.
                    int newAnimationDataID = defaultAnimationID;
                    double startTime = 0.0;
                    double speed = 1.0;
                    float transitionTime = float.MaxValue;
                    QueuedAnimation queuedAnimation = new QueuedAnimation();
                    bool fromQueue = false;

                    if( queuedAnimations.Count > 0 )
                    {
                        queuedAnimation = queuedAnimations.Dequeue();
                        newAnimationDataID = queuedAnimation.animationID;
                        startTime = queuedAnimation.startTime;
                        transitionTime = queuedAnimation.transitionTime;
                        speed = queuedAnimation.speed;
                        fromQueue = true;
                    }
                    else
                    {
                        startTime = animData.loop ? playable.GetTime() % info.clip.length : 0.0;
                        speed = animData.loop ? playable.GetSpeed() : 1.0;
                    }

                    // When nothing is queued and no default was ever set, the sentinel ID is not
                    // found, and the clip simply stays past its exit point. Whichever clip is
                    // chosen is started with loop set to true, so its own later exit waits for the
                    // full clip length.
                    if( animInfoIDtoAnimData.ContainsKey( newAnimationDataID ) )
                    {
                        if( fromQueue )
                        {
                            queuedAnimation.playStartedCallback?.Invoke();
                        }

                        transitionToRoutine.Start( TransitionToRoutine( newAnimationDataID, (float)startTime, true, transitionTime, (float)speed ) );

                        // Re-read so the event checks below use the clip that is now current.
                        animData = animInfoIDtoAnimData[ currentAnimationID ];
                        info = animData.animationInfo;
                        playable = animData.playable;
                    }
                }
                
                if( info.animationEvents.Length == 0 && listeningForSFXPFXDatas.Count == 0 )
                {
                    // Nothing to cache, so exit early
                    return;
                }

                currentTime = (float)playable.GetTime();

                // For a looping clip the time is wrapped into one cycle. Once every event of the
                // cycle has fired, the index returns to 0 so the events fire again on the next
                // cycle.
                if( animData.loop )
                {
                    float clipLength = info.clip.length;
                    currentTime %= clipLength;
                    if( animationEventIdx >= info.animationEvents.Length )
                    {
                        animationEventIdx = 0;
                    }
                }

                CheckAnimationEvent( currentTime, previousTime );
                previousTime = currentTime;
            }
        }

        /// <summary>
        /// Returns null when the layer is empty.
        /// </summary>
        public string GetCurrentClipName()
        {
            if( currentAnimationID != cachedHashCode )
            {
                return animInfoIDtoAnimData[ currentAnimationID ].animationInfo.clip.name;
            }
            
            return null;
        }
        
        /// <summary>
        /// Returns the playable time of any registered clip, current or not, or 0 for a clip the
        /// layer does not hold.
        /// </summary>
        public float GetClipTime( AnimationInfo info )
        {
            if( animInfoIDtoAnimData.TryGetValue( info.GetHashCode(), out var animData ) )
            {
                return (float)animData.playable.GetTime();
            }
            else
            {
                return 0.0f;
            }
        }

        public float GetCurrentClipLength()
        {
            if( currentAnimationID != cachedHashCode )
            {
                return animInfoIDtoAnimData[ currentAnimationID ].animationInfo.clip.length;
            }
            
            return 0.0f;
        }

        public float GetCurrentClipTime()
        {
            return (float)( animInfoIDtoAnimData[ currentAnimationID ].playable.GetTime() );
        }

        public void ForceSetClipTime( AnimationInfo info, float time )
        {
            if( animInfoIDtoAnimData.TryGetValue( info.GetHashCode(), out var animData ) )
            {
                animData.playable.SetTime( time );
            }
        }

        /// <summary>
        /// Returns false with a null clip when the layer is empty.
        /// </summary>
        public bool TryGetCurrentClip( out AnimationClip currentClip )
        {
            if( currentAnimationID != cachedHashCode )
            {
                AnimationInfo info = animInfoIDtoAnimData[ currentAnimationID ].animationInfo;
                currentClip = info.clip;
                return true;
            }
            else
            {
                currentClip = null;
                return false;
            }
        }

        /// <summary>
        /// Returns false with a null clip when no default has been set.
        /// </summary>
        public bool TryGetDefaultClip( out AnimationClip defaultClip )
        {
            if( defaultAnimationID != cachedHashCode )
            {
                AnimationInfo info = animInfoIDtoAnimData[ defaultAnimationID ].animationInfo;
                defaultClip = info.clip;
                return true;
            }
            else
            {
                defaultClip = null;
                return false;
            }
        }

        /// <summary>
        /// First resolves pending effect requests, iterating from the end so RemoveAt does not skip
        /// entries. A request plays when it targets this clip or any clip, and it either names no
        /// event or the clip has an event of its type at or before currentTime. A request that
        /// targets this clip but has waited more than 10 s, scaled by timeScale, is logged and
        /// dropped.
        /// </summary>
        private void CheckAnimationEvent( float currentTime, float previousTime )
        {
            AnimationData animData = animInfoIDtoAnimData[ currentAnimationID ];
            AnimationInfo info = animData.animationInfo;

            // Check if we should play an SFX or PFX
            for( int i = listeningForSFXPFXDatas.Count - 1; i >= 0; i-- )
            {
                MixerSFXPFXData checkSFXPFXData = listeningForSFXPFXDatas[ i ];

                if( checkSFXPFXData.playOnClip == null || checkSFXPFXData.playOnClip == info )
                {
                    float eventTime = float.MaxValue;
                    bool eventTimeMatches = checkSFXPFXData.eventType == AnimationEventType.None;

                    if( eventTimeMatches == false )
                    {
                        foreach( AnimationEvent animationEvent in info.animationEvents )
                        {
                            if( animationEvent.eventType == checkSFXPFXData.eventType )
                            {
                                eventTime = animationEvent.eventTime;
                                if( currentTime >= eventTime )
                                {
                                    eventTimeMatches = true;
                                    break;
                                }
                            }
                        }
                    }

                    if( eventTimeMatches )
                    {
                        checkSFXPFXData.Play();

                        listeningForSFXPFXDatas.RemoveAt( i );
                    }
                    else if( ( ( Time.time - listeningForSFXPFXDatas[ i ].startedTimeOutTime ) * timeScale ) > 10.0f )
                    {
                        Debug.LogError( $"Timed out trying to play {checkSFXPFXData.ToString()} on Actor {listeningForSFXPFXDatas[ i ].actor.name} on frame event {checkSFXPFXData.eventType}", listeningForSFXPFXDatas[ i ].actor.gameObject );
                        listeningForSFXPFXDatas.RemoveAt( i );
                    }
                }
            }

            // Then fires the clip's own events in order. An event fires when it lies between
            // previousTime and currentTime. After a loop wrap, where time went backwards, it fires
            // when it lies at or after previousTime or at or before currentTime; a 2 s loop going
            // from 1.9 to 0.1 fires an event at 1.95. When time has not moved, nothing fires.
            if( animationEventIdx >= info.animationEvents.Length )
            {
                return;
            }

            AnimationEvent animEvent = info.animationEvents[ animationEventIdx ];
            if( ( previousTime < currentTime && animEvent.eventTime <= currentTime && animEvent.eventTime >= previousTime ) ||
                ( previousTime > currentTime && ( animEvent.eventTime <= currentTime || animEvent.eventTime >= previousTime ) ) )
            {
                animationEventCallback?.Invoke( animEvent.eventType );
                animData.handle.FireAnimationEvent( animEvent.eventType );
                animationEventIdx++;

                // Recursing with the same window fires every further event inside it this frame.
                // With events at 0.2 and 0.3 and a window from 0.1 to 0.35, both fire in one
                // update.
                CheckAnimationEvent( currentTime, previousTime );
            }
        }
        
        private void DebugEventCallback( AnimationEventType type )
        {
            AnimationInfo info = animInfoIDtoAnimData[ currentAnimationID ].animationInfo;
            AnimationClipPlayable playable = animInfoIDtoAnimData[ currentAnimationID ].playable;
            Util.ConditionalDebugLog( $"{info.clip.name} event {type} at {playable.GetTime()}" );
        }

        /// <summary>
        /// Empties the queue and the effect list, then destroys every clip entry, the layer's mixer
        /// and finally the shared graph, which also takes down every other layer's playables. The
        /// layer cannot be used afterwards, since its dictionary and routine are set to null.
        /// </summary>
        public void Destroy()
        {
            while( queuedAnimations.Count > 0 )
            { 
                QueuedAnimation queuedAnimation = queuedAnimations.Dequeue();
                queuedAnimation.playStartedCallback = null;
            }

            for( int i = listeningForSFXPFXDatas.Count - 1; i >= 0; i-- )
            {
                MixerSFXPFXData mixerSFXPFXData = listeningForSFXPFXDatas[ i ];
                listeningForSFXPFXDatas.RemoveAt( i );
                mixerSFXPFXData.actor = null;
                mixerSFXPFXData.playOnClip = null;
            }
            listeningForSFXPFXDatas.Clear();

            foreach( KeyValuePair<int, AnimationData> kvp in animInfoIDtoAnimData )
            {
                kvp.Value.Destroy();
            }

            animInfoIDtoAnimData.Clear();
            animInfoIDtoAnimData = null;

            layerWeight = null;

            if( mixerPlayable.IsValid() )
            {
                mixerPlayable.Destroy();
            }

            if( playableGraph.IsValid() )
            {
                playableGraph.Destroy();
            }
            
            transitionToRoutine.Stop( true );
            transitionToRoutine = null;
            animationEventCallback = null;
        }
    }
}
