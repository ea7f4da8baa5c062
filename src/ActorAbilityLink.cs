/*
 * Asset holding one actor type's ability choices: every possible ability wrapper, plus three
 * current slots indexed by each wrapper's ability type. OnLMAwake snapshots the slots as starting
 * values. LoadOrDefaultCurrentAbilities resets to that snapshot, overlays selections from the save
 * data, fills still-empty slots from unlocked wrappers and writes the result back. Every slot
 * setter and the checkpoint restore also rewrite the saved selection.
 */
using RoboRyanTron.SearchableEnum;
using NaughtyAttributes;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "AbilityActorLink", menuName = "RID/Abilities/Actor Link", order = 1)]
public class ActorAbilityLink : ScriptableObject
{
    [SerializeField, SearchableEnum] PoolableActorType actorType;
    [SerializeField] List<AbilityWrapper> possibleAbilities = new List<AbilityWrapper>();
    [SerializeField, InfoBox("Current Abiltiies are in this order: Class, Tiered, Ultimate.")]
    List<AbilityWrapper> currentAbilities = new List<AbilityWrapper>(3);
    /// <summary>
    /// Not serialized; filled by OnLMAwake, and LoadOrDefaultCurrentAbilities reads three entries
    /// from it, so OnLMAwake must run first.
    /// </summary>
    List<AbilityWrapper> startingAbilities = new List<AbilityWrapper>(3);

    public PoolableActorType ActorType { get => actorType; }

    public List<AbilityWrapper> PossibleAbilities { get => possibleAbilities; }
    public List<AbilityWrapper> CurrentAbilities { get => currentAbilities; }

    /*                   Saving and Loading                   */
    public void SetDefaultCurrentAbilities(bool arcade)
    {
        SaveDataGame data = SLM.SaveDataGame;
        // Only empty slots are filled, so the first unlocked wrapper of a type in list order wins,
        // and a locked one leaves the slot null.
        foreach (AbilityWrapper wrapper in possibleAbilities)
        {
            int index = (int)wrapper.abilityType;
            if (currentAbilities[index] == null)
            {
                if (data.IsAbilityUnlocked(wrapper, arcade))
                {
                    currentAbilities[index] = wrapper;
                }
                else
                {
                    currentAbilities[index] = null;
                }
            }
        }
    }

    public void OnLMAwake()
    {
        startingAbilities.Clear();
        foreach (var ability in currentAbilities)
        {
            startingAbilities.Add(ability);
        }
    }

    public void LoadOrDefaultCurrentAbilities(bool arcade = false)
    {
        // Counts slots still null after the save overlay; any null slot sends the list through the
        // default fill.
        int NumNullForReal = 0;
        SaveDataGame data = SLM.SaveDataGame;
        for (int i = 0; i < 3; i++)
        {
            currentAbilities[i] = startingAbilities[i];
        }
        foreach (AbilityWrapper wrapper in possibleAbilities)
        {
            int index = (int)wrapper.abilityType;
            // When several wrappers of one type are selected in the save, the last one in
            // possibleAbilities ends up in the slot.
            if (data.IsActorAbilitySelected(actorType, wrapper, arcade))
            {
                currentAbilities[index] = wrapper;
            }
        }
        for (int i = 0; i < 3; i++)
        {
            if (currentAbilities[i] == null)
                NumNullForReal++;
        }
        if (NumNullForReal > 0)
            SetDefaultCurrentAbilities(arcade);
        SaveCurrentAbilities(arcade);
    }

    public void SaveCurrentAbilities(bool arcade)
    {
        SaveDataGame data = SLM.SaveDataGame;
        // Clears and then reselects each non-null slot, so the save mirrors the current slots
        // exactly.
        data.ClearActorAbilities(actorType, arcade);
        foreach (var wrapper in currentAbilities)
        {
            if (wrapper != null)
                data.SelectActorAbility(actorType, wrapper, arcade);
        }
    }

    public void SetCurrentAbility(AbilityDisplayType type, AbilityWrapper wrapper, bool arcade = false)
    {
        currentAbilities[(int)type] = wrapper;
        SaveCurrentAbilities(arcade);
    }

    /// <summary>
    /// Appends to the caller's list without clearing it first, skipping empty slots.
    /// </summary>
    public void GetCurrentAbilities(ref List<Ability> abilities)
    {
        for (int i = 0; i < 3; i++)
        {
            if (currentAbilities[i] != null)
            {
                abilities.AddRange(currentAbilities[i].abilities);
            }
        }
    }

    public void GetAbilityWrappersOfType(AbilityDisplayType type, ref List<AbilityWrapper> abilities)
    {
        foreach (var wrapper in possibleAbilities)
        {
            if (wrapper.abilityType == type)
                abilities.Add(wrapper);
        }
    }

    /// <summary>
    /// Ids that match no possible wrapper are ignored, and the result is always saved with arcade
    /// false.
    /// </summary>
    public void RestoreFromCheckpointData(List<int> wrapperIdentifiers)
    {
        foreach (var id in wrapperIdentifiers)
        {
            foreach (var wrapper in possibleAbilities)
            {
                if (wrapper.WrapperIdentifier == id)
                {
                    currentAbilities[(int)wrapper.abilityType] = wrapper;
                    break;
                }
            }
        }
        SaveCurrentAbilities(false);
    }


    public void GetBuyableAbilityWrappersOfType(AbilityDisplayType type, ref List<AbilityWrapper> abilities)
    {
        SaveDataGame data = SLM.SaveDataGame;
        foreach (var wrapper in possibleAbilities)
        {
            if (wrapper.abilityType == type && data.IsPurchasable(wrapper))
                abilities.Add(wrapper);
        }
    }
}
