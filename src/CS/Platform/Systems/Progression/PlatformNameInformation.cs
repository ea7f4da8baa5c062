/*
 * Keeps a serialized list of code/Steam-name pairs on an asset and hands them out as a dictionary
 * keyed by code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CS.Platform.Systems.Progression
{
    /// <summary>
    /// Maps the game's codes (achievements or statistics) to their names on Steam.
    /// </summary>
    public abstract class PlatformNameInformation : ScriptableObject
    {
        [Serializable]
        public class Entry
        {
            public string code;
            public string steamName;
        }

        [SerializeField]
        private List<Entry> _entries = new List<Entry>();

        public IDictionary<string, string> SteamDictionary
        {
            get
            {
                // A new dictionary is built on every get, so changing it does not change the
                // asset.
                var dictionary = new Dictionary<string, string>();
                foreach (Entry entry in _entries)
                {
                    // Indexer assignment rather than Add, so a repeated code does not throw and
                    // its later entry wins.
                    dictionary[entry.code] = entry.steamName;
                }
                return dictionary;
            }
        }
    }
}
