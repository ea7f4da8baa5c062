/*
 * Shows its GameObject only while IM.CurrentControllerType equals displayForInput, re-checking on
 * every input-changed callback from IM.
 */
using UnityEngine;


public class UIInputDisplayToggle : MonoBehaviour
{
    public InputControllerType displayForInput;

    public void OnLMAwake()
    {
        IM.Inst.RegisterForInputChanged(OnInputChanged);
        OnInputChanged();
    }

    private void OnDestroy()
    {
        if (IM.Inst != null)
        {
            IM.Inst.UnregisterForInputChanged(OnInputChanged);
        }
    }

    public void OnInputChanged()
    {
        var show = IM.CurrentControllerType == displayForInput;
        // Deactivating does not unregister the callback, so a later change can show the object
        // again.
        gameObject.SetActive(show);
    }
}
