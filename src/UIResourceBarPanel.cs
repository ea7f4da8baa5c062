/*
 * Shows a resource as two filled bar images with a number label, animating between the current
 * value and a potential value. Whichever of the two is smaller fills the bar at child 2, and the
 * larger fills the bar at child 1. The text always shows the current value. Both animations use
 * unscaled time and share one callback that recomputes both fill amounts.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIResourceBarPanel : UIPanel
{
	public static readonly Color NO_RESOURCE_COLOR = new Color(0.22f, 0.22f, 0.22f);
	const float BAR_ANIM_TIME = 0.15f;

	private Color resourceColor;
	private Image resourceBar;
	private Image resultantBar;
	private float currentValue;
	private float potentialValue;
	private float maxValue;

	private UILocalisedTMPTextBox valueTxt;

	private AnimValue<float> animateResourceBar;
	private AnimValue<float> animateResultantBar;

	public override void OnLMAwake()
	{
		base.OnLMAwake();

		valueTxt = GetComponentInChildren<UILocalisedTMPTextBox>();
		valueTxt.OnLMAwake();
		resourceBar = transform.GetChild(2).GetComponent<Image>();
		resultantBar = transform.GetChild(1).GetComponent<Image>();
		resourceColor = resourceBar.color;

		// The callbacks ignore the value they receive and rebuild both fills from each animation's
		// valueCurrent.
		animateResourceBar = new AnimValue<float>(resourceFillAmount =>
		{
			UpdateFillAmounts();
		});

		animateResultantBar = new AnimValue<float>(modFillAmount =>
		{
			UpdateFillAmounts();
		});
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();

		// Unscaled delta keeps the bars animating while Time.timeScale is zero.
		AnimValue<float>.Update(animateResourceBar, Time.unscaledDeltaTime);
		AnimValue<float>.Update(animateResultantBar, Time.unscaledDeltaTime);
	}

	/// <summary>
	/// Both values are set to currentValue immediately, so a new maximum starts with no pending
	/// difference shown.
	/// </summary>
	public void SetMaxValue(int maxValue, int currentValue)
	{
		this.maxValue = maxValue;
		SetCurrentValue(currentValue, true);
		SetPotentialValue(currentValue, true);
	}

	public void SetCurrentValue(int currentValue, bool immediate = false)
	{
		this.currentValue = currentValue;
		valueTxt.DisplayString.Value0 = currentValue.ToString();

		// The smaller value goes to resourceBar and the larger to resultantBar. Example: max 10,
		// current 6, potential 4 gives fills 0.4 and 0.6, and swapping the two values gives the
		// same fills.
		if (currentValue < potentialValue)
		{
			animateResourceBar.Play(currentValue, immediate ? 0f : BAR_ANIM_TIME);
			animateResultantBar.Play(potentialValue, immediate ? 0f : BAR_ANIM_TIME);
		}
		else
		{
			animateResourceBar.Play(potentialValue, immediate ? 0f : BAR_ANIM_TIME);
			animateResultantBar.Play(currentValue, immediate ? 0f : BAR_ANIM_TIME);
		}
	}

	public void SetPotentialValue(int potentialValue, bool immediate = false)
	{
		this.potentialValue = potentialValue;

		if (currentValue < potentialValue)
		{
			animateResourceBar.Play(currentValue, immediate ? 0f : BAR_ANIM_TIME);
			animateResultantBar.Play(potentialValue, immediate ? 0f : BAR_ANIM_TIME);
		}
		else
		{
			animateResourceBar.Play(potentialValue, immediate ? 0f : BAR_ANIM_TIME);
			animateResultantBar.Play(currentValue, immediate ? 0f : BAR_ANIM_TIME);
		}
	}

	public void AddPotentialValue(int potentialMod, bool immediate = false)
	{
		// potentialValue is stored as a float and truncated to int before the mod is added.
		SetPotentialValue((int)potentialValue + potentialMod, immediate);
	}

	private void UpdateFillAmounts()
	{
		// Guards the division below; a zero maximum empties both bars.
		if (maxValue == 0)
		{
			resourceBar.fillAmount = resultantBar.fillAmount = 0;
		}
		else
		{
			resourceBar.fillAmount = animateResourceBar.valueCurrent / maxValue;
			resultantBar.fillAmount = animateResultantBar.valueCurrent / maxValue;
		}
	}
}
