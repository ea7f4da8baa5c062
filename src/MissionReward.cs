public enum MissionReward
{
    /// <summary>
    /// Rewards are stored by implicit value, so new rewards go before MAX.
    /// </summary>
    General_FifthKill = 0,
    General_ImpactKill,
    General_MultiShove,
    General_DoubleKill,
    General_MultiKill,
    General_PlayerUnitNoDamage,
    General_NoPlayerUnitDeaths,
    CTF_FlagCaptured,
    CTF_FlagLost,
    CTF_PlayerUnitDeath,
    CTF_WinNoFlagLost,

    /// <summary>
    /// Cube held by player unit with this reward at the end of round
    /// </summary>
    Cube_PlayerHoldingEndRound,
    Cube_PlayerHoldingEndSet,

    /// <summary>
    /// Kept as a placeholder so that later rewards keep their values.
    /// </summary>
    DEPRECATED1,
    Ore_ZoneCaptured,
    Ore_AllZonesCaptured,
    Ore_PlayerUnitDeath,
    Grudge_BossKill,
    Grudge_RoundEnd,
    Horde_StartMilestoneWave,
    Timed_Kill,
    CubeComputerCarryingEndRound,
    CubeComputerCarryingEndSet,
    MAX
};
