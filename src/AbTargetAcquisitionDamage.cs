/*
 * Counts down a number of the owner's turns and then fires a delayed strike at the owner itself,
 * while showing a pulsing crosshair icon over the owner. Each owner turn start lowers turnCounter.
 * When it reaches zero, a fresh action is built at the owner's coord and filled in by
 * TurnCounterExpired: a charge-up step, a beam animation, damage to the owner and optional buffs.
 * The action is then injected immediately. Adding the ability replaces any existing icon, and
 * removing it hides the icon.
 */
using UnityEngine;
using static ActionGenerator;

// Must be applied via a buff (onapply) to work properly
[CreateAssetMenu(fileName = "TargetAcquisition_Damage", menuName = "RID/Abilities/Commander/TargetAcquisition/Damage")]
public class AbTargetAcquisitionDamage : Ability
{
	protected override Stat[] RequiredStats => new Stat[] { 
		Stat.Damage,
        Stat.ProjectileSpeed
	};

	/// <summary>
	/// Number of the owner's turn starts left before the strike. It is also shown in the
	/// description through OnSetupCustomDescription.
	/// </summary>
	[SerializeField]
	protected int turnCounter = 2;

	[SerializeField]
	protected float timeBetweenBeams = 0.2f;

	[SerializeField]
	protected Icon crosshairIcon = Icon.Crosshair;

	[SerializeField]
	protected ParticleType beamParticle;

    [SerializeField]
    protected ParticleType impactParticle;

	[SerializeField]
	protected FMODSoundAsset initialSound;

	[SerializeField]
	protected FMODSoundAsset beamSound;

	[SerializeField]
	protected FMODSoundAsset impactSound;

	/// <summary>
	/// The crosshair icon currently drawn. It is replaced when the ability is added again and shown
	/// again at turn start if it has become hidden.
	/// </summary>
	private UIGridIcons.IconRenderer activeIcon;

	[Header("Buffs/Debuffs")]
	[SerializeField]
	protected TemporaryAbility[] buffsToApply;

    /// <summary>
    /// Holds the action built in OnTurnStart. TurnCounterExpired adds the beam step to this field
    /// and its other steps to startAction, and the two refer to the same object on that path.
    /// </summary>
    protected ActionData action;

    /// <summary>
    /// Copies the remaining count and the live icon, so a copy continues the countdown and controls
    /// the same icon.
    /// </summary>
    public override void CopyAbility(Ability abil)
	{
		turnCounter = ((AbTargetAcquisitionDamage)abil).turnCounter;
		activeIcon = ((AbTargetAcquisitionDamage)abil).activeIcon;
	}

	public override void OnTurnStart(Team turn)
	{
		// Every team's turn start brings the icon back if it was hidden, not only the owner's
		// turn.
		if (!activeIcon.IsVisible)
		{
			ShowOverheadIcon();
		}

		// When our turn starts reduce the turn counter
		if (turn == Owner.Team)
		{
			// With the default of 2, the first owner turn start leaves 1 and the second reaches 0
			// and fires.
			--turnCounter;
			if (turnCounter == 0)
            {
                action = GetAction(Owner.CalcState.coord, Owner.CalcState.coord);
                TurnCounterExpired(action);
                GM.Inst.InjectAction(action, true); // injects instantly when InAction
            }
        }
	}

	public override void OnAbilityAdded()
	{
		base.OnAbilityAdded();

		// An existing icon is flagged and faded out before a new one is drawn, so re-adding the
		// ability does not stack icons.
		if (activeIcon != null)
		{
			activeIcon.flaggedForRemoval = true;
			activeIcon.Hide(0.15f);
		}
		ShowOverheadIcon();
	}

	public override void OnAbilityRemoved()
	{
		base.OnAbilityRemoved();
		activeIcon.flaggedForRemoval = true;
		activeIcon.Hide(0.15f, false);
	}

	/// <summary>
	/// Chains the strike: a charge-up ability step, then the beam animation, then HP loss equal to
	/// the Damage stat applied to the owner as the caster. The buff steps hang off the damage step.
	/// Without a Damage stat, only the charge-up is added.
	/// </summary>
	protected virtual void TurnCounterExpired(ActionData startAction)
    {
		ActionStep chargeupStep = 
			ActionStep.CreateAbility(
				actor: Owner, 
                AbilityStep.None, 
				this);
		startAction.TryAddNextStep(null, chargeupStep);
		ActionStep prevStep = chargeupStep;

        // Add a barrage of damage steps 1 step after
        if (TryGetStat(Stat.Damage, out int damage))
		{
			// The beam animation receives the particles, sounds, delay between beams, the owner's
			// coord and the ProjectileSpeed stat, which falls back to 0.
			ActionStep beamStep = new ActionStep(Owner, ActionTrigger.Create(ActionTrigger.TriggerType.InLine), AAnim.TargetAcquisition, new AAnims.AArgs
			{
				particleArg0 = this.beamParticle,
				particleArg1 = this.impactParticle,
				floatArg0 = TryGetStat(Stat.ProjectileSpeed, out int projSpeed) ? projSpeed : 0,
				floatArg1 = this.timeBetweenBeams,
				vector3Arg0 = Owner.CalcState.coord,
				sfxEventArg0 = this.initialSound,
				sfxEventArg1 = this.beamSound,
				sfxEventArg2 = this.impactSound
			});
			Actor localKing;
			// When a pooled actor of this type is on the grid, one of its attack bark keys is
			// attached to the start of the beam animation.
			if (GM.Inst.Grid.TryFindPooledActor(BaseActorType.Slipstream, State.Active, out localKing))
			{
				BM.Inst.TryGetBarkForActor(localKing, BarkType.Attack, 89, out beamStep.onAnimStartBarkKey);
			}
			// If the beam step is not added, the damage step chains off the charge-up step
			// instead.
			if (action.TryAddNextStep(prevStep, beamStep) == StepAddResult.SuccessfulAdd)
			{
				prevStep = beamStep;
			}

            // Add the damage after some VFX
            ActionStep damageStep = ActionStep.CreateInt(
				Owner,
				IntStep.ModifyHP,
				-damage,
				null,
				AAnim.Damaged,
				default(AAnims.AArgs),
				DamageSource.Attack,
				this,
				TargetType.Caster);
			// Buffs are queued only once the damage step is in.
			if (startAction.TryAddNextStep(prevStep, damageStep) == StepAddResult.SuccessfulAdd)
			{
                // Add an optional status step
                if (buffsToApply?.Length > 0)
                {
                    // HACK: Have to add backwards or they all trigger at the same time :(
                    for (int i = buffsToApply.Length - 1; i >= 0; --i)
                    {
                        TemporaryAbility buff = buffsToApply[i];
                        ActionStep buffStep = ActionStep.CreateAbility(Owner, AbilityStep.AddAnInstanceToActor, buff);

                        startAction.TryAddNextStep(damageStep, buffStep);
                    }
                }
            }
        }
        else
        {
			Debug.LogError("Trying to access the damage stat when AbTargetAcquisitionDamage doesn't have one");
        }
    }

    void ShowOverheadIcon()
    {
        // The icon loops a fade-pulse and turns to face the camera.
        UIGridIcons.IconAnimData iconAnimData = new UIGridIcons.IconAnimData
        {
            isLooping = true,
            floatArg0 = 3, // pulseMuliplier
            floatArg1 = 1,// Duration
            floatArg2 = 0.2f, // Speed
            iconAnim = UIGridIcons.IconAnim.FadePulse,
            billboard = UIGridIcons.Billboard.ToCamera
        };

        // The icon follows the owner's avatar transform, uses the danger colour and an infinite
        // lifespan, and is anchored at the owner's active coord.
        activeIcon = UIM.Inst.UIGridIcons.DrawOverheadIcon(
            new Vector3Int(Owner.ActiveState.coord.x, Owner.ActiveState.coord.y, Owner.ActiveState.coord.z),
            this.crosshairIcon,
            Owner.Avatar.transform,
            2.1f,
            0.5f,
            90f,
            10,
            false,
            null,
            CommonGraphic.Danger,
            1f,
            0.15f,
            UIGridIcons.LifeSpan.Infinite,
            iconAnimData
        );
    }

    protected override void OnSetupCustomDescription(DisplayString displayString)
	{
		CommonBase<CommonUI>.Inst.ApplyFormattingManual(turnCounter, displayString, CommonUI.FormatTag.Turns);
	}
}
