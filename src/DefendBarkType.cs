using UnityEngine;

/// <summary>
/// Barks atacker says when the unit attacks defender
/// </summary>
public enum DefendBarkType
{
    Invalid = -1, // not a bark of this kind (BarkData.Bark)
    /// <summary>
    /// Hit through Exploded take the implicit values 1 to 8, so 9 is unused before the explicit
    /// block at 10.
    /// </summary>
    None = 0,
    Hit,
    Hit_Minor,
    Hit_Major,
    Killed,
    Killed_Last,
    Flanked,
    Shoved,
    Exploded,
    /// <summary>
    /// Pinned at 10, so Cover_Hit1HP_Exp is 11, Cover_Destroyed is 12 and MAX is 13.
    /// </summary>
    Cover_Hit1HP = 10,
    Cover_Hit1HP_Exp,
    Cover_Destroyed,
    MAX
}
