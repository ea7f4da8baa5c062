/*
 * A UIButton that cycles through a list of options and shows the chosen option's name as its
 * label. A click steps left or right with wrap-around. With keyboard and mouse the side comes from
 * the mouse position relative to the button; on a joypad it comes from the last stick direction.
 * LateUpdate tints the arrows to show which side a click would take, or on a joypad turns
 * horizontal axis input into Invoke calls while this button is selected.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIMultiOptionButton : UIButton
{
    /// <summary>
    /// Reads the list directly, so it needs at least one option.
    /// </summary>
    public UISelectorPanel.Option CurrentSelection
    {
        get => options[selectionIdx];
    }

    [SerializeField]
    private Image leftArrow;

    [SerializeField]
    private Image rightArrow;

    [SerializeField]
    private Color standardArrowColor;

    [SerializeField]
    private Color highlightArrowColor;

    private IM.AxisCooldownListener uiXAxis = new IM.AxisCooldownListener(RewiredConsts.Action.UISelectAxisX, 0.5f, 0.5f);

    private List<UISelectorPanel.Option> options = new List<UISelectorPanel.Option>();
    private Routine flashArrowRoutine = new Routine();

    private int selectionIdx;
    private bool lastHitLeftOnGamePad;

    public override void OnLMAwake()
    {
        base.OnLMAwake();
        button.onClick.AddListener(() =>
        {
            // Keyboard/Mouse Functionality
            if (IsLeftFocus())
            {
                flashArrowRoutine.Start(FlashArrowRoutine(true));
                // Both directions wrap: with three options, left from 0 gives 2 and right from 2
                // gives 0.
                selectionIdx--;
                if (selectionIdx < 0)
                {
                    selectionIdx = options.Count - 1;
                }
            }
            else
            {
                flashArrowRoutine.Start(FlashArrowRoutine(false));
                selectionIdx++;
                if (selectionIdx >= options.Count)
                {
                    selectionIdx = 0;
                }
            }

            DrawSelection();
        });
    }

    public void ClearOptions()
    {
        // Only the list and index are reset; the label keeps the last drawn option until the next
        // draw.
        options.Clear();
        selectionIdx = 0;
    }

    public void AddOption(UISelectorPanel.Option option)
    {
        options.Add(option);
        DrawSelection();
    }

    public bool SetSelectedOption(object optionData)
    {
        for (int i = 0; i < options.Count; i++)
        {
            // Each option's data is compared with Equals and the first match wins. With no match,
            // the selection is left unchanged.
            if (options[i].data.Equals(optionData))
            {
                selectionIdx = i;
                DrawSelection();
                return true;
            }
        }

        Debug.LogError("Tried to set MultiOptionButton " + name + " to none existant option " + optionData, gameObject);

        return false;
    }

    private void LateUpdate()
    {
        // Mouse/Keyboard behaviour
        if (IM.CurrentControllerType == InputControllerType.KBM)
        {
            // The flash animation owns the arrow colours while it runs, so the hover tint waits
            // until it finishes.
            if (flashArrowRoutine.IsRunning)
            {
                return;
            }

            if (IsHighlightGraphicShown)
            {
                bool isLeft = IsLeftFocus();
                leftArrow.color = (isLeft ? highlightArrowColor : standardArrowColor);
                rightArrow.color = !(isLeft) ? highlightArrowColor : standardArrowColor;
            }
            else
            {
                leftArrow.color = rightArrow.color = standardArrowColor;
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
                // The sign is stored before Invoke, so IsLeftFocus, which reads this flag on a
                // joypad, sees the new direction.
                lastHitLeftOnGamePad = xAxis < 0;
                Invoke();
            }
        }
    }

    private IEnumerator FlashArrowRoutine(bool flashLeftArrow)
    {
        Image flashArrow = flashLeftArrow ? leftArrow : rightArrow;
        (flashLeftArrow ? rightArrow : leftArrow).color = standardArrowColor;

        float t = 0;
        float animTime = 0.15f;

        while (t < animTime)
        {
            t += Time.unscaledDeltaTime;
            flashArrow.color = Color.Lerp(highlightArrowColor, standardArrowColor, t / animTime);
            yield return null;
        }
    }

    private bool IsLeftFocus()
    {
        if (IM.CurrentControllerType == InputControllerType.KBM)
        {
            // Left focus means the mouse x is less than the button transform's x.
            return IM.Inst.GetMousePosition().x < transform.position.x;
        }

        return lastHitLeftOnGamePad;
    }

    private void DrawSelection()
    {
        // Guards against an index past the list, such as while the list is empty.
        if (selectionIdx < options.Count)
        {
            SetDisplayString(options[selectionIdx].name);
        }
    }

    public bool TryGetIndexOfOptionData(object data, out int index)
    {
        for (int i = 0; i < options.Count; i++)
        {
            // Unlike SetSelectedOption, this compares with ==, which on object operands is
            // reference equality, so boxed values with equal content do not match. If nothing
            // matches, index is 0.
            if (options[i].data == data)
            {
                index = i;
                return true;
            }
        }

        index = 0;
        return false;
    }
}
