using System;
using UnityEngine;

/// <summary>
/// Inspector hint: shows (or with hideInInspector, hides) a field only while the named bool field
/// is true, or false when Inverse is set. Only an editor drawer reads it; it changes nothing at
/// run time.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
public class ConditionalHideAttribute : PropertyAttribute
{
    public string ConditionalSourceField;
    public bool HideInInspector;
    public bool ShouldEnable;
    public bool Inverse;

    public ConditionalHideAttribute(string conditionalSourceField, bool hideInInspector = false, bool shouldEnable = false)
    {
        ConditionalSourceField = conditionalSourceField;
        HideInInspector = hideInInspector;
        ShouldEnable = shouldEnable;
    }
}
