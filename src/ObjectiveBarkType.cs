/*
 * Objective bark kinds for a unit that is neither attacking nor defending. Only the first members
 * carry explicit values; every member after ATOB_Start = 4 takes one more than the member before
 * it, so MAX ends at 41. InspectorName gives each grouped member a slash-separated label for the
 * Unity Inspector, and the groups run in the order they are declared.
 */
using UnityEngine;

/// <summary>
/// Barks a objective unit says (not defending / attacking)
/// </summary>
public enum ObjectiveBarkType
{
    Invalid = -1, // not a bark of this kind (BarkData.Bark)
    None = 0,
    /// <summary>
    /// Explicit values 1 to 4 fix the first members; the rest count up from ATOB_Start.
    /// </summary>
    Combat_Start = 1,
    Mission_Failed = 2,
    Battle_Won = 3,

    /// <summary>
    /// Used in VictoryCondition_AToB for cutscene start
    /// </summary>
    [InspectorName("AToB/Start")]
    ATOB_Start = 4,
    /// <summary>
    /// Used in MissionPart for "Reach Final Target" part.
    /// </summary>
    [InspectorName("AToB/Mid")]
    ATOB_Mid,
    /// <summary>
    /// Used in MissionPart for "Reach Final Target" part.
    /// </summary>
    [InspectorName("AToB/Close")]
    ATOB_Close,
    /// <summary>
    /// ATOB_End takes value 7, one past ATOB_Close.
    /// </summary>
    [InspectorName("AToB/End")]
    ATOB_End,

    /// <summary>
    /// Protect members run from 8 to 11, following the AToB group without a gap.
    /// </summary>
    [InspectorName("Protect/Start")]
    Protect_Start,
    [InspectorName("Protect/Success")]
    Protect_Success,
    [InspectorName("Protect/Damaged")]
    Protect_Damaged,
    [InspectorName("Protect/Damaged_Crit")]
    Protect_Damaged_Critical,

    /// <summary>
    /// Survive members run from 12 to 15; Survive_OneTurnToGo sits apart, at 34, further down.
    /// </summary>
    [InspectorName("Survive/Start")]
    Survive_Start,
    [InspectorName("Survive/3T_Left")]
    Survive_3T_Left,
    [InspectorName("Survive/Last Turn")]
    Survive_Last_Turn,
    [InspectorName("Survive/Success")]
    Survive_Success,

    /// <summary>
    /// Capture members run from 16 to 19.
    /// </summary>
    [InspectorName("Capture/Start")]
    Capture_Start,
    [InspectorName("Capture/Captured")]
    Capture_Captured,
    [InspectorName("Capture/Missed")]
    Capture_Missed,
    [InspectorName("Capture/Enemy Near")]
    Capture_Enemy_Near,

    /// <summary>
    /// Cube members run from 20 to 33; Cube_Pass_Catch, at 27, sits between the two sides' pass-to
    /// entries.
    /// </summary>
    [InspectorName("Cube/Pass")]
    Cube_Pass_Generic,
    [InspectorName("Cube/Pass Autobot/Bumblebee")]
    Cube_Pass_To_Bumblebee,
    [InspectorName("Cube/Pass Autobot/Windblade")]
    Cube_Pass_To_Windblade,
    [InspectorName("Cube/Pass Autobot/Optimus")]
    Cube_Pass_To_Optimus,
    [InspectorName("Cube/Pass Autobot/Grimlock")]
    Cube_Pass_To_Grimlock,
    [InspectorName("Cube/Pass Autobot/Wheeljack")]
    Cube_Pass_To_Wheeljack,
    [InspectorName("Cube/Pass Autobot/Arcee")]
    Cube_Pass_To_Arcee,
    [InspectorName("Cube/Catch")]
    Cube_Pass_Catch,
    [InspectorName("Cube/Pass Decepticons/Megatron")]
    Cube_Pass_To_Megatron,
    [InspectorName("Cube/Pass Decepticons/Starscream")]
    Cube_Pass_To_Starscream,
    [InspectorName("Cube/Pass Decepticons/Shockwave")]
    Cube_Pass_To_Shockwave,
    [InspectorName("Cube/Pass Decepticons/Soundwave")]
    Cube_Pass_To_Soundwave,
    [InspectorName("Cube/Pass Decepticons/Slipstream")]
    Cube_Pass_To_Slipstream,
    [InspectorName("Cube/Pass Decepticons/ShadowStriker")]
    Cube_Pass_To_ShadowStriker,


    /// <summary>
    /// Members from here take 34 to 40 by position, outside the labelled groups; adding a member
    /// anywhere above shifts all of these and MAX.
    /// </summary>
    Survive_OneTurnToGo,
    Wipe_Start,
    Wipe_Success,
    AllyDefendTargetKilled,
    EnemyTakeCube,
    AllyTakeFlag,
    ForeignTakeFlag,
    /// <summary>
    /// MAX is 41, one past ForeignTakeFlag.
    /// </summary>
    MAX
}
