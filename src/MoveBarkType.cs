using UnityEngine;

/// <summary>
/// Move barks
/// </summary>
public enum MoveBarkType
{
    Invalid = -1, // not a bark of this kind (BarkData.Bark)
    /// <summary>
    /// Values skip 2 and 4; MAX follows Cover_Exp_1HP and is 8.
    /// </summary>
    None = 0,
    Move_Start = 1,
    Cover_Sturdy = 3,
    Cover_Des_1HP = 5,
    Cover_Exp_2HP = 6,
    Cover_Exp_1HP = 7,
    MAX
}
