/*
 * On death, injects an action that removes the owner from the grid, playing the hologram exit
 * animation with the configured sound.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "RemoveOnDeath", menuName = "RID/Abilities/Passives/RemoveOnDeath", order = 5)]
public class AbRemoveFromGridOnDeath : AbOnDeath
{
    [SerializeField]
    protected FMODSoundAsset onDeathSFX;

    protected override void OnDeath(DamageSource source)
    {
        AAnim anim = AAnim.HologramActorOut;
        // Deaths dealt by the Debug source remove the actor with no animation.
        if(source == DamageSource.Debug)
        {
            anim = AAnim.None;
        }

        var action = ActionData.Create(Owner, default(Vector3Int), default(Vector3Int));
        var unlinkStep = ActionStep.CreateActor(Owner, ActorStep.RemoveFromGrid, null, anim, new AAnims.AArgs() { sfxEventArg0 = onDeathSFX});

        action.TryAddNextStep(null, unlinkStep, false, false);
        // Injected (InjectAction has no force flag) so the removal runs after another action's end.
        GM.Inst.InjectAction(action);
    }
}
