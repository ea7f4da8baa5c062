// Stand-in for Steamworks.NET (Steamworks): a registered handler for one kind of Steam callback, run by SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> registered = new List<Callback<T>>();

        private DispatchDelegate func;

        private Callback(DispatchDelegate func)
        {
            this.func = func;
            registered.Add(this);
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }

        public void Dispose()
        {
            registered.Remove(this);
            func = null;
        }

        internal static void Dispatch(T message)
        {
            foreach (Callback<T> callback in registered.ToArray())
            {
                callback.func?.Invoke(message);
            }
        }
    }
}
