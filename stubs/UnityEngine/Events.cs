// Stand-in for the Unity engine (UnityEngine.Events): UnityEvent and UnityAction (runtime listeners only).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized]
        internal List<Delegate> m_Listeners = new List<Delegate>();

        internal void Add(Delegate call)
        {
            Listeners().Add(call);
        }

        // The listeners to call now (a copy, so a listener may add or remove others).
        internal Delegate[] Calls()
        {
            return Listeners().ToArray();
        }

        private List<Delegate> Listeners()
        {
            if (m_Listeners == null)
            {
                m_Listeners = new List<Delegate>();
            }
            return m_Listeners;
        }

        public void RemoveAllListeners()
        {
            Listeners().Clear();
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            Add(call);
        }

        public void Invoke()
        {
            foreach (Delegate call in Calls())
            {
                ((UnityAction)call)();
            }
        }
    }

    /// <summary>
    /// This stub has no public AddListener or RemoveListener on the one-argument event, unlike
    /// Unity's UnityEvent&lt;T0&gt;, which has both, so only the internal Add can register
    /// listeners here.
    /// </summary>
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in Calls())
            {
                ((UnityAction<T0>)call)(arg0);
            }
        }
    }
}
