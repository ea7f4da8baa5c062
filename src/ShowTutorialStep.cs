/*
 * Shows a tutorial panel with a heading and input prompts when tutorials are enabled in save
 * settings, optionally with voice-over, a delayed appearance and a timed dismissal. StartInternal
 * sets the panel up and completes at once, leaving any delayed show or timed hide to the two
 * Routines. UpdatePanelRoutine waits out promptDelay before showing, then hands over to
 * HidePanelRoutine when dismissAfter is positive. Both loops watch UIM.Inst.hideTutorialPanel and
 * stop early once it is set. SkipInternal stops both routines and settles the panel in its final
 * shown or hidden state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using NaughtyAttributes;
using Rewired;

/// <summary>
/// Serialized prompt data: a localised body text, whose key is also passed to voice-over playback,
/// and a list of input action ids.
/// </summary>
[System.Serializable]
public class TutorialPrompt
{
    public DisplayString body;

    [ActionIdProperty(typeof(RewiredConsts.Action))]
    public List<int> actions;
}

public class ShowTutorialStep : MissionStep
{

    /// <summary>
    /// A negative value means no timed hide; only values above zero start HidePanelRoutine.
    /// </summary>
    [SerializeField, ShowIf("showTutorialPanel")]
    private float dismissAfter = -1f;
    /// <summary>
    /// A negative value shows the panel at once; zero or more delays it by that many seconds of
    /// accumulated frame time.
    /// </summary>
    [SerializeField]
    private float promptDelay = -1f;


    [SerializeField]
	private bool showTutorialPanel;
    [SerializeField, ShowIf("showTutorialPanel")]
    private bool playAudio;
    [SerializeField, ShowIf("showTutorialPanel")]
	private DisplayString heading;
    [SerializeField, ShowIf("showTutorialPanel")]
    private TutorialPrompt prompt;
    [SerializeField, ShowIf("showTutorialPanel")]
    private bool hasPs4Prompt = false;
    [SerializeField, ShowIf(ConditionOperator.And, "hasKbmPrompt", "showTutorialPanel")]
    private TutorialPrompt ps4Prompt;
    [SerializeField, ShowIf("showTutorialPanel")]
    private bool hasKbmPrompt = false;
    [SerializeField, ShowIf(ConditionOperator.And, "hasKbmPrompt", "showTutorialPanel")]
    private TutorialPrompt kbmPrompt;

    private Routine updatePanelRoutine = new Routine(false);
    private Routine hidePanelRoutine = new Routine(false);

    [SerializeField]
    private bool setSelectionmode;
    [SerializeField, ShowIf("setSelectionmode")]
    private Selector.SelectionMode selectionMode;



    public override bool IsBlocking()
    {
        return false;
    }

    public override bool IsGameplay()
    {
        return false;
    }

    protected override void StartInternal()
    {
        if (SLM.SaveDataSettings.tutorialsEnabled)
        {   
            // The common voice-over asset is loaded on demand before UpdateTutorial can play
            // clips.
            if(CommonVO.Inst == null)
            {
                CommonVO.LoadCommonAssetInstance();
            }

            UpdateTutorial();

            if (setSelectionmode)
                GM.Inst.ForceSelectionMode(selectionMode);
        }
        OnComplete();
	}

    protected override void SkipInternal()
    {
        if (playAudio)
            CommonVO.Inst.SkipCurrentVO();

        if (updatePanelRoutine.IsRunning)
            updatePanelRoutine.Stop();

        if (hidePanelRoutine.IsRunning)
            hidePanelRoutine.Stop();

        // The panel stays shown after a skip only when it is enabled, has no timed dismissal and
        // tutorials are on; dismissAfter 5, for example, leaves it hidden.
        bool showTutorial = showTutorialPanel && dismissAfter < 0 && SLM.SaveDataSettings.tutorialsEnabled;
        UIM.Inst.hideTutorialPanel = !showTutorialPanel;
        UIM.Inst.UITutorialPanel.Show(showTutorial);
        UIM.Inst.UITutorialPanel.ShouldShow = showTutorial;
    }

    private void UpdateTutorial()
    {
        UIM.Inst.UITutorialPanel.IsReserved = showTutorialPanel;
        UIM.Inst.hideTutorialPanel = !showTutorialPanel;
        UIM.Inst.UITutorialPanel.SetTutorial(heading, prompt, hasKbmPrompt ? kbmPrompt : null);

        if (promptDelay < 0f)
        {
            UIM.Inst.UITutorialPanel.Show(showTutorialPanel);
            if (playAudio)
                CommonVO.Inst.TryPlayVOClip(prompt.body.LocalisationKey);

            if (showTutorialPanel && dismissAfter > 0f)
                hidePanelRoutine.Start(HidePanelRoutine());
        }
		else
		{
            // ShouldShow is cleared so the panel stays hidden until the delay runs out.
            UIM.Inst.UITutorialPanel.ShouldShow = false;
            updatePanelRoutine.Start(UpdatePanelRoutine());
        }
    }

    private IEnumerator UpdatePanelRoutine()
    {
        float time = 0f;

        while (!UIM.Inst.hideTutorialPanel)
        {
            time += Time.deltaTime;

            // Example: promptDelay 1.5 at 60 frames per second shows the panel on about the
            // ninetieth frame.
            if (time >= promptDelay)
            {
                UIM.Inst.UITutorialPanel.Show(true);
                UIM.Inst.UITutorialPanel.ShouldShow = true;
                break;
            }

            yield return null;
        }

        // Runs after the loop ends, whichever way it ended.
        if (playAudio)
            CommonVO.Inst.TryPlayVOClip(prompt.body.LocalisationKey);

        if (showTutorialPanel && dismissAfter > 0f)
            hidePanelRoutine.Start(HidePanelRoutine());
    }

    private IEnumerator HidePanelRoutine()
    {
        float time = 0f;

        while(!UIM.Inst.hideTutorialPanel)
        {
            time += Time.deltaTime;

            if (time >= dismissAfter)
            {
                UIM.Inst.UITutorialPanel.Show(false);
                UIM.Inst.UITutorialPanel.ShouldShow = false;
                // Clearing IsReserved after the timed hide releases the reservation made in
                // UpdateTutorial.
                UIM.Inst.UITutorialPanel.IsReserved = false;

                break;
            }

            yield return null;
        }
    }
}
