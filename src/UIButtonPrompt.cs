/*
 * Shows the prompt image for one input action. It hides itself when there is no action, when it is
 * gamepad-only and the current controller is not a joypad, or when no sprite exists. OnLMAwake
 * subscribes to input changes and refreshes at once, and OnDestroy unsubscribes.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIButtonPrompt : MonoBehaviour
{
    [ActionIdProperty(typeof(RewiredConsts.Action))]
    public int action = -1;
    [SerializeField]
    private bool gamepadOnly = false;
    private Image img;
    private Text txt;

    public void OnLMAwake()
    {
        img = GetComponent<Image>();
        txt = GetComponentInChildren<Text>();
        if (img != null)
        {
            img.color = Color.white;
        }
        if (txt != null)
        {
            txt.gameObject.SetActive(false);
        }
        IM.Inst.RegisterForInputChanged(UpdatePromptDisplay);
        UpdatePromptDisplay();
    }

    private void OnDestroy()
    {
        if (IM.Inst != null)
        {
            IM.Inst.UnregisterForInputChanged(UpdatePromptDisplay);
        }
    }

    public void UpdatePromptDisplay()
    {
        // The sprite is requested before the -1 check, so GetPromptSprite also receives -1.
        var sprite = IM.Inst.GetPromptSprite(action);
        if (action == -1 || (gamepadOnly && IM.CurrentControllerType != InputControllerType.Joypad)
            || sprite == null)
        {
            gameObject.SetActive(false);
            return;
        }
        else
        {
            gameObject.SetActive(true);
        }
        img.sprite = sprite;
    }

    public void SetAction(int newAction)
    {
        action = newAction;
        UpdatePromptDisplay();
    }
}
