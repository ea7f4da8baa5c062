/*
 * Replays a loaded DataLog by rebuilding each ActionDataLog as a live ActionData and passing it to
 * GM.Inst.InjectAutoPlayAction. While enabled with a log and setup set, Update waits for the grid
 * to report active actors, then calls LinkDataToGame. That resets the index and starts a
 * five-frame countdown, after which Update disables itself and calls AutoPlay. The Autoplay
 * coroutine runs the actions in order, waiting until each is applied plus half a second.
 * Afterwards it moves to the next mission in the progression data that has a stored log, or quits
 * the application.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using NaughtyAttributes;
using UnityEngine;

/// <summary>
/// Used for speeding up debugging time by reproducing the same conditions for the end of the level.
/// Does not reproduce the state before the end of a level, use mission setup instead for that
/// </summary>
public class LogPlayer : MonoBehaviour
{
    public static LogPlayer Inst { get; private set; }

    private LogPlayerData playerData;

    public DataLog DataLog { get; private set; }
    [HideInInspector] public bool playingFromLog = false;
    
    private ActionDataLog[] actionDataLogs;
    private bool setup = false;
    
    /// <summary>
    /// -1 means no action has run yet, so NextStep's first call runs index 0.
    /// </summary>
    private int idx = -1;
    
    private float autoplayTimer;
    private Routine autoplayRoutine = new Routine(true);

    private ActionData autoplayData;

    private CommonProgressionData progressionData;

    public bool IsAutoplaying
    {
        get { return autoplayRoutine.IsRunning; }
    }

    private int framesToWait = 0;

    public void OnLMAwake()
    {
        Inst = this;
        playingFromLog = false;
    }

    public void OnLMInitialized()
    {
        
    }

    public void OnLevelStart()
    {
        playingFromLog = false;
        enabled = false;
    }

    private void Update()
    {
        // Turning the component off stops Update calls until something enables it again.
        if(DataLog == null || !setup)
        {
            enabled = false;
            return;
        }

        // Linking runs only when no countdown is active. Trace: on the first frame the link sets 5
        // and the block below lowers it to 4, then four more frames reach 0 and start AutoPlay.
        if (GM.Inst != null && GM.Inst.Grid != null && GM.Inst.Grid.GetActors(State.Active) != null && framesToWait == 0)
        {
            LinkDataToGame();
        }

        if(framesToWait > 0)
        {
            framesToWait--;
            if(framesToWait == 0)
            {
                // Disabling first keeps Update from linking again on the next frame, when
                // framesToWait would be 0 once more.
                enabled = false;
                AutoPlay();
            }
        }
    }

    public void InvalidateLog()
    {
        setup = false;
    }

    void LinkDataToGame()
    {
        framesToWait = 5;
        if (setup)
        {
            idx = -1;
        }
        else
        {
            Debug.LogError(playerData.name + " is Invalid!");
        }
    }

    void OnApplicationQuit()
    {
        if (playerData != null)
        {
            playerData.ClearLoadedLog();
        }
    }

    /// <summary>
    /// Builds the action in two passes. All steps are created and indexed by their logged ID first,
    /// because nextSteps can refer to steps that appear later in the list. A repeated step ID
    /// throws in Add, and an unknown next-step ID throws KeyNotFoundException.
    /// </summary>
    private ActionData CreateAndRunAction()
    {
        Dictionary<ulong, ActionStep> idToActionStepDict = new Dictionary<ulong, ActionStep>();
        ActionDataLog nextData = actionDataLogs[idx];

        ActionData action = new ActionData(nextData.sourceCoord.ToVector3Int(), nextData.targetCoord.ToVector3Int(),
            InputLogger.Inst.TryGetActorFromID(nextData.casterID, out Actor caster) ? caster : null);
        action.LogString = nextData.logString;
        action.steps = new List<ActionStep>();
        foreach (ActionStepLog stepData in nextData.steps)
        {
            _ = stepData.aanimId;
            ActionStep step = ActionStep.CreateFromSerializedData(stepData, action);
            idToActionStepDict.Add(stepData.actionStepID, step);
            action.steps.Add(step);
        }

        foreach (ActionStepLog stepData in nextData.steps)
        {
            ActionStep step = idToActionStepDict[stepData.actionStepID];

            step.nextSteps = new List<ActionStep>();
            foreach(ulong next in stepData.nextSteps)
            {
                step.nextSteps.Add(idToActionStepDict[next]);
            }
        }

        // Every cell gets false as its second CoordTargetInfo value, because the log stores only
        // the weight.
        action.areaOfEffect = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
        foreach (CoordWeightPair coord in nextData.areaOfEffect)
        {
            action.areaOfEffect.Add(coord.coord.ToVector3Int(), new CoordTargetInfo(coord.weight, false));
        }

        GM.Inst.InjectAutoPlayAction(action);

        return action;
    }

    [ButtonAttribute("Next")]
    public void NextStep()
    {
        if (!LogLoaded()) return;
        if (!setup) return;

        // Stepping past the last action wraps around; with 3 actions, index 2 goes back to 0.
        if (idx < (actionDataLogs.Length - 1))
        {
            idx++;
        }
        else
        {
            idx = 0;
        }
        CreateAndRunAction();
    }

    [ButtonAttribute("Autoplay")]
    public void AutoPlay()
    {
        if (!LogLoaded()) return;
        if(IsAutoplaying) return;
        if(!setup) return;

        autoplayData = null;

        // Autoplay always restarts from the first action, and a call made while it is already
        // running is ignored.
        idx = 0;
        autoplayRoutine.Start(Autoplay());
    }

    private IEnumerator Autoplay()
    {
        while (idx < actionDataLogs.Length)
        {
            autoplayData = CreateAndRunAction();
            // The index moves past the action before the wait, so while waiting it points to the
            // next action to create.
            idx++;
            while (!autoplayData.IsApplied)
            {
                yield return null;
            }
            yield return autoplayRoutine.WaitForSeconds(0.5f);
        }

        if(progressionData != null)
        {
            AutoPlayNextProgressionData();
        }
    }

    private int progressionDataIdx = -1;

    /// <summary>
    /// progressionDataIdx starts at -1, so the first call checks mission 0. Missions with no stored
    /// log are reported and skipped. The first mission that has a log stores it in the
    /// LogPlayerData asset and is loaded with LM.Inst.LoadMission. If none is left, the application
    /// quits.
    /// </summary>
    void AutoPlayNextProgressionData()
    {
        bool found = false;
        progressionDataIdx += 1;

        while(progressionDataIdx < progressionData.MissionCount)
        {
            MissionData next = progressionData.GetMissionDataAtIndex(progressionDataIdx);
            if (!string.IsNullOrEmpty(next.lastSuccessfulLog))
            {
                found = true;
                playingFromLog = true;
                Util.ConditionalDebugLog("Found next Mission " + next.name + " to Auto Play", next);

				LogPlayerData.GetLogPlayerData().SetLoadedLog(next.lastSuccessfulLog);

				LM.Inst.LoadMission(next, 0);
                break;
            }
            else
            {
                Debug.LogError(next.name + " is missing Auto Play Log, skipping Auto Play...", next);
                progressionDataIdx += 1;
            }
        }

        if (!found)
        {
            Util.ConditionalDebugLog("Mission Progress " + progressionData.name + " Auto Play Complete!", progressionData);
            Application.Quit();
        }
    }

    public bool LogLoaded() { return DataLog != null; }
}
