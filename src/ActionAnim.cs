using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// AAnims, or Action Animations, are anims which are used for character actions, mainly while taking an action point.
/// While an AAnim is playing, you are guaranteed that we will wait until the animation has finished playing
/// to continue executing Actions.
/// This means the animation can add up to be pretty long when many animations are linked together.
/// </summary>
public partial class AAnims : MonoBehaviour
{
	/// <summary>
	/// Every AAnim routine has this shape, so one ActionStep argument is all a lookup entry can
	/// pass in; anything else must travel inside the step.
	/// </summary>
	public delegate IEnumerator IEnumActionStep(ActionStep actionStep);

	/// <summary>
	/// A fixed bag of typed slots that an animation reads by position, so the meaning of each slot
	/// is agreed between the caller and the one routine reading it.
	/// </summary>
	public struct AArgs
	{
		public AnimClip animClipArg0, animClipArg1, animClipArg2;
		public FMODSoundAsset sfxEventArg0, sfxEventArg1, sfxEventArg2, sfxEventArg3;
		public ParticleType particleArg0, particleArg1, particleArg2;
		public Ability.PFXData pfxData0, pfxData1, pfxData2, pfxData3;
		public CameraShakeStrength cameraShakeArg0;
		public PoolableActorType actorTypeArg0;
		public float floatArg0, floatArg1, floatArg2, floatArg3;
		public Vector3 vector3Arg0;
		public Vector3Int vector3IntArg0;
		public bool boolArg0, boolArg1, boolArg2;
		public int intArg0, intArg1;
		public Actor actorArg0, actorArg1;
		public Ability abilityArg0;
	}
}

/// <summary>
/// ActionAnim container which manages the AAnims IEnumerator.
/// </summary>
public class ActionAnim
{
	public AAnims.IEnumActionStep iEnumActionStep;
	/// <summary>
	/// Seconds; set to 3 on every setup, and this file never counts it down, so whatever enforces
	/// it lives with the caller.
	/// </summary>
	public float timeout; // How long until the anim is allow to start again. Used to prevent one-off failures causing a lock-up.
	private bool waitingToPlay;

	/// <summary>
	/// Setup a new ActionAnim. Stop the animRoutine if it's running, close this down.
	/// </summary>
	/// <param name="iEnumActionStep"> Which AAnim to use. </param>
	public void SetupActionAnim(AAnims.IEnumActionStep iEnumActionStep)
	{
		// Stopping first keeps a routine left over from the last step from running on after the
		// delegate has been swapped.
		if (animRoutine.IsRunning)
			animRoutine.Stop(true);

		this.iEnumActionStep = iEnumActionStep;
		// Marks the anim active before it has started, so IsActive already reports true in the gap
		// between setup and PlayAnim.
		this.waitingToPlay = true;
		this.timeout = 3f;
	}

	/// <summary>
	/// Reset the AnimationFX and related variables.
	/// </summary>
	public void Reset()
	{
		// Clears only the pending flag; a routine that is still running keeps IsActive true until
		// it ends.
		waitingToPlay = false;
	}

	/// <summary>
	/// Are we still playing or running an AnimRoutine?
	/// </summary>
	/// <returns></returns>
	public bool IsActive()
	{
		// True from setup until the routine ends, since the pending flag alone covers the gap
		// before Start is called.
		return this.waitingToPlay || this.animRoutine.IsRunning;
	}

	/// <summary>
	/// Starts an ActionAnim from the APlayer, handles references to the AnimRoutine and others.
	/// </summary>
	/// <param name="step"></param>
	/// <returns></returns>
	public WaitWhile PlayAnim(ActionStep step)
	{
		waitingToPlay = true;
		// Throws if SetupActionAnim was never called, because the delegate is still null.
		return animRoutine.Start(iEnumActionStep(step));
	}

	/// <summary>
	/// Created with false, and shared by every play of this anim, so each Start goes through the
	/// same Routine.
	/// </summary>
	public Routine animRoutine = new Routine(false);
}

public static class AAnimRef
{
	/// <summary>
	/// Filled once at startup; calling the populate method a second time throws on the first
	/// duplicate key.
	/// </summary>
	public static Dictionary<AAnim, AAnims.IEnumActionStep> actionAnimMethods = new Dictionary<AAnim, AAnims.IEnumActionStep>();

	public static void PopulateActionAnimMethods()
	{
		// The key list must match the AAnim enum and the set of marked methods; the attribute's
		// regenerate step writes it again from both.
		actionAnimMethods.Add(AAnim.None, AAnims.None);
		actionAnimMethods.Add(AAnim.Move, AAnims.Move);
		actionAnimMethods.Add(AAnim.Attack, AAnims.Attack);
		actionAnimMethods.Add(AAnim.MeleeAttack, AAnims.MeleeAttack);
		actionAnimMethods.Add(AAnim.MultiHitAttack, AAnims.MultiHitAttack);
		actionAnimMethods.Add(AAnim.RangedAttack, AAnims.RangedAttack);
		actionAnimMethods.Add(AAnim.GrenadeAttack, AAnims.GrenadeAttack);
		actionAnimMethods.Add(AAnim.Resurrect, AAnims.Resurrect);
		actionAnimMethods.Add(AAnim.Damaged, AAnims.Damaged);
		actionAnimMethods.Add(AAnim.BounceDamage, AAnims.BounceDamage);
		actionAnimMethods.Add(AAnim.KnockedDown, AAnims.KnockedDown);
		actionAnimMethods.Add(AAnim.HologramActorOut, AAnims.HologramActorOut);
		actionAnimMethods.Add(AAnim.Jump, AAnims.Jump);
		actionAnimMethods.Add(AAnim.PlayPFX, AAnims.PlayPFX);
		actionAnimMethods.Add(AAnim.CapturePoint, AAnims.CapturePoint);
		actionAnimMethods.Add(AAnim.TeamCheck, AAnims.TeamCheck);
		actionAnimMethods.Add(AAnim.StingerDrive, AAnims.StingerDrive);
		actionAnimMethods.Add(AAnim.RageCircuit, AAnims.RageCircuit);
		actionAnimMethods.Add(AAnim.MagnetDash, AAnims.MagnetDash);
		actionAnimMethods.Add(AAnim.GrenadeWake, AAnims.GrenadeWake);
		actionAnimMethods.Add(AAnim.PropellerCharge, AAnims.PropellerCharge);
		actionAnimMethods.Add(AAnim.Tracking, AAnims.Tracking);
		actionAnimMethods.Add(AAnim.PathOfDestruction, AAnims.PathOfDestruction);
		actionAnimMethods.Add(AAnim.Burnout, AAnims.Burnout);
		actionAnimMethods.Add(AAnim.Explode, AAnims.Explode);
		actionAnimMethods.Add(AAnim.Throwback, AAnims.Throwback);
		actionAnimMethods.Add(AAnim.DropDown, AAnims.DropDown);
		actionAnimMethods.Add(AAnim.WindbladeDropDown, AAnims.WindbladeDropDown);
		actionAnimMethods.Add(AAnim.Spawn, AAnims.Spawn);
		actionAnimMethods.Add(AAnim.Impact, AAnims.Impact);
		actionAnimMethods.Add(AAnim.TargetAcquisition, AAnims.TargetAcquisition);
		actionAnimMethods.Add(AAnim.DamageModel, AAnims.DamageModel);
		actionAnimMethods.Add(AAnim.TimeMissile, AAnims.TimeMissile);
		actionAnimMethods.Add(AAnim.ProjectileBounce, AAnims.ProjectileBounce);
		actionAnimMethods.Add(AAnim.ChargeNLeap, AAnims.ChargeNLeap);
		actionAnimMethods.Add(AAnim.FuryCharge, AAnims.FuryCharge);
		actionAnimMethods.Add(AAnim.DaggerTornado, AAnims.DaggerTornado);
		actionAnimMethods.Add(AAnim.TurbineThrash, AAnims.TurbineThrash);
		actionAnimMethods.Add(AAnim.CubeStartFade, AAnims.CubeStartFade);
		actionAnimMethods.Add(AAnim.CubeEndFade, AAnims.CubeEndFade);
		actionAnimMethods.Add(AAnim.Detonator, AAnims.Detonator);
		actionAnimMethods.Add(AAnim.StarseekerMissile, AAnims.StarseekerMissile);
		actionAnimMethods.Add(AAnim.DroneCall, AAnims.DroneCall);
		actionAnimMethods.Add(AAnim.FusionMegaShotSetup, AAnims.FusionMegaShotSetup);
		actionAnimMethods.Add(AAnim.FusionMegaShotAttack, AAnims.FusionMegaShotAttack);
		actionAnimMethods.Add(AAnim.ShockwaveSwap, AAnims.ShockwaveSwap);
		actionAnimMethods.Add(AAnim.MatrixOfLeadershipSetup, AAnims.MatrixOfLeadershipSetup);
		actionAnimMethods.Add(AAnim.MatrixOfLeadershipEnd, AAnims.MatrixOfLeadershipEnd);
		actionAnimMethods.Add(AAnim.PFXOnCoord, AAnims.PFXOnCoord);
		actionAnimMethods.Add(AAnim.TurnAndShield, AAnims.TurnAndShield);
		actionAnimMethods.Add(AAnim.Teleport, AAnims.Teleport);
		actionAnimMethods.Add(AAnim.ShieldDamage, AAnims.ShieldDamage);
	}

	public static AAnims.IEnumActionStep GetAnimRef(AAnim anim)
	{
		// Indexing throws KeyNotFoundException when a value has no entry, including when the
		// populate method has not run yet.
		return actionAnimMethods[anim];
	}
}
