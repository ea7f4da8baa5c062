/*
 * Completes when the player selects any ability whose AbilityIdentifier matches one in the
 * abilities list, then injects an empty action. With forceAbility set, CanUseAbility refuses every
 * other ability. The sub-objective shows the first listed ability. An empty list logs an error and
 * completes the step on start.
 */
using System.Collections.Generic;
using UnityEngine;

public class WaitForAbilitySelectedStep : MissionStep
{
    public List<Ability> abilities;
    [SerializeField]
    private bool forceAbility;

    [SerializeField]
    private DisplayString stepDescription = new DisplayString(2582);

    protected override void OnLevelStartInternal()
    {
        subObjective.subObjective = SubObjective.UseAbility;
        subObjective.ability = abilities[0];
    }

    public override bool IsBlocking()
    {
        return false;
    }

    private bool IsTargetAbility(Ability ability)
    {
        if (ability != null)
        {
            for (int i = 0; i < abilities.Count; ++i)
            {
                // Abilities are matched by identifier, not by reference.
                if (ability.AbilityIdentifier == abilities[i].AbilityIdentifier)
                {
                    return true;
                }

            }
        }

        return false;
    }

    public override void OnAbilitySelected(Ability ability)
    {
        if (IsTargetAbility(ability))
        {
            OnComplete();
        }
    }

    protected override void OnComplete()
    {
        base.OnComplete();
        var step = ActionData.Create(null, default(Vector3Int), default(Vector3Int));
        GM.Inst.InjectAction(step);
    }

    public override bool CanUseAbility(Ability ability)
    {
        // Without forceAbility, every ability stays usable.
        if (!forceAbility || IsTargetAbility(ability))
            return true;

        return false;
    }
    

    protected override void SkipInternal()
    {
    }

    public override string ToString()
    {
        if (abilities.Count > 0)
            return $"Wait for {abilities[0].name} etc. to be selected";
        return "Not set up";
    }

    protected override void StartInternal()
    {
        UIM.Inst.UIMissionPanel.SetNewSubObjective(subObjective);
        UIM.Inst.UIMissionPanel.SetMissionDescription(stepDescription.LocalisationKey);
        if(abilities.Count == 0)
        {
            Debug.LogError("No abilities Set for AbilityStep, skipping");
            OnComplete();
        }
    }
}
