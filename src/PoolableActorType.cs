/// <summary>
/// One member per poolable actor prefab: the prefab name without its two-character prefix, with
/// spaces turned into underscores ("P_Big One" is Big_One; PoolableActorPrefab.GetTypeFromName).
/// CommonActor maps each member to the BaseActorType its name starts with. None (-1) is "no
/// actor"; no member is 0, so an unset field is no actor either.
/// </summary>
public enum PoolableActorType
{
    None = -1,
    Bumblebee = 1,
    Windblade,
    OptimusPrime,
    Grimlock,
    Arcee,
    Wheeljack,
    Megatron1,
    Cube_Easy,
    CoverSmall_HotDogStand,
    Dust,
    FlagAutobot,
    TimeMissile,
    EnergonStormDirector,
    /// <summary>
    /// Dialogue role placeholders (Util.TryCastToDialogueRole).
    /// </summary>
    Role1,
    Role2,
    Role3,
    Team1A,
    Team1B,
    Team1C,
    Team2A,
    Team2B,
    Team2C,
    /// <summary>
    /// Multiplayer team members (Util.IsMultiplayerTeamMember).
    /// </summary>
    MultiplayerMember1A,
    MultiplayerMember1B,
    MultiplayerMember2A,
    MultiplayerMember2B,
    MultiplayerMember3A,
    MultiplayerMember3B
}
