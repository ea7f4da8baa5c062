/*
 * Names event parameters by fixed integer values that are neither sequential nor ordered, so each
 * member's value matters on its own and must be kept when editing.
 */
using UnityEngine;

public enum EventParameter
{
    /// <summary>
    /// None is -1 rather than 0, set apart from every other value listed.
    /// </summary>
    None = -1,
    CutScenes = 96115323,
    Autobots = 1167093877,
    Decepticons = 110658643,
    ThreatLevel = -1030811072,
    TransformOut = 1445373282,
    PlayRate = 19864662,
    Surface = 1167744745,
    WarningLayer = -234347687,
    EliminationDecepticon = -1271216193,
    EliminationAutobot = -1230631347,
    BespokeCutScenes = -441781582,
    BCSStings = 2071001956,
    TurbineThrashDisk = -1193885246,
    Situation = 1970719598,
    EliminationStingBoss = -1169547075,
    MatrixOfLeadershipBarriers = -1075123679,
    SlowTime = -849599206,
    PausedGame = -1240423582,
    FastForwardEnd = 297990582,
}
