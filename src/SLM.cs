/*
 * Manages save data: three numbered slots of game progress, three matching slots of settings and
 * one DLC record, each held by a SaveContainer that serializes its object to bytes and hands them
 * to platform storage. Save queues a flag set and drains the queue in one coroutine, writing the
 * current game slot, every settings slot and the DLC record in that order. Load reads the selected
 * files container by container. Anything that failed to load or deserialize comes back marked
 * Fresh, and InitialiseSaveDatas then fills it with starting progression. The DLC record is filled
 * first because game-slot skin unlocks read it. Static accessors and slot methods go through
 * currentSaveSlot, so changing the slot changes what SaveDataGame returns.
 */
using Syvebex.Common;
using static Syvebex.Common.Serializer;
using CS.Platform;
using CS.Platform.Systems.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public class SLM : MonoBehaviour, IUnityObjectSerializer
{
    #region Static
    public const int NUM_SAVE_SLOTS = 3;

    /// <summary>
    /// Each slot's file name is its prefix followed by the slot index, so game slots are
    /// "SaveDataGame0" to "SaveDataGame2". The DLC file has no index because there is only one DLC
    /// container.
    /// </summary>
    public const string SAVE_DATA_GAME_PREFIX="SaveDataGame";
    public const string SAVE_DATA_SETTINGS_PREFIX="SaveDataSettings";
    public const string SAVE_DATA_DLC_FILENAME="SaveDataDLC";

    private static SLM _inst;
    public static SLM Inst
    {
        get
        {
            // Falls back to a scene search only until OnLMAwake assigns the instance directly.
            if (_inst == null)
            {
                _inst = FindObjectOfType<SLM>();
            }
            return _inst;
        }
    }

    /// <summary>
    /// Reads the container of whichever slot is current, so the result changes after
    /// TrySetSaveSlot. It is null until a load, save or clear has created the slot's object.
    /// </summary>
    public static SaveDataGame SaveDataGame {
        get { return Inst.SaveDataGameContainer.SaveObject as SaveDataGame;}
    }
    public static SaveDataSettings SaveDataSettings {
        get { return Inst.saveDataSettingsContainer.SaveObject as SaveDataSettings;}
    }
    public static SaveDataDLC SaveDataDLC {
        get { return Inst.saveDataDLCContainer.SaveObject as SaveDataDLC;}
    }

    public bool HasUserSelectedSaveSlotThisSession 
    {
        get {
            return userHasSelectedSaveSlotThisSession;
        }
    }

    /// <summary>
    /// Bit flags, so requests combine with bitwise OR and are tested with AND. GameAndSettings is 1
    /// | 2 = 3 and All is 1 | 2 | 4 = 7.
    /// </summary>
    public enum SaveFiles {
        None = 0,
        Game = 1 << 0,
        Settings = 1 << 1,
        DLC = 1 << 2,
        GameAndSettings = Game | Settings,
        All = Game | Settings | DLC
    }
    #endregion

    /// <summary>
    /// Indexes the slot array with currentSaveSlot, which TrySetSaveSlot keeps within 0 to
    /// NUM_SAVE_SLOTS - 1.
    /// </summary>
    private ISaveDataContainer SaveDataGameContainer
    {
        get {
            return saveDataGameSlots[currentSaveSlot];
        }
    }
    private ISaveDataContainer saveDataSettingsContainer
    {
        get {
            return saveDataSettingsSlots[currentSaveSlot];
        }
    }

    public bool IsSaving {
        get {
            return saveRoutine.IsRunning;
        }
    }
    public bool IsLoading {
        get {
            return loadRoutine.IsRunning;
        }
    }

    /// <summary>
    /// Registers this object as the serializer's Unity object handler and builds empty containers
    /// for every file. No data is read here; Load must run before any SaveObject is available.
    /// </summary>
    public void OnLMAwake()
    {
        _inst = this;
        Serializer.Retain(false);
        Serializer.SetUnityObjectSerializer(this);
        CreateSaveDatas(SaveFiles.All);
    }

    public WaitWhile Save(SaveFiles saveFiles = SaveFiles.GameAndSettings)
    {
        if (DM.Inst != null)
        {
            DM.Inst.DisplayGeneralInfo("[SAVELOAD] Starting Save");
        }

        // Deduplicates only identical values. A pending Game request does not absorb a later
        // GameAndSettings request, so both run.
        if (!queuedSaves.Contains(saveFiles))
        {
            queuedSaves.Enqueue(saveFiles);
        }

        // A request made while a save is running is picked up by that running routine, because it
        // loops until the queue is empty. Such a caller gets Routine.WaitNone rather than a handle
        // to the running routine.
        if (!IsSaving) {
            return saveRoutine.Start(SaveRoutine());
        }
        return Routine.WaitNone;
    }

    private IEnumerator SaveRoutine()
    {
        SaveFiles saveFiles;
        ISaveDataContainer container;

        UIM.Inst?.DisplayAutosaveIcon();

        while (queuedSaves.Count > 0)
        {
            saveFiles = queuedSaves.Dequeue();

            // Each queued batch waits until platform storage is neither loading nor saving before
            // writing anything.
            while (Storage.IsLoading || Storage.IsSaving)
            {                
                yield return null;
            }
            hasSaveFailed = false;
            saveComplete = false;    

            SLMLog("Starting save");
            
            // Only the current game slot is written, whereas the settings branch below writes
            // every settings slot. Settings shared across slots, such as language, therefore reach
            // every settings file.
            if ((saveFiles & SaveFiles.Game) != 0 && !hasSaveFailed)
            {
                container = SaveDataGameContainer;
                container.Save();
                // Each container is waited on before the next starts, so at most one write is in
                // flight per batch.
                while (container.isSaving)
                {
                    yield return null;
                }
                container = null;
            }

            if ((saveFiles & SaveFiles.Settings) != 0 && !hasSaveFailed)
            {
                var containers = saveDataSettingsSlots;

                foreach (var slotContainer in containers)
                {
                    container = slotContainer;
                    if (container != null)
                    {
                        container.Save();
                        while (container.isSaving)
                        {
                            yield return null;
                        }
                    }
                    container = null;
                }
            }

            if ((saveFiles & SaveFiles.DLC) != 0 && !hasSaveFailed)
            {
                container = saveDataDLCContainer;
                container.Save();
                while (container.isSaving)
                {
                    yield return null;
                }
                container = null;
            }

            SLMLog("Completed save");

            if(DM.Inst != null)
            {
                DM.Inst.DisplayGeneralInfo("[SAVELOAD] Save Complete");
            }
        }
    }

    /// <summary>
    /// A request made while a load is running is dropped, not queued, and the call returns
    /// Routine.WaitNone.
    /// </summary>
    public WaitWhile Load(SaveFiles saveFiles = SaveFiles.All)
    {
        if (DM.Inst != null)
        {
            DM.Inst.DisplayGeneralInfo("[SAVELOAD] Starting Load");
        }

        if (!loadRoutine.IsRunning)
        {
            return loadRoutine.Start(LoadRoutine(saveFiles));
        }
        return Routine.WaitNone;
    }

    /// <summary>
    /// Loads every slot of each selected kind, not just the current one, and yields each
    /// container's load so they run in sequence. The callback fires only after all selected files
    /// are done.
    /// </summary>
    private IEnumerator LoadRoutine(SaveFiles saveFiles)
    {
        loadComplete=false;
        hasLoadFailed = false;
        if ((saveFiles & SaveFiles.Game) != 0) {
            for (int i=0;i<NUM_SAVE_SLOTS;i++){
                yield return saveDataGameSlots[i].Load();
            }
        }
        if ((saveFiles & SaveFiles.Settings) != 0) {
            for (int i=0;i<NUM_SAVE_SLOTS;i++){
                yield return saveDataSettingsSlots[i].Load();
            }
        }
        if ((saveFiles & SaveFiles.DLC) != 0) {
            yield return saveDataDLCContainer.Load();
        }
        loadComplete=true;
        if(DM.Inst != null)
        {
            DM.Inst.DisplayGeneralInfo("[SAVELOAD] Load Complete");
        }
        if (onLoadComplete != null) {
            onLoadComplete();
        }
    }

    private Action onLoadComplete=null;
    /// <summary>
    /// Removing before adding keeps a callback from being registered twice if it is passed in
    /// again.
    /// </summary>
    public void RegisterLoadCompleteCallback(Action callback) {
        onLoadComplete -= callback;
        onLoadComplete += callback;
    }
    public void DeregisterLoadCompleteCallback(Action callback) {
        onLoadComplete -= callback;
    }

    #region Containers
    /// <summary>
    /// Creates containers with empty SaveObjects; their data appears only after Load, Save or Clear
    /// runs on them.
    /// </summary>
    private void CreateSaveDatas(SaveFiles saveFiles)
    {
        if ((saveFiles & SaveFiles.Game) != 0) {
            for (int i=0;i<NUM_SAVE_SLOTS;i++){
                saveDataGameSlots[i] = new SaveContainer<SaveDataGame>(SAVE_DATA_GAME_PREFIX+i);
            }
        }
        if ((saveFiles & SaveFiles.Settings) != 0) {
            for (int i=0;i<NUM_SAVE_SLOTS;i++){
                saveDataSettingsSlots[i] = new SaveContainer<SaveDataSettings>(SAVE_DATA_SETTINGS_PREFIX+i);
            }
        }
        if ((saveFiles & SaveFiles.DLC) != 0) {
            saveDataDLCContainer = new SaveContainer<SaveDataDLC>(SAVE_DATA_DLC_FILENAME);
        }
    }

    /// <summary>
    /// Affects only the current slot's game and settings containers. Other slots are untouched, and
    /// the DLC record is cleared only when the flag is set.
    /// </summary>
    public void ClearSave(bool debug_clearDLC=false)
    {
        SaveDataGameContainer.Clear();
        saveDataSettingsContainer.Clear();
        if (debug_clearDLC) {
            saveDataDLCContainer.Clear();
        }
    }
    #endregion

    #region Utils
    private static void SLMLog(string message)
    {
    }
    private string GetSaveDataBasePath()
    {
        return Application.persistentDataPath;
    }
    #endregion

    #region Specific Save Data Handling


    /// <summary>
    /// Returns null only when the current slot has no container; an existing container whose object
    /// is not yet loaded also yields null through the cast.
    /// </summary>
    public SaveDataGame GetMainGameSaveData()
    {
        if (SaveDataGameContainer == null) { return null; }

        return SaveDataGameContainer.SaveObject as SaveDataGame;
    }

    public SaveDataSettings GetSettingsSaveData()
    {
        if (saveDataSettingsContainer == null) { return null; }

        return saveDataSettingsContainer.SaveObject as SaveDataSettings;
    }

    public void ResetUserHasSelectedSaveSlotThisSession()
    {
        Debug.Log("RESET?!");
        userHasSelectedSaveSlotThisSession = false;
    }

    /// <summary>
    /// Probes each slot by switching currentSaveSlot, because SaveDataGame always reads the current
    /// slot. The starting slot is restored on both exit paths so the check leaves the selection
    /// unchanged.
    /// </summary>
    public bool HaveAnySaveSlotsBeenAssignedByUser
    {
        get {
            int startingSlot = currentSaveSlot;
            for (int i=0; i<NUM_SAVE_SLOTS; i++)
            {
                if (TrySetSaveSlot(i) && SaveDataGame.HasUserAssignedThisSlot) {
                    TrySetSaveSlot(startingSlot);
                    return true; 
                }
            }
            TrySetSaveSlot(startingSlot);
            return false;
        }
    }

    /// <summary>
    /// Valid indices are 0 to NUM_SAVE_SLOTS - 1; anything else leaves currentSaveSlot unchanged
    /// and returns false. OnUserAssignedSlot is called after the assignment, so it marks the newly
    /// selected slot's data.
    /// </summary>
    public bool TrySetSaveSlot(int slotIDX, bool userSelection=false) {
        if (slotIDX >= 0 && slotIDX < NUM_SAVE_SLOTS) {
            currentSaveSlot = slotIDX;
            if (userSelection) {
                userHasSelectedSaveSlotThisSession = true;
                SaveDataGame.OnUserAssignedSlot();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first settings slot, in index order, whose language was set by the user and is
    /// not the -1 default. The out value stays -1 when none qualifies.
    /// </summary>
    public bool TryGetLanguage(out int language)
    {
        ISaveDataContainer[] settingsSlots = saveDataSettingsSlots;
        language = -1;
        for (int i=0;i<settingsSlots.Length;i++) {
            if (settingsSlots[i] != null) {
                SaveDataSettings container = settingsSlots[i].SaveObject as SaveDataSettings;
                if (container != null && container.userSetLanguage && container.language != -1) {
                    language = container.language;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Writes to every loaded settings slot so all slots agree, which lets TryGetLanguage take the
    /// first match.
    /// </summary>
    public void SetLanguage(int language)
    {
        ISaveDataContainer[] settingsSlots = saveDataSettingsSlots;
        for (int i=0;i<settingsSlots.Length;i++) {
            if (settingsSlots[i] != null) {
                SaveDataSettings container = settingsSlots[i].SaveObject as SaveDataSettings;
                if (container != null) {
                    container.language = language;
                    container.userSetLanguage = true;
                }
            }
        }
    }

    public void SetResolutionIndex(int index)
    {
        ISaveDataContainer[] settingsSlots = saveDataSettingsSlots;
        for (int i=0;i<settingsSlots.Length;i++) {
            if (settingsSlots[i] != null) {
                SaveDataSettings container = settingsSlots[i].SaveObject as SaveDataSettings;
                if (container != null) {
                    container.resolutionSettingIndex = index;
                }
            }
        }
    }

    /// <summary>
    /// Unlike TryGetLanguage, this ignores the stored value and reports true even if language is
    /// -1.
    /// </summary>
    public bool LanguageIsUserSet()
    {
        ISaveDataContainer[] settingsSlots = saveDataSettingsSlots;
        for (int i=0;i<settingsSlots.Length;i++) {
            if (settingsSlots[i] != null) {
                SaveDataSettings container = settingsSlots[i].SaveObject as SaveDataSettings;
                if (container != null && container.userSetLanguage) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Spark points are computed before SetHighestCompletedDifficulty records this run.
    /// GetEarnedSparkPoints subtracts what the recorded difficulty already paid, so raising the
    /// record first would lower the award.
    /// </summary>
    public void OnMissionComplete(MissionData mission) {
        SaveDataGame container = SaveDataGame;
        if (mission.gameMode == GameMode.Campaign) {
            int campaignIDX = CommonBase<CommonProgressionData>.Inst.GetMissionIndex(mission);
            container.UnlockAllForCampaignMission(mission);
            // The statistic is sent only when TrySetHighestMissionIndex reports success.
            if (container.TrySetHighestMissionIndex(campaignIDX)) {
                AM.Inst?.SetStatistic("CompletedMissionIdx", campaignIDX);
            }
            container.AddSparkPoints(GetEarnedSparkPoints(mission));
            container.SetHighestCompletedDifficulty(campaignIDX, GM.Inst.currentDifficulty);
        }
        else if (Util.IsArcade(mission.gameMode))
        {
            container.UnlockAllForCompletedArcadeMission(mission.gameMode, mission.Biome, GM.Inst.currentDifficulty);
        }
    }

    /// <summary>
    /// Pays only the difference between the current difficulty's reward and the reward for the best
    /// difficulty already completed, floored at zero. If current is worth 30 and the best completed
    /// is worth 10, the result is 20. Replaying at 10 after completing at 30 gives max(-20, 0) = 0.
    /// </summary>
    public int GetEarnedSparkPoints(MissionData mission)
    {
        SaveDataGame gameSave = SaveDataGame;

        int campaignIDX = CommonBase<CommonProgressionData>.Inst.GetMissionIndex(mission);

        Difficulty highestCompletedDifficulty = gameSave.GetHighestCompletedDifficulty(campaignIDX);
        Difficulty currentDifficulty = GM.Inst.currentDifficulty;

        int alreadyEarned = mission.GetSparkPointsForDifficulty(highestCompletedDifficulty);

        return Mathf.Max(mission.GetSparkPointsForDifficulty(currentDifficulty) - alreadyEarned, 0);
    }

    public bool CheckForNewDLCPurchases(bool log=true)
    {
        bool hasUpdatedAny = false;
        CommonProgressionData comProg = CommonBase<CommonProgressionData>.Inst;
        SaveDataDLC saveData = SaveDataDLC;
        DLCActionType action = DLCActionType.NONE;

        // Only the first DLC query, the first DLC skin or CubeMode if there is none, receives the
        // primary-user validity result; every later query is passed false.
        bool multiUser = CS.Platform.Users.PrimaryUser.IsValid();

        foreach (SkinData skin in comProg.skinDatas)
        {
            for (int i=0;i<skin.skins.Length;i++)
            {
                var skinMatData = skin.skins[i];
                if (skinMatData.isDLC)
                {
                    action = LM.Inst.PlatformStore.OwnsDLC(skinMatData.dlcID, multiUser);

                    Debug.Log("DLC: " + skinMatData.name + " was " + action);

                    switch (action)
                    {
                        case DLCActionType.ADD:
                            // Results are ORed, so one change anywhere makes the method report
                            // true and trigger a DLC save.
                            hasUpdatedAny |= saveData.TryUnlockDLC(skinMatData.dlcID);  
                            break;                        
                        case DLCActionType.REMOVE:
                            hasUpdatedAny |= saveData.TryRemoveDLC(skinMatData.dlcID);
                            break;
                        case DLCActionType.NONE:
                            break;
                    }
                    multiUser = false;
                }
            }
        }

        action = LM.Inst.PlatformStore.OwnsDLC(DLCID.CubeMode, multiUser);
        switch (action)
        {
            case DLCActionType.ADD:
                hasUpdatedAny |= saveData.TryUnlockDLC(DLCID.CubeMode);                
                break;
            case DLCActionType.REMOVE:
                hasUpdatedAny |= saveData.TryRemoveDLC(DLCID.CubeMode);
                break;
            case DLCActionType.NONE:
                break;
        }
                

        // Queues a DLC-only save, which runs through the same queue as other saves.
        if (hasUpdatedAny)
        {
            Save(SaveFiles.DLC);
        }

        return hasUpdatedAny;
    }
    #endregion

    #region Debug
    /// <summary>
    /// The bound is inclusive and also capped at MissionCount. An idx of 2 unlocks missions 0, 1
    /// and 2, and a negative idx unlocks nothing.
    /// </summary>
    public void UnlockAllUpToMission(int idx)
    {
        CommonProgressionData comProg = CommonBase<CommonProgressionData>.Inst;
        SaveDataGame saveData = SaveDataGame;
        for (int i=0;i<=idx && i < comProg.MissionCount;i++) {
            MissionData mission = comProg.GetMissionDataAtIndex(i);
            saveData.UnlockAllForCampaignMission(mission);
        }
    }

    /// <summary>
    /// Works on the current slot only, through SaveDataGame.
    /// </summary>
    public void UnlockAll()
    {
        CommonProgressionData comProg = CommonBase<CommonProgressionData>.Inst;
        SaveDataGame saveData = SaveDataGame;

        //Unlock all actors
        foreach (PoolableActorType actorType in comProg.allAutobots) {
            saveData.UnlockActor(actorType);
        }

        saveData.SetShopTutorialCompleted();
        saveData.UnlockAllAbilitiesFromMissions();
        saveData.UnlockAllForAllArcadeModes();
        // MissionCount - 1 is the last valid mission index, so the whole campaign counts as
        // reached.
        saveData.TrySetHighestMissionIndex(CommonBase<CommonProgressionData>.Inst.MissionCount-1);
    }

    public void UnlockAllDLC() 
    {
        foreach (DLCID id in CommonBase<CommonDLC>.Inst.DEBUG_DLCInfoKeys) {
            SaveDataDLC.TryUnlockDLC(id);
        }
    }
    public void LockAllDLC()
    {
        foreach (DLCID id in CommonBase<CommonDLC>.Inst.DEBUG_DLCInfoKeys) {
            SaveDataDLC.TryRemoveDLC(id);
        }
    }

    #endregion

    #region Save Data Initialisation
    /// <summary>
    /// Expects a completed Load, since SaveObject is created only by a container's load, save or
    /// clear. The DLC record is handled first because InitialiseSaveDataGame reads DLC unlocks for
    /// skins. Clearing Fresh afterwards stops a later call from resetting initialised data.
    /// </summary>
    public void InitialiseSaveDatas()
    {
        if (saveDataDLCContainer.SaveObject.Fresh) {
            InitialiseSaveDataDLC();
            saveDataDLCContainer.SaveObject.Fresh=false;
        }
        for (int i=0;i<NUM_SAVE_SLOTS;i++)
        {
            if (saveDataGameSlots[i].SaveObject.Fresh) {
                InitialiseSaveDataGame(i);
                saveDataGameSlots[i].SaveObject.Fresh = false;
            }
            if (saveDataSettingsSlots[i].SaveObject.Fresh) {
                InitialiseSaveDataSettings(i);
                saveDataSettingsSlots[i].SaveObject.Fresh = false;
            }
        }
    }

    private void InitialiseSaveDataDLC()
    {
        CheckForNewDLCPurchases();
    }

    private void InitialiseAllSaveDataGames()
    {
        for (int i=0;i<NUM_SAVE_SLOTS;i++) {
            InitialiseSaveDataGame(i);
        }
    }

    /// <summary>
    /// Writes directly into the given slot's object rather than the current one. All autobots are
    /// added as locked before the initial list unlocks some of them.
    /// </summary>
    private void InitialiseSaveDataGame(int slotIDX)
    {
        CommonProgressionData comProg = CommonBase<CommonProgressionData>.Inst;
        SaveDataGame gameSaveContainer = saveDataGameSlots[slotIDX].SaveObject as SaveDataGame;
        SaveDataDLC saveDataDLC= SaveDataDLC;

        foreach (PoolableActorType p in comProg.allAutobots) {
            gameSaveContainer.AddLockedActor(p);
        }

        foreach (PoolableActorType p in comProg.initialActorUnlocks) {
            gameSaveContainer.UnlockActor(p);
        }
        foreach (AbilityWrapper ab in comProg.initialAbilityUnlocks) {
            gameSaveContainer.UnlockAbility(ab, false);
            gameSaveContainer.UnlockAbility(ab, true);
        }
        foreach (AbilityWrapper ab in comProg.initialPurchasableAbilities) {
            gameSaveContainer.UnlockForPurchase(ab);
        }
        gameSaveContainer.SetSparkPoints(comProg.initialSparkPoints);
        gameSaveContainer.SetUpMissionDifficultyCompletions();

        foreach (SkinData s in comProg.skinDatas) {
            for (int i=0;i<s.skins.Length;i++) {
                SkinData.SkinMaterialData skinMat = s.skins[i];
                if (skinMat.isDLC) {
                    // A DLC skin is unlocked only when the DLC record already holds it; otherwise
                    // the rest of this iteration is skipped.
                    if (!saveDataDLC.IsDLCUnlocked(skinMat.dlcID)) {
                        continue;
                    }
                    gameSaveContainer.UnlockSkin(s.actor, i);                    
                }
                if (s.skins[i].unlockedByDefault) {
                    gameSaveContainer.UnlockSkin(s.actor, i);
                }
            }
        }

        // Converts the integers 0 through 6 to GameMode and unlocks the starting arcade entry for
        // each one that Util.IsArcade accepts.
        for (int i=0;i<7;i++) {
           GameMode gameMode = (GameMode)i;
            if (Util.IsArcade(gameMode)) {
                 gameSaveContainer.UnlockOrCompleteArcadeMission(gameMode, Biome.Suburbs, Difficulty.Easy, false);
            }
        }

        // UnlockAllUpToMission uses the current slot through SaveDataGame, so slotIDX is made
        // current for the call and the previous slot is restored afterwards.
        int previousSlot = currentSaveSlot;
        currentSaveSlot = slotIDX;
        UnlockAllUpToMission(comProg.debug_lastCompletedMissionIndex);
        currentSaveSlot = previousSlot;
    }

    private void InitialiseAllSaveDataSettings()
    {
        for (int i=0;i<NUM_SAVE_SLOTS;i++){
            InitialiseSaveDataSettings(i);
        }
    }

    private void InitialiseSaveDataSettings(int slotIDX)
    {
        SaveDataSettings settingsSaveContainer = saveDataSettingsSlots[slotIDX].SaveObject as SaveDataSettings;
        settingsSaveContainer.AllowAllAutoTutorials();
    }
    #endregion

    #region Internal Classes

    public interface ISaveData
    {
        void SetTestValue(int value);
        int GetTestValue();
        bool Fresh { get; set; }
        void Reset();
    }

    /// <summary>
    /// SaveObject is null until the container's first load, save or clear.
    /// </summary>
    public interface ISaveDataContainer
    {
        WaitWhile Save();
        WaitWhile Load();
        void Clear();

        bool isSaving { get;}
        ISaveData SaveObject { get;}
    }

    /// <summary>
    /// T needs a parameterless constructor so the container can build a default object whenever
    /// loading fails or nothing has been loaded.
    /// </summary>
    private class SaveContainer<T> : ISaveDataContainer where T : class, ISaveData, new()
    {
        private string fileName;
        private T saveObject;

        private bool saveComplete;
        public bool isSaving { get { return !saveComplete;} }
        public ISaveData SaveObject {get { return saveObject as ISaveData;}}
        private Routine saveRoutine = new Routine(false);
        private Routine loadRoutine = new Routine(false);

        public SaveContainer(string fileName) {
            this.fileName = fileName;
        }

        public WaitWhile Save()
        {
            return saveRoutine.Start(SaveRoutine());
        }

        private IEnumerator SaveRoutine()
        {
            saveComplete = false;
            // Saving before any load writes a default object rather than failing on null.
            if (saveObject == null) {
                saveObject = new T();
            }            

            byte[] bytesToSave = Serializer.SerializeToMemory(saveObject, -1, null);

            if (bytesToSave == null || bytesToSave.Length == 0) {
                SLMLog("Serialization failed!");
            }

            yield return null;
            SLMLog("Setting off save task");
            
            SingleStorageTask task = new SingleStorageTask
            {
                Cloud = true,
                Data = bytesToSave,
                File = fileName,
                LocalID = Users.LocalID()
            };
            CS.Platform.Storage.Save(task);
            while (!task.IsComplete)
            {
                yield return null;
            }

            if (task.IsFail)
            {
                // Only this exact SystemResult value sets the shared static hasSaveFailed; any
                // other failure is just logged.
                if (task.SystemResult == 4294967279u) {
                    SLMLog("Saving has failed due to storage error! Skipping all future saves!");
                    hasSaveFailed= true;
                }
                SLMLog("SAVE FAILED");
            }
            else
            {
                SLMLog("Completed save task successfully");
            }
            // Set on both success and failure so SLM's wait on isSaving always ends.
            saveComplete=true;
        }

        public WaitWhile Load()
        {
            return loadRoutine.Start(LoadRoutine());
        }

        public IEnumerator LoadRoutine()
        {
            SingleStorageTask task = new SingleStorageTask
            {
                Cloud = true,
                File = fileName,
                LocalID = Users.LocalID()
            };
            // Once any container has set the static hasLoadFailed, later loads skip storage and
            // fall through to the fresh-object branch.
            if (!hasLoadFailed) {
                CS.Platform.Storage.Load(task);
                while (!task.IsComplete) {
                    yield return null;
                }
                yield return null;
            }
            if (!hasLoadFailed && task.IsSuccessful && task.Data != null)
            {
                Debug.Log(string.Format("SLM: {0}, datalen: {1}", typeof(T), task.Data.Length));
                try 
                {
                    // A deserialization exception is caught and replaced with a default object
                    // marked Fresh, so a damaged file is reinitialised rather than stopping the
                    // load sequence.
                    saveObject = Serializer.DeserialiseFromMemory<T>(task.Data, 0, -1, null);
                }
                catch (Exception e) {
                    Debug.LogException(e);
                    saveObject = new T();
                    saveObject.Fresh = true;
                }
                SLMLog(string.Format("Successful {0} Load! Test Value was: {1}", fileName, saveObject.GetTestValue()));
            }
            else
            {
                // The storage read is skipped only after this exact SystemResult value has been
                // seen.
                if (task.SystemResult == 4294967279u)
                {
                    SLMLog("Loading has failed due to storage error! Skipping all future loads!");
                    hasLoadFailed = true;
                }

                // Missing data, a failed task or an earlier load failure all produce a Fresh
                // object for InitialiseSaveDatas to fill.
                saveObject = new T();
                saveObject.Fresh = true;
                SLMLog("Created new SaveData for " + fileName);
            }
        }

        /// <summary>
        /// The replacement object is built by T's constructor, and Fresh is left as that
        /// constructor sets it.
        /// </summary>
        public void Clear()
        {
            saveObject = new T();
        }
    }
    #endregion

    private Queue<SaveFiles> queuedSaves = new Queue<SaveFiles>(4);
    /// <summary>
    /// The arrays are SaveContainer arrays held as interface arrays. Through array covariance,
    /// storing any other ISaveDataContainer implementation in them throws
    /// ArrayTypeMismatchException.
    /// </summary>
    private ISaveDataContainer[] saveDataGameSlots = new SaveContainer<SaveDataGame>[NUM_SAVE_SLOTS];
    private ISaveDataContainer[] saveDataSettingsSlots = new SaveContainer<SaveDataSettings>[NUM_SAVE_SLOTS];

    /// <summary>
    /// Starts at 0, so the first slot is current until TrySetSaveSlot changes it.
    /// </summary>
    private int currentSaveSlot;
    private bool userHasSelectedSaveSlotThisSession=false;
    private bool saveComplete=false, loadComplete=false;
    /// <summary>
    /// Static so the nested SaveContainer instances can set and read them; every container shares
    /// one flag of each kind.
    /// </summary>
    private static bool hasLoadFailed = false;
    private static bool hasSaveFailed = false;
    private ISaveDataContainer saveDataDLCContainer;

    private Routine saveRoutine = new Routine(true);
    private Routine loadRoutine = new Routine(false);

    #region Serialization

    /// <summary>
    /// Registers the two save data types with the serializer, along with the Unity, game and core
    /// library assemblies.
    /// </summary>
    private void PrecacheTypes()
    {
        List<Type> types = new List<Type>(){ typeof(SaveDataGame), typeof(SaveDataSettings) };

        Serializer.PrecacheTypes(types, new List<Type>(), new List<Assembly>() { typeof(GameObject).Assembly, typeof(SaveDataGame).Assembly, typeof(object).Assembly });
    }
    
    void IUnityObjectSerializer.SerializePrefabInstance(BinaryWriter writer, Serializer_Prefab prefabInstance)
    {
        Serializer.SerializePrefabInstanceDefault(writer, prefabInstance);
    }
    GameObject IUnityObjectSerializer.DeserializePrefabInstance(BinaryReader reader, GameObject prefab)
    {
        // Restores the prefab's name, since Unity's Instantiate appends "(Clone)" to copies.
        GameObject instance = GameObject.Instantiate(prefab);
        instance.name = prefab.name;
        return Serializer.DeserializePrefabInstanceDefault(reader, prefab, true, instance);
    }
    void IUnityObjectSerializer.SerializeGameObject(BinaryWriter writer, GameObject gameObject)
    {
        Serializer.SerializeGameObjectDefault(writer, gameObject);
    }
    GameObject IUnityObjectSerializer.DeserializeGameObject(BinaryReader reader)
    {
        return Serializer.DeserializeGameObjectDefault(reader);
    }
    void IUnityObjectSerializer.SerializeComponent(BinaryWriter writer, Component component)
    {
        Serializer.SerializeComponentDefault(writer, component);
    }
    Component IUnityObjectSerializer.DeserializeComponent(BinaryReader reader, Type type)
    {
        return Serializer.DeserializeComponentDefault(reader, type);
    }
    #endregion
}
