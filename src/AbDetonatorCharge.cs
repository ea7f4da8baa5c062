/*
 * Runs a countdown on its owner that ends in a detonation. While the counter ticks, a pulsing
 * overhead danger icon above the owner shows the turns left. On expiry, a level-wide detonation
 * step with the owner's animation, effects and bark is injected as a new action. iconRenderer
 * holds the one live icon, and both DrawIcon and OnAbilityRemoved hide and release it before it is
 * replaced or dropped.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu( fileName = "Charge_Detonator", menuName = "RID/Abilities/Charge/Detonator", order = 1 )]
public class AbDetonatorCharge : AbCharging
{
    [SerializeField] float shakeBuildupTime = 1;
    private UIGridIcons.IconRenderer iconRenderer;

    protected override Ability.Stat[] RequiredStats 
    {
        get { return new Ability.Stat[] { Stat.ActionType, Stat.TargettingMode, Stat.AnimClip }; }
    }

    /// <summary>
    /// Only redraws the countdown icon; this override does not call the base method.
    /// </summary>
    protected override void TurnCounterDecremented( ActionData startAction )
    {
        DrawIcon();
    }

    protected override void TurnCounterExpired( ActionData startAction )
    {
        // The detonation uses the owner's own tile as both source and target.
        ActionData detonatorAction = ActionData.Create(Owner, Owner.ActiveState.coord, Owner.ActiveState.coord);

        AAnims.AArgs detonatorAnimArgs = new AAnims.AArgs() 
        {
            pfxData0 = AbilityPFX[0],
            floatArg0 = shakeBuildupTime,
            vector3Arg0 = Syvebex.Common.Vector3X.zero,
            sfxEventArg0 = abilityAAnimSFX.GetValueOrDefault(AnimationEventType.VFXTrigger, default),
        };

        ActionStep detonatorLevelStep = ActionStep.CreateLevelStep( Owner, LevelStep.DecepticonDetonated, null, AAnim.Detonator, detonatorAnimArgs );

        // bark for when detonated
        BM.Inst.TryGetBarkForActor(Owner, BarkType.Attack, (int)AttackBarkType.Detonator_Exp, out detonatorLevelStep.onAnimStartBarkKey);

        var transfer = detonatorAction.TryAddNextStep(null, detonatorLevelStep);
        // The action is injected unless adding the step was stopped before the add. The base
        // expiry runs either way.
        if(transfer != StepAddResult.StoppedPreAdd)
            GM.Inst.InjectAction(detonatorAction);

        base.TurnCounterExpired( startAction );
    }

    public override void OnAbilityAdded()
    {
        //Remove icon if it already exists
        DrawIcon();

        //play bark once detonator is placed
        if(BM.Inst.TryGetBarkForActor(Owner, BarkType.Special, (int)SpecialBarkType.BombPlaced, out var barkID))
            CommonBase<CommonVO>.Inst.TryPlayBark(barkID, Owner);
    }

    public override void OnAbilityRemoved()
    {
        // Releases the icon so a removed ability leaves no countdown on screen. The null check
        // makes a second removal do nothing.
        if (iconRenderer != null)
        {
            iconRenderer.flaggedForRemoval = true; // No need to have it continue rendering
            iconRenderer.Hide(0.15f, false);
            iconRenderer = null;
        }
    }

    private void DrawIcon()
    {
        //If the sprung animation is playing, the icon will already be removed
        if(iconRenderer != null)
        {
            iconRenderer.Hide(0.15f, false);
            iconRenderer.flaggedForRemoval = true; // No need to have it continue rendering
            iconRenderer = null; 
        }

        // Icon.MAX means no icon. It stays that way for counters other than 1 or 2 (for example 0
        // or 3), leaving iconRenderer null once the old icon is gone.
        Icon icon = Icon.MAX;

        // A looping fade-pulse that faces the camera; the float arguments are passed through as
        // given.
        var animData = new UIGridIcons.IconAnimData()
        {
            isLooping = true,
            floatArg0 = 3.0f,
            floatArg1 = 1.0f,
            floatArg2 = 0.35f,
            iconAnim = UIGridIcons.IconAnim.FadePulse,
            billboard = UIGridIcons.Billboard.ToCamera
        };

        switch(turnCounter)
        {
            case 1:
            {
                icon = Icon.CountOne;
                break;
            }
            case 2:
            {
                icon = Icon.CountTwo;
                break;
            }
        }
        if(icon != Icon.MAX)
            iconRenderer = UIM.Inst.UIGridIcons.DrawOverheadIcon( Owner.ActiveState.coord, icon, 
            Owner.transform, 2.1f, 0.5f, 90, 0, false, default, CommonGraphic.Danger, animData: animData);
    }
}
