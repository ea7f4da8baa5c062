/*
 * Applies a chosen set of UI scaling flags to the energon bar, AP pips and action bar, then
 * finishes at once as a non-gameplay, non-blocking mission step.
 */
using UnityEngine;

public class ScaleUIStep : MissionStep
{
	[SerializeField]
	private UIM.ScaleElement scaleUI;

	public override bool IsGameplay()
	{
		return false;
	}

	public override bool IsBlocking()
	{
		return false;
	}

	protected override void StartInternal()
    {
        ScaleUI();
        OnComplete();
	}

	protected override void SkipInternal()
    {

    }

    private void ScaleUI()
    {
        // Each panel gets a yes/no from its own flag, while the action bar receives the whole flag
        // set.
        UIM.Inst.UIPortraitsPanel.SetEnergonBarScaling(scaleUI.HasFlag(UIM.ScaleElement.EnergonBar));
        UIM.Inst.UIActorOverviewPanel.SetAPBarScaling(scaleUI.HasFlag(UIM.ScaleElement.ApPips));
        UIM.Inst.UIActionBar.SetScaling(scaleUI);
	}

	public override string ToString()
    {
        return string.Format("Emphasise UI {0}", scaleUI);
    }
}
