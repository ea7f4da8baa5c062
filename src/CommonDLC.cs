using Steamworks;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The relevant DLC infos for each DLC in the game 
/// </summary>
[UnityEngine.CreateAssetMenu(fileName = "CommonDLC", menuName = "RID/Tools/Common DLC", order = 1)]
public class CommonDLC : CommonBase<CommonDLC> {
    /// <summary>
    /// Store ids for one DLC, looked up by the parsed DLCID.
    /// </summary>
    [Serializable]
    public struct DLCInfo {
        //The firebase DLC ID, must match the content of DLCID enum
        public string dlcID;

        /// <summary>
        /// utilized for our steam/epic, do not directly use, or at least do convert with this class
        /// </summary>
        [SerializeField]
        private uint steamID;

        /// <summary>
        /// utilized for our xbox store, do not directly use, or at least do convert with this class
        /// </summary>
        [SerializeField]
        private string xboxID;

        /// <summary>
        /// utilized for our europe PS4 store, do not directly use, or at least do convert with this class
        /// </summary>
        [SerializeField]
        private string europePS4id;

        /// <summary>
        /// utilized for our asian and americas PS4 store, do not directly use, or at least do convert with this class
        /// </summary>
        [SerializeField]
        private string americasPS4id;

        /// <summary>
        /// utilized for our nintendo switch store, do not directly use, or at least do convert with this class
        /// </summary>
        [SerializeField]
        private string switchID;


        /// <summary>
        /// SteamworkAPI has their own type for this, so doing a conversion so we can directly use theirs.. this has a high chance of throwing exceptions, use with discretion
        /// </summary>
        public AppId_t SteamID { get { return (AppId_t)steamID; } }
    }

    [SerializeField]
    private List<DLCInfo> dlcInfos = new List<DLCInfo>();
    private Dictionary<DLCID, DLCInfo> dlcInfoDict = new Dictionary<DLCID, DLCInfo>();

    public List<DLCID> DEBUG_DLCInfoKeys { get { return new List<DLCID>(dlcInfoDict.Keys); } }

    /// <summary>
    /// converts the list into a dictionary for easier lookup
    /// </summary>
    protected override void Initialise() {
        base.Initialise();

        //some string to enum parsing
        dlcInfoDict.Clear();
        foreach(var info in dlcInfos) {
            DLCID dlcID = DLCID.None;
            if(!Enum.TryParse(info.dlcID, out dlcID)) {
                Debug.LogError(info.dlcID + " does not parse to a DLCID, have you ran DLC Enum generation?", this);
                continue;
            }

            if(dlcInfoDict.ContainsKey(dlcID)) {
                Debug.LogError("DLC: found a dlc info with a duplicate info: " + info.dlcID);
                continue;
            }

            dlcInfoDict[dlcID] = info;
        }
    }

    /// <summary>
    /// attempts to get the info for the given DLC ID
    /// </summary>
    /// <param name="dlcID"> the firebase DLCID of the item you want, must be EXACTLY matching the DLCID enum in the code</param>
    /// <param name="dlcInfo">outputs the DLC info of your given firebase DLC ID</param>
    /// <returns></returns>
    public bool TryGetDLCInfo(DLCID dlcID, out DLCInfo dlcInfo) {

        return dlcInfoDict.TryGetValue(dlcID, out dlcInfo);
    }
}
