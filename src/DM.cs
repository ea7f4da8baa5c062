using NaughtyAttributes;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using static UIM;

#if UNITY_ANDROID
using Input = ModInput;
#endif

#if UNITY_WEBGL
using Input = ModInput;
#endif

#if UNITY_MAGICLEAP
using Input = ModInput;
#endif

#if UNITY_SWITCH
using Input = ModInput;
#endif

public class DM : MonoBehaviour
{
    #region structs

    private class DebugCommand
    {

        public string name;
        public Button button;
        public UnityAction command;
        public KeyCode shortcut;
    }

    public class UIActionStepWidget
    {
        public RectTransform parent;
        public RectTransform widget;
        public Text stepText;
        public Text abilityText;
        public Image background;

        public bool IsActive
        {
            get => parent.gameObject.activeSelf;
            set => parent.gameObject.SetActive(value);
        }
    }
    public class UIAnimWidget
    {
        public RectTransform parent;
        public RectTransform widget;
        public Text text; // may want to extend this later, but might be good to lock down
        public float timer;

        public bool IsActive
        {
            get => parent.gameObject.activeSelf;
            set => parent.gameObject.SetActive(value);
        }
    }

    public class TogglableObjectCollection<T> where T : Component
    {
        private TogglableObjectCollection() { }

        public TogglableObjectCollection(Func<List<T>> populateCollectionAction)
        {
            this.populateCollectionAction = populateCollectionAction;
        }

        public List<T> gos = new List<T>();

        private bool initialized = false;
        private bool enabled = true;
        Func<List<T>> populateCollectionAction;

        public bool Enabled => enabled;

        public void Toggle(bool on)
        {
            if (!initialized)
            {
                if (populateCollectionAction != null)
                    gos = populateCollectionAction();
                initialized = true;
            }

            enabled = on;

            foreach (var go in gos)
                go.gameObject.SetActive(enabled);
        }

        public void Reset()
        {
            initialized = false;
        }
    }

    #endregion

    #region const values

    const int MAX_CONSOLE_LOGS = 15;
    const char LOG_START = '♣';

    #endregion
    #region singleton

    public static DM Inst { get; private set; }

    #endregion

    #region debug toggles for game cheats

    public bool IsCameraColliding { get; private set; } = true;

    public bool ForceAltMode { get; private set; }
    public bool ForceShoving { get; private set; }
    public bool DisableActionCam { get; private set; }
    public bool ForceActionCam { get; private set; }
    public bool DisableOverheadUI { get; private set; }
    public bool DisableGameplayUI { get; private set; }

    UIM.HideHUD prevHUDHideVal;

    public bool DebugPauseEnabled { get; private set; }


    int detailOneIn = 1;

    TogglableObjectCollection<PhysicsObject> togglablePhysicsObjs = new TogglableObjectCollection<PhysicsObject>(() => {
        List<PhysicsObject> physicsComps = new List<PhysicsObject>();
        physicsComps.AddRange(UnityEngine.Object.FindObjectsOfType<PhysicsObject>());
        return physicsComps;
    });
    TogglableObjectCollection<MeshRenderer> togglableFoliage = new TogglableObjectCollection<MeshRenderer>(() => {
        return FilterAllMRsByShader("foliage");
    });
    TogglableObjectCollection<MeshRenderer> togglableWater = new TogglableObjectCollection<MeshRenderer>(() => {
        return FilterAllMRsByShader("water");
    });
    TogglableObjectCollection<MeshRenderer> togglableBushes = new TogglableObjectCollection<MeshRenderer>(() => {
        return FilterAllMRsByName("hedge", "bush", "fern", "grass");
    });

    List<UIActionStepWidget> actionStepWidgets = new List<UIActionStepWidget>();
    List<DebugCommand> commands = new List<DebugCommand>();

    float lastTimeScale = 1f;

    public bool PassThePad { get; private set; }
    public bool LockCursor { get; private set; }

    #endregion

    #region unity references

    [SerializeField] private int routinesRunning = 0;

    [SerializeField] private Canvas debugCanvas;

    [SerializeField] private Color chainedStepColor;
    [SerializeField] private Color unchainedStepColor;
    [SerializeField] private RectTransform actionStepWidgetTemplate;

    [SerializeField] private Text missionSteps;
    [SerializeField] private ScrollRect missionStepsRect;

    [SerializeField] private Button commandButtonTemplate;
    [SerializeField] private RectTransform debugMenu;
    [SerializeField] private Text console;
    [SerializeField] private ScrollRect consoleRect;

    [SerializeField, ReorderableList] private HashSet<Actor> calcActors = new HashSet<Actor>();
    [SerializeField, ReorderableList] private HashSet<Actor> activeActors = new HashSet<Actor>();

    public bool IsDisplayingDebug
    {
        get => debugCanvas.gameObject.activeSelf;
        set => debugCanvas.gameObject.SetActive(value);
    }

    Routine pauseTimeRoutine = new Routine();
    Routine loadAllLevelsRoutine = new Routine(true);
    StringBuilder memoryLogBuilder = new StringBuilder();

    int consoleLogCount = 0;
    string consoleString;
    bool consoleIsDirty = false;

    List<ActionStep> chainedSteps = new List<ActionStep>();

    public DMDisplay displayPhase = DMDisplay.Off;

    public enum DMDisplay
    {
        Off,
        Commands,
        Console,
        MAX
    }

    [SerializeField, Header("Camera")] private Slider cameraForwardSlider;
    [SerializeField] private Slider cameraUpDownSlider;
    [SerializeField] private Slider cameraFOVSlider;
    [SerializeField] private Transform cameraFarPoint;
    [SerializeField] private Camera cameraObj;

    Vector3 cameraDefaultLocalPos;
    float cameraDefaultFOV;

    [SerializeField, Header("Sections")] private Transform sectionGameplay;
    [SerializeField] private Transform sectionProgression;
    [SerializeField] private Transform sectionCameras;
    [SerializeField] private Transform sectionMisc;
    [SerializeField] private Transform sectionOptimizations;

    int currWidgetIdx;
    Type lastAbilitySource;
    int currAnimWidgetIdx;

    #endregion

    public void OnLMAwake()
    {
        Inst = this;

        Util.ConditionalDebugLog("DM is initializing");

        IsDisplayingDebug = false;

        actionStepWidgetTemplate.gameObject.SetActive(false);
        commandButtonTemplate.gameObject.SetActive(false);
    }

    void ReloadAndSkipToCheckpoint(bool nextCheckpoint)
    {
        SaveDataGame save = SLM.Inst.GetMainGameSaveData();

        if (GM.Inst.IsPlayingLevel && save != null)
        {
            int currIdx = 0;

            MissionData data = LM.Inst.Mission;

            int resultIdx = int.MaxValue;

            for (int i = 0; i < data.AllMissionSteps.Count; i++)
            {
                if (data.AllMissionSteps[i] == GM.Inst.CurrentStep)
                {
                    currIdx = i;
                    break;
                }
            }

            bool hitOne = nextCheckpoint;
            for (int i = 0; i < data.AllMissionSteps.Count; i++)
            {
                if (data.AllMissionSteps[i].GetType() == typeof(CheckpointStep))
                {
                    if (nextCheckpoint && i > currIdx || !nextCheckpoint && i < currIdx)
                    {
                        if (hitOne)
                        {
                            resultIdx = i;
                            break;
                        }
                        else
                        {
                            hitOne = true;
                        }
                    }
                }
            }


            if (resultIdx != int.MaxValue)
            {
                save.SetCheckpointedMissionIndex(CommonBase<CommonProgressionData>.Inst.GetMissionIndex(data));
                save.SetCheckpointIndex(resultIdx);
                LM.Inst.LoadCheckpointMission();
            }
            else
            {
                DisplayGeneralInfo("Can't jump Checkpoint, no Checkpoint found");
            }
        }
    }

    void UpdateGameCamSettings()
    {
        Vector3 camFarPoint = cameraDefaultLocalPos;
        camFarPoint += cameraFarPoint.localRotation * Vector3.forward * cameraForwardSlider.value;
        camFarPoint.y += cameraUpDownSlider.value;
        cameraFarPoint.localPosition = camFarPoint;

        cameraObj.fieldOfView = cameraDefaultFOV + cameraFOVSlider.value;
    }

    public void SetTimeScale(float timeScale)
    {
        UnityEngine.Debug.Log("Debug setting Time Scale: " + timeScale);
        if (!pauseTimeRoutine.IsRunning)
        {
            TM.Inst.SetTimeScale(timeScale, TM.TimeScaleOwner.Debug);
        }
        lastTimeScale = timeScale;
    }

    void TogglePauseTime()
    {
        if (!pauseTimeRoutine.IsRunning)
        {
            pauseTimeRoutine.Start(PauseTimeRoutine());
        }
        else
        {
            pauseTimeRoutine.Stop(true);
            TM.Inst.SetTimeScale(lastTimeScale, TM.TimeScaleOwner.Debug);
        }
    }

    void GenerateCommand(string name, UnityAction command, KeyCode keycode, Transform section = null)
    {
        if (section == null)
            section = sectionMisc;

        Button button = GameObject.Instantiate(commandButtonTemplate, section);
        button.GetComponentInChildren<Text>().text = name + (keycode != KeyCode.None ? " (" + keycode.ToString() + ")" : "");
        button.onClick.AddListener(command);
        button.onClick.AddListener(delegate
        {
            UnityEngine.Debug.Log("Running Debug Command: " + name);
        });
        button.GetComponentInChildren<UIButton>(true).OnLMAwake();

        commands.Add(new DebugCommand()
        {
            name = name,
            command = command,
            shortcut = keycode,
            button = button
        });
    }

    public void OnLevelWasLoaded(int level)
    {
        // clear out the togglables
        togglableFoliage.Reset();
        togglablePhysicsObjs.Reset();
        togglableWater.Reset();
    }

    public void KillTeam(Team team)
    {
    }

    public void DisplayAction(ActionData action)
    {
    }

    public void DisplayActionStep(ActionStep step, int depth, bool isChained)
    {
    }

    public void DisplayAnimStepInfo(ActionStep step)
    {
        DisplayGeneralInfo(step.ToString());
    }

    public void DisplayGeneralInfo(string info)
    {
        consoleIsDirty = true;
        consoleString += LOG_START + info + "\n\n";
        consoleLogCount++;

        if (consoleLogCount > MAX_CONSOLE_LOGS)
        {
            for (int i = 0; i < consoleString.Length; i++)
            {
                if (consoleString[i] == LOG_START && i < consoleString.Length - 10)
                {
                    consoleString = consoleString.Remove(0, i + 1);
                    consoleLogCount--;
                    return;
                }
            }
        }
    }

    IEnumerator PauseTimeRoutine()
    {
        while(true)
        {
            TM.Inst.SetTimeScale(.01f, TM.TimeScaleOwner.Debug);

            while (!Input.GetKeyDown(KeyCode.KeypadPlus))
                yield return null;
            TM.Inst.SetTimeScale(lastTimeScale, TM.TimeScaleOwner.Debug);

            yield return null;
        }
    }

    static List<MeshRenderer> FilterAllMRsByName(params string[] goNamesLowerCase)
    {
        MeshRenderer[] foundGOs = FindObjectsOfType<MeshRenderer>();

        List<MeshRenderer> filteredGOs = new List<MeshRenderer>();

        foreach (var go in foundGOs)
        {
            foreach (var goName in goNamesLowerCase)
            {
                if (go.name.ToLower().Contains(goName))
                {
                    filteredGOs.Add(go);
                    break;
                }
            }
        }

        return filteredGOs;
    }
    #region postpro toggles
    static void TogglePostProSetting<T>() where T : PostProcessEffectSettings
    {
        PostProcessVolume postProVol = Camera.main.GetComponent<PostProcessVolume>();

        if (postProVol == null)
            return;

        PostProcessProfile profile = postProVol.profile;
        if (profile == null)
            return;
        
        if (profile.TryGetSettings<T>(out var bloom))
        {
            bloom.enabled.value = !bloom.enabled.value;
        }
    }
    #endregion

    static List<MeshRenderer> FilterAllMRsByShader(params string[] shaderNamesLowerCase)
    {
        MeshRenderer[] foundGOs = FindObjectsOfType<MeshRenderer>();

        List<MeshRenderer> filteredGOs = new List<MeshRenderer>();

        foreach (var go in foundGOs)
        {
            if (go.sharedMaterial != null)
            {
                foreach (var goName in shaderNamesLowerCase)
                {
                    if (go.sharedMaterial.shader.name.ToLower().Contains(goName))
                    {
                        filteredGOs.Add(go);
                        break;
                    }
                }
            }
        }

        return filteredGOs;
    }

    #region events

    #region unity/monobehaviour
    private void OnDestroy()
    {
        if (UnityEngine.Debug.isDebugBuild)
            Application.logMessageReceived -= LogOnOurConsole;
        pauseTimeRoutine?.Stop(true);
    }

    IEnumerator LoadAllLevelsRoutine(bool endless = true, int specificLevelIdx = -1)
    {
        UnityEngine.Debug.Log("[LEVEL CYCLE TEST]: " + (endless ? "(endless)" : ""));
        int endlessCycle = 0;
        int loadCount = 0;
        do
        {
            UnityEngine.Debug.Log($"[LEVEL CYCLE TEST]: Cycle {endlessCycle}");
            for (int i = 0; i < CommonBase<CommonProgressionData>.Inst.MissionCount; i++)
            {
                if (specificLevelIdx >= 0 && specificLevelIdx < CommonBase<CommonProgressionData>.Inst.MissionCount)
                {
                    // Ignoring list and loading just one, let's see what's happening
                    i = specificLevelIdx;
                }

                MissionData missionData = CommonBase<CommonProgressionData>.Inst.GetMissionDataAtIndex(i);

                if (GM.Inst.IsPlayingLevel)
                {
                    yield return LM.Inst.UnloadMission();
                    yield return loadAllLevelsRoutine.WaitForSeconds(1f);
                    UnityEngine.Debug.Log($"[LEVEL CYCLE TEST]: Unloaded Mission");
                    LogMemory("Unloaded");
                }

                yield return LM.Inst.LoadMission(missionData);
                yield return loadAllLevelsRoutine.WaitForSeconds(1f);
                UnityEngine.Debug.Log($"[LEVEL CYCLE TEST]: Loaded {missionData.name} (load number {loadCount++})");
                LogMemory("Loaded");

                MissionStep lastStep = null;
                while (GM.Inst.IsPlayingLevel)
                {
                    yield return null;


                    if (GM.Inst.CurrentStep != null && lastStep != GM.Inst.CurrentStep && GM.Inst.IsPlayingLevel)
                    {
                        lastStep = GM.Inst.CurrentStep;
                        UnityEngine.Debug.Log("Skipping " + lastStep.name);
                        lastStep.Skip();
                    }
                }

                yield return loadAllLevelsRoutine.WaitForSeconds(1f);
                UnityEngine.Debug.Log("[LEVEL CYCLE TEST]: Skipped Level");
                LogMemory("End of Level");

                if (specificLevelIdx >= 0 && specificLevelIdx < CommonBase<CommonProgressionData>.Inst.MissionCount)
                {
                    // Ignoring list, exit the loop
                    break;
                }

                lastStep = null;
            }

            endlessCycle++;
        }
        while (endless);
    }

    public void LogMemory(string prefix="")
    {
    }

    internal static string Bytes2MB(long bytes) => (bytes / 1024.0 / 1024.0).ToString("00.00") + "MB";

    void LogOnOurConsole(string logString, string stackTrace, LogType type)
    {
        if (type == LogType.Warning)
            return;

        if (type == LogType.Error || type == LogType.Assert || type == LogType.Exception)
        {
            string output = $"<color=red>{type}: {logString}\n</color>";
            output += $"<color=#FF8B8B>{stackTrace}</color>";
            DisplayGeneralInfo(output);
        }
        else
        {
            DisplayGeneralInfo(type.ToString().ToUpper() + ": " + logString);
        }
    }
    #endregion

    #region command functions

    void JumpToNextCheckpoint()
    {
        ReloadAndSkipToCheckpoint(true);
    }
    void JumpToPreviousCheckpoint()
    {
        ReloadAndSkipToCheckpoint(false);
    }

    void ToggleDebugPause()
    {
        UnityEngine.Debug.Log("Ran Pause Editor Command");
        DebugPauseEnabled = !DebugPauseEnabled;
        TM.Inst.SetTimeScale(DebugPauseEnabled ? .0001f : 1f, TM.TimeScaleOwner.Debug);

        if (DebugPauseEnabled)
        {
            GM.Inst.SM.SilenceAllSounds(true, true, true, 0, 0);
        }
        else
        {
            GM.Inst.SM.RestoreAllSounds(0, 0);
        }
    }

    void ToggleAIMode()
    {
        GM.Inst.AIEnabled = !GM.Inst.AIEnabled;

        UnityEngine.Debug.Log($"AIEnable: {GM.Inst.AIEnabled}");

        foreach (var command in commands)
        {
            if (command.name.Contains("AI Mode"))
            {
                string prevMode = !GM.Inst.AIEnabled ? "On" : "Off";
                command.name = "Toggle AI Mode: " + prevMode;
                command.button.GetComponentInChildren<Text>().text = command.name + " (" + command.shortcut.ToString() + ")";
            }
        }
    }

    void ToggleGameplayUI()
    {
        if (UIM.Inst)
        {
            DisableGameplayUI = !DisableGameplayUI;

            var outcome = UIM.Inst.UIOverrideFlags;
            if (DisableGameplayUI)
            {
                outcome &= ~UIM.WorldUI.GridIcons;
                outcome &= ~UIM.WorldUI.WorldCursor;

                prevHUDHideVal = UIM.Inst.hideHudValues;
                UIM.Inst.hideHudValues = ~(UIM.HideHUD)0;
            }
            else
            {
                outcome |= UIM.WorldUI.GridIcons;
                outcome |= UIM.WorldUI.WorldCursor;

                UIM.Inst.hideHudValues = prevHUDHideVal;
            }

            UIM.Inst.SetUIFlags(outcome, true, true);

            // do a refresh to make sure the HUD is updated
            if (GM.Inst.TryGetCurrentTeam(out TeamData team))
                UIM.Inst.RefreshUIForTeam(DisableGameplayUI ? Team.None : team.team, false);
        }
    }
    void ToggleOverheadUI()
    {
        if (UIM.Inst)
        {
            DisableOverheadUI = !DisableOverheadUI;

            var outcome = UIM.Inst.UIOverrideFlags;

            if (DisableOverheadUI)
            {
                outcome &= ~UIM.WorldUI.OverheadUI;
            }
            else
            {
                outcome |= UIM.WorldUI.OverheadUI;
            }

            UIM.Inst.SetUIFlags(outcome, true, true);
        }
    }

    void ToggleCameraColliding()
    {
        IsCameraColliding = !IsCameraColliding;
    }

    void TogglePassThePad()
    {
        PassThePad = !PassThePad;

        int idx;
        if (GM.Inst.TryGetCurrentTeam(out TeamData team))
        {
            idx = (team.team & Team.Player_2) == Team.Player_2 ? 1 : 0; // override idx gets set in IM

            if(PassThePad)
            {
                idx = 0;
            }
            IM.Inst.SetCurrentPlayer(idx);
        }

        UnityEngine.Debug.Log($"PassThePad: {PassThePad}");
    }

    void ToggleForceAltMode()
    {
        ForceAltMode = !ForceAltMode;
    }

    void ToggleDisableActionCam()
    {
        DisableActionCam = !DisableActionCam;
    }

    void ToggleForceActionCam()
    {
        ForceActionCam = !ForceActionCam;
    }

    void SetTimeScaleNormal()
    {
        SetTimeScale(1f);
    }
    void SetTimeScaleFast()
    {
        SetTimeScale(3f);
    }
    void SetTimeScaleFaster()
    {
        SetTimeScale(9f);
    }
    void ToggleForceShoving()
    {
        ForceShoving = !ForceShoving;
    }
    void CycleAllLevelsOnce()
    {
        if(!loadAllLevelsRoutine.IsRunning)
        {
            loadAllLevelsRoutine.Start(LoadAllLevelsRoutine(endless: false));
        }
    }
    void CycleAllLevelsEndless()
    {
        if (!loadAllLevelsRoutine.IsRunning)
        {
            loadAllLevelsRoutine.Start(LoadAllLevelsRoutine(endless: true));
        }
    }
    void CycleSpecificLevelEndless()
    {
        if (!loadAllLevelsRoutine.IsRunning)
        {
            loadAllLevelsRoutine.Start(LoadAllLevelsRoutine(endless: true, specificLevelIdx: 4));
        }
    }

    void TogglePhysicsObjects()
    {
        togglablePhysicsObjs.Toggle(!togglablePhysicsObjs.Enabled);
    }

    void CycleDetails()
    {
        int nextOneIn = detailOneIn + 1;
        if (nextOneIn == 11)
            nextOneIn = 0;

        DisplayGeneralInfo("Cycling Details, 1/" + detailOneIn + " -> 1/" + nextOneIn);

        detailOneIn = nextOneIn;

        int count = 0;
        foreach (DetailStub stub in GM.Inst.EM.Details)
        {
            count++;

            if (count == detailOneIn)
            {
                count = 0;
                stub.gameObject.SetActive(true);
            }
            else
            {
                stub.gameObject.SetActive(false);
            }
        }
    }
    void SimplifyFoliage()
    {
        togglableFoliage.Toggle(togglableFoliage.Enabled);

        // change all foliage to use the core env shader w/o light
        var foliage = FilterAllMRsByShader("foliage");
        Shader foliageShader = Shader.Find("Lightweight Render Pipeline/Custom/Core Environment");
        foreach (var go in foliage)
        {
            go.sharedMaterial.shader = foliageShader;
        }
    }

    void ToggleFoliage()
    {
        togglableFoliage.Toggle(!togglableFoliage.Enabled);
    }

    void ToggleWater()
    {
        togglableWater.Toggle(!togglableWater.Enabled);
    }

    void ToggleBushes()
    {
        togglableBushes.Toggle(!togglableBushes.Enabled);
    }

    void ToggleLockCursor()
    {
        LockCursor = !LockCursor;
    }

    void LogAllAchievementTexts()
    {
        // All feat descriptions
        List<AchievementLocData> unlockDatas = CommonBase<CommonAchievement>.Inst.AchievementLocData;

        StringBuilder stringBuilder = new StringBuilder();

        foreach (var data in unlockDatas)
        {
            stringBuilder.AppendLine("NAME:");
            foreach (var ctg in Enumerable.Range(0, LocalisationConsts.Language.NEXT_ID))
            {
                stringBuilder.AppendLine(LCM.Inst.GetLocalisedTextInLanguage(data.nameKey, ctg));
            }
            stringBuilder.AppendLine("DESCRIPTION:");
            foreach (var ctg in Enumerable.Range(0, LocalisationConsts.Language.NEXT_ID))
            {
                stringBuilder.AppendLine(LCM.Inst.GetLocalisedTextInLanguage(data.descKey, ctg));
            }
            stringBuilder.AppendLine("");
        }

        UnityEngine.Debug.Log(stringBuilder.ToString());
    }
    void SwitchControls()
    {
        IM.Inst.DebugSwitchControls();

        UnityEngine.Debug.Log("Switched to " + IM.CurrentControllerType);
    }

    void KillCurrentActor()
    {
        if (GM.Inst.TryGetCurrentActor(out Actor actor))
        {
            ActionData action = ActionData.Create(actor, new Vector3Int(), new Vector3Int());
            ActionStep nextStep = ActionStep.CreateInt(actor, IntStep.ModifyHP, -9999, null, AAnim.None, default,
                DamageSource.Debug);
            action.TryAddNextStep(null, nextStep, true);
            GM.Inst.InjectAction(action);
            UnityEngine.Debug.Log("Killed " + actor.displayName.ToString());
        }
    }

    void RestoreCurrentActorAP()
    {
        if (GM.Inst.TryGetCurrentActor(out Actor actor))
        {
            actor.TryGetAttribute<AtAP>(out var ap);


            ActionData action = ActionData.Create(actor, new Vector3Int(), new Vector3Int());
            ActionStep nextStep = ActionStep.CreateInt(actor, IntStep.ModifyAP, ap.maxAp, null, AAnim.None, default,
                DamageSource.None);
            action.TryAddNextStep(null, nextStep, false);
            actor.CanAttack = true;
            actor.CanMove = true;
            GM.Inst.InjectAction(action);
            UnityEngine.Debug.Log($"Restoring AP for {actor.displayName}");
        }
    }

    void RestoreCurrentActorEP()
    {
        if (GM.Inst.TryGetCurrentActor(out Actor actor))
        {
            ActionData action = ActionData.Create(actor, new Vector3Int(), new Vector3Int());
            ActionStep nextStep = ActionStep.CreateInt(actor, IntStep.ModifyEP, 100, null, AAnim.None, default,
                DamageSource.None);
            action.TryAddNextStep(null, nextStep, true);
            actor.CanUltimate = true;
            GM.Inst.InjectAction(action);

            if (GM.Inst.TryGetCurrentTeam(out var team))
                UnityEngine.Debug.Log("Restoring EP for " + team.team);
            else
                UnityEngine.Debug.Log("Restoring EP for " + Team.None);
        }
    }
    void ToggleGodModeCurrentActor()
    {
        if (GM.Inst.TryGetCurrentActor(out Actor actor))
        {
            ActionData action = ActionData.Create(actor, new Vector3Int(), new Vector3Int());

            if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out var ability) && Util.HasAbilityInList<AbGodMode>(ability.nonGlobalAbilities[State.Active], out AbGodMode godMode))
            {
                ActionStep nextStep = ActionStep.CreateAbility(actor, AbilityStep.RemoveAnInstanceFromActor, godMode);
                action.TryAddNextStep(null, nextStep, true);
            }
            else
            {
                ActionStep step = ActionStep.CreateAbility(actor, AbilityStep.AddAnInstanceToActor, new AbGodMode());
                action.TryAddNextStep(null, step, true);
            }

            GM.Inst.InjectAction(action);
        }
    }

    void ToggleGodModeAllActors()
    {
        foreach (var actor in GM.Inst.Grid.GetActors(State.Active))
        {
            if (actor.TryGetAttribute<AtTeam>(out var team, State.Active))
            {
                ActionData action = ActionData.Create(actor, new Vector3Int(), new Vector3Int());

                if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out var ability) && Util.HasAbilityInList<AbGodMode>(ability.nonGlobalAbilities[State.Active], out AbGodMode godMode))
                {
                    ActionStep nextStep = ActionStep.CreateAbility(actor, AbilityStep.RemoveAnInstanceFromActor, godMode);
                    action.TryAddNextStep(null, nextStep, true);
                }
                else
                {
                    ActionStep step = ActionStep.CreateAbility(actor, AbilityStep.AddAnInstanceToActor, new AbGodMode());
                    action.TryAddNextStep(null, step, true);
                }

                GM.Inst.InjectAction(action);
            }
        }
    }

    void SkipCurrentStep()
    {
        if (GM.Inst.CurrentStep != null)
        {
            UnityEngine.Debug.Log("Skipping " + GM.Inst.CurrentStep.name);
            GM.Inst.CurrentStep.Skip();
        }
    }

    void ToggleFPS()
    {
        FPS fps = FindObjectOfType<FPS>();
        if (fps)
        {
            fps.gameObject.SetActive(!fps.gameObject.activeSelf);
        }
    }

    void WinLevel()
    {
        if (LM.Inst.Mission != null && Util.IsArcade(LM.Inst.Mission.gameMode))
        {
            GM.Inst.AddMissionReward(MissionReward.General_FifthKill, 100);
        }
        GM.Inst.EndLevel(true);
    }

    void LoseLevel()
    {
        GM.Inst.EndLevel(false);
    }

    void AddSparkPoints()
    {
        SLM.Inst.GetMainGameSaveData().AddSparkPoints(100000);
        if (UIM.Inst.TryGetMenuPanel(UIMenu.AbilityShop, out UIAbilityShopPanel panel))
        {
            panel.RefreshSparkPoints();
        }
    }

    void NextLanguage()
    {
        LCM.Inst.NextLanguage();
    }

    void HealCurrentTeam()
    {
        if (GM.Inst.TryGetCurrentTeam(out TeamData team))
        {
            ActionData set = ActionData.Create(null, new Vector3Int(), new Vector3Int());
            ActionStep prevStep = null;
            foreach (var actor in team.Actors)
            {
                if (actor.TryGetAttribute<AtHP>(out var hp))
                {
                    var isDead = hp.HP <= 0;
                    ActionStep healStep = ActionStep.CreateInt(actor, IntStep.ModifyHP, hp.maxHp, ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, new Vector3Int(), 1), isDead ? AAnim.Resurrect : AAnim.None);
                    set.TryAddNextStep(prevStep, healStep, false);
                    prevStep = healStep;
                }
            }
            if (set.steps.Count > 0)
            {
                GM.Inst.InjectAction(set);
            }
        }
    }
    void DamageComputerTeam()
    {
        var set = ActionData.Create(null, new Vector3Int(), new Vector3Int());
        List<Actor> computerActors = new List<Actor>();
        GM.Inst.Grid.GetActorsInTeam(State.Active, Team.Computer_1, ref computerActors);
        ActionStep prevStep = null;
        foreach (var actor in computerActors)
        {
            ActionStep damageStep = ActionStep.CreateInt(actor, IntStep.ModifyHP, -99, null, AAnim.None, default, DamageSource.None);
            set.TryAddNextStep(prevStep, damageStep, true);
            prevStep = damageStep;
        }
        GM.Inst.InjectAction(set);
    }
    void SetGameCamMode()
    {
        CamM.Inst.SetCamMode(CamM.CamMode.Game);
    }
    void ReloadMission()
    {
        if (!LM.Inst.IsTransitioningScene)
        {
            LM.Inst.LoadMission(LM.Inst.Mission);
        }
    }
    void ClearSave()
    {
        SLM.Inst.ClearSave(false);
        SLM.Inst.InitialiseSaveDatas();
        SLM.Inst.Save(SLM.SaveFiles.GameAndSettings);
    }

    void IncrementTestValue()
    {
        SLM.SaveDataGame.testValue += 1;

        SLM.Inst.Save(SLM.SaveFiles.GameAndSettings);
    }

    void LoadSave()
    {
        SLM.Inst.Load(SLM.SaveFiles.All);
    }
    void SaveInputErrorLog()
    {
        InputLogger.Inst.SaveErrorLog();
    }
    void ToggleShotGuide()
    {
        CM.Inst.WillShowShotGuideInCutscenes = !CM.Inst.WillShowShotGuideInCutscenes;
    }

    void ToggleDebugCam()
    {
        if (CamM.TryGetCamera(CamM.CamMode.Debug, out DebugCam debugCam))
        {
            if (CamM.Inst.CameraMode != CamM.CamMode.Debug)
            {
                debugCam.prevMode = CamM.Inst.CameraMode;
                CamM.Inst.SetCamMode(CamM.CamMode.Debug, false, false, false);
            }
            else
            {
                CamM.Inst.SetCamMode(debugCam.prevMode, true, true, true);
            }
        }
    }

    void LoadMission0()
    {
        LM.Inst.LoadMission(CommonBase<CommonProgressionData>.Inst.GetMissionDataAtIndex(0));
    }

    void LoadMission1()
    {
        LM.Inst.LoadMission(CommonBase<CommonProgressionData>.Inst.GetMissionDataAtIndex(1));
    }

    void LoadMission2()
    {
        LM.Inst.LoadMission(CommonBase<CommonProgressionData>.Inst.GetMissionDataAtIndex(2));
    }

    void LoadMission6()
    {
        LM.Inst.LoadMission(CommonBase<CommonProgressionData>.Inst.GetMissionDataAtIndex(6));
    }

    void UnlockAllAchievements()
    {
        AM.Inst.DEBUG_LockUnlockAllAchievements(true);
    }

    void LockAllAchievements()
    {
         AM.Inst.DEBUG_LockUnlockAllAchievements(false);
    }

    void UnlockAll()
    {
        SLM.Inst.UnlockAll();
        SLM.SaveDataGame.SetShopTutorialCompleted();
        SLM.Inst.Save(SLM.SaveFiles.GameAndSettings);
    }


    void UnlockAllDLC()
    {
        SLM.Inst.UnlockAllDLC();
        SLM.Inst.Save(SLM.SaveFiles.DLC);
    }

    void LockAllDLC()
    {
        SLM.Inst.LockAllDLC();
        SLM.Inst.Save(SLM.SaveFiles.DLC);
    }

    void UnlockUpToFirstMission()
    {
        SLM.Inst.UnlockAllUpToMission(1);
        SLM.Inst.Save(SLM.SaveFiles.GameAndSettings);
    }

    void UnlockUpToLastMission()
    {
        SLM.Inst.UnlockAllUpToMission(20);
        SLM.SaveDataGame.TrySetHighestMissionIndex(19);
        SLM.SaveDataGame.SetShopTutorialCompleted();
        SLM.Inst.Save(SLM.SaveFiles.GameAndSettings);
    }

    void UserLeave()
    {
        CS.Platform.Users.UserLeave(0);
    }

    void CycleCurrentActorSkin()
    {
        if (GM.Inst.TryGetCurrentActor(out Actor actor))
        {
            if (actor.TryGetAttribute<AtNamedBot>(out var namedBot, State.Active) && CommonBase<CommonProgressionData>.Inst.TryGetSkinDataForActor(namedBot.BotName, out var skinData))
            {
                int currIdx = SLM.SaveDataGame.GetSelectedSkin(namedBot.BotName);
                int nextIdx = currIdx + 1;

                if (nextIdx == skinData.skins.Length)
                {
                    nextIdx = 0;
                }

                SLM.SaveDataGame.SetSelectedSkin(namedBot.BotName, nextIdx);

                if (actor.Avatar is TransformerAvatar transformerAva)
                {
                    transformerAva.UpdateSkin();
                }
            }
        }
    }

    void CycleInputConfiguration()
    {
        IM._CycleInputConfiguration();
    }

    void ToggleSilhouettes()
    {
        if (Shader.GetGlobalFloat(ShaderPID._SilhouetteEnabled) > -1f)
        {
            Shader.SetGlobalFloat(ShaderPID._SilhouetteEnabled, -1f);
        }
        else
        {
            Shader.SetGlobalFloat(ShaderPID._SilhouetteEnabled, 1f);
        }
    }

    void DisableLevelBoundaries()
    {
        foreach(var lb in FindObjectsOfType<LevelBoundary>())
        {
            lb.gameObject.SetActive(false);
        }
    }

    void UnloadMission()
    {
        LM.Inst.UnloadMission();
    }

    void TogglePostProVolume()
    {
        PostProcessVolume postProVol = Camera.main.GetComponent<PostProcessVolume>();

        if (postProVol == null)
            return;

        postProVol.enabled = !postProVol.enabled;
    }

    void ToggleBloom()
    {
        TogglePostProSetting<Bloom>();
    }

    void ToggleChromaticAberration()
    {
        TogglePostProSetting<ChromaticAberration>();
    }

    void ToggleVignette()
    {
        TogglePostProSetting<Vignette>();
    }

    void ToggleColorGrading()
    {
        TogglePostProSetting<ColorGrading>();
    }

    void StripExtraMaterials()
    {
        var panelArr = FindObjectsOfType<TransformerAvatar>();

        foreach (var panel in panelArr)
        {
            var smrs = panel.GetComponentsInChildren<SkinnedMeshRenderer>();

            foreach (var smr in smrs)
            {
                if (smr.sharedMaterials.Length > 1)
                {
                    smr.sharedMaterials = new Material[] { smr.sharedMaterials[0] };
                }
            }
        }
    }

    void OpenLanguageMenu()
    {
        UIM.Inst.PushToStack(UIMenu.LanguageMenu);
    }

    void TriggerStormTurnStart()
    {
        if (GM.Inst.CurrentMission.StormPattern != EnergonStormPattern.None && GM.Inst.TryGetCurrentTeam(out TeamData team) && Util.Is(CommonBase<CommonMission>.Inst.StormShowBeforeTeam, team.team))
        {
            if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.EnergonStormDirector, State.Active, out Actor directorActor) && directorActor.TryGetAbilityOfType<AbEnergonStormDirector>(out var storm))
            {
                storm.OnTurnStart(Team.Computer_1);
                storm.OnTurnStart(Team.Player_1);
            }
        }
    }

    #endregion

    #endregion

    #region conditionals

    [Conditional("RID_LOG_AUDIO")]
    public static void LogAudio(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.Log($"[AUDIO] {message}", context);
    }

    [Conditional("RID_LOG_AUDIO")]
    public static void LogAudioError(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.LogError($"[AUDIO] {message}", context);
    }

    [Conditional("RID_LOG_AI")]
    public static void LogAI(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.Log($"[AI] {message}", context);
    }

    [Conditional("RID_LOG_AI")]
    public static void LogErrorAI(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.LogError($"[AI] {message}", context);
    }

    [Conditional("RID_LOG_ANIMATION")]
    public static void LogAnimation(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.Log($"[ANIM] {message}", context);
    }

    [Conditional("RID_LOG_ANIMATION")]
    public static void LogErrorAnimation(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.LogError($"[ANIM] {message}", context);
    }

    [Conditional("RID_LOG_VFX")]
    public static void LogVFX(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.Log($"[VFX] {message}", context);
    }

    [Conditional("RID_LOG_VFX")]
    public static void LogErrorVFX(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.LogError($"[VFX] {message}", context);
    }

    [Conditional("RID_LOG_ACTION")]
    public static void LogAction(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.Log($"[ACTION] {message}", context);
    }

    [Conditional("RID_LOG_ACTION")]
    public static void LogErrorAction(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.LogError($"[ACTION] {message}", context);
    }

    public static void LogAutoPlay(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.Log($"[AUTOTEST] {message}", context);
    }

    public static void LogErrorAutoPlay(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.LogError($"[AUTOTEST] {message}", context);
    }

    [Conditional("RID_LOG_SAVEDATA")]
    public static void LogSaveLoad(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.Log($"[SAVELOAD] {message}", context);
    }

    [Conditional("RID_LOG_SAVEDATA")]
    public static void LogErrorSaveLoad(string message, UnityEngine.Object context = null)
    {
        UnityEngine.Debug.LogError($"[SAVELOAD] {message}", context);
    }

    #endregion
}
