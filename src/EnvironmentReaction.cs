/*
 * Base for scene objects that react to grid events. OnLevelStart sets the reaction count and
 * enables the object. TriggerReaction applies an optional count limit, then dispatches
 * node-entered or node-hit to virtual handlers and returns their result.
 */
using UnityEngine;
using Syvebex.Common;

public class EnvironmentReaction : MonoBehaviour
{
    public virtual bool isEnabled { get; protected set; } = false;

    [SerializeField] bool hasReactionLimit = false;
    protected int maxReaction;

    [SerializeField] protected ParticleType vfxOnNodeEnter;
    [SerializeField] protected ParticleType vfxOnNodeHit;
    protected ParticlePrefab activeVFX;

    public void OnLevelStart()
    {
        maxReaction = CommonBase<CommonEnvironment>.Inst.defaultMaxReactions;
        OnLevelStartInternal();
        isEnabled = true;
    }

    protected virtual void OnLevelStartInternal() { }

    public virtual void OnUpdate() { }

    public virtual bool TriggerReaction(EM.ReactionType reactionType, EM.EArgs args)
    {
        // With a limit, each reaction other than MAX uses one count, and at 0 the reaction is
        // refused. A negative count is neither decremented nor refused, so it acts as unlimited.
        if (hasReactionLimit)
        {
            if (maxReaction > 0 && reactionType != EM.ReactionType.MAX)
            {
                maxReaction--;
            }
            else if (maxReaction == 0) {
                return false;
            }
        }

        switch (reactionType)
        {
            case EM.ReactionType.NodeEntered:

                // A missing effect refuses the reaction after the count has already been used.
                if (vfxOnNodeEnter == ParticleType.None) return false;

                return OnNodeEntered();

            case EM.ReactionType.NodeHit:

                if (vfxOnNodeHit == ParticleType.None) return false;

                return OnNodeHit();

            default:
                return false;
        }
    }

    public virtual bool OnNodeEntered()
    {
        PSM.Inst.Play(vfxOnNodeEnter, transform);
        return false;
    }

    public virtual bool OnNodeHit()
    {
        PSM.Inst.Play(vfxOnNodeHit, transform);
        return false;
    }
}
