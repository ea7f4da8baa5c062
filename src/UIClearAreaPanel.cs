/*
 * Shows a clear-area panel with an enemy pip counter, a team image and an optional localised
 * label. SetDisplayTeam sets both the team image and the pip sprite from one display team, and
 * OnLMAwake reapplies the serialized team after waking the pips.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIClearAreaPanel : UIPanel
{
	public override void OnLMAwake()
	{
		this.enemyPips.OnLMAwake();
		this.SetDisplayTeam(this.displayTeam);
		// When a label is assigned it starts hidden, and either label setter shows it again.
		if (this.infoLabel)
		{
			this.infoLabel.gameObject.SetActive(false);
		}
		base.OnLMAwake();
	}

	public void SetDisplayTeam(DisplayTeam team)
	{
		this.displayTeam = team;
		switch (this.displayTeam)
		{
		case DisplayTeam.Autobot:
			this.enemyPips.SetPipSprite(this.pipAutobot);
			this.teamImage.sprite = this.spriteAutobot;
			return;
		case DisplayTeam.Decepticon:
			this.enemyPips.SetPipSprite(this.pipDecepticon);
			this.teamImage.sprite = this.spriteDecepticon;
			return;
		// Any other display team only logs an error and keeps the previous sprites.
		default:
			Debug.LogError(string.Format("Clear Area Panel not set up for DisplayTeam {0}", team));
			return;
		}
	}

	public void SetLabelKey(int locKey)
	{
		this.infoLabel.gameObject.SetActive(true);
		this.infoLabel.DisplayString.ChangeKey(locKey);
	}

	public void SetLabelValue0(string str)
	{
		this.infoLabel.gameObject.SetActive(true);
		this.infoLabel.DisplayString.Value0 = str;
	}

	public void SetMaxPipValue(int max, int curr)
	{
		this.enemyPips.SetMaxValue(max, curr);
	}

	public void SetPipValue(int value)
	{
		this.enemyPips.SetValue(value);
	}

	[SerializeField]
	private UILocalisedTMPTextBox infoLabel;

	[SerializeField]
	private Image teamImage;

	[SerializeField]
	private UIPipCounterPanel enemyPips;

	[SerializeField]
	private Sprite spriteAutobot;

	[SerializeField]
	private Sprite spriteDecepticon;

	[SerializeField]
	private Sprite pipAutobot;

	[SerializeField]
	private Sprite pipDecepticon;

	[SerializeField]
	private DisplayTeam displayTeam;
}
