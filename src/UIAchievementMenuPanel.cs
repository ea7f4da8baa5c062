/*
 * Builds a scrolling list of achievements by cloning a hidden template entry once per achievement
 * data item, then on each opening reorders the entries so unlocked ones come first. Non-keyboard
 * controllers scroll the list through a per-frame coroutine that is started or stopped whenever
 * the input type changes. With keyboard and mouse the ScrollRect is left to its own handling. The
 * back button and the back action both remove this menu from the UI stack.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rewired;

/// <summary>
/// Very similar to a NotificationPanel, but has room for more complex data display and fancier transitions
/// In particular, the UIIconSelectorPanel allows for groups of buttons to be added dynamically
/// </summary>
public class UIAchievementMenuPanel : UIPanel
{

	[SerializeField] UIAchievementInfoPanel		templateAchievement;
	[SerializeField] ScrollRect					achievementScrollRect;
	[SerializeField] UIButton					backBtn;

	private List<UIAchievementInfoPanel>		achievementInfos;
	private Routine								scrollRoutine = new Routine();

	public override void OnLMAwake()
	{
		backBtn.OnLMAwake();

		backBtn.AssignOnClick
		(() => 
		{
			UIM.Inst.RemoveFromStack(UIMenu.AchievementMenu);
		});

		List<AchievementLocData>	achievementDatas = CommonBase<CommonAchievement>.Inst.AchievementLocData;
		Transform					parent = templateAchievement.transform.parent;


		achievementInfos = new List<UIAchievementInfoPanel>();
		foreach (AchievementLocData achievementData in achievementDatas)
		{
			UIAchievementInfoPanel	newInfo = Instantiate(templateAchievement, parent);
			newInfo.SetAchievementData(achievementData);
			achievementInfos.Add(newInfo);
		}

		// The template is hidden only after cloning, so the clones stay active while the template
		// stays out of the list.
		templateAchievement.gameObject.SetActive(false);

		// Sets the scroll mode for the current controller now, because the callback below only
		// fires on later changes.
		RefreshInput();
		IM.Inst.RegisterForInputChanged
		(() => 
		{
			RefreshInput();
		});

		base.OnLMAwake();
	}

	void RefreshInput()
	{
		if (IM.CurrentControllerType == InputControllerType.KBM)
		{
			if (scrollRoutine.IsRunning)
				scrollRoutine.Stop(true);
		}
		else
		{			
			// The IsRunning check stops repeated non-KBM change events from starting the loop
			// again.
			if (!scrollRoutine.IsRunning)
				scrollRoutine.Start(ScrollRoutine());
		}
	}
	
	public IEnumerator ScrollRoutine()
	{
		while (true)
		{
			Vector2			axis = IM.Inst.GetAxis2D(19, 21);
			// A full stick push with axis.y = 1 gives a target of -500, and the lerp moves 10%
			// toward it each frame: 0, then -50, then -95.
			float			normalisedDir = axis.y * -500;
			achievementScrollRect.velocity = new Vector2(0, Mathf.Lerp(achievementScrollRect.velocity.y, normalisedDir, 0.1f));

			yield return null;
		}
	}

	public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
	{
		// The !IsShown check reorders only when the menu opens, not when Show(true) is called on
		// an open menu.
		if (show && !IsShown)
		{
			// Walking backwards and moving each unlocked entry to the front keeps unlocked entries
			// in list order. With A (unlocked), B and C (unlocked), C moves first, giving C A B,
			// then A moves, giving A C B.
			for (int i = achievementInfos.Count - 1; i >= 0; i--)
			{
				UIAchievementInfoPanel	info = achievementInfos[i];
				bool					unlocked;

				info.UpdateUnlockStatus(out unlocked);
				if (unlocked)
					info.transform.SetAsFirstSibling();
			}
		}

		return base.Show(show, immediate, delay);
	}

	protected override void OnBackPressed()
    {
        // Routes through the button's click handler, so both ways out run the same removal.
        backBtn.Invoke();
    }
}
