/*
 * Shows the controls layout for the current input configuration. Each ConfigDisplay pairs a
 * configuration with an object, and UpdateControls activates only the objects whose configuration
 * equals IM.CurrentConfig. It runs on awake, on every Show, on input-changed notifications, and in
 * LateUpdate when any listed input is pressed down.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIControlsPanel : UIPanel
{
  [SerializeField]
  private UIButton backBtn = default;

  [SerializeField]
  private List<ConfigDisplay> configDisplays = new List<ConfigDisplay>();

  public override void OnLMAwake()
  {
    backBtn.OnLMAwake();
    backBtn.AssignOnClick(() =>
    {
      UIM.Inst.RemoveFromStack(UIMenu.ControlsMenu);
    });
    UpdateControls();
    IM.Inst.RegisterForInputChanged(UpdateControls);
    base.OnLMAwake();
  }

  // To prevent overpowering the "lateUpdate", we poll LW controller every frame to check if any of our inputs are
  // pressed, and if so, immediately update the controls image that we show
  private IM.InputListener inputs = new IM.InputListener(InputState.Down,
    9, 6, 7, 8,
    1, 2, 3, 0, 
    35, 23, 29, 30, 
    31, 32, 33, 34);
  protected override void LateUpdate()
  {
    // After a hit, the listener is reset and the displays are updated.
    if(inputs.IsInput.Invoke())
    {
      UpdateControls();
      inputs.ResetLastInput();
    }
    base.LateUpdate();
  }

  public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
  {
    UpdateControls();
    return base.Show(show, immediate, delay);
  }
 
  protected override void OnBackPressed()
  {
    backBtn.Invoke();
  }

  public void UpdateControls()
  {
    for (int i = 0; i < configDisplays.Count; i++)
      configDisplays[i].go.SetActive(configDisplays[i].config == IM.CurrentConfig);
  }

  /// <summary>
  /// Copies each configuration name into _editorName so list entries are labelled by configuration
  /// in the inspector.
  /// </summary>
  public void OnValidate()
  {
    for (int i = 0; i < configDisplays.Count; i++)
      configDisplays[i]._editorName = configDisplays[i].config.ToString();
  }


  [System.Serializable]
  public class ConfigDisplay
  {
    [HideInInspector]
    public string _editorName;
    public InputConfiguration config;
    public GameObject go;
  }
}
