/*
 * Loads AssetBundles from streaming assets for a scene. LoadAssetBundlesForScene finds the scene's
 * link and loads each linked bundle in order, then the scene's own bundle. Each Start result is
 * yielded before the next load begins. LastLoadedScenePath is set to the first scene path in the
 * scene bundle. Loaded bundles accumulate in loadedAssetBundles until UnloadAllAssetBundles
 * unloads them and clears the list. The two coroutines pass results through lastLoadedBundle and
 * lastLoadedBundleSuccess, so the scene result depends on the scene bundle being loaded last.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;

[CreateAssetMenu(fileName = "CommonAssetBundle", menuName = "RID/Tools/Common AssetBundle", order = 1)]
public class CommonAssetBundle : CommonBase<CommonAssetBundle>
{
	public const int MAX_ASSET_COUNT_PER_BUNDLE = 20;

	private List<AssetBundleStream> loadedAssetBundles = new List<AssetBundleStream>();

	/// <summary>
	/// Returns the PC folder name, so bundles are read from PCAssetBundles on every platform.
	/// </summary>
	public static string CurrentName { get { return PCName; } }
	public static string EditorName { get; private set; } = "EditorAssetBundles";
	public static string SwitchName { get; private set; } = "SwitchAssetBundles";
	public static string PS4Name { get; private set; } = "PS4AssetBundles";
	public static string XBOXOneName { get; private set; } = "XBOXOneAssetBundles";
	public static string PCName { get; private set; } = "PCAssetBundles";

	[System.Serializable]
	public class AssetBundleData
	{
		public string bundleName;

		public AssetBundleData(string name)
		{
			bundleName = name;
		}

        public AssetBundleData() { }
    }

	[System.Serializable]
	public class SceneAssetBundleLink
	{
		public string sceneName;
		public AssetBundleData sceneAssetBundleData;
		public List<AssetBundleData> linkedAssetBundleDatas = new List<AssetBundleData>();
	}

    [SerializeField]
    public List<AssetBundleData> assetBundleDatas = new List<AssetBundleData>();
    public List<SceneAssetBundleLink> sceneAssetBundleLinks = new List<SceneAssetBundleLink>();

	public class AssetBundleStream
	{
		public AssetBundle ab;

		/// <summary>
		/// In Unity, passing true also destroys objects already loaded from the bundle, while false
		/// keeps them.
		/// </summary>
		public void Unload(bool unloadAllLoadedObjects)
		{
			if (ab == null)
			{
				Debug.LogError("Asset bundle is null");
				return;
			}
			ab.Unload(unloadAllLoadedObjects);
		}
	}

	private Routine loadAssetBundlesForSceneRoutine = new Routine(true);
	public WaitWhile LoadAssetBundlesForScene(string sceneName)
	{
		return loadAssetBundlesForSceneRoutine.Start(LoadAssetBundlesForSceneRoutine(sceneName));
	}

	public void UnloadAllAssetBundles(bool unloadAllLoadedObjects)
	{
		Util.ConditionalDebugLog("Unloading all AssetBundles (unloadAllLoadedObjects: " + unloadAllLoadedObjects.ToString() + ")");

		// Loads in progress are stopped first; bundles they already added stay in the list and are
		// unloaded below.
		if (loadAssetBundlesForSceneRoutine.IsRunning || loadAssetBundleRoutine.IsRunning)
		{
			Debug.LogError("Unloading all Assets while loading Assets, cancelling loading, this can be dangerous.");
			loadAssetBundleRoutine.Stop(true);
			loadAssetBundlesForSceneRoutine.Stop(true);
		}

		for (int i = 0; i < loadedAssetBundles.Count; i++)
		{
			if(loadedAssetBundles[i] == null)
			{
				Debug.LogError("Loaded AssetBundle " + i + " is NULL");
				continue;
			}

			loadedAssetBundles[i].Unload(unloadAllLoadedObjects);
		}

		loadedAssetBundles.Clear();
	}

	/// <summary>
	/// Null when the scene bundle holds no scene.
	/// </summary>
	public string LastLoadedScenePath { get; private set; }

    private IEnumerator LoadAssetBundlesForSceneRoutine(string sceneName)
    {
        Util.ConditionalDebugLog("Loading AssetBundles for scene " + sceneName);

        SceneAssetBundleLink link = null;
        foreach (SceneAssetBundleLink l in sceneAssetBundleLinks)
        {
            if (l.sceneName == sceneName)
            {
                link = l;
                break;
            }
        }

        if (link == null)
        {
            Debug.LogError("Can't find AssetBundle Link data for scene " + sceneName);
            yield break;
        }

        foreach (var assetBundleData in link.linkedAssetBundleDatas)
        {
            // A linked bundle that fails to load is only logged and does not stop the rest.
            yield return loadAssetBundleRoutine.Start(LoadAssetBundleRoutine(assetBundleData));
        }

        yield return loadAssetBundleRoutine.Start(LoadAssetBundleRoutine(link.sceneAssetBundleData));

        // Only the scene bundle's result is checked, because each load overwrites the flag.
        if (!lastLoadedBundleSuccess)
        {
            Debug.LogError("Failed to load scene from AssetBundle " + sceneName);
            yield break;
        }

        string[] paths = lastLoadedBundle.GetAllScenePaths();
        string pathString = "Found scene Paths:\n";
        foreach (string pth in paths)
        {
            pathString += pth + "\n";
        }
        if (paths.Length > 0)
        {
            LastLoadedScenePath = paths[0];
        }
        else
        {
            Debug.LogError("Failed to find Scene Path in AssetBundle for scene " + sceneName);
            LastLoadedScenePath = null;
        }

        Util.ConditionalDebugLog(pathString);
    }

	private Routine loadAssetBundleRoutine = new Routine(true);
	private bool lastLoadedBundleSuccess;
	private AssetBundle lastLoadedBundle;

	private IEnumerator LoadAssetBundleRoutine(AssetBundleData assetBundleData)
	{
		Util.ConditionalDebugLog("Loading AssetBundle " + assetBundleData.bundleName);
		
		// Example: bundle "levelA" resolves to streamingAssetsPath/PCAssetBundles/levelA.
		string path = Application.streamingAssetsPath;
		path = Path.Combine(path, CurrentName);
		path = Path.Combine(path, assetBundleData.bundleName);

		AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(path);
		// Polls once per frame until the asynchronous load completes.
		while (!request.isDone)
		{
			yield return null;
		}

        lastLoadedBundle = request.assetBundle;

		// UnityEngine.Object converts to false when null or destroyed, which is how a failed load
		// shows here.
		if (lastLoadedBundle)
		{
			loadedAssetBundles.Add(new AssetBundleStream()
			{
				ab = lastLoadedBundle
			});
			lastLoadedBundleSuccess = true;

			Util.ConditionalDebugLog("Loaded Asset Bundle " + assetBundleData.bundleName);
		}
		else
		{
			lastLoadedBundleSuccess = false;
			Debug.LogError("Failed to load AssetBundle " + assetBundleData.bundleName + " at " + path);
		}
	}
}
