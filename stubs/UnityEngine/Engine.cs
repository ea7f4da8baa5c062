// Stand-in for the Unity engine (UnityEngine): the frame loop and lifecycle; the host's hook (Frame, Reset, QuitRequested).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        // Set by Application.Quit; the host stops running frames when it sees it.
        public static bool QuitRequested;

        // Debug output goes to standard error when enabled, for messages at or above this level.
        public static bool LogToConsole = true;
        public static LogType ConsoleLogLevel = LogType.Warning;

        // Exceptions thrown by game code that the engine caught (messages, coroutines); cleared by Reset.
        public static readonly List<Exception> CaughtExceptions = new List<Exception>();

        /// <summary>
        /// Only these eight messages are ever sent in this stub; FixedUpdate, OnGUI, collision,
        /// trigger and the other callbacks Unity sends to scripts are never called.
        /// </summary>
        private sealed class Messages
        {
            public MethodInfo Awake;
            public MethodInfo Start;
            public MethodInfo Update;
            public MethodInfo LateUpdate;
            public MethodInfo OnEnable;
            public MethodInfo OnDisable;
            public MethodInfo OnDestroy;
            public MethodInfo OnApplicationQuit;
            public int Order;
        }

        private struct PendingDestroy
        {
            public Object Target;
            public float Time;
        }

        private struct PendingOperation
        {
            public AsyncOperation Operation;
            public int ReadyFrame;
        }

        private static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<PendingDestroy> s_Destroys = new List<PendingDestroy>();
        private static readonly List<PendingOperation> s_Operations = new List<PendingOperation>();
        private static readonly List<Behaviour> s_PendingActivation = new List<Behaviour>();
        private static int s_LoadingDepth;
        private static int s_PrefabDepth;
        private static bool s_QuitHandled;

        // Runs one frame: async operations, Start, Update, coroutines, LateUpdate, end of frame, deferred Destroy.
        public static void Frame()
        {
            // No fixed-timestep physics step and no rendering pass run between these phases,
            // unlike Unity's player loop.
            Time.Advance();
            ProcessOperations();
            RunStarts();
            RunUpdates(false);
            RunCoroutines(false);
            RunStarts();
            RunUpdates(true);
            ProcessDestroys();
            RunCoroutines(true);
            ProcessDestroys();
            if (QuitRequested && !s_QuitHandled)
            {
                s_QuitHandled = true;
                foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
                {
                    if (behaviour && behaviour.m_Awoken)
                    {
                        Call(behaviour, GetMessages(behaviour.GetType()).OnApplicationQuit);
                    }
                }
            }
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.done);
        }

        // Drops every object, scene, coroutine, registration and clock value: the next boot starts fresh.
        public static void Reset()
        {
            foreach (GameObject go in s_GameObjects)
            {
                go.m_Destroyed = true;
                foreach (Component component in go.m_Components)
                {
                    component.m_Destroyed = true;
                }
            }
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            foreach (Coroutine coroutine in s_Coroutines)
            {
                coroutine.done = true;
            }
            s_Coroutines.Clear();
            s_Destroys.Clear();
            s_Operations.Clear();
            s_PendingActivation.Clear();
            CaughtExceptions.Clear();
            Debug.unityLogger.logEnabled = true;
            s_LoadingDepth = 0;
            s_PrefabDepth = 0;
            s_QuitHandled = false;
            QuitRequested = false;
            Time.ResetClock();
            Object.ResetIds();
            SceneManager.ResetState();
            Resources.ResetState();
            Application.ResetState();
            MiscState.ResetState();
        }

        // Objects made inside build are prefab assets: in no scene, never awoken or updated; Instantiate makes live copies.
        public static T BuildPrefab<T>(Func<T> build)
        {
            s_PrefabDepth++;
            try
            {
                return build();
            }
            finally
            {
                s_PrefabDepth--;
            }
        }

        internal static bool BuildingPrefab
        {
            get { return s_PrefabDepth > 0; }
        }

        // ---- registration and lifecycle ----

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            return s_GameObjects.ToArray();
        }

        internal static void OnGameObjectCreated(GameObject go)
        {
            if (s_PrefabDepth > 0)
            {
                go.m_IsAsset = true;
                go.m_ActiveInHierarchy = go.m_ActiveSelf;
                return;
            }
            s_GameObjects.Add(go);
            SceneManager.AddRoot(go, SceneManager.SceneForNewObject());
            go.m_ActiveInHierarchy = go.m_ActiveSelf;
        }

        internal static void RegisterClone(GameObject go)
        {
            if (go.m_IsAsset)
            {
                return;
            }
            s_GameObjects.Add(go);
            foreach (Component component in go.m_Components)
            {
                if (component is MonoBehaviour behaviour)
                {
                    AddBehaviour(behaviour);
                }
            }
        }

        internal static void OnComponentAdded(Component component)
        {
            GameObject go = component.m_GameObject;
            if (go.m_IsAsset)
            {
                return;
            }
            if (component is MonoBehaviour behaviour)
            {
                AddBehaviour(behaviour);
            }
            if (component is Behaviour b && go.m_ActiveInHierarchy)
            {
                Activate(b);
            }
        }

        private static void AddBehaviour(MonoBehaviour behaviour)
        {
            int order = GetMessages(behaviour.GetType()).Order;
            int index = s_Behaviours.Count;
            while (index > 0 && GetMessages(s_Behaviours[index - 1].GetType()).Order > order)
            {
                index--;
            }
            s_Behaviours.Insert(index, behaviour);
        }

        internal static void OnScriptableObjectCreated(ScriptableObject so)
        {
            Messages messages = GetMessages(so.GetType());
            Call(so, messages.Awake);
            Call(so, messages.OnEnable);
        }

        internal static void BeginLoading()
        {
            s_LoadingDepth++;
        }

        // Ends a scene build or clone: queued behaviours get Awake and OnEnable, in execution order.
        internal static void EndLoading()
        {
            if (--s_LoadingDepth > 0)
            {
                return;
            }
            List<Behaviour> pending = new List<Behaviour>(s_PendingActivation);
            s_PendingActivation.Clear();
            List<Behaviour> sorted = new List<Behaviour>();
            foreach (Behaviour b in pending)
            {
                int order = GetMessages(b.GetType()).Order;
                int index = sorted.Count;
                while (index > 0 && GetMessages(sorted[index - 1].GetType()).Order > order)
                {
                    index--;
                }
                sorted.Insert(index, b);
            }
            foreach (Behaviour b in sorted)
            {
                if (!b.m_Destroyed && b.m_GameObject.m_ActiveInHierarchy)
                {
                    Activate(b);
                }
            }
        }

        private static void Activate(Behaviour b)
        {
            if (s_LoadingDepth > 0)
            {
                s_PendingActivation.Add(b);
                return;
            }
            Messages messages = b is MonoBehaviour ? GetMessages(b.GetType()) : null;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                if (messages != null)
                {
                    Call(b, messages.Awake);
                }
            }
            if (b.m_Enabled && !b.m_EnableCalled && !b.m_Destroyed && b.m_GameObject.m_ActiveInHierarchy)
            {
                b.m_EnableCalled = true;
                if (messages != null)
                {
                    Call(b, messages.OnEnable);
                }
            }
        }

        private static void Deactivate(Behaviour b)
        {
            if (b is MonoBehaviour behaviour)
            {
                StopAllCoroutines(behaviour);
            }
            if (b.m_EnableCalled)
            {
                b.m_EnableCalled = false;
                if (b is MonoBehaviour)
                {
                    Call(b, GetMessages(b.GetType()).OnDisable);
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            GameObject go = b.m_GameObject;
            if (go == null || go.m_IsAsset || !go.m_ActiveInHierarchy || !b.m_Awoken || b.m_Destroyed)
            {
                return;
            }
            Messages messages = b is MonoBehaviour ? GetMessages(b.GetType()) : null;
            if (b.m_Enabled && !b.m_EnableCalled)
            {
                b.m_EnableCalled = true;
                if (messages != null)
                {
                    Call(b, messages.OnEnable);
                }
            }
            else if (!b.m_Enabled && b.m_EnableCalled)
            {
                b.m_EnableCalled = false;
                if (messages != null)
                {
                    Call(b, messages.OnDisable);
                }
            }
        }

        // Recomputes activeInHierarchy for go and below, sending Awake/OnEnable/OnDisable on changes.
        internal static void RefreshActive(GameObject go)
        {
            Transform parent = go.m_Transform.m_Parent;
            bool now = go.m_ActiveSelf && (parent == null || parent.m_GameObject.m_ActiveInHierarchy);
            if (now == go.m_ActiveInHierarchy)
            {
                return;
            }
            go.m_ActiveInHierarchy = now;
            if (!go.m_IsAsset && !go.m_Destroyed)
            {
                foreach (Component component in go.m_Components.ToArray())
                {
                    if (go.m_ActiveInHierarchy != now)
                    {
                        return;
                    }
                    if (component is Behaviour b && !b.m_Destroyed)
                    {
                        if (now)
                        {
                            Activate(b);
                        }
                        else
                        {
                            Deactivate(b);
                        }
                    }
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                RefreshActive(child.m_GameObject);
            }
        }

        internal static RectTransform MakeRectTransform(GameObject go)
        {
            Transform old = go.m_Transform;
            if (old is RectTransform existing)
            {
                return existing;
            }
            RectTransform rect = new RectTransform();
            rect.m_GameObject = go;
            rect.m_InstanceID = old.m_InstanceID;
            rect.m_Parent = old.m_Parent;
            rect.m_LocalPosition = old.m_LocalPosition;
            rect.m_LocalRotation = old.m_LocalRotation;
            rect.m_LocalScale = old.m_LocalScale;
            rect.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rect.m_Children)
            {
                child.m_Parent = rect;
            }
            List<Transform> siblings = old.m_Parent != null ? old.m_Parent.m_Children : (go.m_Scene != null ? go.m_Scene.roots : null);
            if (siblings != null)
            {
                int index = siblings.IndexOf(old);
                if (index >= 0)
                {
                    siblings[index] = rect;
                }
            }
            go.m_Components[go.m_Components.IndexOf(old)] = rect;
            go.m_Transform = rect;
            old.m_Destroyed = true;
            return rect;
        }

        // ---- Find ----

        internal static List<Object> FindObjects(Type type, bool includeInactive, bool firstOnly)
        {
            List<Object> result = new List<Object>();
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || (!includeInactive && !go.m_ActiveInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    result.Add(go);
                }
                else
                {
                    foreach (Component component in go.m_Components)
                    {
                        if (!component.m_Destroyed && type.IsInstanceOfType(component))
                        {
                            result.Add(component);
                        }
                    }
                }
                if (firstOnly && result.Count > 0)
                {
                    break;
                }
            }
            return result;
        }

        // ---- messages ----

        private static Messages GetMessages(Type type)
        {
            Messages messages;
            if (!s_Messages.TryGetValue(type, out messages))
            {
                messages = new Messages();
                messages.Awake = FindMessage(type, "Awake");
                messages.Start = FindMessage(type, "Start");
                messages.Update = FindMessage(type, "Update");
                messages.LateUpdate = FindMessage(type, "LateUpdate");
                messages.OnEnable = FindMessage(type, "OnEnable");
                messages.OnDisable = FindMessage(type, "OnDisable");
                messages.OnDestroy = FindMessage(type, "OnDestroy");
                messages.OnApplicationQuit = FindMessage(type, "OnApplicationQuit");
                DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                messages.Order = order != null ? order.order : 0;
                s_Messages[type] = messages;
            }
            return messages;
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }

        private static object Call(Object target, MethodInfo method)
        {
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                ReportException(e.InnerException ?? e);
                return null;
            }
        }

        // Logged as Unity does; shown on the console even when the game has switched its logger off.
        private static void ReportException(Exception e)
        {
            CaughtExceptions.Add(e);
            if (Debug.unityLogger.logEnabled)
            {
                Debug.LogException(e);
            }
            else if (LogToConsole)
            {
                Console.Error.WriteLine("[Exception] " + e);
            }
        }

        // ---- frame phases ----

        private static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (!behaviour.m_Started && behaviour.m_EnableCalled && !behaviour.m_Destroyed)
                {
                    behaviour.m_Started = true;
                    IEnumerator routine = Call(behaviour, GetMessages(behaviour.GetType()).Start) as IEnumerator;
                    if (routine != null && behaviour)
                    {
                        StartCoroutine(behaviour, routine);
                    }
                }
            }
        }

        private static void RunUpdates(bool late)
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (behaviour.m_Started && behaviour.m_EnableCalled && !behaviour.m_Destroyed)
                {
                    Messages messages = GetMessages(behaviour.GetType());
                    Call(behaviour, late ? messages.LateUpdate : messages.Update);
                }
            }
        }

        private static void ProcessOperations()
        {
            if (s_Operations.Count == 0)
            {
                return;
            }
            PendingOperation[] operations = s_Operations.ToArray();
            s_Operations.Clear();
            List<PendingOperation> keep = new List<PendingOperation>();
            foreach (PendingOperation pending in operations)
            {
                if (pending.ReadyFrame <= Time.frameCount && pending.Operation.allowSceneActivation)
                {
                    pending.Operation.Finish();
                }
                else
                {
                    pending.Operation.m_Progress = 0.9f;
                    keep.Add(pending);
                }
            }
            s_Operations.InsertRange(0, keep);
        }

        // Queues an operation that completes at the start of the next frame (or later, while activation is held back).
        internal static AsyncOperation QueueOperation(AsyncOperation operation)
        {
            PendingOperation pending = new PendingOperation();
            pending.Operation = operation;
            // Every operation is ready exactly one frame after it is queued, whatever it loads,
            // while in Unity an operation finishes only when its loading work does.
            pending.ReadyFrame = Time.frameCount + 1;
            s_Operations.Add(pending);
            return operation;
        }

        // ---- Destroy ----

        internal static void ScheduleDestroy(Object target, float delay)
        {
            if (delay <= 0f)
            {
                target.m_DestroyPending = true;
            }
            PendingDestroy pending = new PendingDestroy();
            pending.Target = target;
            pending.Time = Time.time + delay;
            s_Destroys.Add(pending);
        }

        private static void ProcessDestroys()
        {
            while (true)
            {
                List<Object> due = new List<Object>();
                for (int i = 0; i < s_Destroys.Count; i++)
                {
                    if (s_Destroys[i].Time <= Time.time || s_Destroys[i].Target.m_DestroyPending)
                    {
                        due.Add(s_Destroys[i].Target);
                        s_Destroys.RemoveAt(i--);
                    }
                }
                if (due.Count == 0)
                {
                    return;
                }
                foreach (Object target in due)
                {
                    DestroyNow(target);
                }
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target.m_Destroyed)
            {
                return;
            }
            if (target is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (target is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                target.m_DestroyPending = false;
            }
            else if (target is Component component)
            {
                DestroyComponent(component);
            }
            else
            {
                if (target is ScriptableObject so)
                {
                    Messages messages = GetMessages(so.GetType());
                    Call(so, messages.OnDisable);
                    Call(so, messages.OnDestroy);
                }
                target.m_Destroyed = true;
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            List<GameObject> tree = new List<GameObject>();
            CollectTree(root, tree);
            foreach (GameObject go in tree)
            {
                foreach (Component component in go.m_Components.ToArray())
                {
                    if (component is Behaviour b)
                    {
                        Deactivate(b);
                    }
                }
            }
            foreach (GameObject go in tree)
            {
                foreach (Component component in go.m_Components.ToArray())
                {
                    if (component is MonoBehaviour behaviour && behaviour.m_Awoken && !behaviour.m_Destroyed)
                    {
                        Call(behaviour, GetMessages(behaviour.GetType()).OnDestroy);
                    }
                }
            }
            Transform parent = root.m_Transform.m_Parent;
            if (parent != null)
            {
                parent.m_Children.Remove(root.m_Transform);
                root.m_Transform.m_Parent = null;
            }
            else
            {
                SceneManager.RemoveRoot(root);
            }
            foreach (GameObject go in tree)
            {
                go.m_Destroyed = true;
                go.m_ActiveInHierarchy = false;
                foreach (Component component in go.m_Components)
                {
                    component.m_Destroyed = true;
                }
                s_GameObjects.Remove(go);
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.m_Transform.m_Children)
            {
                CollectTree(child.m_GameObject, tree);
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component is Behaviour b)
            {
                Deactivate(b);
            }
            if (component is MonoBehaviour behaviour && behaviour.m_Awoken)
            {
                Call(behaviour, GetMessages(behaviour.GetType()).OnDestroy);
            }
            component.m_Destroyed = true;
            if (component.m_GameObject != null)
            {
                component.m_GameObject.m_Components.Remove(component);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!owner || !owner.m_GameObject.m_ActiveInHierarchy || owner.m_GameObject.m_IsAsset)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(owner, routine);
            s_Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine co)
        {
            co.running = true;
            try
            {
                while (!co.done)
                {
                    object current;
                    try
                    {
                        if (!co.routine.MoveNext())
                        {
                            Finish(co);
                            return;
                        }
                        current = co.routine.Current;
                    }
                    catch (Exception e)
                    {
                        ReportException(e);
                        Finish(co);
                        return;
                    }
                    if (co.done)
                    {
                        return;
                    }
                    co.readyFrame = Time.frameCount + 1;
                    if (current is WaitForSeconds seconds)
                    {
                        co.waitUntilTime = Time.time + seconds.m_Seconds;
                        return;
                    }
                    if (current is WaitForEndOfFrame)
                    {
                        co.endOfFrame = true;
                        return;
                    }
                    if (current is AsyncOperation operation)
                    {
                        co.waitOp = operation;
                        return;
                    }
                    if (current is Coroutine other)
                    {
                        if (!other.done)
                        {
                            co.waitingOn = other;
                            other.waiters.Add(co);
                        }
                        return;
                    }
                    if (current is IEnumerator nested)
                    {
                        Coroutine child = new Coroutine(co.owner, nested);
                        child.nestedIn = co;
                        co.waitingOn = child;
                        child.waiters.Add(co);
                        s_Coroutines.Add(child);
                        Step(child);
                        if (child.done)
                        {
                            // A nested routine that ends at once still costs its parent a frame.
                            co.waitingOn = null;
                        }
                        return;
                    }
                    return;
                }
            }
            finally
            {
                co.running = false;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            Coroutine[] waiters = co.waiters.ToArray();
            co.waiters.Clear();
            foreach (Coroutine waiter in waiters)
            {
                if (waiter.waitingOn == co && !waiter.done)
                {
                    waiter.waitingOn = null;
                    if (!waiter.running)
                    {
                        Step(waiter);
                    }
                }
            }
        }

        private static void Stop(Coroutine co)
        {
            while (co != null && !co.done)
            {
                co.done = true;
                co.waiters.Clear();
                Coroutine waited = co.waitingOn;
                co = waited != null && waited.nestedIn == co ? waited : null;
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (co.done || co.running || co.waitingOn != null || co.endOfFrame || co.readyFrame > Time.frameCount)
            {
                return false;
            }
            if (co.waitUntilTime >= 0f)
            {
                if (Time.time < co.waitUntilTime)
                {
                    return false;
                }
                co.waitUntilTime = -1f;
            }
            if (co.waitOp != null)
            {
                if (!co.waitOp.isDone)
                {
                    return false;
                }
                co.waitOp = null;
            }
            return true;
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (endOfFrame)
                {
                    if (!co.endOfFrame || co.done)
                    {
                        continue;
                    }
                    co.endOfFrame = false;
                    Step(co);
                }
                else if (Ready(co))
                {
                    Step(co);
                }
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.owner == owner)
            {
                Stop(routine);
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Coroutines)
            {
                if (co.owner == owner)
                {
                    co.done = true;
                    co.waiters.Clear();
                }
            }
        }
    }
}
