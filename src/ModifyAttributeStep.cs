/*
 * Changes an actor's HP or AP through an injected action. On start it finds the actor from
 * actorData and builds a one-step action whose integer change comes from modification, value and
 * the actor's current stats. That action is injected into the game manager, and the step completes
 * on the first evaluation where no injected actions are being processed. showPingText decides
 * whether the step keeps a visual, and ToString summarises the configured change.
 */
using RoboRyanTron.SearchableEnum;
using UnityEngine;

public class ModifyAttributeStep : MissionStep
{
    public Attribute attribute;

    [Tooltip("Sum will add the value to the Attribute, Set will set the Attribute to the value")]
    public Modification modification;
    /// <summary>
    /// Added for Sum, the target for SetAsValue, and a fraction of the maximum for SetAsPercent,
    /// where 0.5 means half.
    /// </summary>
    public float value;

    public ActorSearchData actorData;
    public bool showPingText;

    // ===---===---=== MissionStep Methods ===---===---=== //

    public override bool IsBlocking() => false;

    protected override void SkipInternal() { }

    protected override void StartInternal()
    {
        RunModify();
    }

    protected override void EvaluateInternal()
    {
        if (!GM.Inst.IsProcessingInjectedActions)
        {
            OnComplete();
        }
    }

    // ===---===---=== Public Methods ===---===---=== //

    public void RunModify()
    {
        if (actorData.TryGetActor(out Actor poolableActor))
        {
            ActionData modifyAttributeAction = ActionData.Create(poolableActor, default(Vector3Int), default(Vector3Int));
            ActionStep step = ActionStep.CreateInt(poolableActor, IntStep.None, 0, null, AAnim.None, default, DamageSource.Mission, null, TargetType.All);

            // These stay 0 when the attribute is missing, so the Set modes then compute from zero.
            int current = 0;
            int max = 0;
            // Without showPingText the change is applied with no visual step.
            step.visualStep = showPingText ? step.visualStep : VisualStep.None;

            switch (attribute)
            {
                case Attribute.HP:
                    step.intStep = IntStep.ModifyHP;
                    if (poolableActor.TryGetAttribute(out AtHP attributeStat))
                    {
                        current = attributeStat.HP;
                        max = attributeStat.maxHp;
                    }
                    else
                    {
                        Debug.LogError($"{poolableActor.name} doesn't have an HP Attribute, but the Mission tried to modify it");
                    }
                    break;
                case Attribute.AP:
                    step.intStep = IntStep.ModifyAP;
                    if (poolableActor.TryGetAttribute(out AtAP apAttribute))
                    {
                        current = apAttribute.ap;
                        max = apAttribute.maxAp;
                    }
                    else
                    {
                        Debug.LogError($"{poolableActor.name} doesn't have an AP Attribute, but the Mission tried to modify it");
                    }
                    break;
            }

            switch (modification)
            {
                case Modification.Sum:
                    // The cast truncates toward zero, so 2.7 adds 2 and -1.5 adds -1.
                    step.intValue = (int)value;
                    break;
                case Modification.SetAsPercent:
                    // Example: value 0.5, max 10 and current 3 give desired 5 and a change of +2;
                    // Mathf.RoundToInt sends a .5 result to the even integer, so 2.5 becomes 2.
                    int desired = Mathf.RoundToInt(value * max);
                    step.intValue = desired - current;
                    break;
                case Modification.SetAsValue:
                    // Example: value 8 with current 3 gives +5, and value 1 gives -2.
                    step.intValue = (int)value - current;
                    break;
            }

            // The action is injected unless adding the step stopped before it was added.
            if (modifyAttributeAction.TryAddNextStep(null, step) != StepAddResult.StoppedPreAdd)
            {
                GM.Inst.InjectAction(modifyAttributeAction, true);
            }
            else
            {
                Debug.LogError($"Failed to add {step} to Modify Attribute Action for {poolableActor.name}");
            }
        }
        else
        {
            Debug.LogError($"Failed to find Poolable Actor {actorData.ToString()}");
        }
    }

    // ===---===---=== Object Methods ===---===---=== //
    public override string ToString()
    {
        string toString = "";
        switch (modification)
        {
            case Modification.Sum:
                toString = $"Add {value} {attribute} to {actorData.actorType}";
                break;
            case Modification.SetAsPercent:
                toString = $"Set {actorData.actorType} {attribute} to {value*100}%";
                break;
            case Modification.SetAsValue:
                toString = $"Set {actorData.actorType} {attribute} to {value}";
                break;
            default:
                // An unhandled mode returns straight away without the suffix check.
                return $"{modification} isn't covered by ToString(), please grab a Programmer";
        }

        // The silent suffix is added only for HP, though showPingText affects AP too.
        if (!showPingText && attribute == Attribute.HP)
        {
            toString += " (silently)";
        }

        return toString;
    }

    public enum Attribute
    {
        HP,
        AP
    }

    public enum Modification
    {
        Sum,
        SetAsPercent,
        SetAsValue,
    }
}
