/*
 * Records each action as an ActionDataLog in a queue and rewrites the whole JSON log file after
 * every entry, so the file always holds the session up to the latest action. It also keeps
 * per-level tables that map unique IDs to live Actors and Abilities, which LogPlayer uses to
 * resolve caster IDs during replay. A history of ID registrations is kept as well. OnLMAwake sets
 * Inst and creates the session file. OnLevelStart clears the tables, after which
 * LogInitialGameState and LogAction add data and save. loggingEnabled blocks logging and saving,
 * but the ID tables are maintained either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static ActionStep;

public class InputLogger : MonoBehaviour
{
    public const string LOGS_FOLDER = "Logs/";
    public const string BUGS_LOGS_FOLDER = "Logs/Bugs/";
    public const string AUTOPLAY_LOGS_FOLDER = "Logs/AutoplayLogs/";
    public const string AUTOPLAYERROR_LOGS_FOLDER = "Logs/AutoplayErrors/";

    public bool loggingEnabled = true;
    /// <summary>
    /// Upper bound on the files kept in the autoplay log folder, counting the newly created session
    /// file.
    /// </summary>
    private int maxLogFiles = 100;

    private DataLog logData = new DataLog();
    private Queue<ActionDataLog> dataLogQueue = new Queue<ActionDataLog>();

    private Dictionary<ulong, Actor> actorIdDict = new Dictionary<ulong, Actor>();
    private Dictionary<ulong, Ability> abilityIdDict = new Dictionary<ulong, Ability>();

    private List<IDHistoryLog> idHistory = new List<IDHistoryLog>();

    public static InputLogger Inst { get; private set; }

    //accessbile for debugging
    public Dictionary<ulong, Actor> _ActorIdDict { get { return actorIdDict; } }
    public Dictionary<ulong, Ability> _AbilityIdDict { get { return abilityIdDict; } }
    public List<IDHistoryLog> _idHistory { get { return idHistory; } }

    string logFilePath = "";
    string timeStamp = "";

    public bool IdIntegrityLost { get; private set; }

    public void OnLMAwake()
    {
        Inst = this;

        if (!loggingEnabled) return;

        // The file is named from the current time, such as log_yyyyMMdd_hhmmss.json, so each awake
        // writes a separate file.
        timeStamp = DateTime.Now.ToString("yyyyMMdd_hhmmss");
        string filename = "log_" + timeStamp + ".json";

        CheckLogFoldersExist();

        logFilePath = AUTOPLAY_LOGS_FOLDER + filename;
        if (!File.Exists(logFilePath))
        {
            // File.Create returns an open stream, which is disposed at once so later WriteAllText
            // calls can open the file.
            File.Create(logFilePath).Dispose();
        }

        //empty the folder of old files, culling to 100 files
        List<FileInfo> filesInfo = new DirectoryInfo(AUTOPLAY_LOGS_FOLDER).GetFiles().OrderBy(f => f.CreationTime).ToList();
        // Files are sorted by creation time and deleted oldest first; for example, 102 files leads
        // to the two oldest being removed.
        while (filesInfo.Count > maxLogFiles)
        {
            FileInfo first = filesInfo[0];
            filesInfo.Remove(first);
            first.Delete();
        }
    }

    public void CheckLogFoldersExist()
    {
        if (!Directory.Exists(LOGS_FOLDER))
        {
            Directory.CreateDirectory(LOGS_FOLDER);
        }

        if (!Directory.Exists(BUGS_LOGS_FOLDER))
        {
            Directory.CreateDirectory(BUGS_LOGS_FOLDER);
        }

        if (!Directory.Exists(AUTOPLAY_LOGS_FOLDER))
        {
            Directory.CreateDirectory(AUTOPLAY_LOGS_FOLDER);
        }

        if (!Directory.Exists(AUTOPLAYERROR_LOGS_FOLDER))
        {
            Directory.CreateDirectory(AUTOPLAYERROR_LOGS_FOLDER);
        }
    }

    /// <summary>
    /// Clears the ID tables and history together with the ID reset, so entries from the previous
    /// level do not remain keyed by their IDs.
    /// </summary>
    public void OnLevelStart()
    {
        abilityIdDict.Clear();
        actorIdDict.Clear();
        idHistory.Clear();
        ID.ResetIDs();
    }

    public void LogAction(ActionData action)
    {
        if (!loggingEnabled) return;

        ActionDataLog actionLog = new ActionDataLog();

        actionLog.actionDataID = action.ID.UniqueId;

        actionLog.logString = action.LogString;

        actionLog.sourceCoord = new CoordLog(action.sourceCoord);
        actionLog.targetCoord = new CoordLog(action.targetCoord);

        // A missing caster is cast from -1L to ulong, giving the same ulong.MaxValue marker that
        // the step logs use.
        actionLog.casterID = (ulong) (action.TryGetCaster(out Actor caster) ? (long)caster.ID.UniqueId : -1L);

        actionLog.steps = new ActionStepLog[action.steps.Count];

        for (int i = 0; i < action.steps.Count; i++)
        {
            ActionStepLog stepLog = new ActionStepLog(action.steps[i]);

            actionLog.steps[i] = stepLog;
        }

        // count serves as the array index while walking the dictionary. Only each target's weight
        // is kept; replay rebuilds every entry with false as the second value.
        int count = 0;
        actionLog.areaOfEffect = new CoordWeightPair[action.areaOfEffect.Count];
        foreach(var area in action.areaOfEffect)
        {

            actionLog.areaOfEffect[count] = new CoordWeightPair();
            actionLog.areaOfEffect[count].coord = new CoordLog(area.Key);
            actionLog.areaOfEffect[count].weight = area.Value.weight;

            count++;
        }

        // The queue is only appended to and read here, so every save writes all actions logged
        // since awake.
        dataLogQueue.Enqueue(actionLog);

        SaveLog();
    }

    public void LogInitialGameState()
    {
        if (!loggingEnabled) return;

        logData.missionDataName = LM.Inst.Mission.name;
        SaveLog();
    }

    /// <summary>
    /// Overwrites the session file with the full log and returns the JSON text, or "" when logging
    /// is off.
    /// </summary>
    public string SaveLog()
    {
        if (!loggingEnabled) return "";

        logData.timeStamp = timeStamp;
        logData.dataLogs = dataLogQueue.ToArray();
        logData.idHistoryLogs = idHistory.ToArray();

        string jsonString = JsonUtility.ToJson(logData);
        File.WriteAllText(logFilePath, jsonString);

        return jsonString;
    }

    /// <summary>
    /// Writes the same data to a new file in the bug folder. The local timestamp shadows the field
    /// and is stored into the shared logData until the next SaveLog restores the session one.
    /// </summary>
    public string SaveErrorLog()
    {
        if (!loggingEnabled) return "";

        string timeStamp = DateTime.Now.ToString("yyyyMMdd_hhmmss");

        string filepath = BUGS_LOGS_FOLDER + "BUG_" + timeStamp + "_log.json";

        logData.timeStamp = timeStamp;
        logData.dataLogs = dataLogQueue.ToArray();
        logData.idHistoryLogs = idHistory.ToArray();

        string jsonString = JsonUtility.ToJson(logData);

        if (!File.Exists(filepath))
        {
            File.Create(filepath).Dispose();
        }
        File.WriteAllText(filepath, jsonString);

        return jsonString;
    }

    public void AddIdToHistory(ID id, string source, string description)
    {
        if (!loggingEnabled) return;

        // A duplicate ID logs an error and keeps the first entry, so the history holds each ID at
        // most once.
        foreach(IDHistoryLog copy in idHistory)
        {
            if(copy.id == id.UniqueId)
            {
                Debug.LogError(string.Format("Tried to add ID {0} from [{1}] but ID already exists ({2})", id.UniqueId, source, description));
                return;
            }
        }

        IDHistoryLog entry = new IDHistoryLog();
        entry.id = id.UniqueId;
        entry.source = source;
        entry.description = description;

        idHistory.Add(entry);
    }

    /// <summary>
    /// Returns false for any ID not registered this level, including the ulong.MaxValue marker
    /// unless it was registered.
    /// </summary>
    public bool TryGetActorFromID(ulong id, out Actor actor)
    {
        return actorIdDict.TryGetValue(id, out actor);
    }

    public void AddAbilityToIdDictionary(Ability ability)
    {
        // Abilities that are already registered are skipped without any message.
        if (!abilityIdDict.ContainsKey(ability.ID.UniqueId))
        {
            abilityIdDict.Add(ability.ID.UniqueId, ability);
        }
    }

    public void AddActorToIdDictionary(Actor actor)
    {
        if (actorIdDict.ContainsKey(actor.ID.UniqueId))
        {
            // After this error Dictionary.Add still runs and throws ArgumentException for the
            // existing key.
            Debug.LogError("Tried to track Actor " + actor.name + " multiple times", actor.gameObject);
        }
        actorIdDict.Add(actor.ID.UniqueId, actor);
    }

    public void RemoveActorFromIdDictionary(Actor actor)
    {
        // An actor that is not registered is ignored.
        if (actorIdDict.ContainsKey(actor.ID.UniqueId))
        {
            actorIdDict.Remove(actor.ID.UniqueId);
        }
    }

    public void RemoveAbilityFromIdDictionary(Ability ability)
    {
        if (abilityIdDict.ContainsKey(ability.ID.UniqueId))
        {
            abilityIdDict.Remove(ability.ID.UniqueId);
        }
    }
}
