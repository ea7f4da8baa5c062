using UnityEngine;
using System;

/// <summary>
/// Field marker that ties an ability to a named GOAP action and the range type it uses.
/// </summary>
[AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
public sealed class GOAPAbilityAttribute : PropertyAttribute
{
    readonly string actionName;
    readonly AIM.RangeType rangeType;
    readonly bool useCustomValidCheck;

    public string ActionName
    {
        get { return actionName; }
    }

    public AIM.RangeType RangeType
    {
        get { return rangeType; }
    }

    public bool UseCustomValidCheck
    {
        get { return useCustomValidCheck; }
    }

    public GOAPAbilityAttribute(string _actionName, AIM.RangeType _rangeType, bool _customValid = false)
    {
        actionName = _actionName;
        rangeType = _rangeType;
        useCustomValidCheck = _customValid;
    }
}

/// <summary>
/// Apply to methods in a class that inherits from GOAP. This allows for branching paths through C# code based on the string provided in the attribute rather than matching method names. They may also be optionally bool-marked in the GOAPAction() constructor as noted below.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Delegate, Inherited = false, AllowMultiple = true)]

public sealed class GOAPActionAttribute : PropertyAttribute
{
	readonly string editorName;
	readonly bool isValidFunc;
	readonly bool isStateAction;
	readonly bool isAbilityValidFunc;
	readonly bool isCostFunc;
    readonly bool isOverrideTargetFunc;

	public string EditorName
	{
		get { return editorName; }
	}

	public bool IsValidFunc
	{
		get { return isValidFunc; }
	}

	public bool IsStateAction
	{
		get { return isStateAction; }
	}

	public bool IsAbilityValidFunc
	{
		get { return isAbilityValidFunc; }
	}

	public bool IsCostFunc
	{
		get { return isCostFunc; }
    }

    public bool IsOverrideTargetFunc
    {
        get { return isOverrideTargetFunc; }
    }

    /// <summary>
    /// At most one of the bool params may be set; marking a method as more than one kind of func throws.
    /// 
    /// By default the marked method returns the ActionData performed in game for the action named by editorName.
    ///
    ///  1) setAsValidFunc — the method returns whether the action can currently be performed.
    ///
    ///  2) setAsStateAction — the method applies the action's effect to the state once it has been chosen.
    ///
    ///  3) setAsAbilityValidFunc — the method returns whether the action's ability is valid for an owner and a target.
    ///
    ///  4) setAsCostMod — the method modifies the action's cost.
    ///
    ///  5) setAsTargetOverride — the method overrides the action's target.
    /// </summary>
    public GOAPActionAttribute(string editorName, bool setAsValidFunc = false, bool setAsStateAction = false, bool setAsAbilityValidFunc = false, bool setAsCostMod = false, bool setAsTargetOverride = false)
	{
		// Counts the set flags; two or more throws while the attribute is built, so one method
		// cannot act as two kinds of func.
		if (((setAsValidFunc ? 1 : 0) + (setAsStateAction ? 1 : 0) + (setAsAbilityValidFunc ? 1 : 0) + (setAsCostMod ? 1 : 0) + (setAsTargetOverride ? 1 : 0)) > 1)
		{
			throw new Exception("ERROR: Method with editorName " + editorName + " cannot be marked as multiple funcs");
		}

		this.editorName = editorName;
		this.isValidFunc = setAsValidFunc;
		this.isStateAction = setAsStateAction;
		this.isAbilityValidFunc = setAsAbilityValidFunc;
		this.isCostFunc = setAsCostMod;
        this.isOverrideTargetFunc = setAsTargetOverride;
    }
}
