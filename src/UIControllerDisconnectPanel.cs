/*
 * Keeps a resume prompt on screen and pauses play under the ControllerDisconnect time-scale owner
 * until the player resumes. The activated flag is the shared state. Show sets it, and while it is
 * set LateUpdate re-shows the panel, holds focus on the resume button and pauses time during play.
 * ExitMenu clears it, hides the panel and gives focus back to the default button of the panel on
 * top of the stack.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIControllerDisconnectPanel : UIPanel
{
  [SerializeField]
  private UILocalisedTMPTextBox textBox = default;
  [SerializeField]
  private UIButton resumeButton = default;

  [SerializeField]
  [LocalisationKey]
  private int pcMessage = default;
  [SerializeField]
  [LocalisationKey]
  private int sonyMessage = default;
  [SerializeField]
  [LocalisationKey]
  private int xboxMessage = default;
  [SerializeField]
  [LocalisationKey]
  private int switchMessage = default;
  
  private bool activated;
  public override bool AlwaysRendersOnStack => true;

  public override void OnLMAwake()
  {
    textBox.OnLMAwake();
    textBox.DisplayString.ChangeKey(pcMessage); // If we don't show any other Controllers, just change text to have always pcMessage
    
    resumeButton.OnLMAwake();
    resumeButton.AssignOnClick(() =>
    {
      ExitMenu();
    });
    
    base.OnLMAwake();
  }

  private void ExitMenu()
  {
    // Cleared before hiding so LateUpdate does not show the panel again.
    activated = false;
    Show(false, false);
    
    if(UIM.Inst.TryGetTopOfStack(out UIPanel panelOnTop))
      if(panelOnTop.AutoSelectDefaultButtonOnShow)
        if(panelOnTop.TryGetDefaultButton(out UIButton defaultButton))
          UIM.Inst.SetSelectedButton(defaultButton, false);
  }

  public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
  {
    // During play, camera lerped movement, rotation and zoom are disabled while shown and enabled
    // again on hide.
    if((GM.Inst?.IsPlayingLevel ?? false) 
    && CamM.Inst != null 
    && CamM.TryGetCamera<GameCam>(CamM.CamMode.Game, out GameCam gameCamera))
    {
      gameCamera.AllowCameraLerpedMovement = !show;
      gameCamera.AllowUserCameraRotation = !show;
      gameCamera.AllowUserCameraZoom = !show;
    }
    
    // Hiding releases the pause held under this owner.
    if(show == false)
      TM.Inst.SetTimeScale(1, TM.TimeScaleOwner.ControllerDisconnect);
    
    if (show && !activated)
    {
      activated = true;
    }

    return base.Show(show, immediate, delay);
  }
  protected override void OnBackPressed()
  {
    resumeButton.Invoke();
  }

  public override bool TryGetDefaultButton(out UIButton defaultButton)
  {
    if(resumeButton != null)
    {
      defaultButton = resumeButton;
      return true;
    }
    return base.TryGetDefaultButton(out defaultButton);
  }

  protected override void LateUpdate()
  {
    base.LateUpdate();

    if (activated)
    {
      // While a camera fade or background is visible, time is kept running. Otherwise, during
      // play, time is paused and the panel is shown immediately if it is hidden.
      if (UIM.Inst.UICameraFade.IsFading || UIM.Inst.UICameraFade.isBackgroundVisible)
      {
        if (Time.timeScale == 0)
          TM.Inst.SetTimeScale(1, TM.TimeScaleOwner.ControllerDisconnect);
      }
      else if (GM.Inst.IsPlayingLevel)
      {
        if (Time.timeScale > 0)
        {
          TM.Inst.SetTimeScale(0, TM.TimeScaleOwner.ControllerDisconnect);
          if (!IsShown)
            Show(true, true);
        }
      }

      if (!UIM.Inst.IsStackAnimating() && !IsShown)
      {
        Show(true);
      }
      else if (IsShown)
      {
        // Keeps focus on the resume button while shown.
        if (UIM.Inst.SelectedButton != resumeButton)
          UIM.Inst.SetSelectedButton(resumeButton);
      }

      // If we are in the Start Menu and press Back, we stop showing
      if(!GM.Inst.IsPlayingLevel) 
        if(IM.Inst.IsInput(17, InputState.Down, 0) || IM.Inst.IsInput(0, InputState.Down, 0)) 
          ExitMenu();
    }
  }
}
