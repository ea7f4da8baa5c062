// Stand-in for the Unity engine (UnityEngine): the base object (identity, destroyed-is-null, Destroy, Instantiate, Find).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int s_NextId;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_DestroyPending;
        private string m_Name = string.Empty;

        public Object()
        {
            m_InstanceID = NextId();
        }

        internal static int NextId()
        {
            return ++s_NextId;
        }

        internal static void ResetIds()
        {
            s_NextId = 0;
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName()
        {
            return m_Name;
        }

        internal virtual void SetName(string value)
        {
            m_Name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_InstanceID;
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override bool Equals(object other)
        {
            Object obj = other as Object;
            if (obj == null && other != null && !(other is Object))
            {
                return false;
            }
            return CompareBaseObjects(this, obj);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = ReferenceEquals(lhs, null);
            bool rhsNull = ReferenceEquals(rhs, null);
            if (lhsNull && rhsNull)
            {
                return true;
            }
            if (rhsNull)
            {
                return lhs.m_Destroyed;
            }
            if (lhsNull)
            {
                return rhs.m_Destroyed;
            }
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null) && !exists.m_Destroyed;
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!obj || obj.m_DestroyPending)
            {
                return;
            }
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
            {
                Engine.DestroyNow(obj);
            }
        }

        /// <summary>
        /// allowDestroyingAssets is ignored, so assets go the same way as any object; Unity refuses
        /// to destroy an asset unless this is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            DestroyImmediate(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component)
            {
                go = ((Component)target).gameObject;
            }
            if (go)
            {
                // A child, or a component on one, moves its whole root tree here; Unity only warns
                // and does nothing for objects that are not at the root.
                SceneManagement.SceneManager.MoveToDontDestroyOnLoad(go.transform.root.gameObject);
            }
        }

        public static Object Instantiate(Object original)
        {
            return ObjectCloner.Clone(original, null, false, null);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return ObjectCloner.Clone(original, parent, false, null);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T), false);
        }

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            List<Object> found = Engine.FindObjects(type, includeInactive, true);
            return found.Count > 0 ? found[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>(false);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<Object> found = Engine.FindObjects(typeof(T), includeInactive, false);
            T[] result = new T[found.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (T)found[i];
            }
            return result;
        }
    }
}
