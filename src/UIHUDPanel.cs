/*
 * The HUD root panel always renders on the stack and exposes its child ability description panel;
 * every Show first applies the saved UI scale.
 */
using UnityEngine;

public class UIHUDPanel : UIPanel
{
	public UIAbilityDescriptionPanel AbilityDescriptionPanel { get; private set; }

	public override bool AlwaysRendersOnStack
	{
		get
		{
			return true;
		}
	}

	public override void OnLMAwake()
	{
		this.AbilityDescriptionPanel = base.GetComponentInChildren<UIAbilityDescriptionPanel>(true);
		base.OnLMAwake();
	}

	public override WaitWhile Show(bool show, bool immediate = false, float delay = 0f)
	{
		UIM.Inst.UIScale = SLM.SaveDataSettings.uiScale;
		return base.Show(show, immediate, delay);
	}
}
