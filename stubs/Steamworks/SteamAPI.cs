// Stand-in for Steamworks.NET (Steamworks): start-up and the callback pump; Init signs in one local user.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        private static readonly Queue<Action> pending = new Queue<Action>();

        internal static bool initialised;

        public static bool Init()
        {
            initialised = true;
            return true;
        }

        public static void Shutdown()
        {
            initialised = false;
        }

        /// <summary>Delivers the callbacks posted since the last call to the handlers made with Callback&lt;T&gt;.Create.</summary>
        public static void RunCallbacks()
        {
            int count = pending.Count;
            for (int i = 0; i < count; i++)
            {
                pending.Dequeue()();
            }
        }

        internal static void Post<T>(T message)
        {
            pending.Enqueue(() => Callback<T>.Dispatch(message));
        }
    }
}
