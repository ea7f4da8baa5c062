using UnityEngine;

/// <summary>
/// Flags for which Bark Types to play.
/// </summary>
public enum DialogueRole
{
    /// <summary>
    /// Values are powers of two so roles can be combined bitwise, though the enum has no Flags
    /// attribute.
    /// </summary>
    Role1 = 1,
    Role2 = 2,
    Role3 = 4,
}
