/*
 * Holds one save slot's game progress as a Unity-serializable SLM.ISaveData: spark points,
 * campaign mission and per-mission difficulty progress, a mid-mission checkpoint with its team,
 * actor and ability unlocks, skin choices, and arcade scores and unlocks. Most state lives in
 * lists of small structs searched linearly by key. Because struct elements are copies, methods
 * that change a scalar field write the element back by index, while changes to a struct's inner
 * List go through the shared list reference. Campaign and arcade abilities are tracked in separate
 * pools, and a campaign ability moves from purchasable to unlocked through UnlockForPurchase and
 * PurchaseAbility. Reset, SetUpMissionDifficultyCompletions, PercentComplete and the mission
 * unlock helpers read CommonProgressionData.Inst, so it must be available when they run.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SaveDataGame : SLM.ISaveData
{    
    /// <summary>
    /// Currency changed by AddSparkPoints and SetSparkPoints, and lowered by PurchaseAbility by the
    /// ability's cost.
    /// </summary>
    [SerializeField] private int sparkPoints;
    public int testValue;

    [SerializeField] private int highestCompletedMissionIndex = -1; // -1 means the player has not completed anything.
    [SerializeField] private int checkpointedMissionIndex = -1; // -1 means the game has not been checkpointed
    [SerializeField] private int checkpointIndex = -1; // -1 means the game has not been checkpointed
    /// <summary>
    /// Stored with the checkpoint; ClearCheckpointData and Reset set it back to 0.
    /// </summary>
    [SerializeField] private int checkpointEP;
    [SerializeField] private Difficulty checkpointDifficulty;
    /// <summary>
    /// Holds at most one entry per actor type when added through SetActorUnlockStatus, each with
    /// its lock state and its campaign and arcade ability selections; every lookup uses the first
    /// match.
    /// </summary>
    [SerializeField] private List<CharacterUnlockData> unlockedCharacters = new List<CharacterUnlockData>();    
    /// <summary>
    /// Team captured by AddCheckpointedActor, each entry with ability ids and HP; the entries are
    /// class instances, so their HP is edited in place.
    /// </summary>
    [SerializeField] private List<CheckpointActorAbilityData> checkpointedTeam = new List<CheckpointActorAbilityData>();    
    /// <summary>
    /// Ability ids offered for purchase in the campaign; UnlockAbility removes an id from here when
    /// it unlocks it in the campaign pool.
    /// </summary>
    [SerializeField] private List<int> purchasableAbilities = new List<int>();    
    /// <summary>
    /// Campaign and arcade unlocks are kept in two separate pools, chosen by the arcade flag on the
    /// ability methods.
    /// </summary>
    [SerializeField] private List<int> unlockedAbilities = new List<int>();    
    [SerializeField] private List<int> unlockedArcadeAbilities = new List<int>();    
    /// <summary>
    /// At most one best score per game mode, biome and difficulty, maintained by
    /// TrySetScoreForArcadeMission.
    /// </summary>
    [SerializeField] private List<ArcadeScoreData> arcadeScores = new List<ArcadeScoreData>();    
    /// <summary>
    /// One entry per game mode and biome, holding the highest difficulty unlocked so far.
    /// </summary>
    [SerializeField] private List<ArcadeDifficultyTuple> unlockedArcadeMissions = new List<ArcadeDifficultyTuple>();    
    [SerializeField] private List<ArcadeDifficultyTuple> completedArcadeMissions = new List<ArcadeDifficultyTuple>();    
    /// <summary>
    /// Indexed by mission; Difficulty.MAX marks a mission not completed at any difficulty, and
    /// SetUpMissionDifficultyCompletions sizes the list to the mission count.
    /// </summary>
    [SerializeField] private List<Difficulty> highestCompletedDifficulty = new List<Difficulty>();
    [SerializeField] private bool completedShopTutorial;
    public bool CompletedShopTutorial { get { return completedShopTutorial; } }
    /// <summary>
    /// Set by OnUserAssignedSlot and cleared only by Reset.
    /// </summary>
    [SerializeField] private bool hasUserAssignedThisSlot = false;
    public bool HasUserAssignedThisSlot { get { return hasUserAssignedThisSlot; } }
    public void OnUserAssignedSlot() { hasUserAssignedThisSlot = true; }
    [SerializeField] private bool fresh = true;
    public bool Fresh
    {
        get { return fresh; }
        set { fresh = value; }
    }
    public float PercentComplete
    {
        get
        {
            CommonProgressionData progression = CommonProgressionData.Inst;
            // Counts missions up to and including the highest completed index: index 4 with 10
            // missions gives 5 / 10 = 0.5, and the initial -1 gives 0.
            return (float)(highestCompletedMissionIndex + 1) / (float)progression.MissionCount;
        }
    }

    /// <summary>
    /// Counts how many GameMode values from 0 through 6 Util.IsArcade accepts.
    /// </summary>
    private static int GetNumberOfArcadeModes()
    {
        int count = 0;
        for (int i = 0; i < 7; ++i)
        {
            count += Util.IsArcade((GameMode)i) ? 1 : 0;
        }
        return count;
    }

    public int GetTestValue()
    {
        return this.testValue;
    }

    public void SetTestValue(int value)
    {
        this.testValue = value;
    }

    /// <summary>
    /// Returns every field, including the skin list, to its starting state and rebuilds the
    /// per-mission difficulty list from the current mission count.
    /// </summary>
    public void Reset()
    {
        checkpointedMissionIndex = -1;
        checkpointIndex = -1;
        highestCompletedMissionIndex = -1;
        checkpointEP = 0;
        checkpointDifficulty = Difficulty.Easy;
        testValue = 0;
        sparkPoints = 0;

        unlockedCharacters.Clear();
        purchasableAbilities.Clear();        
        checkpointedTeam.Clear();
        skinUnlockDatas.Clear();

        purchasableAbilities.Clear();
        unlockedAbilities.Clear();
        unlockedCharacters.Clear();
        highestCompletedDifficulty.Clear();

        hasUserAssignedThisSlot = false;

        arcadeScores.Clear();
        completedArcadeMissions.Clear();
        unlockedArcadeAbilities.Clear();
        unlockedArcadeMissions.Clear();

        // Refills highestCompletedDifficulty with one MAX entry per mission after it was cleared
        // above.
        SetUpMissionDifficultyCompletions();
        hasUserAssignedThisSlot = false;
        completedShopTutorial = false;
        Fresh = true;
    }

    /// <summary>
    /// Discards any recorded completions and adds one Difficulty.MAX per mission, so the list
    /// length follows the current MissionCount.
    /// </summary>
    public void SetUpMissionDifficultyCompletions()
    {
        highestCompletedDifficulty.Clear();

        for (int i = 0; i < CommonProgressionData.Inst.MissionCount; i++)
        {
            highestCompletedDifficulty.Add(Difficulty.MAX);
        }
    }

    /// <summary>
    /// Records a completion only if it beats the stored one, then grants achievements once every
    /// mission has some completion.
    /// </summary>
    public void SetHighestCompletedDifficulty(int missionIdx, Difficulty difficulty)
    {
        // Out-of-range indexes and MAX are ignored, so this call can neither add entries nor mark
        // a mission as uncompleted again.
        if (missionIdx >= 0 && missionIdx < highestCompletedDifficulty.Count && difficulty != Difficulty.MAX)
        {
            // Treats MAX as -1 so that any real difficulty beats an uncompleted mission; the
            // comparison relies on the numeric order of Difficulty.
            int highest = (int)(highestCompletedDifficulty[missionIdx] == Difficulty.MAX ? (Difficulty)(-1) : highestCompletedDifficulty[missionIdx]);

            if ((int)difficulty > highest)
            {
                highestCompletedDifficulty[missionIdx] = difficulty;

                // Any MAX entry stops the scan and blocks achievements; otherwise lowest ends as
                // the smallest completed difficulty across all missions.
                bool unlock = true;
                Difficulty lowest = Difficulty.MAX;
                foreach(var d in highestCompletedDifficulty)
                {
                    if(d == Difficulty.MAX)
                    {
                        unlock = false;
                        break;
                    }

                    if((int)d < (int)lowest)
                    {
                        lowest = d;
                    }
                }

                if(unlock)
                {
                    // Grants the achievement for the lowest difficulty and for each easier one:
                    // with missions at Hard, Medium and Hard, lowest is Medium, so MediumComplete
                    // and EasyComplete unlock. This runs again whenever a later call raises any
                    // mission.
                    switch(lowest)
                    {
                        case Difficulty.Easy:
                            AM.Inst.ImmediateAchievementUnlock("EasyComplete");
                            break;
                        case Difficulty.Medium:
                            AM.Inst.ImmediateAchievementUnlock("MediumComplete");
                            AM.Inst.ImmediateAchievementUnlock("EasyComplete");
                            break;
                        case Difficulty.Hard:
                            AM.Inst.ImmediateAchievementUnlock("HardComplete");
                            AM.Inst.ImmediateAchievementUnlock("MediumComplete");
                            AM.Inst.ImmediateAchievementUnlock("EasyComplete");
                            break;
                        // Reached only if lowest is none of Easy, Medium or Hard after the scan.
                        default:
                            Debug.LogError("Managed to get into here with no lowest difficulty.");
                            break;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Returns MAX both for uncompleted missions and for out-of-range indexes.
    /// </summary>
    public Difficulty GetHighestCompletedDifficulty(int missionIdx)
    {
        if (missionIdx >= 0 && missionIdx < highestCompletedDifficulty.Count)
        {            
            return highestCompletedDifficulty[missionIdx];
        }
        return Difficulty.MAX;
    }

    public int GetHighestCompletedMissionIndex()
    {
        return highestCompletedMissionIndex;
    }    

    /// <summary>
    /// Only raises the index; a lower or equal value is ignored and returns false, so progress
    /// never moves backwards through this method.
    /// </summary>
    public bool TrySetHighestMissionIndex(int value)
    {
        if (value > highestCompletedMissionIndex)
        {
            highestCompletedMissionIndex = value;
            return true;
        }

        return false;
    }

    public int GetCheckpointedMissionIndex()
    {
        return checkpointedMissionIndex;
    }

    /// <summary>
    /// Needs a checkpointed mission and a checkpoint index of at least 1, so both index 0 and the
    /// -1 left by ClearCheckpointData count as no checkpoint.
    /// </summary>
    public bool IsValidCheckpoint()
    {
        return checkpointedMissionIndex > -1 && checkpointIndex > 0;
    }

    /// <summary>
    /// The mission index and the checkpoint index are set separately; IsValidCheckpoint needs both.
    /// </summary>
    public void SetCheckpointedMissionIndex(int newMissionIdx)
    {
        checkpointedMissionIndex = newMissionIdx;
    }

    public int GetCheckpointIndex()
    {
        return checkpointIndex;
    }

    public void SetCheckpointIndex(int newCheckpointIdx)
    {
        checkpointIndex = newCheckpointIdx;
    }

    public int GetCheckpointEP()
    {
        return checkpointEP;
    }

    public void SetCheckpointEP(int ep)
    {
        checkpointEP = ep;
    }

    public Difficulty GetCheckpointDifficulty()
    {
        return checkpointDifficulty;
    }

    public void SetCheckpointDifficulty(Difficulty difficulty)
    {
        checkpointDifficulty = difficulty;
    }

    /// <summary>
    /// Returns the stored list itself, so a caller's changes alter the save data.
    /// </summary>
    public List<CheckpointActorAbilityData> GetCheckpointedActors()
    {
        return checkpointedTeam;
    }

    #region SKINS
    /// <summary>
    /// Per-actor skin state; as a struct it is copied out of the list, but unlockedSkins is a
    /// reference shared with the stored entry.
    /// </summary>
    [System.Serializable]
    public struct SkinUnlockData
    {
        public BaseActorType actorType;
        public List<int> unlockedSkins;
        public int selectedSkin;
    }

    [SerializeField] private List<SkinUnlockData> skinUnlockDatas = new List<SkinUnlockData>();

    /// <summary>
    /// Adds skinIdx to the actor's unlocked skins without duplicates, creating an entry with
    /// selectedSkin 0 the first time the actor is seen.
    /// </summary>
    public void UnlockSkin(BaseActorType actor, int skinIdx)
    {
        bool haveData = false;
        foreach (SkinUnlockData skinUnlock in skinUnlockDatas)
        {
            if (skinUnlock.actorType == actor)
            {
                if (!skinUnlock.unlockedSkins.Contains(skinIdx))
                {
                    // Adding through the loop copy still updates the stored entry because the list
                    // object is shared.
                    skinUnlock.unlockedSkins.Add(skinIdx);
                }

                haveData = true;
                break;
            }
        }

        if (!haveData)
        {
            SkinUnlockData newData = new SkinUnlockData() { actorType = actor, selectedSkin = 0 };
            newData.unlockedSkins = new List<int>();
            if (!newData.unlockedSkins.Contains(skinIdx))
            {
                newData.unlockedSkins.Add(skinIdx);
            }
            skinUnlockDatas.Add(newData);
        }
    }

    /// <summary>
    /// Each element is copied, edited if it matches and written back by index, because a change to
    /// selectedSkin on the struct copy alone would be lost. An actor with no entry gets no
    /// selection.
    /// </summary>
    public void SetSelectedSkin(BaseActorType actor, int skinIdx)
    {
        for (int i = 0; i < skinUnlockDatas.Count; ++i)
        {
            var skinUnlock = skinUnlockDatas[i];
            if (skinUnlock.actorType == actor)
            {
                skinUnlock.selectedSkin = skinIdx;
            }
            skinUnlockDatas[i] = skinUnlock;
        }        
    }

    /// <summary>
    /// Returns -1 when the actor has no skin entry yet.
    /// </summary>
    public int GetSelectedSkin(BaseActorType actor)
    {
        foreach (SkinUnlockData skinUnlock in skinUnlockDatas)
        {
            if (skinUnlock.actorType == actor)
            {
                return skinUnlock.selectedSkin;
            }
        }

        return -1;
    }

    public bool IsSkinUnlocked(BaseActorType actor, int skinIdx)
    {
        foreach (SkinUnlockData skinUnlock in skinUnlockDatas)
        {
            if (skinUnlock.actorType == actor)
            {
                return skinUnlock.unlockedSkins.Contains(skinIdx);
            }
        }

        return false;
    }
    #endregion

    /// <summary>
    /// Empties the checkpoint team and returns the checkpoint fields to their initial values, which
    /// makes IsValidCheckpoint false.
    /// </summary>
    public void ClearCheckpointData()
    {
        checkpointedTeam.Clear();
        checkpointEP = 0;
        checkpointedMissionIndex = -1;
        checkpointIndex = -1;
        checkpointDifficulty = Difficulty.Easy;
    }

    /// <summary>
    /// Snapshots the actor's current ability ids, skipping empty slots; an actor without an ability
    /// link is not added. A second call for the same actor adds another entry, and the HP methods
    /// then use the first one.
    /// </summary>
    public void AddCheckpointedActor(PoolableActorType actor)
    {
        ActorAbilityLink ability;
        if (GM.Inst.TryGetActorAbilityLink(actor, out ability))
        {
            List<int> abilityIds = new List<int>();
            foreach (AbilityWrapper wrapper in ability.CurrentAbilities)
            {
                if (wrapper != null)
                {
                    abilityIds.Add(wrapper.WrapperIdentifier);
                }
            }
            checkpointedTeam.Add(new CheckpointActorAbilityData(actor, abilityIds));
        }
    }

    /// <summary>
    /// Updates the first matching entry in place, which works because CheckpointActorAbilityData is
    /// a class; an actor not in the team is ignored.
    /// </summary>
    public void SetCheckpointedActorHP(PoolableActorType actor, int hp)
    {
        for (int i = 0; i < checkpointedTeam.Count; ++i)
        {
            if (checkpointedTeam[i].actorType == actor)
            {
                checkpointedTeam[i].currentHP = hp;
                break;
            }
        }
    }

    /// <summary>
    /// Returns false with hp 0 when the actor was not checkpointed; an added actor whose HP was
    /// never set reports int.MaxValue.
    /// </summary>
    public bool TryGetCheckpointedActorHP(PoolableActorType actor, out int hp)
    {
        for (int i = 0; i < checkpointedTeam.Count; ++i)
        {
            if (checkpointedTeam[i].actorType == actor)
            {
                hp = checkpointedTeam[i].currentHP;
                return true;
            }
        }

        hp = 0;
        return false;
    }

    /// <summary>
    /// An actor with no entry counts as locked, since the default struct from TryGetUnlockedActor
    /// has isUnlocked false.
    /// </summary>
    public bool IsActorUnlocked(PoolableActorType actorType)
    {
        CharacterUnlockData unlockData;
        return TryGetUnlockedActor(actorType, out unlockData)
            && unlockData.isUnlocked;
    }

    /// <summary>
    /// Appends the unlocked actors, in entry order, to the caller's list without clearing it.
    /// </summary>
    public void GetUnlockedActors(ref List<PoolableActorType> actorPrefabs)
    {
        foreach (CharacterUnlockData d in unlockedCharacters)
        {
            if (d.isUnlocked)
            {
                actorPrefabs.Add(d.actorType);
            }
        }
    }

    /// <summary>
    /// Creates a missing entry first, then overwrites isUnlocked with the requested status and
    /// writes the struct back by index, so the entry always ends with exactly that status.
    /// AddLockedActor on an unlocked actor therefore locks it again.
    /// </summary>
    private void SetActorUnlockStatus(PoolableActorType actor, bool unlockStatus)
    {
        int idx = -1;
        if (!TryGetUnlockedActorIndex(actor, out idx))
        {
            unlockedCharacters.Add(new CharacterUnlockData(startUnlocked: true, actor: actor));
            idx = unlockedCharacters.Count - 1;
        }

        CharacterUnlockData unlockData = unlockedCharacters[idx];
        unlockData.isUnlocked = unlockStatus;
        unlockedCharacters[idx] = unlockData;
    }

    public void UnlockActor(PoolableActorType actorType)
    {
        SetActorUnlockStatus(actorType, true);
    }

    public void AddLockedActor(PoolableActorType actorType)
    {
        SetActorUnlockStatus(actorType, false);
    }

    public void UnlockActors(IEnumerable<PoolableActorType> actorTypes)
    {
        foreach (var t in actorTypes)
        {
            UnlockActor(t);
        }
    }
    /// <summary>
    /// The constructor creates both selection lists; the parameterless default leaves them null.
    /// </summary>
    [System.Serializable]
    public struct CharacterUnlockData
    {
        public PoolableActorType actorType;
        public List<int> selectedAbilities;
        public List<int> selectedAbilitiesArcade;
        public bool isUnlocked;

        public CharacterUnlockData(bool startUnlocked = false, PoolableActorType actor = PoolableActorType.None)
        {
            actorType = actor;
            selectedAbilities = new List<int>();
            selectedAbilitiesArcade = new List<int>();
            isUnlocked = startUnlocked;
        }
    }

    [System.Serializable]
    private struct ArcadeMissionInfo
    {
        public GameMode gameMode;
        public Biome biome;

        public ArcadeMissionInfo(GameMode gameMode, Biome biome)
        {
            this.gameMode = gameMode;
            this.biome = biome;
        }
    }

    /// <summary>
    /// A class, unlike the other entry types, so list elements can be changed in place.
    /// </summary>
    [System.Serializable]
    public class CheckpointActorAbilityData
    {
        public PoolableActorType actorType;
        public List<int> selectedAbilities;
        public int currentHP;

        public CheckpointActorAbilityData() { }

        public CheckpointActorAbilityData(PoolableActorType actor, List<int> abilities)
        {
            actorType = actor;
            selectedAbilities = abilities;
            // HP stays int.MaxValue until SetCheckpointedActorHP stores a value.
            currentHP = int.MaxValue;
        }
    }

    /// <summary>
    /// Lookups compare missionInfo with Equals, which for a struct compares its fields.
    /// </summary>
    [System.Serializable]
    private struct ArcadeDifficultyTuple
    {
        public ArcadeMissionInfo missionInfo;
        public Difficulty difficulty;
    }

    [System.Serializable]
    private struct ArcadeScoreData
    {
        public GameMode gameMode;
        public Biome biome;
        public Difficulty difficulty;
        public int score;
    }

    /// <summary>
    /// Returns a copy of the first entry for the actor; on a miss it returns false with a default
    /// struct whose lists are null.
    /// </summary>
    private bool TryGetUnlockedActor(PoolableActorType actor, out CharacterUnlockData unlockData)
    {
        foreach (var data in unlockedCharacters)
        {
            if (data.actorType == actor)
            {
                unlockData = data;
                return true;
            }
        }

        unlockData = new CharacterUnlockData();
        return false;
    }
    private bool TryGetUnlockedActorIndex(PoolableActorType actor, out int index)
    {
        index = -1;
        for (int i = 0; i < unlockedCharacters.Count; ++i)
        {
            if (unlockedCharacters[i].actorType == actor)
            {
                index = i;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the first entry for the actor in either its campaign or its arcade selection list; an
    /// actor without an entry has nothing selected.
    /// </summary>
    public bool IsActorAbilitySelected(PoolableActorType actor, AbilityWrapper wrapper, bool arcade = false)
    {
        for (int i = 0; i < unlockedCharacters.Count; ++i)
        {
            var data = unlockedCharacters[i];
            if (data.actorType == actor)
            {
                if (arcade)
                {
                    return data.selectedAbilitiesArcade.Contains(wrapper.WrapperIdentifier);
                }
                else
                {
                    return data.selectedAbilities.Contains(wrapper.WrapperIdentifier);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Clears the list through the copied struct; the list object is shared, so the stored entry is
    /// emptied too.
    /// </summary>
    public void ClearActorAbilities(PoolableActorType actor, bool arcade = false)
    {
        for (int i = 0; i < unlockedCharacters.Count; ++i)
        {
            var data = unlockedCharacters[i];
            if (data.actorType == actor)
            {
                if (arcade)
                {
                    data.selectedAbilitiesArcade.Clear();
                }
                else
                {
                    data.selectedAbilities.Clear();
                }
                break;
            }
        }
    }

    /// <summary>
    /// Adds the id to the actor's campaign or arcade selection only if that pool has the ability
    /// unlocked and the actor has an entry, locked or not. Duplicates are skipped, and no
    /// write-back is needed because only the shared list changes.
    /// </summary>
    public void SelectActorAbility(PoolableActorType actor, AbilityWrapper wrapper, bool arcade = false)
    {
        CharacterUnlockData unlockData;
        if (IsAbilityUnlocked(wrapper, arcade) && TryGetUnlockedActor(actor, out unlockData))
        {
            if (!arcade)
            {
                if (!unlockData.selectedAbilities.Contains(wrapper.WrapperIdentifier))
                {
                    unlockData.selectedAbilities.Add(wrapper.WrapperIdentifier);
                }
            }
            else
            {
                if (!unlockData.selectedAbilitiesArcade.Contains(wrapper.WrapperIdentifier))
                {
                    unlockData.selectedAbilitiesArcade.Add(wrapper.WrapperIdentifier);
                }
            }
        }
    }

    public bool IsAbilityUnlocked(AbilityWrapper wrapper, bool arcade = false)
    {
        return (arcade ? unlockedArcadeAbilities : unlockedAbilities).Contains(wrapper.WrapperIdentifier);
    }

    /// <summary>
    /// Adds the id to the chosen pool without duplicates. A campaign unlock also takes the id off
    /// the purchasable list; an arcade unlock leaves that list alone.
    /// </summary>
    public void UnlockAbility(AbilityWrapper wrapper, bool arcade = false)
    {
        var unlocks = arcade ? unlockedArcadeAbilities : unlockedAbilities;
        if (!unlocks.Contains(wrapper.WrapperIdentifier))
        {
            unlocks.Add(wrapper.WrapperIdentifier);
        }

        if (IsPurchasable(wrapper) && !arcade)
        {
            purchasableAbilities.Remove(wrapper.WrapperIdentifier);
        }
    }

    public bool IsPurchasable(AbilityWrapper wrapper)
    {
        return purchasableAbilities.Contains(wrapper.WrapperIdentifier);
    }

    /// <summary>
    /// Makes an ability purchasable but not unlocked; PurchaseAbility completes the step.
    /// </summary>
    public void UnlockForPurchase(AbilityWrapper wrapper)
    {
        if (!purchasableAbilities.Contains(wrapper.WrapperIdentifier))
        {
            purchasableAbilities.Add(wrapper.WrapperIdentifier);
        }
    }
    /// <summary>
    /// Unlocks every mission's purchase abilities straight into the campaign pool, skipping the
    /// cost and purchase step.
    /// </summary>
    public void UnlockAllAbilitiesFromMissions()
    {
        CommonProgressionData progression = CommonProgressionData.Inst;
        for (int i = 0; i < progression.MissionCount; ++i)
        {
            var mission = progression.GetMissionDataAtIndex(i);
            foreach (var abilityWrapper in mission.abilityPurchaseUnlocks)
            {
                UnlockAbility(abilityWrapper);
            }
        }
    }
    /// <summary>
    /// Unlocks all possible abilities of the actor in both pools; without an ability link nothing
    /// happens.
    /// </summary>
    public void UnlockAllAbilitiesForActor(PoolableActorType actorType)
    {
        ActorAbilityLink ability;
        if (GM.Inst.TryGetActorAbilityLink(actorType, out ability))
        {
            var abilityWrappers = ability.PossibleAbilities;
            for (int a = 0; a < abilityWrappers.Count; ++a)
            {
                UnlockAbility(abilityWrappers[a]);
                UnlockAbility(abilityWrappers[a], arcade: true);
            }
        }
    }

    /// <summary>
    /// Unlocks only the abilities now in the actor's slots, in the campaign pool, skipping empty
    /// slots.
    /// </summary>
    public void UnlockCurrentAbilitiesForActor(PoolableActorType actorType)
    {
        ActorAbilityLink ability;
        if (GM.Inst.TryGetActorAbilityLink(actorType, out ability))
        {
            var abilityWrappers = ability.CurrentAbilities;
            for (int a = 0; a < abilityWrappers.Count; ++a)
            {
                if (abilityWrappers[a] != null)
                {
                    UnlockAbility(abilityWrappers[a]);
                }
            }
        }
    }

    /// <summary>
    /// Unlocks the mission's actors and offers its abilities for purchase, skipping null entries.
    /// </summary>
    public void UnlockAllForCampaignMission(MissionData mission)
    {
        UnlockActors(mission.actorUnlocks);

        foreach (var wrapper in mission.abilityPurchaseUnlocks)
        {
            if (wrapper != null)
            {
                UnlockForPurchase(wrapper);
            }
        }
    }

    /// <summary>
    /// Needs the ability to be purchasable, affordable and not yet unlocked in the campaign pool.
    /// UnlockAbility removes it from the purchasable list, then the cost is deducted: 100 points
    /// with a cost of 40 leaves 60.
    /// </summary>
    public void PurchaseAbility(AbilityWrapper wrapper)
    {
        if (IsPurchasable(wrapper) && wrapper.Cost <= sparkPoints && !IsAbilityUnlocked(wrapper))
        {
            UnlockAbility(wrapper);
            sparkPoints -= wrapper.Cost;
        }
    }

    public void AddSparkPoints(int sum)
    {
        sparkPoints += sum;
    }

    public int GetSparkPoints()
    {
        return sparkPoints;
    }

    public void SetSparkPoints(int value)
    {
        sparkPoints = value;
    }

    public void SetShopTutorialCompleted()
    {
        completedShopTutorial = true;
    }

    /// <summary>
    /// Finds the first score stored for the mission's game mode, biome and difficulty. It returns
    /// true only for a score above 0, so a stored 0 reads as no score.
    /// </summary>
    public bool TryGetScoreForArcadeMission(MissionData mission, Difficulty difficulty, out int score)
    {
        score = 0;
        if (mission == null)
        {
            return false;
        }

        foreach (var data in arcadeScores)
        {
            if (data.gameMode == mission.gameMode && data.biome == mission.Biome && data.difficulty == difficulty)
            {
                score = data.score;
                break;
            }
        }
        return score > 0;
    }

    /// <summary>
    /// Keeps only the best score: with 500 stored, 400 returns false, while 600 replaces it and
    /// returns true. The first score for a key is always added and returns true.
    /// </summary>
    public bool TrySetScoreForArcadeMission(MissionData mission, Difficulty difficulty, int score)
    {
        if (mission == null)
        {
            return false;
        }        

        for (int i = 0; i < arcadeScores.Count; ++i)
        {
            var data = arcadeScores[i];
            if (data.gameMode == mission.gameMode && data.biome == mission.Biome && data.difficulty == difficulty)
            {
                if (score > data.score)
                {
                    data.score = score;                    
                    arcadeScores[i] = data;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        ArcadeScoreData scoreData = new ArcadeScoreData()
        {
            gameMode = mission.gameMode,
            biome = mission.Biome,
            difficulty = difficulty,
            score = score,
        };
        arcadeScores.Add(scoreData);

        return true;
    }

    /// <summary>
    /// True when the stored highest unlocked difficulty for this mode and biome is numerically at
    /// or above the requested one; a mode and biome with no entry is locked.
    /// </summary>
    public bool IsArcadeMissionUnlocked(GameMode gameMode, Biome biome, Difficulty difficulty)
    {
        ArcadeMissionInfo missionInfo = new ArcadeMissionInfo(gameMode, biome);

        foreach(var data in unlockedArcadeMissions)
        {
            var unlock = data;
            if (unlock.missionInfo.Equals(missionInfo))
            {
                return unlock.difficulty >= difficulty;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies the same rule as IsArcadeMissionUnlocked to the completed list.
    /// </summary>
    public bool IsArcadeMissionComplete(GameMode gameMode, Biome biome, Difficulty difficulty)
    {
        ArcadeMissionInfo missionInfo = new ArcadeMissionInfo(gameMode, biome);

        foreach (var data in completedArcadeMissions)
        {
            var unlock = data;
            if (unlock.missionInfo.Equals(missionInfo))
            {
                return unlock.difficulty >= difficulty;
            }
        }

        return false;
    }

    /// <summary>
    /// Marks the mission complete, then unlocks the same difficulty in the next biome and the next
    /// difficulty in the same biome, within biome values 0 to 3 and difficulty values 0 to 2. Biome
    /// 1 at difficulty 0 completes (1, 0) and unlocks (2, 0) and (1, 1); biome 3 at difficulty 2
    /// only completes.
    /// </summary>
    public void UnlockAllForCompletedArcadeMission(GameMode gameMode, Biome biome, Difficulty difficulty)
    {
        int biomeInt = (int)biome;
        int difficultyInt = (int)difficulty;

        UnlockOrCompleteArcadeMission(gameMode, biome, difficulty, complete: true);

        if (biomeInt + 1 < 4)
        {
            UnlockOrCompleteArcadeMission(gameMode, biome: (Biome)(biomeInt + 1), difficulty);
        }

        if (difficultyInt + 1 < 3)
        {
            UnlockOrCompleteArcadeMission(gameMode, biome, difficulty: (Difficulty)(difficultyInt + 1));
        }
    }

    /// <summary>
    /// Stores the higher of the given and the stored difficulty for the mode and biome, adding an
    /// entry if none exists. It uses the completed list when complete is true and the unlocked list
    /// otherwise.
    /// </summary>
    public void UnlockOrCompleteArcadeMission(GameMode gameMode, Biome biome, Difficulty difficulty, bool complete = false)
    {
        ArcadeMissionInfo missionInfo = new ArcadeMissionInfo(gameMode, biome);
        var arcadeMissions = complete ? completedArcadeMissions : unlockedArcadeMissions;

        Difficulty highestUnlockedDifficulty = difficulty;

        bool found = false;
        for (int i = 0; i < arcadeMissions.Count; ++i)
        {            
            var unlock = arcadeMissions[i];
            if (unlock.missionInfo.Equals(missionInfo))
            {
                highestUnlockedDifficulty = difficulty > unlock.difficulty ? difficulty : unlock.difficulty;
                unlock.difficulty = highestUnlockedDifficulty;
                arcadeMissions[i] = unlock;
                found = true;
                break;
            }
        }

        if (!found)
        {
            ArcadeDifficultyTuple unlock = new ArcadeDifficultyTuple()
            {
                missionInfo = new ArcadeMissionInfo(gameMode, biome),
                difficulty = difficulty,
            };
            arcadeMissions.Add(unlock);
        }

        if (complete)
        {
            // Checks using the difficulty passed in, not the merged highest one.
            CheckForModeCompletion(gameMode, difficulty);
        }
    }

    /// <summary>
    /// Grants the mode's arcade ability unlocks for this difficulty once biomes 0 to 3 are all
    /// complete at that difficulty or higher; it returns at the first incomplete biome.
    /// </summary>
    private void CheckForModeCompletion(GameMode gameMode, Difficulty difficulty)
    {
        for (int b = 0; b < 4; ++b)
        {
            Biome biome = (Biome)b;
            if (!IsArcadeMissionComplete(gameMode, biome, difficulty))
            {
                return; // Not all complete
            }
        }

        Util.ConditionalDebugLog("MODE COMPLETE!");

        CommonProgressionData.ArcadeModeUnlocks unlocks;
        if (CommonProgressionData.Inst.TryGetArcadeModeCompletionUnlocks(gameMode, difficulty, out unlocks))
        {
            for (int a = 0; a < unlocks.abilityUnlocks.Length; ++a)
            {
                Util.ConditionalDebugLog("Unlocking: " + unlocks.abilityUnlocks[a].name);
                UnlockAbility(unlocks.abilityUnlocks[a], arcade: true);
            }
        }
        else
        {
            Util.ConditionalDebugLog("NO UNLOCKS!?");
        }
    }

    /// <summary>
    /// Completes biomes 0 to 3 at difficulties 0 to 2 in each arcade GameMode from 0 to 6, so every
    /// unlock and every mode completion check runs.
    /// </summary>
    public void UnlockAllForAllArcadeModes()
    {
        for (int m = 0; m < 7; ++m)
        {
            GameMode gameMode = (GameMode)m;
            if (Util.IsArcade(gameMode))
            {
                for (int b = 0; b < 4; ++b)
                {
                    Biome biome = (Biome)b;
                    for (int d = 0; d < 3; ++d)
                    {
                        Difficulty difficulty = (Difficulty)d;
                        UnlockAllForCompletedArcadeMission(gameMode, biome, difficulty);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Logs the unlocked actor types on one line, each followed by a comma and a space.
    /// </summary>
    public void DEBUG_PrintUnlocks()
    {
        string unlocks = "Unlocked Characters: ";
        foreach (var action in unlockedCharacters)
        {
            var unlock = action;
            if (unlock.isUnlocked)
            {
                unlocks += unlock.actorType.ToString() + ", ";
            }
        }

        Util.ConditionalDebugLog(unlocks);
    }
}
