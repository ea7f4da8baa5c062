using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Explosive scenery: when an action brings the owner to zero HP, the blast is added to that same
/// action, so previews show it and a blast that kills another explosive sets that one off too.
/// </summary>
[CreateAssetMenu(fileName = "ExplodeOnDeath", menuName = "RID/Abilities/Passives/ExplodeOnDeath", order = 5)]
public class AbExplodeOnDeath : AbOnDeath
{
    [SerializeField]
    protected FMODSoundAsset onDeathSFX;
    [SerializeField]
    private float timeUntilRemoval = 0.1f;

    /// <summary>
    /// Set once the blast is in the current action, so one action holds at most one blast.
    /// </summary>
    private bool hasExploded = false;

    /// <summary>
    /// Reused on every call, so a returned dictionary is overwritten by the next GetAreaOfEffect
    /// call.
    /// </summary>
    private Dictionary<Vector3Int, CoordTargetInfo> nodesInRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    protected override Stat[] RequiredStats => new Stat[]
    {
        Stat.Damage,
        Stat.AoERadius,
        Stat.AoERadiusMode
    };

    public override void CopyAbility(Ability abil)
    {
        base.CopyAbility(abil);
        hasExploded = ((AbExplodeOnDeath)abil).hasExploded;
    }

    public override void OnActionCalculationStart()
    {
        base.OnActionCalculationStart();
        hasExploded = false;
    }

    /// <summary>
    /// The blast area around unitCoord; targetCoord is not used.
    /// </summary>
    public override Dictionary<Vector3Int, CoordTargetInfo> GetAreaOfEffect(Vector3Int unitCoord, Vector3Int targetCoord)
    {
        nodesInRange.Clear();

        if (TryGetStat(Stat.AoERadiusMode, out int aoeRadiusMode) && TryGetStat(Stat.AoERadius, out int aoeRadius))
        {
            nodesInRange.Add(unitCoord, default);
            nodesInRange = GM.Inst.Grid.GetNodesInRange(unitCoord, nodesInRange, aoeRadius, float.MaxValue, State.Calc, OccupySpace.None, V3IStep.VoluntaryMovement, (RangeMode)aoeRadiusMode, 1);
        }
        else
        {
            Debug.LogError("Failed to find AOE range in AbExplodeOnDeath");
        }

        return nodesInRange;
    }

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        bool allowStep = base.PostActionStep(action, step);

        if (!hasExploded && step.actorValue == Owner && step.intStep == IntStep.ModifyHP && step.intValue < 0 && !Owner.IsAlive(State.Calc))
        {
            hasExploded = true;
            AddExplosion(action, step);
        }

        return allowStep;
    }

    /// <summary>
    /// The blast follows the killing step: the explosion, then damage to every targetable actor in
    /// the area and the owner's removal, all branching from the explosion.
    /// </summary>
    private void AddExplosion(ActionData action, ActionStep killingStep)
    {
        Vector3Int coord = Owner.CalcState.coord;
        TryGetStat(Stat.AoERadius, out int aoeRadius);

        AAnims.AArgs aArgs = default;
        aArgs.floatArg0 = aoeRadius;
        aArgs.floatArg1 = timeUntilRemoval;
        aArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out var pfx) ? pfx : default;
        aArgs.vector3Arg0 = coord;
        aArgs.sfxEventArg0 = onDeathSFX;

        ActionStep explodeStep = new ActionStep(Owner, ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, Vector3Int.zero, 1), AAnim.Explode, aArgs);
        if (action.TryAddNextStep(killingStep, explodeStep) == StepAddResult.StoppedPreAdd)
        {
            return;
        }

        if (TryGetStat(Stat.Damage, out int damage) && damage > 0)
        {
            // Copied first: the damage steps can set off other blasts, which reuse their own
            // tables and may move actors between nodes.
            List<Actor> targets = new List<Actor>();
            foreach (var node in GetAreaOfEffect(coord, coord))
            {
                targets.AddRange(GM.Inst.Grid.GetActorsAtCoord(State.Calc, node.Key));
            }

            foreach (Actor actor in targets)
            {
                if (actor == Owner || !actor.IsTargetable(State.Calc))
                {
                    continue;
                }

                ActionStep hpStep = ActionStep.CreateInt(actor, IntStep.ModifyHP, -damage, null, AAnim.Damaged, default, DamageSource.Explosion);
                hpStep.animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Hit1, out var hitPfx) ? hitPfx : default;
                action.TryAddNextStep(explodeStep, hpStep);
            }
        }

        ActionStep removeFromGridStep = ActionStep.CreateActor(Owner, ActorStep.RemoveFromGrid);
        action.TryAddNextStep(explodeStep, removeFromGridStep);
    }
}
