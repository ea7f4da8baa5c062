using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An actor's abilities, one list set per State. Each state holds its own instances, made from the
/// ability assets, so simulating an action in Calc leaves the Active abilities untouched;
/// ResetCalcState makes Calc a copy of Active again.
/// <para>allAbilities holds them all. activeGlobalAbilities holds the ones that react to every
/// actor's steps: global abilities from the start, others once added to the global list.
/// nonGlobalAbilities holds the rest, so no ability is asked twice about one step.
/// attackAbilities and ultimateAbilities pick out the attacks and the ultimates.</para>
/// </summary>
public class ActorAbilityData
{
    public StateWrapper<List<Ability>> allAbilities = CreateLists();
    public StateWrapper<List<Ability>> nonGlobalAbilities = CreateLists();
    public StateWrapper<List<Ability>> activeGlobalAbilities = CreateLists();
    public StateWrapper<List<Ability>> attackAbilities = CreateLists();
    public StateWrapper<List<Ability>> ultimateAbilities = CreateLists();

    private readonly Actor owner;

    /// <summary>
    /// The asset each instance was made from, so an asset is added once however often the owner
    /// rejoins the grid, and so new instances are always made from an asset that was never
    /// initialised.
    /// </summary>
    private readonly Dictionary<Ability, Ability> sourceOf = new Dictionary<Ability, Ability>();
    private readonly List<Ability> spareCalcAbilities = new List<Ability>();

    /// <summary>
    /// A new actor holds its own abilities from the start, as Actor.ResetToPrefab keeps them for a
    /// reused one, so the abilities its link adds on the grid come after them either way.
    /// </summary>
    public ActorAbilityData(Actor owner)
    {
        this.owner = owner;
        foreach (Ability ability in owner._DefaultAbilities)
        {
            TryAddAbility(State.Active, ability);
        }
    }

    private static StateWrapper<List<Ability>> CreateLists()
    {
        StateWrapper<List<Ability>> lists = new StateWrapper<List<Ability>>();
        for (State state = 0; state < State.Null; state++)
        {
            lists[state] = new List<Ability>();
        }

        return lists;
    }

    /// <summary>
    /// Adds an instance of the ability. Refused when this state already holds an instance of the
    /// same asset, or, unless canDuplicate, any ability with the same identifier.
    /// </summary>
    public bool TryAddAbility(State state, Ability ability, bool canDuplicate = false)
    {
        if (ability == null)
        {
            return false;
        }

        Ability source = GetSource(ability);
        foreach (Ability existing in allAbilities[state])
        {
            if (GetSource(existing) == source || (!canDuplicate && existing.AbilityIdentifier == ability.AbilityIdentifier))
            {
                return false;
            }
        }

        Ability instance = CreateInstance(source);
        allAbilities[state].Add(instance);
        if (instance.IsGlobalAbility)
        {
            AddToGlobal(state, instance);
        }

        RefreshLists(state);

        // Added effects (auras, injected actions) belong to the live game only.
        if (state == State.Active)
        {
            instance.OnAbilityAdded();
        }

        return true;
    }

    /// <summary>
    /// Removes the first ability with the identifier.
    /// </summary>
    public bool TryRemoveAbility(State state, int abilityIdentifier)
    {
        List<Ability> abilities = allAbilities[state];
        for (int i = 0; i < abilities.Count; i++)
        {
            if (abilities[i].AbilityIdentifier == abilityIdentifier)
            {
                RemoveAbilityAtIndex(state, i);
                return true;
            }
        }

        return false;
    }

    public void RemoveAbilityAtIndex(State state, int index)
    {
        Ability ability = allAbilities[state][index];
        allAbilities[state].RemoveAt(index);
        RemoveFromGlobal(state, ability);
        RefreshLists(state);

        if (state == State.Active)
        {
            ability.OnAbilityRemoved();
        }
    }

    /// <summary>
    /// Puts the owner's instance of the ability (the same object, else the same identifier) on
    /// the global list. False when the owner has no such ability or it is already there.
    /// </summary>
    public bool TryAddAbilityToGlobalList(State state, Ability ability)
    {
        Ability instance = FindInstance(allAbilities[state], ability);
        if (instance == null || activeGlobalAbilities[state].Contains(instance))
        {
            return false;
        }

        AddToGlobal(state, instance);
        RefreshLists(state);
        return true;
    }

    public bool TryRemoveAbilityFromGlobalList(State state, Ability ability)
    {
        Ability instance = FindInstance(activeGlobalAbilities[state], ability);
        if (instance == null)
        {
            return false;
        }

        RemoveFromGlobal(state, instance);
        RefreshLists(state);
        instance.OnRemovedFromGlobal();
        return true;
    }

    public void ChangeAbilityEnabledState(State state, int abilityIdentifier, bool enabled)
    {
        foreach (Ability ability in allAbilities[state])
        {
            if (ability.AbilityIdentifier == abilityIdentifier)
            {
                ability.IsUsable = enabled;
            }
        }
    }

    /// <summary>
    /// Sorts the abilities into the lists again; with clearDebuffs, debuffs are removed first.
    /// </summary>
    public void RefreshAbilityData(State state, bool clearDebuffs)
    {
        if (clearDebuffs)
        {
            for (int i = allAbilities[state].Count - 1; i >= 0; i--)
            {
                if (allAbilities[state][i].IsDebuff)
                {
                    RemoveAbilityAtIndex(state, i);
                }
            }
        }

        RefreshLists(state);
    }

    /// <summary>
    /// Makes the Calc lists a copy of the Active ones: each Active ability gets a Calc instance
    /// (reused where one of the same kind is left over) carrying its copied data.
    /// </summary>
    public void ResetCalcState()
    {
        List<Ability> active = allAbilities[State.Active];
        List<Ability> calc = allAbilities[State.Calc];
        List<Ability> calcGlobal = activeGlobalAbilities[State.Calc];

        spareCalcAbilities.Clear();
        spareCalcAbilities.AddRange(calc);
        calc.Clear();

        foreach (Ability ability in active)
        {
            Ability copy = TakeSpare(ability);
            if (copy == null)
            {
                copy = CreateInstance(GetSource(ability));
            }

            copy.CopyAbility(ability);
            copy.IsUsable = ability.IsUsable;
            calc.Add(copy);
        }

        for (int i = calcGlobal.Count - 1; i >= 0; i--)
        {
            int activeIndex = calc.IndexOf(calcGlobal[i]);
            if (activeIndex < 0 || !activeGlobalAbilities[State.Active].Contains(active[activeIndex]))
            {
                RemoveFromGlobal(State.Calc, calcGlobal[i]);
            }
        }

        for (int i = 0; i < active.Count; i++)
        {
            if (activeGlobalAbilities[State.Active].Contains(active[i]) && !calcGlobal.Contains(calc[i]))
            {
                AddToGlobal(State.Calc, calc[i]);
            }
        }

        foreach (Ability spare in spareCalcAbilities)
        {
            sourceOf.Remove(spare);
        }

        spareCalcAbilities.Clear();
        RefreshLists(State.Calc);
    }

    /// <summary>
    /// Empties every list; the instances are dropped.
    /// </summary>
    public void Cleanup()
    {
        for (State state = 0; state < State.Null; state++)
        {
            allAbilities[state].Clear();
            activeGlobalAbilities[state].Clear();
            RefreshLists(state);
        }

        sourceOf.Clear();
        spareCalcAbilities.Clear();
    }

    /// <summary>
    /// Shows the names of the owner's lasting effects (abilities that go on the text stack) over
    /// its head.
    /// </summary>
    public void ShowAllOnTextStack()
    {
        if (!owner.TryGetOverheadUI(out UIActorOverheadPanel overhead) || overhead.TextStack == null)
        {
            return;
        }

        foreach (Ability ability in allAbilities[State.Active])
        {
            if (ability.ShowOnTextStack)
            {
                overhead.TextStack.ShowOverheadText(ability.displayName);
            }
        }
    }

    /// <summary>
    /// True when the attacks are laid out by display type: every attack is the class attack or a
    /// tiered attack, with at most one class attack, three tiered attacks and two ultimates.
    /// </summary>
    public bool HasUpTo_1Class_3Tiered_2UltAbilities()
    {
        int classCount = 0;
        int tieredCount = 0;
        foreach (Ability ability in attackAbilities[State.Active])
        {
            switch (ability.displayType)
            {
                case AbilityDisplayType.ClassAttack:
                    classCount++;
                    break;
                case AbilityDisplayType.TieredAttack:
                    tieredCount++;
                    break;
                default:
                    return false;
            }
        }

        return tieredCount > 0 && classCount <= 1 && tieredCount <= 3 && ultimateAbilities[State.Active].Count <= 2;
    }

    private Ability GetSource(Ability ability)
    {
        return sourceOf.TryGetValue(ability, out Ability source) ? source : ability;
    }

    private Ability CreateInstance(Ability source)
    {
        Ability instance = Object.Instantiate(source);
        sourceOf[instance] = source;
        instance.Initialize(owner);
        return instance;
    }

    private Ability TakeSpare(Ability activeAbility)
    {
        for (int i = 0; i < spareCalcAbilities.Count; i++)
        {
            Ability spare = spareCalcAbilities[i];
            if (spare != activeAbility && spare.GetType() == activeAbility.GetType() && GetSource(spare) == GetSource(activeAbility))
            {
                spareCalcAbilities.RemoveAt(i);
                return spare;
            }
        }

        return null;
    }

    private static Ability FindInstance(List<Ability> abilities, Ability ability)
    {
        if (ability == null)
        {
            return null;
        }

        foreach (Ability candidate in abilities)
        {
            if (candidate == ability)
            {
                return candidate;
            }
        }

        foreach (Ability candidate in abilities)
        {
            if (candidate.AbilityIdentifier == ability.AbilityIdentifier)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Global abilities that change which coordinates block are also registered with GM.
    /// </summary>
    private void AddToGlobal(State state, Ability ability)
    {
        activeGlobalAbilities[state].Add(ability);
        if (ability.OverridesIsBlockingCoord)
        {
            GM.Inst.RegisterBlockingCoordGlobalAbility(state, ability);
        }
    }

    private void RemoveFromGlobal(State state, Ability ability)
    {
        if (activeGlobalAbilities[state].Remove(ability) && ability.OverridesIsBlockingCoord)
        {
            GM.Inst.DeregisterBlockingCoordGlobalAbility(state, ability);
        }
    }

    private void RefreshLists(State state)
    {
        nonGlobalAbilities[state].Clear();
        attackAbilities[state].Clear();
        ultimateAbilities[state].Clear();

        foreach (Ability ability in allAbilities[state])
        {
            if (!activeGlobalAbilities[state].Contains(ability))
            {
                nonGlobalAbilities[state].Add(ability);
            }

            if (ability.IsAttack())
            {
                attackAbilities[state].Add(ability);
            }
            else if (ability.IsUltimate())
            {
                ultimateAbilities[state].Add(ability);
            }
        }
    }
}
