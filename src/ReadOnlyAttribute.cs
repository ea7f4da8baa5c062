using UnityEngine;

/// <summary>
/// Inspector attribute: shows a serialized field without letting it be edited.
/// </summary>
public class ReadOnlyAttribute : PropertyAttribute
{
}
