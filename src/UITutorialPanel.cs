/*
 * Shows a tutorial message panel with a header, a body text and up to two button prompts.
 * SetTutorial stores a joypad prompt and an optional keyboard-and-mouse prompt, and RefreshPrompts
 * picks one for the current controller, both at once and again on every input change. Text changes
 * set needResize, and the layout is rebuilt once in LateUpdate. LateUpdate also slides the panel
 * down while the inspection panel is open and back up when it closes. Intro tutorials add previous
 * and next buttons whose callbacks the caller assigns.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Syvebex.Common;
using UnityEngine.Events;

public class UITutorialPanel : UIPanel
{
    [SerializeField]
    UILocalisedTMPTextBox header;
    [SerializeField]
    UILocalisedTMPTextBox message;
    [SerializeField]
    UIButtonPrompt buttonTemplate;
    [SerializeField]
    RectTransform promptAnchor;
    [SerializeField]
    AnimationCurve pulseCurve;

    /// <summary>
    /// Y position used while the inspection panel is open; 0 is used otherwise.
    /// </summary>
    const float LOWER_Y_POS = -80f;
    const float PANEL_MOVE_TIME = 0.25f;

    /// <summary>
    /// Two prompt slots: the serialized template and one clone made in OnLMAwake. A prompt with
    /// more actions than slots logs an error in SetTutorial, and RefreshPrompts fills only these
    /// two slots.
    /// </summary>
    private UIButtonPrompt[] buttonPrompts = new UIButtonPrompt[2];

    public bool IsIntroTutorial
    {
        get
        {
            // True while the intro prompts object is active in the hierarchy, which SetTutorial
            // sets from its introTutorial argument.
            return introPrompts.gameObject.activeInHierarchy;
        }
    }

    public bool ShouldShow = true;
    public bool IsReserved;

    [SerializeField]
    private List<UIInputDisplayToggle> inputToggles = new List<UIInputDisplayToggle>();

    Routine pulseRoutine = new Routine(false);
    /// <summary>
    /// Set whenever text or visibility changes; LateUpdate rebuilds the layout once and clears it.
    /// </summary>
    bool needResize;

    [Header("Intro Tutorial")]
    [SerializeField]
    GameObject introPrompts;
    [SerializeField]
    GameObject previousPromptJoypad;
    [SerializeField]
    GameObject previousPromptKBM;
    [SerializeField]
    UILocalisedTMPTextBox nextPromptJoypad;
    [SerializeField]
    UILocalisedTMPTextBox nextPromptKBM;
    [SerializeField]
    UIButton prevButton;
    [SerializeField]
    UIButton nextButton;


    /// <summary>
    /// Remembers whether HidePreAction found the panel shown, so RestorePostAction shows it again
    /// only in that case.
    /// </summary>
    bool wasShownPreAction;
    /// <summary>
    /// Last seen state of the inspection panel; LateUpdate compares against it to start a slide
    /// only when that state changes.
    /// </summary>
    bool isInspectionPanelOpen;

    TutorialPrompt joypadPrompt;
    TutorialPrompt kbmPrompt;

    AnimValue<float> panelPosAnimValue;

    public override void OnLMAwake()
    {
        // The child components are woken here, before the callbacks below are registered on their
        // display strings.
        buttonPrompts[0] = buttonTemplate;
        buttonPrompts[1] = Instantiate(buttonTemplate, buttonTemplate.transform.parent);
        foreach (UIInputDisplayToggle inputToggle in inputToggles)
        {
            inputToggle.OnLMAwake();
        }
        prevButton.OnLMAwake();
        nextButton.OnLMAwake();
        header.OnLMAwake();
        message.OnLMAwake();
        nextPromptJoypad.OnLMAwake();
        nextPromptKBM.OnLMAwake();

        header.DisplayString.RegisterLocalisedValueChangedCallback(ForceRebuildLayout);
        message.DisplayString.RegisterLocalisedValueChangedCallback(ForceRebuildLayout);

        wasShownPreAction = false;

        for (int i = 0; i < buttonPrompts.Length; ++i)
        {
            buttonPrompts[i].OnLMAwake();
            buttonPrompts[i].gameObject.SetActive(false);
        }

        panelPosAnimValue = new AnimValue<float>(null);

        // Rechecks the prompt choice whenever the input device changes, so the text follows the
        // controller in use.
        IM.Inst.RegisterForInputChanged(RefreshPrompts);

        base.OnLMAwake();
    }

    void ForceRebuildLayout()
    {
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(promptAnchor);
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(promptAnchor);
    }

    public override WaitWhile Show(bool show, bool immediate = false, float delay = 0f)
    {
        // Resets the pulse scale only when the panel was hidden, so showing an already visible
        // panel doesn't cut off its pulse.
        if (!IsShown)
        {
            promptAnchor.localScale = Vector3.one;
        }
        if (show)
        {
            ShouldShow = true;
            needResize = true;
        }

        isInspectionPanelOpen = UIM.Inst.UIInspectionPanel.IsShown;
        // Snaps to the right height at once; LateUpdate animates only later changes.
        promptAnchor.SetLocalPosY(isInspectionPanelOpen ? LOWER_Y_POS : 0);

        return base.Show(show, immediate, delay);
    }

    /// <summary>
    /// Eases the panel scale from its current value back to one over PANEL_MOVE_TIME, waits 0.4
    /// seconds, then plays three pulses of 0.35 seconds each that follow pulseCurve, and ends at
    /// scale one.
    /// </summary>
    IEnumerator PulseAnim()
    {
        Vector3 startScale = promptAnchor.localScale;
        Vector3 endScale = Vector3.one;

        float t = 0;

        float animTime = PANEL_MOVE_TIME;

        while (t < animTime)
        {
            t += Time.deltaTime;
            promptAnchor.localScale = Vector3.Lerp(startScale, endScale, MathfX.EaseInOutCurve(t / animTime));
            yield return null;
        }

        yield return new WaitForSeconds(0.4f);

        for (int i = 0; i < 3; ++i)
        {
            t = 0;

            animTime = 0.35f;

            while (t < animTime)
            {
                t += Time.deltaTime;
                promptAnchor.localScale = Vector3.one * pulseCurve.Evaluate(t / animTime);
                yield return null;
            }
        }

        promptAnchor.localScale = Vector3.one;
    }

    protected override void LateUpdate()
    {
        // Applies each animated Y value to the panel; panelPosAnimValue was created without a
        // callback, so each Play here passes this one.
        System.Action<float> UpdatePanelPosition = (newY) =>
        {
            promptAnchor.SetLocalPosY(newY);
        };

        base.LateUpdate();

        // Starts a slide only on the frame the inspection panel's visibility changes, from the
        // current Y to LOWER_Y_POS or back to 0.
        if (!isInspectionPanelOpen && UIM.Inst.UIInspectionPanel.IsShown)
        {
            isInspectionPanelOpen = true;

            panelPosAnimValue.Play(promptAnchor.localPosition.y, LOWER_Y_POS, PANEL_MOVE_TIME, AnimValue<float>.Curve.EaseInOut, UpdatePanelPosition);
        }
        else if (isInspectionPanelOpen && !UIM.Inst.UIInspectionPanel.IsShown)
        {
            isInspectionPanelOpen = false;

            panelPosAnimValue.Play(promptAnchor.localPosition.y, 0, PANEL_MOVE_TIME, AnimValue<float>.Curve.EaseInOut, UpdatePanelPosition);
        }

        AnimValue<float>.Update(panelPosAnimValue);

        // The rebuild is done here, after the frame's text changes, so the rebuild happens once
        // per frame at most.
        if (needResize)
        {
            ForceRebuildLayout();
            needResize = false;
        }
    }

    public void HidePreAction()
    {
        wasShownPreAction = IsShown;
        if (IsShown)
        {
            Show(false);
        }
    }

    public void RestorePostAction()
    {
        if (wasShownPreAction)
        {
            Show(true, false, 0.5f);
        }
    }

    /// <summary>
    /// Header and message are hidden when their localisation key is -1. The pulse runs only for
    /// tutorials that are not intro tutorials. Tutorials that are not auto tutorials notify the
    /// auto-tutorial system.
    /// </summary>
    public void SetTutorial(DisplayString title, TutorialPrompt prompt, TutorialPrompt altPrompt = null, bool autoTutorial = false, bool introTutorial = false, bool firstIntroTutorial = false, bool lastIntroTutorial = false)
    {
        joypadPrompt = prompt;
        kbmPrompt = altPrompt;

        if (!introTutorial)
        {
            pulseRoutine.Start(PulseAnim());
        }

        if (!autoTutorial)
        {
            GM.Inst.AutoTutorial.OnShowDesignerTutorialPanel();
        }

        if (title.LocalisationKey != -1)
        {
            header.DisplayString.ChangeKey(title.LocalisationKey);
            header.gameObject.SetActive(true);
        }
        else
        {
            header.gameObject.SetActive(false);
        }

        RefreshPrompts();

        introPrompts.SetActive(introTutorial);

        if (introTutorial)
        {
            // On the first intro page the previous prompt is hidden. Otherwise only the version
            // for the current controller type is shown.
            previousPromptJoypad.SetActive(!firstIntroTutorial && IM.CurrentControllerType == InputControllerType.Joypad);
            previousPromptKBM.SetActive(!firstIntroTutorial && IM.CurrentControllerType == InputControllerType.KBM);
            // The next-button label uses a different localisation key on the last intro page.
            nextPromptJoypad.DisplayString.ChangeKey(lastIntroTutorial ? 202 : 2706);
            nextPromptKBM.DisplayString.ChangeKey(lastIntroTutorial ? 202 : 2706);
        }

        needResize = true;

        if (prompt.actions.Count > buttonPrompts.Length)
        {
            Debug.LogError("Too many actions for tutorial panel");
        }
    }

    /// <summary>
    /// The caller supplies what the intro previous and next buttons do; ClearIntroCallbacks removes
    /// them again.
    /// </summary>
    public void SetIntroCallbacks(UnityAction previous, UnityAction next)
    {
        nextButton.AssignOnClick(next);
        prevButton.AssignOnClick(previous);
    }

    public void ClearIntroCallbacks()
    {
        nextButton.ClearOnClick();
        prevButton.ClearOnClick();
    }

    /// <summary>
    /// Uses the keyboard-and-mouse prompt only when one was given and that controller type is
    /// active; otherwise it uses the joypad prompt. Slots past the prompt's action count get -1.
    /// </summary>
    void RefreshPrompts()
    {
        if (joypadPrompt == null && kbmPrompt == null)
        {
            return;
        }

        TutorialPrompt currentPrompt = (kbmPrompt != null && IM.CurrentControllerType == InputControllerType.KBM) ? kbmPrompt : joypadPrompt;

        if (currentPrompt.body.LocalisationKey != -1)
        {
            message.gameObject.SetActive(true);
            message.DisplayString.ChangeKey(currentPrompt.body.LocalisationKey);
        }
        else
        {
            message.gameObject.SetActive(false);
        }

        for (int i = 0; i < buttonPrompts.Length; ++i)
        {
            if (i < currentPrompt.actions.Count)
            {
                buttonPrompts[i].SetAction(currentPrompt.actions[i]);
            }
            else
            {
                buttonPrompts[i].SetAction(-1);
            }
        }

        needResize = true;
    }
}
