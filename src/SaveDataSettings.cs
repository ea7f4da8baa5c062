/*
 * Holds the player's settings as a Unity-serializable SLM.ISaveData: language, gameplay toggles,
 * UI and camera speeds, volumes, per-tutorial permissions and which game modes have progress.
 * Fields are public and mostly set directly. Reset restores the defaults and reads the current
 * language from LCM.Inst and SLM.Inst, so both must exist when it runs. Auto-tutorial permissions
 * are a bool list indexed by the tutorial enum value and filled by AllowAllAutoTutorials.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SaveDataSettings : SLM.ISaveData
{
    /// <summary>
    /// Static, so a single value is shared by all instances and does not belong to any one
    /// instance's data.
    /// </summary>
    public static int SaveSlot = 1; // accessible by the SLs, so allow manual access.

    public int testValue = -1;
    public int language = -1;
    public bool userSetLanguage = false;

    public bool cutscenesWaitForInput = true;
    public bool autoEndTurn = true;
    public bool invertCameraRotation = false;

    public bool tutorialsEnabled = true;
    public bool gameplayWarningsEnabled = true;
    public bool colorblindMode = false;

    /// <summary>
    /// Bounds given as (x, y) pairs; the default uiScale of 0.75 and cameraScrollSpeed of 10 lie
    /// inside theirs.
    /// </summary>
    public static readonly Vector2 CAMERA_SCROLL_SPEED_RANGE = new Vector2(5, 20);
    public static readonly Vector2 UI_SCALE_RANGE = new Vector2(0.5f, 0.95f);
    public static readonly Vector2 WORLD_CURSOR_SPEED_RANGE = new Vector2(5, 10);

    public float uiScale = 0.75f;
    public float cameraScrollSpeed = 10;
    /// <summary>
    /// Midpoint of the cursor speed range: 5 + (10 - 5) / 2 = 7.5.
    /// </summary>
    public float cursorScrollSpeed = WORLD_CURSOR_SPEED_RANGE.x + (WORLD_CURSOR_SPEED_RANGE.y - WORLD_CURSOR_SPEED_RANGE.x) / 2f;

    public float musicVolume = 1f;
    public float voVolume = 1f;
    public float sfxVolume = 1f;

    public List<bool> allowedAutoTutorials = new List<bool>();
    public List<GameMode> gameModesWithProgress = new List<GameMode>();
    public int resolutionSettingIndex;
    public bool fresh = true;

    public bool Fresh
    {
        get { return fresh; }
        set { fresh = value; }
    }

    public int GetTestValue()
    {
        return this.testValue;
    }

    public void SetTestValue(int value)
    {
        this.testValue = value;
    }

    public void Reset()
    {
        testValue = 0;
        invertCameraRotation = false;
        cutscenesWaitForInput = true;
        autoEndTurn = true;
        colorblindMode = false;

        tutorialsEnabled = true;
        gameplayWarningsEnabled = true;

        uiScale = 0.75f;
        cameraScrollSpeed = 10;
        cursorScrollSpeed = WORLD_CURSOR_SPEED_RANGE.x + (WORLD_CURSOR_SPEED_RANGE.y - WORLD_CURSOR_SPEED_RANGE.x) / 2f;

        musicVolume = 1f;
        voVolume = 1f;
        sfxVolume = 1f;

        gameModesWithProgress.Clear();

        AllowAllAutoTutorials();

        Fresh = true;

        language = LCM.Inst.CurrentLanguageConst;
        userSetLanguage = SLM.Inst.LanguageIsUserSet();
    }

	/// <summary>
	/// Only indexes above 0 that lie inside the list are changed; index 0 and out-of-range
	/// tutorials are ignored.
	/// </summary>
	public void LockAutoTutorial(AutoTutorials.Tutorial tutorial)
	{
		int idx = (int)tutorial;
		if (idx < allowedAutoTutorials.Count && idx > 0)
		{
			this.allowedAutoTutorials[idx] = false;
		}
	}

	/// <summary>
	/// Returns false when tutorials are disabled, for index 0 and for indexes outside the list.
	/// </summary>
	public bool IsAutoTutorialAllowed(AutoTutorials.Tutorial tutorial)
	{
		if (tutorialsEnabled)
		{
			int idx = (int)tutorial;
			if (idx < allowedAutoTutorials.Count && idx > 0)
			{
				return this.allowedAutoTutorials[idx];
			}
		}

		return false;
	}

    public void SetGameModeHasProgress(GameMode gameMode)
    {
        if (!gameModesWithProgress.Contains(gameMode))
        {
            gameModesWithProgress.Add(gameMode);
        }
    }

    public bool GetGameModeHasProgress(GameMode gameMode)
    {
        return gameModesWithProgress.Contains(gameMode);
    }

    /// <summary>
    /// Rebuilds the list as 37 true entries, so tutorial values 1 to 36 can be allowed or locked.
    /// </summary>
    public void AllowAllAutoTutorials()
	{
		allowedAutoTutorials.Clear();
		for(int i = 0; i < 37; ++i)
		{
			allowedAutoTutorials.Add(true);
		}
	}
}
