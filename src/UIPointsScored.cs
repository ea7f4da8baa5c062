/*
 * Shows one timed reward popup. Show looks up the reward's point value and label key, writes a
 * signed number, activates the popup and moves it last among its siblings so it draws on top.
 * LateUpdate counts the public time field down and hides the popup when it reaches zero. Clear
 * resets the popup to hidden with zero time. UIMissionPanel.ShowReward reads time to reuse the
 * popup with the least time left.
 */
using UnityEngine;

public class UIPointsScored : UIPanel
{
	public UILocalisedTMPTextBox points, str;

	[HideInInspector]
	public float time;
	private float displayTime = 5.0f;

	public override void OnLMAwake ()
	{
		base.OnLMAwake ();

		points.OnLMAwake();
		str.OnLMAwake();
	}

	public void Clear()
	{
		points.DisplayString.Value0 = "0";
		time = 0;

		gameObject.SetActive(false);
	}

	public void Show(MissionReward reward)
	{
		time = displayTime;

		// rewardPoints is indexed by the enum's integer value, so its order must follow
		// MissionReward.
		int pointsToShow = CommonBase<CommonMission>.Inst.rewardPoints[(int)reward];
		string append;
		if (pointsToShow >= 0)
		{
			append = "+" + pointsToShow;
		}
		else
		{
			// The sign is written by hand, so the value is negated first. For -5 this gives "-5"
			// rather than "--5".
			pointsToShow = -pointsToShow;
			append = "-" + pointsToShow;
		}

		points.DisplayString.Value0 = append;
		str.DisplayString.ChangeKey(GetMissionRewardLocKey(reward));

		gameObject.SetActive(true);
		gameObject.transform.SetAsLastSibling();
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();

		// A time of zero or less means the popup is idle, so it is not hidden again every frame.
		if(time > 0)
		{
			time -= Time.deltaTime;

			if (time <= 0)
				gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Unknown rewards log an error and return -1. CTF and Ore unit deaths share one key.
	/// </summary>
	public static int GetMissionRewardLocKey(MissionReward reward)
	{
		switch (reward)
		{
			case MissionReward.General_FifthKill:           return 2549;
			case MissionReward.General_ImpactKill:          return 303;
			case MissionReward.General_MultiShove:          return 304;
			case MissionReward.General_DoubleKill:          return 301;
			case MissionReward.General_MultiKill:           return 302;
			case MissionReward.General_PlayerUnitNoDamage:  return 305;
			case MissionReward.General_NoPlayerUnitDeaths:  return 306;

			case MissionReward.CTF_FlagCaptured:            return 309;
			case MissionReward.CTF_FlagLost:                return 311;
			case MissionReward.CTF_PlayerUnitDeath:         return 313;
			case MissionReward.CTF_WinNoFlagLost:           return 310;

			case MissionReward.Cube_PlayerHoldingEndRound:  return 1877;
			case MissionReward.Cube_PlayerHoldingEndSet:    return 1878;

			case MissionReward.Ore_ZoneCaptured:            return 1009;
			case MissionReward.Ore_AllZonesCaptured:        return 1010;
			case MissionReward.Ore_PlayerUnitDeath:         return 313;

			case MissionReward.Grudge_BossKill:             return 712;
			case MissionReward.Grudge_RoundEnd:             return 711;

			case MissionReward.Horde_StartMilestoneWave:    return 299;

			case MissionReward.Timed_Kill:                  return 307;

			default:
				Debug.LogError(string.Format("No localised string for {0}", reward));
				return -1;
		}
	}
}
