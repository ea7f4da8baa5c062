/*
 * A UIButton that works as a 0-to-1 slider, drawn as a pip moved between two marker transforms
 * plus a filled image. With keyboard and mouse, a press on the highlighted slider starts a drag
 * that sets the value from the mouse x each frame until release. On a joypad, clicks or horizontal
 * axis input while the slider is selected step the value by notchDist, wrapping past either end.
 * SetValue stores Value at once, while DisplayedValue may still be animating toward it.
 */
using Syvebex.Common;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UISlider : UIButton
{
    public bool IsBeingDragged { get; private set; }
    public float Value { get; private set; }
    public float DisplayedValue { get; private set; }
    public float notchDist = .2f;

    [SerializeField]
    private Image pip;

    [SerializeField]
    private Image sliderFill;

    [SerializeField]
    private Transform minValue;

    [SerializeField]
    private Transform maxValue;

    public UnityAction onValueChanged;

    private IM.AxisCooldownListener uiXAxis = new IM.AxisCooldownListener(RewiredConsts.Action.UISelectAxisX, 0.25f, 0.5f);

    private Routine moveSliderRoutine = new Routine();

    public override void OnLMAwake()
    {
        base.OnLMAwake();
        Value = 1;
        // The button component is enabled only for joypads; this input-changed callback keeps that
        // in step, and the next line sets it for the current controller.
        IM.Inst.RegisterForInputChanged(() => button.enabled = IM.CurrentControllerType == InputControllerType.Joypad);
        button.enabled = IM.CurrentControllerType == InputControllerType.Joypad;
        button.onClick.AddListener(() =>
        {
            // Joypad Functionality
            if (IM.CurrentControllerType == InputControllerType.Joypad)
            {
                MoveNotch(notchDist);
            }
        });
    }

    private void LateUpdate()
    {
        // Mouse behaviour
        if (IM.CurrentControllerType == InputControllerType.KBM)
        {
            // Drag Start
            if (IM.Inst.IsMouse(InputState.Down) && IsHighlightGraphicShown)
            {
                IsBeingDragged = true;
            }

            // Drag End
            if (IsBeingDragged == true && !IM.Inst.IsMouse(InputState.Held))
            {
                IsBeingDragged = false;
                onValueChanged?.Invoke();
            }

            // Drag State
            if (IsBeingDragged == true)
            {
                var pos = IM.Inst.GetMousePosition();
                // The mouse x becomes a fraction between the min and max markers; SetValue clamps
                // it to 0..1 and applies it without animation.
                var newVal = MathfX.Percent(minValue.position.x, maxValue.position.x, pos.x);
                SetValue(newVal, true);
            }
        }
        // XBOX behaviour
        else if (IM.CurrentControllerType == InputControllerType.Joypad &&
                 UIM.Inst.SelectedButton == this)
        {
            uiXAxis.OnUpdate();
            float xAxis = uiXAxis.GetAxis();
            if (xAxis != 0)
            {
                if (onClickSound.IsValid)
                {
                    onClickSound.TryPlay();
                }

                MoveNotch(xAxis > 0 ? notchDist : -notchDist);
            }
        }
    }

    private void DisplayFillAmount(float percent)
    {
        DisplayedValue = percent;
        pip.transform.position = Vector3.Lerp(minValue.position, maxValue.position, percent);
        sliderFill.fillAmount = percent;
    }

    private void MoveNotch(float moveValue)
    {
        // Examples with notchDist 0.2: Value 0.9 gives 1.1, which lands on 1. Value 1 gives 1.2,
        // which wraps to 0. Value 0.1 gives -0.1, which lands on 0. Value 0 gives -0.2, which
        // wraps to 1. Any other result is clamped by SetValue.
        float travelValue = Value + moveValue;
        // hit max going upwards
        if (Value < 0.95f && travelValue >= 1.05f)
        {
            travelValue = 1;
        }
        // hit 0 from max going upwards
        else if (Util.Approximately(Value, 1.0f, 0.1f) && travelValue > 1.05f)
        {
            travelValue = 0;
        }
        // hit 0 going downwards
        else if (Value > 0.05f && travelValue <= -0.05f)
        {
            travelValue = 0;
        }
        // hit max from 0 going downards
        else if (Util.Approximately(Value, 0.0f, 0.1f) && travelValue <= -0.05f)
        {
            travelValue = 1;
        }

        SetValue(travelValue);
    }

    /// <summary>
    /// Pass your value down the the slider and to hook up to something.
    /// </summary>
    public WaitWhile SetValue(float value, bool immediate = false)
    {
        value = Mathf.Clamp01(value);
        // An unchanged value returns at once without notifying listeners.
        if (Value == value)
        {
            return Routine.WaitNone;
        }

        if (immediate == true)
        {
            Value = value;
            moveSliderRoutine.Stop(true);
            DisplayFillAmount(value);
            onValueChanged?.Invoke();
            return Routine.WaitNone;
        }
        else
        {
            // The animation starts from the old Value, and Value is updated straight after. Value
            // and onValueChanged therefore report the target while the fill is still moving, and
            // the returned WaitWhile lets a caller wait for the animation.
            WaitWhile waitRoutine = moveSliderRoutine.Start(MoveSliderAnim(Value, value));
            Value = value;
            onValueChanged?.Invoke();
            return waitRoutine;
        }
    }

    public void AssignOnValueChanged(UnityAction callback)
    {
        // Removing the callback before adding it keeps it from being registered twice.
        onValueChanged -= callback;
        onValueChanged += callback;
    }

    private IEnumerator MoveSliderAnim(float startValue, float endValue)
    {
        float t = 0f;
        float animTime = 0.15f;

        while (t < animTime)
        {
            // Unscaled time keeps the 0.15-second animation running at zero time scale.
            t += Time.unscaledDeltaTime;
            float easeCurve = MathfX.EaseInOutCurve(t / animTime);

            DisplayFillAmount(Mathf.Lerp(startValue, endValue, MathfX.EaseInOutCurve(t / animTime)));
            yield return null;
        }
    }
}
