/*
 * Plays an assigned cutscene as a blocking, non-gameplay mission step and finishes when the
 * cutscene manager stops playing. Start passes the cutscene and the HUD and overhead hide options
 * to the manager and can fire the default start sound event. EvaluateInternal then polls the
 * manager, and OnComplete restores UI state, fades the camera in and can fire the end sound event.
 * Skipping defers to the manager's skip.
 */
using RoboRyanTron.SearchableEnum;
using UnityEngine;

public class CutsceneStep : MissionStep
{
    public bool hideHud = true;
    public bool hideOverhead = true;
    [Tooltip("if enabled, will trigger the default \"Cutscene Start\" sfx event when the cutscene starts" +
             "(See Event Parameter Setups in Common Sounds), otherwise you'll need to do so with a Music Step." +
             "More info can be found on the \"How To Play Music\" Confluence page")]
    public bool useDefaultMusicStartParameter = true;
    [Tooltip("if enabled, will just trigger the default \"Cutscene End\" sfx event when the cutscene ends." +
             "(See Event Parameter Setups in Common Sounds), otherwise you'll need to do so with a Music Step." +
             "More info can be found on the \"How To Play Music\" Confluence page")]
    public bool useDefaultMusicEndParameter = true;
    [Tooltip("If enable, the camera will fade to clear after a cutscene. " +
             "If disabled, make sure you are fading the camera to clear in a cutscene after this one!")]
    public bool fadeOutAfterCutscene = true;
    public Cutscene cutscene;

    public override bool IsGameplay() { return false; }

    public override bool IsBlocking() 
    {
        return true;
    }

    public override string ToString()
    {
        string testString = base.ToString();
        // A null cutscene keeps the base text and appends a warning marker; otherwise the base
        // text is replaced by the cutscene name.
        if (cutscene == null)
        {
            testString += "    *********** CUTSCENE IS NULL ***********";
        }
        else
        {
            testString = "Play Cutscene " + cutscene.name;
        }
        return testString;
    }

    protected override void OnLevelStartInternal()
    {
        foreach (CutsceneNode cn in cutscene.CutsceneNodes)
        {
            cn.OnLevelStart();
        }
    }

    protected override void EvaluateInternal()
    {
        if (!CM.Inst.IsPlaying)
        {
            OnComplete();
        }
    }

    /// <summary>
    /// The team UI is refreshed before the base completion runs.
    /// </summary>
    protected override void OnComplete()
    {
        Actor actor;
        if (GM.Inst.TryGetCurrentActor(out actor))
        {
            UIM.Inst.RefreshTeamUI(actor);
        }

        base.OnComplete();

        // The fade to clear is left out while skipping to a checkpoint.
        if(fadeOutAfterCutscene && !GM.Inst.IsSkippingToCheckpoint)
        {
            UIM.Inst?.UICameraFade.FadeToClearSmooth(1f);
        }

        CommonVO.Inst.SkipCurrentVO();
        GM.Inst.ForceSelectedAction(Selector.SelectionMode.Movement, 0);
        UIM.Inst?.ShowAllOverheadUI(true);
        
        if (useDefaultMusicEndParameter)
        {
            GM.Inst.SM.TriggerSoundEvent(SFXEventType.CutsceneEnd);
        }
    }

    protected override void StartInternal()
    {
        // Returns without completing. EvaluateInternal still completes the step once the manager
        // reports that nothing is playing.
        if (cutscene == null)
        {
            Debug.LogError("Cutscene not assigned in mission step!");
            return;
        }

        CM.Inst.PlayCutscene(cutscene, hideHud, hideOverhead);

        if (useDefaultMusicStartParameter)
        {
            GM.Inst.SM.TriggerSoundEvent(SFXEventType.CutsceneStart);
        }
    }

    protected override void SkipInternal()
    {
        CM.Inst.SkipCutscene();
    }
}
