/*
 * Collects, in memory, timestamped mission rewards and per-team counts of how often each grid cell
 * was logged in the current mission. The heat map fields choose which logs to show and which
 * colours to use for each team or for both. LogTeamCoord passes the previous mission's counts to
 * WriteCoordLog when the mission changes, and both write methods are called on application quit.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using Random = UnityEngine.Random;

public class MissionLogger : MonoBehaviour
{
    private const string LOG_FOLDER_CHANCE = "Logs/Mission/";
    private const string HEAT_MAP_FOLDER_PATH = "Logs/Mission/HeatMaps/";

    public static MissionLogger Inst { get; private set; }
    string logFilePath = "";

    List<rewardLog> loggedRewards = new List<rewardLog>();

    private struct rewardLog
    {
        public string timeStamp;
        public MissionReward reward;
    }

    [Serializable]
    public struct teamCoordLog
    {
        public Team team;
        public CoordLog coord;
        public int count;
    }

    private List<teamCoordLog> loggedCoords = new List<teamCoordLog>();

    private string currentMission = "";

	[Header("Heat Map")]
	public MissionData mission;
    public ShowHeatMap heatMapDisplay = ShowHeatMap.None;
    /// <summary>
    /// Choose how the levels should be represented in the heat map
    /// </summary>
    public HeatMapDisplayType heatMapStyle = HeatMapDisplayType.BothSameCol;

    public enum ShowHeatMap
    {
        None,
        ShowLatest,
        ShowAll,
        MAX
    }

    public enum HeatMapDisplayType
    {
        AutobotOnly,
        DecepticonOnly,
        BothDiffCol,
        BothSameCol
    }

    public Color autobotCol;
    public Color decepticonCol;
    public Color sharedCol;
    private List<teamCoordLog> heatMapCoords = new List<teamCoordLog>();

    public void LogReward(MissionReward reward)
    {
        rewardLog log = new rewardLog();
        // Time of day and date, such as 03:15:42 followed by day/month/year.
        log.timeStamp = DateTime.Now.ToString("hh:mm:ss dd/MM/yyyy");
        log.reward = reward;

        loggedRewards.Add(log);
    }

    public void LogTeamCoord(Team team, Vector3Int coord)
    {
        string missionName = LM.Inst.Mission.name;
        // When the mission changes, the old counts are handed to WriteCoordLog and cleared. On the
        // first call the list is empty, so only the name is recorded.
        if (currentMission != missionName)
        {
            if(loggedCoords.Count > 0)
            {
                WriteCoordLog();
                loggedCoords.Clear();
            }
            currentMission = missionName;
        }

        for (int i = 0; i < loggedCoords.Count; i++)
        {
            // teamCoordLog is a struct, so the copy is changed and stored back; without that write
            // the new count would be lost.
            var cLog = loggedCoords[i];
            // A cell is matched by team and by Vector3Int equality, so each team and cell pair has
            // one entry.
            if (cLog.team == team && cLog.coord.ToVector3Int() == coord)
            {
                cLog.count++;
                loggedCoords[i] = cLog;
                return;
            }
        }

        teamCoordLog newLog = new teamCoordLog();
        newLog.team = team;
        newLog.coord = new CoordLog(coord);
        newLog.count = 1;
        loggedCoords.Add(newLog);
    }

    void OnApplicationQuit()
    {
        WriteRewardLog();
        WriteCoordLog();
    }

    void WriteCoordLog()
    {
    }

    void WriteRewardLog()
    {
    }

    public void OnLMAwake()
    {
        Inst = this;
    }

    public void LoadHeatMap()
    {
    }
}
