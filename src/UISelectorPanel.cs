/*
 * Base for option pickers: holds a list of options, each carrying data, name and description text,
 * a sprite and a callback, and lets callers wait until a selection is recorded. WaitForSelection
 * clears LastSelection and returns a wait that ends once AddToLastSelection has stored an option's
 * data, or at once when there are no options.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UISelectorPanel : UIPanel
{
    public struct Option
    {
        public object data;
        public DisplayString name;
        public DisplayString description;
        public Sprite sprite;
        public Action callback;

        public static Option Create(
            object data,
            DisplayString name = default,
            DisplayString description = default,
            Sprite sprite = default,
            System.Action callback = default)
        {
            var option = new Option()
            {
                data = data,
                name = name,
                description = description,
                sprite = sprite,
                callback = callback
            };
            // For ability data the description is formatted against the first ability in the
            // wrapper, so its abilities list must not be empty.
            if(data is UIAbilityShopPanel.AbilityDisplayData)
            {
                var abilityDisplayData = data as UIAbilityShopPanel.AbilityDisplayData;
                option.description.ApplyCustomFormatting(abilityDisplayData.abilityWrapper.abilities[0]);
            }
            else if(data is AbilityWrapper)
            {
                var ability = data as AbilityWrapper;
                option.description.ApplyCustomFormatting(ability.abilities[0]);
            }
            return option;
        }

        /// <summary>
        /// Builds both texts from localisation keys, -1 when none is given.
        /// </summary>
        public static Option Create(
           object data,
           int nameKey = -1,
           int descriptionKey = -1,
           Sprite sprite = default,
           System.Action callback = default)
        {
            return Create(
                data, 
                new DisplayString(nameKey), 
                new DisplayString(descriptionKey), 
                sprite, 
                callback);
        }
    }

    /// <summary>
    /// Data of picked options in pick order, without duplicates; it is created in OnLMAwake and is
    /// null before then.
    /// </summary>
    public List<object> LastSelection { get; protected set; }
    public List<Option> Options { get { return options; } }

    protected List<Option> options = new List<Option>(10);

    private Routine selectionRoutine = new Routine(false);

    public override void OnLMAwake()
    {
        LastSelection = new List<object>();
        base.OnLMAwake();
    }

    /// <summary>
    /// Looks only at the first recorded selection and succeeds only when its runtime type is
    /// exactly T, so a subclass or interface type does not match.
    /// </summary>
    public virtual bool TryGetLastSelection<T>(out T lastSingleSelection)
    {
        if(LastSelection.Count > 0 && LastSelection[0].GetType() == typeof(T))
        {
            lastSingleSelection = (T)LastSelection[0];
            return true;
        }
        else
        {
            lastSingleSelection = default;
            return false;
        }
    }

    public virtual void Clear()
    {
        options.Clear();
    }

    public virtual void AddOption(Option newOption)
    {
        // Null data is logged but still added.
        if(newOption.data == null) { Debug.LogError($"Tried to setup an option that was null"); }
        options.Add(newOption);
    }

    public virtual WaitWhile WaitForSelection()
    {
        LastSelection.Clear();
        if (options.Count == 0) { return Routine.WaitNone; }
        return selectionRoutine.Start(SelectionRoutine());
    }

    protected virtual void AddToLastSelection(Option option)
    {
        if (!LastSelection.Contains(option.data))
        {
            LastSelection.Add(option.data);
        }
    }

    /// <summary>
    /// Polls once per frame until a selection arrives.
    /// </summary>
    protected virtual IEnumerator SelectionRoutine()
    {
        while (LastSelection.Count == 0)
        {
            yield return null;
        }
    }
}
