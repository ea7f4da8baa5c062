using System;
using UnityEngine;

/// <summary>
/// Use to create a drop down selection for what types are visible to the inspector
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class TypeSelectionAttribute : PropertyAttribute
{
    /// <summary>
    /// The base type whose subtypes the inspector drop-down should list.
    /// </summary>
    public Type typeToSelect { get; private set; }

    public TypeSelectionAttribute(Type type)
    {
        typeToSelect = type;
    }
}
