// Stand-in for the Unity engine (UnityEngine): GameObject (active state, components, Find, scene membership).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal Transform m_Transform;
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_ActiveInHierarchy;
        internal bool m_IsAsset;
        internal SceneData m_Scene;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            SetName(name);
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Engine.OnGameObjectCreated(this);
            if (components != null)
            {
                foreach (Type type in components)
                {
                    if (type != typeof(RectTransform) && type != typeof(Transform))
                    {
                        AddComponent(type);
                    }
                }
            }
        }

        // Used by Instantiate: a bare object with a transform of the given type, not yet placed.
        internal GameObject(string name, Type transformType, bool isAsset)
        {
            SetName(name);
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_IsAsset = isAsset;
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        /// <summary>
        /// Any int is stored in this stub; Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get { return m_Tag; }
            // Any string is accepted in this stub, unlike Unity, which throws when the tag is not
            // defined in the tag manager.
            set { m_Tag = value; }
        }

        public bool CompareTag(string tag)
        {
            // This stub only compares strings, unlike Unity, which also logs an error when the
            // given tag is not defined.
            return m_Tag == tag;
        }

        public Scene scene
        {
            get
            {
                SceneData data = m_Transform.root.gameObject.m_Scene;
                return data != null ? new Scene(data) : default(Scene);
            }
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get { return m_ActiveInHierarchy; }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
            {
                return;
            }
            m_ActiveSelf = value;
            Engine.RefreshActive(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return m_Transform;
            }
            if (componentType == typeof(RectTransform))
            {
                return Engine.MakeRectTransform(this);
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (needed != null && GetComponent(needed) == null)
                    {
                        AddComponent(needed);
                    }
                }
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            Engine.OnComponentAdded(component);
            return component;
        }

        private static bool Alive(Component component)
        {
            return !component.m_Destroyed;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_Components)
            {
                if (type.IsInstanceOfType(component) && Alive(component))
                {
                    return component;
                }
            }
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_Components)
            {
                if (component is T found && Alive(component))
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            GetComponents(result);
            return result.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component component in m_Components)
            {
                if (component is T found && Alive(component))
                {
                    results.Add(found);
                }
            }
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> result = new List<Component>();
            foreach (Component component in m_Components)
            {
                if (type.IsInstanceOfType(component) && Alive(component))
                {
                    result.Add(component);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            Collect(this, includeInactive, result, true);
            return result.Count > 0 ? result[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            Collect(this, includeInactive, result, false);
            return result.ToArray();
        }

        private static bool Collect<T>(GameObject go, bool includeInactive, List<T> result, bool firstOnly)
        {
            if (includeInactive || go.IsActiveChain())
            {
                foreach (Component component in go.m_Components)
                {
                    if (component is T found && Alive(component))
                    {
                        result.Add(found);
                        if (firstOnly)
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                return false;
            }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                if (Collect(child.m_GameObject, includeInactive, result, firstOnly) && firstOnly)
                {
                    return true;
                }
            }
            return false;
        }

        // Active by its own flags and its parents' (true for active prefab assets too).
        internal bool IsActiveChain()
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!t.m_GameObject.m_ActiveSelf)
                {
                    return false;
                }
            }
            return true;
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            T[] found = GetComponentsInParent<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.IsActiveChain())
                {
                    continue;
                }
                foreach (Component component in go.m_Components)
                {
                    if (component is T found && Alive(component))
                    {
                        result.Add(found);
                    }
                }
            }
            return result.ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.LiveGameObjects())
            {
                if (go.m_ActiveInHierarchy && Matches(go, name))
                {
                    return go;
                }
            }
            return null;
        }

        private static bool Matches(GameObject go, string path)
        {
            string[] parts = path.Trim('/').Split('/');
            Transform t = go.m_Transform;
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                if (t == null || t.m_GameObject.name != parts[i])
                {
                    return false;
                }
                t = t.m_Parent;
            }
            return !path.StartsWith("/") || t == null;
        }
    }
}
