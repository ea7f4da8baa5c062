/*
 * A UIButton that switches between on and off. The state is shown by a pip moved between mirrored
 * x positions, a fill image, and a label whose key, margin and opacity follow the state. Clicks
 * flip the state, and on a joypad any horizontal axis input while the button is selected calls
 * Invoke. SetToggle stores the new state at once and then either applies the visuals directly or
 * animates them.
 */
using Syvebex.Common;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIToggle : UIButton
{
    public bool IsToggleOn { get => toggle; }

    [SerializeField]
    private float marginOffset = 30f;

    [SerializeField]
    private Image pip;

    [SerializeField]
    private Image fillImage;

    private float pipXAS;
    private bool toggle = true;
    private IM.AxisCooldownListener uiXAxis = new IM.AxisCooldownListener(RewiredConsts.Action.UISelectAxisX, 0.5f, 0.5f);

    private Routine toggleRoutine = new Routine();

    public override void OnLMAwake()
    {
        // The pip's starting anchored x is taken as the on position; off uses its negative.
        pipXAS = pip.rectTransform.anchoredPosition.x;
        base.OnLMAwake();
        button.onClick.AddListener(() =>
        {
            SetToggle(!toggle);
        });
        SetTextPadding(toggle);
    }

    private void LateUpdate()
    {
        // XBOX behaviour
        if (IM.CurrentControllerType == InputControllerType.Joypad &&
             UIM.Inst.SelectedButton == this)
        {
            uiXAxis.OnUpdate();
            float xAxis = uiXAxis.GetAxis();
            if (xAxis != 0)
            {
                Invoke();
            }
        }
    }

    public WaitWhile SetToggle(bool value, bool immediate = false)
    {
        if (toggle == value)
        {
            return Routine.WaitNone;
        }

        // The state is stored before any animation, so IsToggleOn reports the new value
        // immediately.
        toggle = value;

        if (immediate == true)
        {
            toggleRoutine.Stop(true);
            fillImage.fillAmount = value ? 1 : 0;
            pip.rectTransform.anchoredPosition = pip.rectTransform.anchoredPosition.RepX(value ? pipXAS : -pipXAS);
            SetDisplayStringKey(value ? 186 : 187);
            // The label is fully opaque when on and at half alpha when off.
            SetTextColor(new Color(1f, 1f, 1f, toggle ? 1.0f : .5f));
            SetTextPadding(value);

            return Routine.WaitNone;
        }
        else
        {
            return toggleRoutine.Start(ToggleAnim(value));
        }
    }

    private IEnumerator ToggleAnim(bool value)
    {
        Vector2 startPipPos = pip.rectTransform.anchoredPosition;
        Vector2 endPipPos = pip.rectTransform.anchoredPosition.RepX(value ? pipXAS : -pipXAS);
        float startFill = fillImage.fillAmount;
        float endFill = value ? 1 : 0;
        // Runs in two phases of 0.15 seconds of unscaled time. First the pip and fill move while
        // the label fades out; then the label key and padding are swapped while it is invisible,
        // and it fades back in.
        var startColor = textBox.GetTextColor();
        var endColor = new Color(1f, 1f, 1f, 0);

        float t = 0f;
        float animTime = 0.15f;

        while (t < animTime)
        {
            t += Time.unscaledDeltaTime;
            float easeCurve = MathfX.EaseInOutCurve(t / animTime);

            
            pip.rectTransform.anchoredPosition = Vector2.Lerp(startPipPos, endPipPos, easeCurve);
            fillImage.fillAmount = Mathf.Lerp(startFill, endFill, easeCurve);
            SetTextColor(Color.Lerp(startColor, endColor, easeCurve));
            yield return null;
        }

        SetDisplayStringKey(value ? 186 : 187);
        SetTextPadding(value);

        t = 0f;
        startColor = endColor;
        // The final alpha is read from the stored toggle field: 1 when on, 0.5 when off.
        endColor = new Color(1f, 1f, 1f, toggle ? 1.0f : .5f);

        while (t < animTime)
        {
            t += Time.unscaledDeltaTime;
            float easeCurve = MathfX.EaseInOutCurve(t / animTime);

            SetTextColor(Color.Lerp(startColor, endColor, easeCurve));

            yield return null;
        }
    }

    private void SetTextPadding(bool toggle)
    {
        // TextMeshPro margins are ordered left, top, right, bottom, so on adds marginOffset on the
        // right and off adds it on the left. With the default 30, on gives (0, 0, 30, 0).
        SetTextMarginOffset(toggle ? new Vector4(0, 0, marginOffset, 0) : new Vector4(marginOffset, 0, 0, 0));
    }
}
