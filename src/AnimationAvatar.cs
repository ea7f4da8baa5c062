/*
 * Builds an AnimationController from the rig's Animator when the level starts and registers every
 * clip info of the serialized animation set as one layer. The controller's animator is then
 * updated each LateUpdate. Damage requests run as a routine that picks the killed or hit clip and,
 * when it plays, waits for it to finish.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// AnimationAvatar is an Avatar which uses the AnimationController class to animate the avatar.
/// </summary>
public class AnimationAvatar : Avatar
{
	public GameObject rig;
	private AnimationController animController;
	[SerializeField]
	private AnimationSet animationSet;
	[RoboRyanTron.SearchableEnum.SearchableEnum] [SerializeField]
	private AnimClip onHitClip;
	[RoboRyanTron.SearchableEnum.SearchableEnum] [SerializeField]
	private AnimClip onKilledClip;

	/// <summary> The animation set. </summary>
	public AnimationSet _AnimationSet
	{
		get
		{
			return this.animationSet;
		}
	}

	/// <summary> The animation controller. </summary>
	protected override AnimationController CurrentController
	{
		get
		{
			return this.animController;
		}
	}

	protected override AnimationSet CurrentAnimationSet
	{
		get
		{
			return this.animationSet;
		}
	}

	public override void OnLevelStart(Actor owner)
	{
		base.OnLevelStart(owner);

		Animator animator = rig.GetComponent<Animator>();

		this.animController = new AnimationController(animator);

		// The set's dictionary is filled before its infos are read into the controller's layer.
		this.animationSet.PopulateAnimDictionary();
		this.animController.AddAnimationLayer(this.animationSet.GetAllAnimationInfos());
	}

	protected void LateUpdate()
	{
		// The controller stays null until OnLevelStart creates it, so frames before that skip the
		// update.
		if (this.CurrentController != null) this.CurrentController.UpdateAnimator();
	}

	private Routine damagedRoutine = new Routine(false);

	/// <summary> Play the damaged or killed animation. </summary>
	public override WaitWhile Damaged(bool isLethal, bool fromFront)
	{
		return damagedRoutine.Start(DamagedRoutine(isLethal));
	}

	IEnumerator DamagedRoutine(bool isLethal)
	{
		AnimClip clip = AnimClip.None;

		if (isLethal)
			clip = onKilledClip;
		else
			clip = onHitClip;

		AnimationHandle handle;
		// When TryPlay returns false, the routine ends at once without waiting.
		if (TryPlay(clip, out handle))
		{
			yield return handle.waitUntilDone;
		}
	}
}
