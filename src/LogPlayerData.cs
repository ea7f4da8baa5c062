/*
 * ScriptableObject that holds the log text chosen for replay and a progression asset, shared
 * through a Resources asset.
 */
using NaughtyAttributes;
using UnityEngine;

public class LogPlayerData : ScriptableObject
{
	[SerializeField, ReadOnly] private string loadedLog;
	[SerializeField, ReadOnly] private CommonProgressionData loadedProgressionData;

	public string LoadedLog { get { return loadedLog; } }
	public CommonProgressionData LoadedProgressionData { get { return loadedProgressionData; } }

	public void SetLoadedLog(string file)
	{
		loadedLog = file;
	}

	public void ClearLoadedLog()
	{
		loadedLog = null;
	}

	public void ClearLoadedProgressionData()
	{
		loadedProgressionData = null;
	}

	public static LogPlayerData GetLogPlayerData()
	{
		// Returns null if no asset exists at that Resources path.
		return Resources.Load<LogPlayerData>("Logging/LogPlayerData");
	}
}
