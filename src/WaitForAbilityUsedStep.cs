/*
 * Completes when any ability whose AbilityIdentifier matches the abilities list is used. When
 * hasTarget is set, OnLevelStartInternal finds the named destination area. Its coordinates then
 * limit where listed abilities may target, are outlined by DrawMissionAreas and are averaged to
 * place the pointer shown at start. With forceAbility set, other abilities cannot be used or
 * target anything, except actor-selection actions when ifForceAbilityAllowActorSelection is set.
 * An empty abilities list logs an error and completes the step on start.
 */
using System.Collections.Generic;
using NaughtyAttributes;
using UnityEngine;

public class WaitForAbilityUsedStep : MissionStep
{
    public List<Ability> abilities;

    /// <summary>
    /// Keyed by coordinate using Util.V3ICOMPARER and filled from the destination area at level
    /// start.
    /// </summary>
    private Dictionary<Vector3Int, CoordTargetInfo> goalArea = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    private DestinationArea destinationArea;

    [SerializeField]
    private DisplayString stepDescription = new DisplayString(2582);

    [SerializeField]
    private bool forceAbility;

    [SerializeField]
    private bool ifForceAbilityAllowActorSelection;

    [SerializeField]
    private bool hasTarget;

    [Dropdown("destinationValues"), SerializeField, ShowIf("hasTarget")]
    private string targetArea;

    /// <summary>
    /// Source list for the targetArea inspector dropdown.
    /// </summary>
    private DropdownList<string> destinationValues = new DropdownList<string>();


    protected override void StartInternal()
    {
        UIM.Inst.UIMissionPanel.SetNewSubObjective(subObjective);
        if (hasTarget)
        {
            // The pointer sits at the mean of the goal coordinates: (0,0,0) and (2,0,4) give
            // (1,0,2).
            Vector3 avg = new Vector3();
            foreach (var coordInfo in goalArea)
            {
                avg += (Vector3)coordInfo.Key;
            }
            avg /= goalArea.Count;

            UIM.Inst.Pointer.Show(avg, CommonGraphic.MissionDestination);
        }
        if (abilities.Count == 0)
        {
            Debug.LogError("No abilities Set for AbilityStep, skipping");
            OnComplete();
        }
    }

    public override bool IsBlocking()
    {
        return false;
    }

    protected override void SkipInternal()
    {
    }

    public override void OnAbilityUsed(Ability ability)
    {
        if (IsTargetAbility(ability))
        {
            OnComplete();
        }
    }

    protected override void OnLevelStartInternal()
    {
        subObjective.subObjective = SubObjective.UseAbility;
        subObjective.ability = abilities[0];
        UIM.Inst.UIMissionPanel.SetMissionDescription(stepDescription.LocalisationKey);
        
        if (hasTarget)
        {
            foreach (var area in GM.Inst.DestinationAreas)
            {
                // Areas are matched by name, and the first match wins.
                if (area.name == targetArea)
                {
                    destinationArea = area;
                    goalArea = destinationArea.GetArea();
                    Util.ConditionalDebugLog("Using DestinationArea: " + destinationArea.name);
                    break;
                }
            }
            if (destinationArea == null)
            {
                Debug.LogError($"DestinationArea '{targetArea}' not found, mission will be impossible!");
            }
        }
    }

    private bool IsTargetAbility(Ability ability)
    {
        if (ability != null)
        {
            for (int i = 0; i < abilities.Count; ++i)
            {
                if (ability.AbilityIdentifier == abilities[i].AbilityIdentifier)
                {
                    return true;
                }

            }
        }

        return false;
    }

    public override bool CanUseAbility(Ability ability)
    {
        if (!forceAbility || IsTargetAbility(ability))
            return true;

        return false;
    }

    public override bool CanTargetCoord(Ability ability, ActionData action, Vector3Int target)
    {
        // Listed abilities may only target goal coordinates when hasTarget is set; without a
        // target, any coordinate passes.
        if (IsTargetAbility(action.abilitySource))
        {
            if (hasTarget)
            {
                foreach (var coord in goalArea.Keys)
                {
                    if (coord == target)
                        return true;
                }
                return false;
            }
        }
        else if(forceAbility)
        {
            // Under forceAbility, other actions pass only when actor selection is allowed and the
            // action sets the current actor.
            if (ifForceAbilityAllowActorSelection && action.HasActorStep(ActorStep.SetAsCurrentActor))
                return true;
            return false;
        }
        
        return true;
    }

    public override void DrawMissionAreas()
    {
        if (hasTarget && destinationArea != null)
        {
            UIDrawPerimeter.DrawPerimeter(destinationArea.GetArea(), CommonGraphic.MissionDestination, 1f, 3, true, IconEffect.Pulse);
        }
    }

    protected override void OnComplete()
    {
        // Hides the destination pointer before the base completion runs.
        UIM.Inst.Pointer.Hide();
        base.OnComplete();
    }

    public override string ToString()
    {
        if (abilities.Count > 0)
            return $"Wait for {abilities[0].name} etc. to be used";
        return "Not set up";
    }
}
