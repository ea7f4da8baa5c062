// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes built in code by builders the host registers.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    internal sealed class SceneData
    {
        public string name;
        public int buildIndex;
        public int handle;
        public bool isLoaded;
        public readonly List<Transform> roots = new List<Transform>();
    }

    public struct Scene
    {
        internal SceneData m_Data;

        internal Scene(SceneData data)
        {
            m_Data = data;
        }

        public int handle
        {
            get { return m_Data != null ? m_Data.handle : 0; }
        }

        public string name
        {
            get { return m_Data != null ? m_Data.name : null; }
        }

        public bool isLoaded
        {
            get { return m_Data != null && m_Data.isLoaded; }
        }

        public bool IsValid()
        {
            return m_Data != null;
        }

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> result = new List<GameObject>();
            GetRootGameObjects(result);
            return result.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (m_Data != null)
            {
                foreach (Transform root in m_Data.roots)
                {
                    rootGameObjects.Add(root.gameObject);
                }
            }
        }

        public override bool Equals(object other)
        {
            return other is Scene && ((Scene)other).m_Data == m_Data;
        }

        public override int GetHashCode()
        {
            return handle;
        }
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        private static readonly List<string> s_BuildOrder = new List<string>();
        private static readonly List<SceneData> s_Loaded = new List<SceneData>();
        private static SceneData s_Active;
        private static SceneData s_DontDestroy;
        private static SceneData s_BuildTarget;
        private static int s_NextHandle;

        // The host's hook: build makes the scene's objects; it runs when the scene named name is loaded.
        public static void RegisterBuilder(string name, Action build)
        {
            if (!s_Builders.ContainsKey(name))
            {
                s_BuildOrder.Add(name);
            }
            s_Builders[name] = build;
        }

        public static int sceneCount
        {
            get { return s_Loaded.Count; }
        }

        public static Scene GetSceneAt(int index)
        {
            return new Scene(s_Loaded[index]);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData scene in s_Loaded)
            {
                // Only the scene name is compared, while Unity also accepts the scene's path.
                if (scene.name == name)
                {
                    return new Scene(scene);
                }
            }
            return default(Scene);
        }

        public static Scene GetActiveScene()
        {
            return new Scene(s_Active);
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (scene.m_Data == null || !s_Loaded.Contains(scene.m_Data))
            {
                return false;
            }
            s_Active = scene.m_Data;
            return true;
        }

        public static void LoadScene(string sceneName)
        {
            // The scene is built before this call returns, whereas Unity finishes a LoadScene on
            // the next frame.
            Load(sceneName, LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!s_Builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            AsyncOperation operation = new AsyncOperation();
            operation.m_Complete = () => Load(sceneName, mode);
            return Engine.QueueOperation(operation);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            return UnloadSceneAsync(GetSceneByName(sceneName));
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = scene.m_Data;
            // The only loaded scene may be unloaded here, leaving no active scene, while Unity
            // refuses to unload the last loaded scene.
            if (data == null || !s_Loaded.Contains(data))
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            AsyncOperation operation = new AsyncOperation();
            operation.m_Complete = () => Unload(data);
            return Engine.QueueOperation(operation);
        }

        private static void Load(string sceneName, LoadSceneMode mode)
        {
            Action build;
            if (!s_Builders.TryGetValue(sceneName, out build))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in s_Loaded.ToArray())
                {
                    Unload(old);
                }
                Time.s_LevelLoadTime = Time.s_Time;
            }
            SceneData scene = new SceneData();
            scene.name = sceneName;
            scene.buildIndex = s_BuildOrder.IndexOf(sceneName);
            scene.handle = ++s_NextHandle;
            s_Loaded.Add(scene);
            if (mode == LoadSceneMode.Single || s_Active == null)
            {
                s_Active = scene;
            }
            SceneData previous = s_BuildTarget;
            s_BuildTarget = scene;
            Engine.BeginLoading();
            try
            {
                build();
            }
            finally
            {
                s_BuildTarget = previous;
                scene.isLoaded = true;
                Engine.EndLoading();
            }
        }

        private static void Unload(SceneData scene)
        {
            if (!s_Loaded.Remove(scene))
            {
                return;
            }
            foreach (Transform root in scene.roots.ToArray())
            {
                Object.DestroyImmediate(root.gameObject);
            }
            scene.isLoaded = false;
            if (s_Active == scene)
            {
                s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : null;
            }
        }

        // ---- used by the object model ----

        internal static SceneData SceneForNewObject()
        {
            if (s_BuildTarget != null)
            {
                return s_BuildTarget;
            }
            if (s_Active == null)
            {
                s_Active = new SceneData();
                s_Active.name = "Untitled";
                s_Active.buildIndex = -1;
                s_Active.handle = ++s_NextHandle;
                s_Active.isLoaded = true;
                s_Loaded.Add(s_Active);
            }
            return s_Active;
        }

        internal static void AddRoot(GameObject go, SceneData scene)
        {
            if (scene == null || go.m_IsAsset)
            {
                return;
            }
            go.m_Scene = scene;
            scene.roots.Add(go.transform);
        }

        internal static void RemoveRoot(GameObject go)
        {
            if (go.m_Scene != null)
            {
                go.m_Scene.roots.Remove(go.transform);
                go.m_Scene = null;
            }
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            if (root.m_IsAsset || root.m_Scene == s_DontDestroy && s_DontDestroy != null)
            {
                return;
            }
            if (s_DontDestroy == null)
            {
                s_DontDestroy = new SceneData();
                s_DontDestroy.name = "DontDestroyOnLoad";
                s_DontDestroy.buildIndex = -1;
                s_DontDestroy.handle = ++s_NextHandle;
                s_DontDestroy.isLoaded = true;
            }
            RemoveRoot(root);
            AddRoot(root, s_DontDestroy);
        }

        internal static void ResetState()
        {
            s_Builders.Clear();
            s_BuildOrder.Clear();
            s_Loaded.Clear();
            s_Active = null;
            s_DontDestroy = null;
            s_BuildTarget = null;
            s_NextHandle = 0;
        }
    }
}
