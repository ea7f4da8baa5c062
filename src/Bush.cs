/*
 * Environment reaction that plays a particle effect when its node is entered or hit, then
 * dissolves away and removes itself once its reaction count is at 0 or on a hit.
 * OnLevelStartInternal builds a tween whose callback writes _Dissolveamount to the renderer.
 * OnUpdate advances that tween only while the latest effect is not playing, so the dissolve starts
 * after the effect ends.
 */
using UnityEngine;
using Syvebex.Common;

public class Bush : EnvironmentReaction
{

    AnimValue<float> dissolveAmount;
    System.Action onDissolveEnd;

    MeshRenderer meshRenderer;
    MaterialPropertyBlock mpb;

    protected override void OnLevelStartInternal()
    {
        // Runs after the base OnLevelStart has set the default count, so this bush-specific count
        // replaces it.
        maxReaction = CommonBase<CommonEnvironment>.Inst.bushMaxReactions;

        meshRenderer = GetComponentInChildren<MeshRenderer>();

        mpb = new MaterialPropertyBlock();
        var onDissolve = new System.Action<float>(dissolve => 
        {
            mpb.SetFloat(ShaderPID._Dissolveamount, dissolve);
            meshRenderer.SetPropertyBlock(mpb);
        });
        onDissolveEnd = new System.Action(() =>
        {
            enabled = false;
            gameObject.SetActive(false);
            // Runs at the end of the 1-to-0 dissolve: it hides the bush and removes it from the
            // active reactions.
            GM.Inst.EM.RemoveFromActiveReactions(this, true);
        });
        dissolveAmount = new AnimValue<float>(onDissolve);
    }

    public override bool OnNodeEntered()
    {
        activeVFX = PSM.Inst.Play(vfxOnNodeEnter, meshRenderer.transform);
        SetPSShapeScale();

        // When a limit is set, TriggerReaction has already decremented the count. With 2
        // reactions, the first entry leaves 1, and only the second reaches 0 and dissolves.
        if (maxReaction == 0)
        {
            dissolveAmount.Play
            (
                1, 
                0, 
                CommonBase<CommonEnvironment>.Inst.bushOnEnterDissolveTime, 
                AnimValue<float>.Curve.EaseInOut, 
                onFinish: onDissolveEnd
            );
        }

        return maxReaction == 0;
    }

    public override bool OnNodeHit()
    {
        activeVFX = PSM.Inst.Play(vfxOnNodeHit, meshRenderer.transform);
        SetPSShapeScale();
        dissolveAmount.Play
        (            
            1,
            0,
            CommonBase<CommonEnvironment>.Inst.bushOnHitDissolveTime,
            AnimValue<float>.Curve.EaseInOut,
            onFinish: onDissolveEnd
        );
        // Zeroing the count makes any later limited TriggerReaction return false.
        maxReaction = 0;

        return true;
    }

    void SetPSShapeScale()
    {
        // Matches the effect's "bush" child shape to this bush's local scale, and is skipped when
        // the effect has no such child.
        var bushRoot = activeVFX.transform.FindDeepChild("bush");
        if (bushRoot)
        {
            var shape = bushRoot.GetComponent<ParticleSystem>().shape;
            shape.scale = transform.localScale;
        }
    }

    public override void OnUpdate()
    {
        if(!activeVFX.isPlaying)
            AnimValue<float>.Update(dissolveAmount);
    }
}
