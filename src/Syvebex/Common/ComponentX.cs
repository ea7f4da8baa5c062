using System;
using UnityEngine;

namespace Syvebex.Common
{
    public static class ComponentX
    {
        /// <summary>
        /// Returns the index of the first type found, so the order of types sets the priority.
        /// Returns -1 and a null component for no match or an empty list.
        /// </summary>
        public static int GetFirstComponentTypePresent(this GameObject thisGo, out Component component, params Type[] types)
        {
            for (int i = 0; i < types.Length; i++)
            {
                component = thisGo.GetComponent(types[i]);
                if(component != null)
                {
                    return i;
                }
            }
            component = null;
            return -1;
        }

        public static int GetFirstComponentTypePresent(this Component thisComp, out Component component, params Type[] types)
        {
            for (int i = 0; i < types.Length; i++)
            {
                component = thisComp.GetComponent(types[i]);
                if (component != null)
                {
                    return i;
                }
            }
            component = null;
            return -1;
        }

        /// <summary>
        /// Searches up the hierarchy and returns the Component if found
        /// </summary>
        /// <param name="go"></param>
        /// <param name="includeSelf">include the initial current Transform</param>
        /// <param name="depth">The depth you want to search up, negative for infinite, 1 for only the parent, etc.</param>
        public static T GetComponentInAscendant<T>(this GameObject go, bool includeSelf = true, int depth = -1) where T : class
        {
            for (Transform target = includeSelf ? go.transform : go.transform.parent; target != null; target = target.parent)
            {
                T component = target.GetComponent<T>() as T;
                // T may be an interface, so != null is a plain reference test; Equals(null) is
                // also needed because Unity reports a destroyed object as equal to null.
                if (component != null && !component.Equals(null))
                    return component;

                // Depth counts every transform checked, including the starting one when
                // includeSelf is true. A negative depth, or 0, never reaches 0 here, so the whole
                // parent chain is searched.
                depth--;
                if (depth == 0)
                    break;
            }
            return null;
        }

        /// <summary>
        /// Searches up the hierarchy and returns the Component if found
        /// </summary>
        /// <param name="comp"></param>
        /// <param name="includeSelf">include the initial current Transform</param>
        /// <param name="depth">The depth you want to search up, negative for infinite, 1 for only the parent, etc.</param>
        public static T GetComponentInAscendant<T>(this Component comp, bool includeSelf = true, int depth = -1) where T : class
        {
            for (Transform target = includeSelf ? comp.transform : comp.transform.parent; target != null; target = target.parent)
            {
                T component = target.GetComponent<T>() as T;
                // T may be an interface, so Equals(null) is also needed to skip destroyed Unity
                // objects.
                if (component != null && !component.Equals(null))
                    return component;

                // Same depth rule as the GameObject overload: the starting transform counts, and
                // negative or 0 means no limit.
                depth--;
                if (depth == 0)
                    break;
            }
            return null;
        }


        /// <summary>
        /// Searches the direct children and returns the Component if found
        /// </summary>
        /// <param name="comp"></param>
        /// <param name="includeSelf">include the initial current Transform</param>
        /// <param name="includeInactive">include the inactive Transform</param>
        public static T GetComponentInDirectChild<T>(this Component comp, bool includeSelf = false, bool includeInactive = true) where T : class
        {
            return GetComponentInDirectChild<T>(comp.gameObject, includeSelf, includeInactive);
        }

        /// <summary>
        /// Searches the direct children and returns the Component if found
        /// </summary>
        /// <param name="gameObject"></param>
        /// <param name="includeSelf">include the initial current Transform</param>
        /// <param name="includeInactive">include the inactive Transform</param>
        public static T GetComponentInDirectChild<T>(this GameObject gameObject, bool includeSelf = false, bool includeInactive = true) where T : class
        {
            Transform t = gameObject.transform;
            if (includeSelf && (gameObject.activeInHierarchy || includeInactive))
            {
                var selfComp = t.GetComponent<T>();
                if (selfComp != null)
                    return selfComp;
            }
            foreach (Transform child in t)
            {
                if (child == t && !includeSelf)
                    continue;
                // activeInHierarchy is false under any inactive ancestor, so with includeInactive
                // false nothing is found below an inactive object.
                if (child.gameObject.activeInHierarchy || includeInactive)
                {
                    var comp = child.GetComponent<T>();
                    if (comp != null)
                        return comp;
                }
            }
            return null;
        }

        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();

            // With T a Component, this uses Unity's null check, so a destroyed component counts as
            // missing.
            if (component == null)
                return gameObject.AddComponent<T>();

            return component;
        }

        public static T GetOrAddComponent<T>(this GameObject gameObject, out bool added) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            if (component == null)
            {
                // Tells the caller the component is new and still needs setup.
                added = true;
                return gameObject.AddComponent<T>();
            }
            added = false;
            return component;
        }
    }
}
