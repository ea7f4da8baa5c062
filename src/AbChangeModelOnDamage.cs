/*
 * After any step that lowers the owner's HP while its planned HP stays above zero, queues a
 * model-damage animation step directly after it, carrying hit and end effects, an on-hit sound and
 * a short delay.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ChangeModelOnDamage", menuName = "RID/Abilities/Passives/ChangeModelOnDamage", order = 5)]
public class AbChangeModelOnDamage : Ability
{
    [SerializeField] protected FMODSoundAsset onHitSFX;
    [SerializeField] private float delayBeforeModelDamage = 0.1f;

    public override void CopyAbility(Ability abil) { }

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        // A killing blow leaves HP at zero and gets no model change; the method returns true in
        // every case.
        if ((step.intStep == IntStep.ModifyHP) && (step.intValue < 0) && (step.actorValue == Owner) 
            && Owner.TryGetAttribute(out AtHP health, State.Calc) && health.HP > 0 )
        {
            Actor owner = Owner;
            var actionTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, Vector3Int.zero);

            // Missing Hit1 or End entries fall back to default effect data.
            AAnims.AArgs animArgs = new AAnims.AArgs
            {
                pfxData0 = manualPFXData.TryGetValue(VFXType.Hit1, out var pfx) ? pfx : default,
                pfxData1 = manualPFXData.TryGetValue(VFXType.End, out var pfx2) ? pfx2 : default,
                sfxEventArg0 = onHitSFX,
                floatArg0 = delayBeforeModelDamage
            };

            ActionStep newStep = new ActionStep(owner, actionTrigger, AAnim.DamageModel, animArgs);
            action.TryAddNextStep(step, newStep);
        }
        return true;
    }
}
