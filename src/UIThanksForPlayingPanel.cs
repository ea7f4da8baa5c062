/*
 * Shows a panel whose quit button asks for confirmation and quits the application only if the
 * player confirms.
 */
using System.Collections;
using UnityEngine;

public class UIThanksForPlayingPanel : UIPanel
{
	[SerializeField]
	private UIButton quitButton;

	[SerializeField]
	private DisplayString quitHeader;

	[SerializeField]
	private DisplayString quitBody;

	private Routine quitRoutine = new Routine(false);

	/// <summary>
	/// Returns true, so this panel is always rendered while it is on the stack.
	/// </summary>
	public override bool AlwaysRendersOnStack
	{
		get
		{
			return true;
		}
	}

	public override void OnLMAwake()
	{
		this.quitButton.OnLMAwake();
		this.quitButton.AssignOnClick(delegate()
		{
			this.quitRoutine.Start(this.QuitRoutine());
		});
		base.OnLMAwake();
	}

	private IEnumerator QuitRoutine()
	{
		// Waits for the confirmation dialog to close, then reads its result.
		yield return UIM.Inst.Confirm(this.quitHeader, this.quitBody, true, null, null, false);
		if (UIM.Inst.ConfirmationResult)
		{
			Application.Quit();
		}
		yield break;
	}
}
