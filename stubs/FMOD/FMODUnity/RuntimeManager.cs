// Stand-in for FMOD for Unity (FMODUnity): the runtime manager. Silent; banks load at once.
using System;
using System.Collections.Generic;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public static class RuntimeManager
    {
        /// <summary>Stand-in hook: seconds of real time a started event plays before it reports STOPPED.</summary>
        public static float EventLengthSeconds = 1f;

        private static readonly HashSet<string> loadedBanks = new HashSet<string>();

        public static void LoadBank(string bankName, bool loadSamples = false)
        {
            loadedBanks.Add(bankName);
        }

        public static void UnloadBank(string bankName)
        {
            loadedBanks.Remove(bankName);
        }

        public static bool HasBankLoaded(string loadedBank)
        {
            return loadedBanks.Contains(loadedBank);
        }

        public static bool AnyBankLoading()
        {
            return false;
        }

        public static EventInstance CreateInstance(Guid guid)
        {
            return EventInstance.Create(guid);
        }

        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, Rigidbody rigidBody = null)
        {
        }

        public static VCA GetVCA(string path)
        {
            return new VCA { path = path };
        }

        public static Bus GetBus(string path)
        {
            return new Bus { path = path };
        }
    }
}
