// Stand-in for the Unity engine (UnityEngine): Resources (assets the host registers, blank art otherwise), AssetBundle, TextAsset.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> s_Assets = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Object> s_Placeholders = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        // The host's hook: Load(path) returns asset (a GameObject asset also answers for its components).
        public static void Register(string path, Object asset)
        {
            List<Object> list;
            if (!s_Assets.TryGetValue(path, out list))
            {
                list = new List<Object>();
                s_Assets[path] = list;
            }
            list.Add(asset);
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            List<Object> list;
            if (s_Assets.TryGetValue(path, out list))
            {
                foreach (Object asset in list)
                {
                    Object match = As(asset, systemTypeInstance);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }
            // When nothing registered matches, the stub may still hand back a blank object of the
            // asked type, where Unity returns null for a missing asset.
            return Placeholder(path, systemTypeInstance);
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<T> result = new List<T>();
            string prefix = path.TrimEnd('/') + "/";
            foreach (KeyValuePair<string, List<Object>> entry in s_Assets)
            {
                if (path.Length == 0 || string.Equals(entry.Key, path, StringComparison.OrdinalIgnoreCase) || entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (Object asset in entry.Value)
                    {
                        T match = As(asset, typeof(T)) as T;
                        if (match != null)
                        {
                            result.Add(match);
                        }
                    }
                }
            }
            return result.ToArray();
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation operation = new AsyncOperation();
            // The operation is already finished when it is returned, whereas Unity unloads assets
            // over later frames.
            operation.Finish();
            return operation;
        }

        private static Object As(Object asset, Type type)
        {
            if (!asset)
            {
                return null;
            }
            if (type.IsInstanceOfType(asset))
            {
                return asset;
            }
            GameObject go = asset as GameObject;
            if (go != null && typeof(Component).IsAssignableFrom(type))
            {
                return go.GetComponent(type);
            }
            return null;
        }

        // Art asked for by path and not registered: a blank object of the asked type, the same one each time.
        private static Object Placeholder(string path, Type type)
        {
            if (type.Assembly != typeof(Object).Assembly || type.IsAbstract || type == typeof(Object) || type == typeof(GameObject)
                || typeof(Component).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return null;
            }
            string key = type.FullName + ":" + path;
            Object placeholder;
            if (!s_Placeholders.TryGetValue(key, out placeholder) || !placeholder)
            {
                try
                {
                    placeholder = (Object)Activator.CreateInstance(type, true);
                }
                catch (MissingMethodException)
                {
                    return null;
                }
                int slash = path.LastIndexOf('/');
                placeholder.name = slash >= 0 ? path.Substring(slash + 1) : path;
                s_Placeholders[key] = placeholder;
            }
            return placeholder;
        }

        internal static void ResetState()
        {
            s_Assets.Clear();
            s_Placeholders.Clear();
        }
    }

    public class AssetBundle : Object
    {
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            AssetBundleCreateRequest request = new AssetBundleCreateRequest();
            return (AssetBundleCreateRequest)Engine.QueueOperation(request);
        }

        public string[] GetAllScenePaths()
        {
            // Always empty here, where Unity lists the scenes a bundle holds.
            return new string[0];
        }

        /// <summary>
        /// Does nothing here, whereas Unity frees the bundle's loaded data.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        // No bundles exist here: the request completes with no bundle, as for a missing file.
        public AssetBundle assetBundle
        {
            get { return null; }
        }
    }

    public class TextAsset : Object
    {
        private readonly string m_Text;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            m_Text = text ?? string.Empty;
        }

        public string text
        {
            get { return m_Text; }
        }

        public override string ToString()
        {
            return m_Text;
        }
    }
}
