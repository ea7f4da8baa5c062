using UnityEngine;


public class UIInputDisplayToggle : MonoBehaviour
{
    public InputControllerType displayForInput;

    /// <summary>
    /// Registers before the first call so the element also follows later device changes.
    /// </summary>
    public void OnLMAwake()
    {
        IM.Inst.RegisterForInputChanged(OnInputChanged);
        OnInputChanged();
    }

    public void OnInputChanged()
    {
        var show = IM.CurrentControllerType == displayForInput;
        gameObject.SetActive(show);
    }
}
