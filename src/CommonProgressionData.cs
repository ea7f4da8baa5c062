/*
 * Holds the game's progression settings as a Unity asset, plus a serializable record of owned DLC.
 * The mission list is ordered, and a mission's position in it is its index: the index-based
 * lookups, next-mission stepping and character-unlock checks all depend on that order. Initialise
 * copies the three arcade completion lists into a dictionary keyed by game mode and difficulty,
 * and TryGetArcadeModeCompletionUnlocks reads only that dictionary, so it finds nothing until
 * Initialise has run. SaveDataDLC keeps a list of owned DLC IDs, and TryUnlockDLC keeps that list
 * free of duplicates.
 */
using System;
using System.Collections.Generic;
using NaughtyAttributes;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

/// <summary>
/// data for progression, unlocking things after runs, etc.
/// </summary>
[CreateAssetMenu(fileName = "ProgressionData", menuName = "RID/Progression Data")]
public class CommonProgressionData : CommonBase<CommonProgressionData>
{
    public int initialSparkPoints;

    /// <summary>
    /// The order of this list sets every mission index, so reordering it changes what
    /// GetMissionIndex, TryGetNextMission and both IsCharacterUnlocked overloads return.
    /// </summary>
    [SerializeField, ReorderableList] List<MissionData> missions = new List<MissionData>();
    
    [SearchableEnum] public List<PoolableActorType> allAutobots = new List<PoolableActorType>();

    [SearchableEnum] [Tooltip("Autobots unlocked from the start of the game")]
    public List<PoolableActorType> initialActorUnlocks = new List<PoolableActorType>();

    [Tooltip("Abilities unlocked from the start of the game")]
    public List<AbilityWrapper> initialAbilityUnlocks = new List<AbilityWrapper>();

    [Tooltip("Abilities that can be bought from the start of the game")]
    public List<AbilityWrapper> initialPurchasableAbilities = new List<AbilityWrapper>();

    public List<SkinData> skinDatas = new List<SkinData>();

    [SerializeField] private int defaultCostOfAbilities = 3;
    public int MissionCount => missions.Count;
    public int DefaultCostOfAbilities => defaultCostOfAbilities;
    
    /// <summary>
    /// One set of ability unlocks for a game mode and difficulty pair, which is also its key in
    /// arcadeUnlockDict.
    /// </summary>
    [Serializable]
    public class ArcadeModeUnlocks
    {
        [HideInInspector] public string name;
        [HideInInspector] public GameMode gameMode;
        [HideInInspector] public Difficulty difficulty;

        public AbilityWrapper[] abilityUnlocks;

        /// <summary>
        /// Builds name from the mode and difficulty joined by a space. SetGameMode does not refresh
        /// it, so call this afterwards if name must match.
        /// </summary>
        public void UpdateName()
        {
            name = gameMode + " " + difficulty;
        }

        public void SetGameMode(GameMode gameMode)
        {
            this.gameMode = gameMode;
        }
    }

    /// <summary>
    /// The 5 is only the starting capacity and does not limit how many entries the list can hold.
    /// </summary>
    [Header("Arcade Mode Completion")]
    public List<ArcadeModeUnlocks> easyArcadeModeCompletionUnlocks = new List<ArcadeModeUnlocks>(5);
    public List<ArcadeModeUnlocks> mediumArcadeModeCompletionUnlocks = new List<ArcadeModeUnlocks>(5);
    public List<ArcadeModeUnlocks> hardArcadeModeCompletionUnlocks = new List<ArcadeModeUnlocks>(5);

    /// <summary>
    /// Empty until Initialise fills it. If two entries share a key, the one written last wins, so a
    /// hard-list entry replaces an easy-list entry with the same key.
    /// </summary>
    private Dictionary<(GameMode, Difficulty), ArcadeModeUnlocks> arcadeUnlockDict =
        new Dictionary<(GameMode, Difficulty), ArcadeModeUnlocks>(15);

    /// <summary>
    /// Scriptable objects retain their data after play mode, so in place of a save system testers can set this value to choose which mission to start at.
    /// </summary>
    [Tooltip("When the game starts, it will behave as though all missions up to this one have been completed")]
    public int debug_lastCompletedMissionIndex = -1;

    protected override void Initialise()
    {
        foreach (var x in easyArcadeModeCompletionUnlocks)
        {
            arcadeUnlockDict[(x.gameMode, x.difficulty)] = x;
        }
        
        foreach (var x in mediumArcadeModeCompletionUnlocks)
        {
            arcadeUnlockDict[(x.gameMode, x.difficulty)] = x;
        }
        
        foreach (var x in hardArcadeModeCompletionUnlocks)
        {
            arcadeUnlockDict[(x.gameMode, x.difficulty)] = x;
        }
    }

    /// <summary>
    /// Returns false, with unlocks set to null, when no entry has this mode and difficulty or when
    /// Initialise has not filled the dictionary yet.
    /// </summary>
    public bool TryGetArcadeModeCompletionUnlocks(GameMode gameMode, Difficulty difficulty, out ArcadeModeUnlocks unlocks)
    {
        return arcadeUnlockDict.TryGetValue((gameMode, difficulty), out unlocks);
    }

    /// <summary>
    /// Is the PoolableActor included in any of the missions up to the end?
    /// </summary>
    public bool IsCharacterUnlocked(PoolableActorType poolableActor, MissionData lastCompletedMission)
    {
        // The check runs before the break, so the last completed mission's own unlocks count. With
        // missions A, B, C and lastCompletedMission B, it checks A and B, then stops. If
        // lastCompletedMission is not in the list, every mission is checked.
        for (int i = 0; i < missions.Count; i++)
        {
            if (missions[i].actorUnlocks.Contains(poolableActor))
            {
                return true;
            }

            if (missions[i] == lastCompletedMission)
            {
                break;
            }
        }

        return false;
    }

    public bool IsCharacterUnlocked(PoolableActorType poolableActor, int lastMissionIdx)
    {
        // The bound is inclusive: lastMissionIdx 1 checks missions 0 and 1, and -1 skips the loop
        // and returns false.
        for (int i = 0; i <= lastMissionIdx; i++)
        {
            if (missions[i].actorUnlocks.Contains(poolableActor))
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// provide the skin data based from the actor
    /// </summary>
    public bool TryGetSkinDataForActor(BaseActorType actor, out SkinData skinData)
    {
        // The first entry whose actor matches wins, so any later duplicates are never returned.
        foreach (var sd in skinDatas)
        {
            if (sd.actor == actor)
            {
                skinData = sd;
                return true;
            }
        }
        
        skinData = null;
        return false;
    }
    
    public int GetMissionIndex(MissionData mission)
    {
        // A non-campaign mission returns -1 without searching or warning. A campaign mission
        // missing from the list also returns -1, but after logging a warning.
        if (mission.gameMode == GameMode.Campaign)
        {
            for (int i = 0; i < missions.Count; i++)
            {
                if (missions[i] == mission)
                {
                    return i;
                }
            }

            Debug.LogWarning("No Mission Idx found for Mission Data: " + mission.name);
        }

        return -1;
    }

    public MissionData GetMissionDataAtIndex(int idx)
    {
        return missions[idx];
    }


    public MissionData TryGetNextMission(MissionData currentMission)
    {
        // When GetMissionIndex gives -1, the next index becomes 0, so this returns the first
        // mission if the list is not empty.
        int idx = GetMissionIndex(currentMission);
        return TryGetNextMission(idx);
    }

    public MissionData TryGetNextMission(int currentMissionIdx)
    {
        int nextMission = currentMissionIdx + 1;
        // Past the end the result is null: with 3 missions and current index 2, the next index is
        // 3 and the result is null.
        if (nextMission >= 0 && nextMission < missions.Count)
        {
            return GetMissionDataAtIndex(nextMission);
        }

        return null;
    }
}


/// <summary>
/// Serializable save record of owned DLC. Fresh is a property that reads and writes the fresh
/// field.
/// </summary>
[System.Serializable]
public class SaveDataDLC : SLM.ISaveData
{
    public int testValue;

    public List<DLCID> dlcIDs = new List<DLCID>();
    public bool fresh = true;

    #region ISaveData

    public bool Fresh
    {
        get
        {
            return fresh;
        }

        set
        {
            fresh = value;
        }
    }

    #endregion

    #region TESTING

    public void SetTestValue(int value)
    {
        testValue = value;
    }

    public int GetTestValue()
    {
        return testValue;
    }

    public void Reset()
    {
    }
    #endregion


    public bool IsDLCUnlocked(DLCID id)
    {
        return dlcIDs.Contains(id);
    }


    /// <summary>
    /// Sets a dlc as unlocked if not already unlocked
    /// </summary>
    /// <param name="id">id of dlc</param>
    public bool TryUnlockDLC(DLCID id)
    {
        // The Contains check keeps each ID in the list only once. The result is true only when the
        // ID was newly added.
        if (!dlcIDs.Contains(id))
        {
            dlcIDs.Add(id);
            return true;
        }

        return false;
    }


    /// <summary>
    /// Removes the dlc as being owned
    /// </summary>
    /// <param name="id">id of the dlc</param>
    public bool TryRemoveDLC(DLCID id)
    {
        // List.Remove removes one occurrence and returns false when the ID was not present.
        return dlcIDs.Remove(id);
    }
}
