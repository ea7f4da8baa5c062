/*
 * Boots the game and moves between scenes, as a MonoBehaviour singleton. Awake starts
 * InitialLoadRoutine, which runs SetupRoutine and then loads the cutscene scene and logs a user
 * in. SetupRoutine disables the sibling managers, loads audio banks, save data and common assets,
 * then calls each manager's OnLMAwake in a fixed order before enabling them again; intro logos get
 * a turn between steps. LoadMission and UnloadMission swap additive scenes on top of the global
 * scene behind a loading-screen fade, with IsTransitioningScene keeping two loads from
 * overlapping. The current MissionData is shared state: its step queue is peeked by the group and
 * cutscene queries and consumed by TryGetNextMissionStep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using CS;
using FMODUnity;
using CS.Platform;
using UnityEngine.SceneManagement;

/// <summary>
/// Unity runs this script's event functions after scripts at the default order 0.
/// </summary>
[DefaultExecutionOrder(1)]
public class LM : MonoBehaviour
{
    public const string DEBUG_MISSION_NAME = "DEBUG_MISSION";

    /// <summary>
    /// The global scene is never unloaded: both game-scene routines unload the active scene only
    /// when its name differs from this one.
    /// </summary>
    public const string GLOBAL_SCENE_NAME = "SC_Global";
    public const string CUTSCENE_SCENE_NAME = "SC_Cutscene";
    /// <summary>
    /// Loaded additively and made the active scene when a mission is unloaded.
    /// </summary>
    public const string HUB_SCENE_NAME = "SC_Hub";

    const string PFX_SNAPSHOT_NAME = "SC_PFXSnapshot"; 

    /// <summary>
    /// Used both as the fade duration and as the wait that follows each fade, so a routine resumes
    /// only once the fade has had time to finish.
    /// </summary>
    public const float CAMERA_FADE_TIME = 0.5f;

    /// <summary>
    /// Holds the step group chosen by SkipCurrentGroup; an empty string means no group is being
    /// skipped.
    /// </summary>
    string skipGroup = string.Empty;

    IM.InputListener levelRestartInputs = new IM.InputListener(InputState.Down, new int[1]);

    #region Mission

    /// <summary>
    /// Searched in list order by TryGetCommonAssetOfType.
    /// </summary>
    [SerializeField]
    List<ScriptableObject> allCommonAssets = new List<ScriptableObject>();

    private MissionData autoplayMission;

    /// <summary>
    /// Set in the inspector, by SetMissionEditor or by LoadMission, and cleared to null by
    /// UnloadGameSceneRoutine once the hub scene is active.
    /// </summary>
    [SerializeField]
    private MissionData mission;
    public MissionData AutoplayMission => autoplayMission;
    /// <summary>
    /// The getter logs an error on null but still returns null, which is why the step queries below
    /// use Mission?. to read it.
    /// </summary>
    public MissionData Mission
    {
        get
        {
            if (mission == null)
            {
                Debug.LogError("Accessing Mission when it's null, this is bad");
            }
            return mission;
        }
        private set {
            Mission = mission;
        }
    }
    #endregion 

    /// <summary>
    /// True from the start of the fade-out in LoadGameSceneRoutine until the loading screen is
    /// gone; LoadMission and UnloadMission start nothing while it is set.
    /// </summary>
    public bool IsTransitioningScene { get; private set; }

    /// <summary>
    /// Assigned in Awake, so it is null before that and later Awake calls replace it.
    /// </summary>
    public static LM Inst { get; private set; }

    public string SkipGroup => skipGroup;

    /// <summary>
    /// Set by LoadMission: checkpoint index 3 gives true with MissionSkipToIdx 3, and index 0 gives
    /// false with 0.
    /// </summary>
    public bool RequiresMissionSkipping { get; private set; }

    public int MissionSkipToIdx { get; private set; }


    /// <summary>
    /// False when no mission is set; the check uses Unity's object-to-bool test, so a destroyed
    /// MissionData also counts as none.
    /// </summary>
    public bool EnergonGainAllowed
    {
        get
        {
            if (!mission)
            {
                return false;
            }
            return mission.energonGainAllowed;
        }
    }

    /// <summary>
    /// Returns the first asset in allCommonAssets that casts to T, so with duplicates the earlier
    /// list entry wins; returns null when none match.
    /// </summary>
    public T TryGetCommonAssetOfType<T>() where T : CommonBase<T>
    {
        foreach (ScriptableObject asset in allCommonAssets)
        {
            T commonAsset = asset as T;
            if (commonAsset != null)
            {
                return commonAsset;
            }
        }
        return default(T);
    }

    /// <summary>
    /// Becomes true only on the last line of SetupRoutine, after every manager has been set up and
    /// the resolution applied.
    /// </summary>
    private bool awakeComplete = false;
    public bool AwakeComplete => awakeComplete;
    /// <summary>
    /// Sets the singleton, prepares the routine runner before any Routine is started, and starts
    /// the boot sequence.
    /// </summary>
    private void Awake()
    {
        Inst = this;

        Util.SetupRoutineRunner();

        initialLoadRoutine.Start(InitialLoadRoutine());

    }

    /// <summary>
    /// Null until SetupRoutine creates the Steam store.
    /// </summary>
    private PlatformStore platformStore;
    public PlatformStore PlatformStore => platformStore;

    [SerializeField]
    UIConfirmationPanel globalConfirmationPanel;
    public UIConfirmationPanel GlobalConfirmationPanel => globalConfirmationPanel;

    /// <summary>
    /// Applies shadow colours to each newly loaded game scene in LoadGameSceneRoutine.
    /// </summary>
    [SerializeField]
    LightBaker lbs;

    /// <summary>
    /// Sets up all managers in dependency order while the intro logos play, ending with
    /// awakeComplete set. Every manager is disabled first so none runs before its own OnLMAwake,
    /// and all are enabled together at the end. Each yield on TryPlayIntroLogos gives the logos a
    /// turn; with no intro instance the null-conditional yields null, which waits a single frame.
    /// </summary>
    private IEnumerator SetupRoutine()
    {
        // Baseline for the elapsed seconds appended to each debug info line.
        float timeSinceLoad = Time.timeSinceLevelLoad;

        // These come from this GameObject, while the loggers and UIM are found anywhere in the
        // loaded scenes; disabling below needs every one of them to exist.
        TM timeManager = GetComponent<TM>();
        LCM localisationManager = GetComponent<LCM>();
        DM debugManager = GetComponent<DM>();
        AAnims aAnims = GetComponent<AAnims>();
        IM inputManager = GetComponent<IM>();
        PSM particleSystemManager = GetComponent<PSM>();
        InputLogger inputLogger = FindObjectOfType<InputLogger>();
        AnimationLogger animationLogger = FindObjectOfType<AnimationLogger>();
        MissionLogger missionLogger = FindObjectOfType<MissionLogger>();
        GM gameManager = GetComponent<GM>();
        UIM UIManager = FindObjectOfType<UIM>();
        CamM cameraManager = GetComponent<CamM>();
        SLM saveLoadManager = GetComponent<SLM>();
        BM barkManager = GetComponent<BM>();
        AM achievementManager = GetComponent<AM>();

        // The debug manager is set up first and kept enabled so the DisplayGeneralInfo calls
        // during setup can work.
        debugManager.OnLMAwake();
        debugManager.enabled = true;
        // Disabled until their OnLMAwake has run; the block after the last manager enables them
        // again.
        timeManager.enabled = false;
        localisationManager.enabled = false;
        aAnims.enabled = false;
        inputManager.enabled = false;
        particleSystemManager.enabled = false;
        inputLogger.enabled = false;
        animationLogger.enabled = false;
        missionLogger.enabled = false;
        gameManager.enabled = false;
        UIManager.enabled = false;
        cameraManager.enabled = false;
        saveLoadManager.enabled = false;
        barkManager.enabled = false;
        achievementManager.enabled = false;

        yield return null;
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing Platform Store" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing Platform Store");
        // Created here rather than in Awake, so PlatformStore is null until this step is reached.
        platformStore = new PlatformStoreSteam();
        platformStore.OnLMAwake();

        DM.Inst.DisplayGeneralInfo("INIT: Loading Banks" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Loading Banks");
        // For each master bank its strings bank is loaded first and then the bank itself, with
        // sample data; the wait on AnyBankLoading further down holds setup until these finish.
        foreach (var masterBank in Settings.Instance.MasterBanks)
        {
            RuntimeManager.LoadBank(masterBank + ".strings", true);
            RuntimeManager.LoadBank(masterBank, true);
        }

        DM.Inst.DisplayGeneralInfo("INIT: Loading CommonDLC" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Loading CommonDLC");
        CommonDLC.LoadCommonAssetInstance();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing TM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing TM");
        timeManager.OnLMAwake();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing SLM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing SLM");
        // The save-load manager is initialised before the save data is loaded from it.
        saveLoadManager.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Loading Save Data " + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Loading Save Data");
        // All save files are loaded before CommonLanguage and the localisation manager are set up.
        yield return saveLoadManager.Load(SLM.SaveFiles.All);

        DM.Inst.DisplayGeneralInfo("INIT: Loading CommonLanguage" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Loading CommonLanguage Asset");
        CommonLanguage.LoadCommonAssetInstance();
        
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing LCM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing LCM");
        localisationManager.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Loading Common Assets " + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Loading Common Assets");

        // One common asset type is loaded per step, each followed by a logo turn so the intro
        // keeps updating during the load.
        CommonActor.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonSurface.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonGraphics.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonUI.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonSounds.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonAI.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonMission.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonAbility.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonEnvironment.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonProgressionData.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonVO.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonAbility.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonDLC.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonAchievement.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        CommonAssetBundle.LoadCommonAssetInstance();
        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Wait on Banks Load" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Wait on Banks Load");
        // Holds setup until every FMOD bank queued above has loaded, before the game manager is
        // initialised.
        while (RuntimeManager.AnyBankLoading())
        {
            yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();
        }

        DM.Inst.DisplayGeneralInfo("INIT: Banks Load Complete" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Banks Load Complete");


        DM.Inst.DisplayGeneralInfo("INIT: Initializing GM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing GM");
        gameManager.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing Save Datas" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing Save Datas");
        SLM.Inst.InitialiseSaveDatas();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing SM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing SM");
        // GM.Inst.SM is reached through the game manager, so this runs only after
        // gameManager.OnLMAwake.
        GM.Inst.SM.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing AAnims" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing AAnims");
        aAnims.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing IM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing IM");
        inputManager.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing PSM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing PSM");
        particleSystemManager.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing Input Logger" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing Input Logger");
        inputLogger.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing Animation Logger"+ (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing Animation Logger");
        animationLogger.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing Mission Logger" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing Mission Logger");
        missionLogger.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing UIM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing UIM");
        UIManager.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing CamM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing CamM");
        cameraManager.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing BM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing BM");
        barkManager.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initializing AM" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initializing AM");
        achievementManager.OnLMAwake();

        yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();

        DM.Inst.DisplayGeneralInfo("INIT: Initialized! Enabling all systems" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("INIT: Initialized! enabling all systems");

        // Every manager disabled at the start is enabled here in one block, after all their
        // OnLMAwake calls.
        timeManager.enabled = true;
        localisationManager.enabled = true;
        debugManager.enabled = true;
        aAnims.enabled = true;
        inputManager.enabled = true;
        particleSystemManager.enabled = true;
        inputLogger.enabled = true;
        animationLogger.enabled = true;
        missionLogger.enabled = true;
        gameManager.enabled = true;
        UIManager.enabled = true;
        cameraManager.enabled = true;
        saveLoadManager.enabled = true;
        barkManager.enabled = true;
        achievementManager.enabled = true;

        // The confirmation panel is set up only after the UI manager has been initialised.
        globalConfirmationPanel.OnLMAwake();
        globalConfirmationPanel.Show(false, true, 0);
        // Keeps the setup going until every intro logo has been shown, then stops the intro.
        while (UIIntroScrawl.Inst != null && !UIIntroScrawl.Inst.ShownAllLogos)
        {
            yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();
        }
        UIIntroScrawl.Inst?.Stop();

        /*
         * Done at the end of setup to prevent double applying the borderless fullscreen
         */
        yield return null;
        // The resolution index stored in the saved settings picks which resolution data is
        // applied.
        UIM.Inst.GetCurrentResolutionData(SLM.SaveDataSettings.resolutionSettingIndex).Apply();

        awakeComplete = true;
    }


    /// <summary>
    /// Sets the mission directly, without loading a scene or touching the checkpoint skip fields.
    /// </summary>
    public void SetMissionEditor(MissionData mission)
    {
        this.mission = mission;
    }

    /// <summary>
    /// Each coroutine has its own Routine, so IsRunning and WaitWhileRunning track that one
    /// coroutine.
    /// </summary>
    Routine setupRoutine = new Routine(true);
    Routine initialLoadRoutine = new Routine(true);
    Routine loginRoutine = new Routine(false);
    Routine logoutRoutine = new Routine(false);

    Routine loadSceneAsyncRoutine = new Routine(true);
    Routine unloadSceneAsyncRoutine = new Routine(true);

    /// <summary>
    /// Always requests a mission stop, but only starts a scene load when no transition is running;
    /// otherwise the mission and skip fields stay as they are and the caller gets the running
    /// load's waiter. The returned WaitWhile lasts as long as loadGameSceneRoutine runs.
    /// </summary>
    public WaitWhile LoadMission(MissionData mission, int checkpointIdx = 0)
    {
        GM.Inst.RequestMissionStop();
        if (!IsTransitioningScene)
        {
            this.mission = mission;
            RequiresMissionSkipping = checkpointIdx > 0;
            MissionSkipToIdx = checkpointIdx;
            loadGameSceneRoutine.Start(LoadGameSceneRoutine(mission.SceneName));
        }
        return loadGameSceneRoutine.WaitWhileRunning;
    }

    /// <summary>
    /// Rebuilds the saved checkpoint's team, skins and abilities, then loads its mission at the
    /// saved checkpoint index; nothing happens when there is no game save.
    /// </summary>
    public void LoadCheckpointMission()
    {
        SaveDataGame cp = SLM.SaveDataGame;
        if (cp != null)
        {
            MissionData mission = CommonProgressionData.Inst.GetMissionDataAtIndex(cp.GetCheckpointedMissionIndex());
            List<PoolableActorType> blueTeam = new List<PoolableActorType>();
            List<PoolableActorType> orangeTeam = new List<PoolableActorType>();
            // Every checkpointed actor joins the blue team in the order it was saved.
            foreach (var actorTypeData in cp.GetCheckpointedActors())
            {
                blueTeam.Add(actorTypeData.actorType);

                //Skins
                BaseActorType baseType;
                if (CommonActor.Inst.TryGetBaseType(actorTypeData.actorType, out baseType))
                {
                    SkinData skinData;
                    if (CommonProgressionData.Inst.TryGetSkinDataForActor(baseType, out skinData))
                    {
                        int skinIndex = SLM.SaveDataGame.GetSelectedSkin(baseType);
                        // Only a selected index inside the skin array is checked; -1 or an
                        // out-of-range index is left as it is.
                        if (skinIndex > -1 && skinIndex < skinData.skins.Length)
                        {
                            SkinData.SkinMaterialData skin = skinData.skins[skinIndex];
                            // A DLC skin whose DLC is no longer unlocked is replaced by the first
                            // non-DLC skin.
                            if (skin.isDLC && !SLM.SaveDataDLC.IsDLCUnlocked(skin.dlcID))
                            {
                                int defaultIndex = 0;
                                // For skins [DLC, base, DLC] with index 2 locked, the loop stops
                                // at i = 1, so index 1 is stored; if every skin is DLC, index 0 is
                                // kept.
                                for (int i = 0; i < skinData.skins.Length; i++)
                                {
                                    if (!skinData.skins[i].isDLC)
                                    {
                                        defaultIndex = i;
                                        break;
                                    }
                                }
                                Util.ConditionalDebugLog($"Checkpoint: Skin {skinData.skins[skinIndex].skinName} is no longer unlocked for {baseType}, " +
                                    $"reverting to {skinData.skins[defaultIndex].skinName}"
                                    );
                                SLM.SaveDataGame.SetSelectedSkin(baseType, defaultIndex);
                            }
                        }
                    }
                }

                //Abilities
                ActorAbilityLink link;
                // Selected abilities are restored only for actor types that have an ability link.
                if (GM.Inst.TryGetActorAbilityLink(actorTypeData.actorType, out link))
                {
                    link.RestoreFromCheckpointData(actorTypeData.selectedAbilities);
                }
            }
            // The checkpoint path always sets an empty orange team.
            mission.SetSelectedTeams(blueTeam, orangeTeam);
            CM.Inst.AssignCutsceneDialogueRoles(blueTeam, mission);
            LoadMission(mission, cp.GetCheckpointIndex());
        }
    }

    /// <summary>
    /// Requests a mission stop and starts the unload only when no scene transition is running;
    /// either way it returns the unload routine's waiter.
    /// </summary>
    public WaitWhile UnloadMission()
    {
        GM.Inst.RequestMissionStop();
        if (!IsTransitioningScene)
        {
            unloadGameSceneRoutine.Start(UnloadGameSceneRoutine());
        }
        return unloadGameSceneRoutine.WaitWhileRunning;
    }
    Routine unloadGameSceneRoutine = new Routine(true);
    Routine loadGameSceneRoutine = new Routine(true);


    /// <summary>
    /// Caps the frame rate at 60 and turns off Unity logging, then runs setup, the cutscene scene
    /// load and the first login in that order.
    /// </summary>
    IEnumerator InitialLoadRoutine()
    {
        Application.targetFrameRate = 60;
        Debug.unityLogger.logEnabled = false;
        yield return setupRoutine.Start(SetupRoutine());

        // The cutscene scene is loaded only when it is not already loaded, since GetSceneByName
        // gives an invalid scene for an unloaded name.
        if (!SceneManager.GetSceneByName(CUTSCENE_SCENE_NAME).IsValid())
        {
            yield return loadSceneAsyncRoutine.Start(LoadSceneAsyncRoutine(CUTSCENE_SCENE_NAME));
        }

        // Waits again for the intro logos in case they are still showing once setup has finished.
        while (UIIntroScrawl.Inst != null && !UIIntroScrawl.Inst.ShownAllLogos)
        {
            yield return UIIntroScrawl.Inst?.TryPlayIntroLogos();
        }

        yield return UserLogIn(true);
    }

    /// <summary>
    /// Starts the login routine and returns its waiter so callers can yield on it.
    /// </summary>
    public WaitWhile UserLogIn(bool cameraFade)
    {
        return loginRoutine.Start(LoginRoutine(cameraFade));
    }
    /// <summary>
    /// Shows a background, retries the user join until a primary user is valid, reloads all save
    /// files, then opens the language menu on first play or the start menu otherwise.
    /// </summary>
    IEnumerator LoginRoutine(bool cameraFade)
    {
        if (cameraFade)
        {
            UIM.Inst.UICameraFade.FadeFromLoadingScreen(CAMERA_FADE_TIME);
        }
        UIM.Inst.PushToStack(UIMenu.Background);

        TaskResult<CS.Platform.Systems.User.LocalID, int> joinTask;
        // If a primary user is already valid, the join loop is skipped.
        bool loggedIn = Users.UserManager.PrimaryUser.IsValid();
        while (!loggedIn)
        {
            Util.ConditionalDebugLog("Attempting user join");
            // Removing the handler before adding it keeps one subscription on the task even on
            // repeated passes.
            joinTask = Users.UserJoin(0);
            joinTask.OnComplete -= JoinTask_OnComplete;
            joinTask.OnComplete += JoinTask_OnComplete;

            // Polls until the join task finishes before checking the result.
            while (!joinTask.IsComplete)
                yield return null;

            // The local handler captures loggedIn, so a successful join with a valid id ends the
            // outer loop. A failed join or an invalid id leaves it false, and the loop retries
            // after one frame.
            void JoinTask_OnComplete(TaskResult<CS.Platform.Systems.User.LocalID, int> obj)
            {
                if (obj.IsSuccessful)
                {
                    if (obj.Result1.IsValid())
                    {
                        Users.SetPrimaryUser(obj.Result1);
                        loggedIn = true;
                        // Removing then adding keeps UserLogOut subscribed once across repeated
                        // logins.
                        Users.OnUserLeft -= UserLogOut;
                        Users.OnUserLeft += UserLogOut;
                    }
                }
            }

            yield return null;
        }

        // Save files are reloaded for the user who just joined.
        yield return SLM.Inst.Load(SLM.SaveFiles.All);

        UIM.Inst.RemoveFromStack(UIMenu.Background); // pop "temporary" background
        LCM.Inst.LoadLanguageFromSettings();
        // A stored language index is applied before the start menu opens; without one the language
        // menu is shown instead.
        if (SLM.Inst.TryGetLanguage(out int languageIndex))
        {
            LCM.Inst.ChangeLanguage(languageIndex);
            UIM.Inst.PushToStack(UIMenu.StartMenu);
        }
        else
        {
            // First time playing, no language setting
            UIM.Inst.PushToStack(UIMenu.LanguageMenu);
        }
    }

    /// <summary>
    /// The id of the user who left is ignored; any leave triggers the full logout.
    /// </summary>
    void UserLogOut(CS.Platform.Systems.User.LocalID id)
    {
        logoutRoutine.Start(LogoutRoutine());
    }

    /// <summary>
    /// Closes the save selection, removes player 0's controllers, waits out any transition, unloads
    /// a running mission, fades to the loading screen and clears menus, then starts login again.
    /// </summary>
    IEnumerator LogoutRoutine()
    {
        // signal external login menu to clear save selection overlay
        if (UIM.Inst.TryGetMenuPanel(UIMenu.StartMenu, out UIStartMenuPanel startMenuPanel))
        {
            startMenuPanel.TryForceCloseSaveSelection();
        }

        IM.Inst.ClearPlayerOfControllers(0);

        // Waits until no load or unload is running, so UnloadMission below is not refused by the
        // IsTransitioningScene check.
        while (IsTransitioningScene || unloadGameSceneRoutine.IsRunning)
        {
            yield return null;
        }

        if (GM.Inst.IsPlayingLevel)
        {
            // Unpauses first when the game is paused, then unloads the mission.
            if (GM.Inst.IsPaused)
            {
                GM.Inst.TogglePaused();
            }
            yield return UnloadMission();
        }

        UIM.Inst.UICameraFade.FadeToLoadingScreen(CAMERA_FADE_TIME);

        yield return logoutRoutine.WaitForSeconds(CAMERA_FADE_TIME);

        SLM.Inst.ResetUserHasSelectedSaveSlotThisSession();

        // After logout every controller goes to player one, undoing the removal from player 0
        // above.
        IM.Inst.AssignAllControllersToPlayerOne();

        // Remove currently open menus
        UIM.Inst.ClearStack(immediate: false);

        // Login is started without waiting; it runs on its own routine while this one ends.
        UserLogIn(true);
    }

    #region Auto Generate Team

    /// <summary>
    /// Create a team for the passed in mission, that fits the mission parameters 
    /// Start from the required characters and fill up to the team size with existing actors, then recommended characters
    /// Assign teams to the mission selected characters
    /// </summary>
    /// <param name="mission"></param>
    public void AutoGeneratePlayerTeam(MissionData mission, List<Actor> existingActors)
    {
        // Required characters always come first, even when there are more of them than the team
        // size.
        List<PoolableActorType> blueTeam = new List<PoolableActorType>();
        blueTeam.AddRange(mission.requiredCharacters);

        // If there's no "Solo Character" scenario, generate a team if necessary
        if (blueTeam.Count < mission.TeamSize)
        {
            // Fill team with existing actors
            if (existingActors != null)
            {
                // Fill team with existing actors
                for (int i = 0; blueTeam.Count < mission.TeamSize && i < existingActors.Count; i++)
                {
                    // Existing actors are skipped when already on the team or listed as invalid
                    // for the mission.
                    Actor actor = existingActors[i];
                    if (!blueTeam.Contains(actor.PoolableActorType) && !mission.invalidCharacters.Contains(actor.PoolableActorType))
                    {
                        blueTeam.Add(actor.PoolableActorType);
                    }
                }
            }

            // Fill team with recommended characters
            if (blueTeam.Count < mission.TeamSize)
            {
                // j mirrors the team count, so with 1 required member, team size 3 and recommended
                // [A, B, C], only A and B are added.
                for (int i = 0, j = blueTeam.Count; j < mission.TeamSize && i < mission.recommendedCharacters.Count; i++, j++)
                {
                    blueTeam.Add(mission.recommendedCharacters[i]);
                }
            }
        }

        // Logs an error when the team is still short, but still assigns the shorter team.
        if (blueTeam.Count < mission.TeamSize)
        {
            Debug.LogError($"Failed to find a Team of size {mission.TeamSize} for Mission {mission.name}. " +
                $"Please ensure you have enough required and recommended Characters to make a full team.");
        }

        // The orange team is always empty here.
        List<PoolableActorType> orangeTeam = new List<PoolableActorType>();
        mission.SetSelectedTeams(blueTeam, orangeTeam);
        CM.Inst.AssignCutsceneDialogueRoles(blueTeam, mission);
    }

    /// <summary>
    /// Loads a scene additively and sets up the scene shader parameters once the load is done.
    /// </summary>
    IEnumerator LoadSceneAsyncRoutine(string sceneName)
    {
        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);

        while (!asyncLoad.isDone)
        {
            yield return null;
        }
        ShaderInitialisation.InitialiseSceneShaderParameters();
    }

    /// <summary>
    /// Polls the unload each frame until it is done.
    /// </summary>
    IEnumerator UnloadSceneAsyncRoutine(string sceneName)
    {
        AsyncOperation asyncUnload = SceneManager.UnloadSceneAsync(sceneName);
        while (!asyncUnload.isDone)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Fades to the loading screen, waits for the mission stop, unloads the active game scene,
    /// loads and activates the hub, clears the mission and cutscene, frees unused assets, then
    /// opens the start menu and fades back in.
    /// </summary>
    IEnumerator UnloadGameSceneRoutine()
    {
        UIM.Inst.UICameraFade.ShowLoading();
        GM.Inst.SM.SilenceAllSounds(vo: false);

        UIM.Inst.UICameraFade.FadeToLoadingScreen(CAMERA_FADE_TIME);
        yield return unloadGameSceneRoutine.WaitForSeconds(CAMERA_FADE_TIME);

        // Waits until the stop requested by UnloadMission has been handled before unloading.
        while (GM.Inst.MissionStopRequested)
        {
            yield return null;
        }

        Scene activeScene = SceneManager.GetActiveScene();

        // Dialogue roles are cleared only when the mission's scene is not the active scene.
        if (mission != null && CM.Inst != null)
        {
            if (mission.SceneName != activeScene.name)
            {
                CM.Inst.ClearDialogueRoles();
            }
        }

        if (activeScene.name != GLOBAL_SCENE_NAME)
        {
            AsyncOperation asyncUnload = SceneManager.UnloadSceneAsync(SceneManager.GetActiveScene());
            while (!asyncUnload.isDone)
            {
                yield return null;
            }
            ShaderInitialisation.OnUnloadMissionScene();
        }

        // The hub is loaded additively and then made the active scene.
        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(HUB_SCENE_NAME, LoadSceneMode.Additive);
        while (!asyncLoad.isDone)
        {
            yield return null;
        }

        SceneManager.SetActiveScene(SceneManager.GetSceneByName(HUB_SCENE_NAME));
        // The game mode is read before mission is set to null just below.
        bool missionWasArcade = Util.IsArcade(mission.gameMode);

        mission = null;
        CM.Inst.ClearCutscene();
        // Unused assets are freed and garbage collected after the old scene is gone.
        yield return Resources.UnloadUnusedAssets();
        GC.Collect();



        // Arcade missions return to the arcade selection menu, pushed on top of the start menu.
        UIM.Inst.PushToStack(UIMenu.StartMenu, immediate: true);
        if (missionWasArcade) UIM.Inst.PushToStack(UIMenu.ArcadeSelectMenu, immediate: true);

        GM.Inst.SM.RestoreAllSounds();
        UIM.Inst.UICameraFade.FadeFromLoadingScreen(CAMERA_FADE_TIME);

        yield return loadGameSceneRoutine.WaitForSeconds(CAMERA_FADE_TIME);
    }

    /// <summary>
    /// Fades out, waits for the mission stop, unloads the current game scene, loads the new one
    /// additively, waits up to 10 seconds for the VO bank, activates the scene, starts the level
    /// and any checkpoint skip, then removes the loading screen and restores audio unless skipping.
    /// </summary>
    IEnumerator LoadGameSceneRoutine(string newSceneName)
    {
        float timeSinceLoad = Time.timeSinceLevelLoad;
        Util.ConditionalDebugLog("LM: Transitioning to scene " + newSceneName);

        // A second load started while one runs logs an error and ends without changing anything.
        if (IsTransitioningScene)
        {
            Debug.LogError("Attempted to load two levels at the same time");
            yield break;
        }
        GM.Inst.SM.PauseMusic(true);
        GM.Inst.SM.SilenceAllSounds(vo: false);

        UIM.Inst.UICameraFade.ShowLoading();
        UIM.Inst.UICameraFade.FadeToLoadingScreen(CAMERA_FADE_TIME);
        // Set after the fade starts and cleared only once the loading screen is removed below.
        IsTransitioningScene = true;

        yield return loadGameSceneRoutine.WaitForSeconds(CAMERA_FADE_TIME);

        // Waits until the requested mission stop has been handled before any unload.
        while (GM.Inst.MissionStopRequested)
        {
            yield return null;
        }

        Scene activeScene = SceneManager.GetActiveScene();
        // The global scene is never unloaded; any other active scene is unloaded, followed by
        // freeing assets and a garbage collection.
        if (activeScene.name != GLOBAL_SCENE_NAME)
        {
            Util.ConditionalDebugLog("LM: Active scene is " + activeScene.name + ", Async unloading...");
            AsyncOperation asyncUnload = SceneManager.UnloadSceneAsync(SceneManager.GetActiveScene());
            while (!asyncUnload.isDone) { yield return null; }
            Util.ConditionalDebugLog("LM: Async unload complete");
            ShaderInitialisation.OnUnloadMissionScene();
            yield return Resources.UnloadUnusedAssets();
            GC.Collect();
        }

        string message = "LM: Async Loading " + newSceneName + " " + (Time.timeSinceLevelLoad - timeSinceLoad).ToString();
        DM.Inst.DisplayGeneralInfo(message);
        Util.ConditionalDebugLog(message);

        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(newSceneName, LoadSceneMode.Additive);
        while (!asyncLoad.isDone)
        {
            yield return null;
        }

        // Wait a frame for scene scripts to start before destroying global UI
        yield return null;

        // Deltas are summed until 10 seconds; at 60 frames per second that is about 600 frames,
        // after which loading goes on even if banks are still loading.
        if (CommonLanguage.Inst.TryLoadVOBankForCurrentLanguage())
        {
            // Wait for it to load, until a timeout of 10 seconds

            float bankLoadTimeout = 0;
            while (RuntimeManager.AnyBankLoading() && bankLoadTimeout < 10)
            {
                bankLoadTimeout += Time.deltaTime;
                yield return null;
            }
        }

        DM.Inst.DisplayGeneralInfo("LM: Async load complete " + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("LM: Async load complete");

        Util.ConditionalDebugLog("LM: Setting Active scene to " + newSceneName);
        // The new scene becomes active, so objects created from here on are placed in it.
        SceneManager.SetActiveScene(SceneManager.GetSceneByName(newSceneName));

        DM.Inst.DisplayGeneralInfo("LM: initialize shader params" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("LM: Initializing Shader Parameters");
        ShaderInitialisation.InitialiseSceneShaderParameters();

        Util.ConditionalDebugLog("LM: Applying Shadow colors to scene");
        lbs.ApplyShadowColorRuntime(newSceneName);

        DM.Inst.DisplayGeneralInfo("LM:Running OnLevelStarts" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("LM: Running on Level Starts");
        CamM.Inst.OnLevelStart();
        DM.Inst.DisplayGeneralInfo("LM: OnLevelStarts called" + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());

        GM.Inst.StartLevel();
        bool skipping = GM.Inst.IsSkippingToCheckpoint;
        if (skipping)
            Util.ConditionalDebugLog("LM: Skipping to checkpoint");
        // Holds until the game manager has finished skipping to the checkpoint.
        while (GM.Inst.IsSkippingToCheckpoint)
            yield return null;

        DM.Inst.DisplayGeneralInfo("LM: Getting ready to remove loading screen " + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("LM: Getting ready to remove loading screen");

        // When the mission removes the loading screen itself and no checkpoint skip was requested,
        // this waits for the background to disappear. After 10 seconds it logs one error, then
        // sets the countdown to float.MaxValue so it does not log again, and keeps waiting.
        if (mission.MissionDismissesLoadingScreen && !RequiresMissionSkipping)
        {
            float backgroundFadeTimeout = 10;
            while (UIM.Inst.UICameraFade.isBackgroundVisible)
            {
                backgroundFadeTimeout -= Time.deltaTime;
                if (backgroundFadeTimeout <= 0)
                {
                    Debug.LogError("Background fade is lasting MORE than 10 seconds, is this Mission setup badly?");
                    backgroundFadeTimeout = float.MaxValue;
                }
                yield return null;
            }
        }
        else
        {
            // Otherwise this routine fades out the loading screen and waits for the fade to
            // finish.
            UIM.Inst.UICameraFade.FadeFromLoadingScreen(CAMERA_FADE_TIME);
            yield return loadGameSceneRoutine.WaitForSeconds(CAMERA_FADE_TIME);
        }

        //Need to be unpaused before anything can unpause music
        IsTransitioningScene = false;

        Util.ConditionalDebugLog("LM: Camera Faded, are we skipping: " + skipGroup);
        /* If we are skipping to a step further down, then don't
         * return the music/announcer audio */
        if (!skipping)
        {
            GM.Inst.SM.PauseMusic(false);
            GM.Inst.SM.RestoreAllSounds();
        }

        DM.Inst.DisplayGeneralInfo("LM: Scene transition complete " + (Time.timeSinceLevelLoad - timeSinceLoad).ToString());
        Util.ConditionalDebugLog("LM: Scene transition complete");
    }

    #endregion
    /// <summary>
    /// Records the current step's group; a step with a null or empty group leaves the previous skip
    /// group in place.
    /// </summary>
    public void SkipCurrentGroup()
    {
        if (!String.IsNullOrEmpty(GM.Inst.CurrentStep.Group))
        {
            skipGroup = GM.Inst.CurrentStep.Group;
        }

    }

    /// <summary>
    /// Clears the skip group so no group is skipped.
    /// </summary>
    public void ResetSkipGroup()
    {
        skipGroup = string.Empty;
    }

    /// <summary>
    /// Peeks at the front of the mission's step queue without removing it. Returns true only when
    /// that next step has a non-empty group equal to the current step's group; for a current group
    /// "A" and a next group "A" it is true, and for a next group "" it is false.
    /// </summary>
    public bool IsNextStepInGroup()
    {
        if (GM.Inst.CurrentStep != null)
        {
            var q = Mission?.MissionSteps;
            if (q != null)
            {
                if (q.Count > 0)
                {
                    string holdGroup = q.Peek().Group;
                    return !String.IsNullOrEmpty(holdGroup) && (holdGroup == GM.Inst.CurrentStep.Group);
                }
            }
        }
        return false;
    }


    /// <summary>
    /// Peeks at the next queued step and reports whether it is a cutscene; an empty or missing
    /// queue gives false.
    /// </summary>
    public bool IsNextMissionStepCutscene()
    {
        var q = Mission?.MissionSteps;
        if (q != null)
        {
            if (q.Count > 0)
            {
                return q.Peek() is CutsceneStep;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike the peek queries above, this removes the next step from the mission's queue. Returns
    /// false with a null step when no mission is set or the queue is empty.
    /// </summary>
    public bool TryGetNextMissionStep(out MissionStep nextStep)
    {
        var q = Mission?.MissionSteps;
        if (q != null)
        {
            if (q.Count > 0)
            {
                nextStep = q.Dequeue();
                return true;
            }
        }

        nextStep = null;
        return false;
    }

    /// <summary>
    /// Returns true whenever a mission is set, even if its fail conditions are null.
    /// </summary>
    public bool TryGetCurrentFailConditions(out MissionFailConditions failConditions)
    {
        failConditions = null;
        if (Mission != null)
        {
            failConditions = Mission.MissionFailConditions;
            return true;
        }
        return false;
    }

    /// <summary>
    /// GameMode.MAX is the value handed back when no mission is set and the method returns false.
    /// </summary>
    public bool TryGetCurrentGameMode(out GameMode gameMode)
    {
        gameMode = GameMode.MAX;
        if (Mission != null)
        {
            gameMode = Mission.gameMode;
            return true;
        }
        return false;
    }
}
