/*
 * Scene prop that stays kinematic until TriggerReaction pushes it horizontally away from the
 * trigger point and plays an impact sound. While enabled, OnUpdate reports its grid node to the
 * reaction system as it moves. Once its rigidbody sleeps, the prop returns to kinematic and
 * disabled, and falling below y = -2 also makes it kinematic. ResetToDefault restores the pose
 * recorded at level start.
 */
using Syvebex.Common;
using UnityEngine;
using UnityEngine.Rendering;

public class PhysicsObject : EnvironmentReaction
{
    private Rigidbody rigidBody;
    private Vector3 startPosition;
    private Quaternion startRotation;
    private Vector3 meshCenter;

    [SerializeField] FMODSoundAsset triggerSound;
    public bool hasValidSound => triggerSound.IsValid && !string.IsNullOrEmpty(triggerSound.eventPath);
    
    private void Awake()
    {
        rigidBody = GetComponent<Rigidbody>();
        rigidBody.isKinematic = true;
        gameObject.layer = LayerMask.NameToLayer("PhysicsClutter");
    }

    protected override void OnLevelStartInternal()
    {
        startPosition = transform.position;
        startRotation = transform.rotation;
        var ren = GetComponentInChildren<Renderer>();
        // The world-space bounds centre is recorded once at level start, so pushes aim from this
        // point even after the object has moved.
        if (ren) meshCenter = ren.bounds.center;
        else meshCenter = startPosition;

        // Forced so the starting node is registered even when it converts to the default zero
        // node.
        UpdateNodePosition(true);
    }

    public void ResetToDefault()
    {
        rigidBody.isKinematic = true;
        transform.position = startPosition;
        transform.rotation = startRotation;
    }

    public override bool TriggerReaction(EM.ReactionType reactionType, EM.EArgs args)
    {
        // Replaces the base limit and dispatch, so every call pushes the object regardless of type
        // or count.
        float impulse = 0;
        
        impulse = CommonBase<CommonEnvironment>.Inst.explosionForce * args.floatArg0;

        var point = transform.InverseTransformPoint(args.Vector3Arg0);

        isEnabled = true;
        // Converting to local space and back leaves the world point from Vector3Arg0.
        Vector3 forcePosition = transform.TransformPoint(point);
        rigidBody.isKinematic = false;
        // The direction points from the trigger point to the centre, flattened. A trigger at
        // (0,0,0) with centre (3,1,4) gives (3,0,4), normalized to (0.6,0,0.8) times impulse. It
        // is applied as a velocity change that ignores mass.
        var direction = meshCenter - forcePosition;
        direction.y = 0;
        rigidBody.AddForce(direction.normalized * impulse, ForceMode.VelocityChange);

        // The fallback is stored in the field, so later triggers reuse it.
        if(!triggerSound.IsValid) triggerSound = CommonBase<CommonSounds>.Inst.genericExplosion;
        FMOD.Studio.EventInstance instance;
        if(triggerSound.TryPlay(out instance, transform.position))
        {
            var velocity = direction.magnitude;
            // Intensity scales with horizontal distance, which is 5 in the example above.
            var intesity = velocity * CommonBase<CommonSounds>.Inst.ImpactVolumeMultiplier;
            instance.setParameterByName("PhysicsObjects", intesity);
            instance.release();
        }

        return true;
    }

    public override void OnUpdate()
    {
        // Set as kinematic if off map.
        if (transform.position.y < -2)
            rigidBody.isKinematic = true;

        if (isEnabled) UpdateNodePosition();

        if (rigidBody.IsSleeping())
        {
            rigidBody.isKinematic = true;
            isEnabled = false;
        }
    }

    Vector3Int lastOccupiedNode;
    private void UpdateNodePosition(bool forceUpdate = false)
    {
        var roundedPos = transform.position.ToVector3Int();
        // ChangeReactionNode is called only when the converted position moves to a different node,
        // or when forced.
        if (roundedPos != lastOccupiedNode || forceUpdate) 
        {
            GM.Inst.EM.ChangeReactionNode(this, roundedPos, lastOccupiedNode);
            lastOccupiedNode = roundedPos;
        }
    }
}
