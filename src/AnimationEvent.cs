using UnityEngine;

/// <summary>
/// Serializable, so Unity saves these fields on whatever asset or component holds the struct.
/// </summary>
[System.Serializable]
public struct AnimationEvent
{
	/// <summary>
	/// Stored by numeric value. Members of AnimationEventType must keep their order for saved
	/// events to keep their meaning.
	/// </summary>
	public AnimationEventType eventType;
	public int eventFrame;

	/// <summary>
	/// Still serialized, because it is a public field, but hidden from the Inspector. Designers
	/// edit eventFrame only.
	/// </summary>
	[HideInInspector] public float eventTime;
}

/// <summary>
/// None sits in the middle (value 13), not at 0. A default-initialized event is therefore
/// AttackFrame, not None.
/// </summary>
public enum AnimationEventType
{
	AttackFrame,
	StartMove,
	EndMove,
	LeftFootImpact,
	RightFootImpact,
	StartFrame,
	IdleLooped,
	TriggerRotation,
	CameraShake,
	VFXTrigger,
	EndTransform,
	StartRotation,
	EndRotation,
	None,
	StartAttack,
	EndAttack,
	Hit1,
	Hit2,
	DisableFromForm,
	/// <summary>
	/// Placed on a clip where a vehicle would transform; AAnims starts the attacks of a drive that
	/// skips its own transforms on it.
	/// </summary>
	TransformTrigger,
	MAX
}
