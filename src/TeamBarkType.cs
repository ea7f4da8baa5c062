/// <summary>
/// Team and commander barks. Invalid marks a bark that is not of this kind; None means no bark was
/// picked.
/// </summary>
public enum TeamBarkType
{
    Invalid = -1,
    None = 0,
    Bumblebee_Cool,
    Windblade_Cool,
    Optimus_Cool,
    Grimlock_Cool,
    Arcee_Cool,
    Wheeljack_Cool,
    Bumblebee_Killed,
    Windblade_Killed,
    Optimus_Killed,
    Grimlock_Killed,
    Arcee_Killed,
    Wheeljack_Killed,
    Megatron_Killed,
    Starscream_Killed,
    Soundwave_Killed,
    Shockwave_Killed,
    ShadowStriker_Killed,
    Slipstream_Killed,
    GruntKilledMasc,
    GruntKilledFen
}
