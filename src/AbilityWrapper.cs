/*
 * Groups one or more Ability assets under one purchasable entry with its own name, description,
 * cost and identifier. Icon and Cost fall back to other sources when unset, and purchase and
 * unlock state are looked up through SLM.SaveDataGame using this wrapper.
 */
using System.Collections.Generic;
using UnityEngine;
using NaughtyAttributes;

public class AbilityWrapper : ScriptableObject
{

    [SerializeField, ShowAssetPreview(64, 64), HideInInspector]
    private Sprite icon;

    public AbilityDisplayType abilityType;
    public DisplayString displayName = new DisplayString();
    public DisplayString displayDescription = new DisplayString();

    [SerializeField, Tooltip("if 0, revert to Default Cost in Common Progression")]
    private int cost;

    [SerializeField, HideInInspector]
    private int wrapperIdentifier;

    public List<Ability> abilities = new List<Ability>();

    public Sprite Icon
    {
        // The first ability's icon wins; the serialized icon is used only when the list is empty.
        get { return abilities.Count > 0 ? abilities[0].AbilityIcon : icon; }
    }

    public int Cost
    {
        // Zero or negative means unset: a cost of 0 yields the common default, while a cost of 5
        // yields 5.
        get { return cost <= 0 ? CommonProgressionData.Inst.DefaultCostOfAbilities : cost; }
    }

    /// <summary>
    /// Is this ability purchasable currently
    /// </summary>
    public bool IsPurchasable => SLM.SaveDataGame.IsPurchasable(this);

    public bool IsUnlocked(bool arcade) => SLM.SaveDataGame.IsAbilityUnlocked(this, arcade);

    public int WrapperIdentifier => wrapperIdentifier;

    public void Initialise()
    {
        for (int i = 0; i < abilities.Count; ++i)
        {
            // Each description is set up before custom formatting is applied to it.
            abilities[i].SetupDescription();
            abilities[i].displayDescription.ApplyCustomFormatting(abilities[i]);
        }
    }

}
