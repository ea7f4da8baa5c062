/*
 * Base panel that fades a CanvasGroup's alpha in and out. OnLMAwake must run before Show: it
 * builds the alpha animation and then applies showOnAwake. LateUpdate advances the animation with
 * unscaled time, so fades still run when game time is scaled or paused. LateUpdate also calls
 * OnBackPressed on back input.
 */
using Syvebex.Common;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using NaughtyAttributes;

[RequireComponent(typeof(CanvasGroup))]
public class UIPanel : MonoBehaviour
{
    public const float UIPANEL_TRANSITION_TIME = 0.15f;
    private CanvasGroup canvasGroup;
    protected AnimValue<float> actualAlpha;
    /// <summary>
    /// This is the alpha that Show fades to and SetAlpha changes. Hiding always fades to 0.
    /// </summary>
    protected float targetAlpha = 1f;

    [SerializeField]
    protected bool autoSelectDefaultButtonOnShow = true;
    [SerializeField]
    private bool showOnAwake = true;
    [SerializeField]
    private bool userCanAssignCustomScale;
    [ShowNonSerializedField]
    private bool isInitialized;

    private Vector3[] worldCorners = new Vector3[4];
    private Routine pulsePanelRoutine = new Routine();

    public virtual bool AlwaysRendersOnStack { get { return false; } }
    public bool AutoSelectDefaultButtonOnShow { get { return autoSelectDefaultButtonOnShow; } }

    public RectTransform RectTransform { get; protected set; }
    public bool IsInteractable { get => canvasGroup.interactable; set => canvasGroup.interactable = value; }
    /// <summary>
    /// The panel counts as animating while the alpha animation's end value differs from its current
    /// value.
    /// </summary>
    public bool IsAnimating { get => actualAlpha.valueEnd != actualAlpha.valueCurrent; }
    public bool IsShown { get; protected set; }
    public bool IsInitialized => isInitialized;
    public bool IsCursorInsidePanel
    {
        get 
        {
            Vector3 mousePos = IM.Inst.GetMousePosition();
            RectTransform.GetWorldCorners(worldCorners);
            bool cursorInside = true;
            // GetWorldCorners gives the bottom-left corner at index 0 and the top-right at index
            // 2, so this is an axis-aligned bounds test with the edges counted as inside.
            if (mousePos.x < worldCorners[0].x || mousePos.x > worldCorners[2].x || mousePos.y < worldCorners[0].y || mousePos.y > worldCorners[2].y)
            {
                cursorInside = false;
            }
            return cursorInside;
        }
    }
    
    public virtual void OnLMAwake()
    {
        isInitialized = true;
        if (userCanAssignCustomScale)
        {
            UIM.Inst.AddScalingUIPanel(this);
        }

        canvasGroup = GetComponent<CanvasGroup>();
        RectTransform = GetComponent<RectTransform>();
        actualAlpha = new AnimValue<float>((alpha) =>
        {
            canvasGroup.alpha = alpha;
            // The object stays active while shown or still visible, so a hide finishes its fade
            // before the object is deactivated.
            gameObject.SetActive(alpha > 0 || IsShown);
        });
        // IsShown is still false here, so this call only records the CanvasGroup's starting alpha
        // as targetAlpha.
        SetAlpha(canvasGroup.alpha, true);
        Show(showOnAwake, true);
    }

    public virtual bool TryGetDefaultButton(out UIButton defaultButton)
    {
        defaultButton = GetComponentInChildren<UIButton>();
        return defaultButton != null;
    }

    public virtual WaitWhile Show(bool show, bool immediate = false, float delay = 0f)
    {
        if (!isInitialized)
        {
            Debug.LogError("Trying to show uninitialized UIPanel " + name + " (have you called OnLMAwake()?)", gameObject);
        }

        // Activation and default-button selection happen only on a change from hidden to shown.
        // Showing an already shown panel just replays the fade.
        if (!IsShown)
        {
            if (show)
            {
                gameObject.SetActive(true);
                if (autoSelectDefaultButtonOnShow && TryGetDefaultButton(out UIButton defaultButton))
                {
                    UIM.Inst.SetSelectedButton(defaultButton);
                }
            }
        }
        IsShown = show;
        canvasGroup.interactable = show;
        // Immediate means zero duration, and delay holds back the start of the fade.
        return actualAlpha.Play(show ? targetAlpha : 0f, immediate ? 0f : UIPANEL_TRANSITION_TIME, AnimValue<float>.Curve.EaseInOut, null, null, delay);
    }

    public virtual WaitWhile SetAlpha(float alpha, bool immediate = false)
    {
        targetAlpha = alpha;
        // While hidden, only the target is stored, and the next Show fades to it.
        if(IsShown)
        {
            return actualAlpha.Play(targetAlpha, immediate ? 0f : UIPANEL_TRANSITION_TIME, AnimValue<float>.Curve.EaseInOut);
        }
        else
        {
            return Routine.WaitNone;
        }
    }
    
    protected virtual void LateUpdate()
    {
        if (!isInitialized)
        {
            return;
        }

        AnimValue<float>.Update(actualAlpha, Time.unscaledDeltaTime);
        // Every initialized panel checks for back input each frame. Subclasses react by overriding
        // OnBackPressed, which does nothing here.
        if (IM.Inst.IsInput(RewiredConsts.Action.UIBack))
        {
            OnBackPressed();
        }
    }

    protected virtual void OnDestroy()
    {
        pulsePanelRoutine.Stop(true);
        actualAlpha = null;
        canvasGroup = null;
        RectTransform = null;
    }

    protected virtual void OnBackPressed()
    {

    }

    public WaitWhile PulsePanel(int repeat = 3) => pulsePanelRoutine.Start(PulsePanelAnim(repeat));
    IEnumerator PulsePanelAnim(int repeat)
    {
        float startScale = 1f;
        float endScale = 1.15f;

        // Each repeat lasts half a second of scaled time, with the scale following BounceLoopCurve
        // between 1 and 1.15. The UI scale multiplies it when custom scaling is enabled, and the
        // last line restores the base scale.
        for (int i = 0; i < repeat; i++)
        {
            float t = 0f;
            float animTime = 0.5f;
            while (t < animTime)
            {
                t += Time.deltaTime;
                transform.localScale = (userCanAssignCustomScale ? UIM.Inst.UIScale : 1f) * Vector3.one * Mathf.Lerp(startScale, endScale, MathfX.BounceLoopCurve(t / animTime));
                yield return null;
            }
        }
        transform.localScale = (userCanAssignCustomScale ? UIM.Inst.UIScale : 1f) * Vector3.one;
    }
}
