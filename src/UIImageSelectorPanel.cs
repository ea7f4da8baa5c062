/*
 * Shows options as a vertical carousel of image buttons in which the selected one sits at the
 * centre at full size and its neighbours are offset and shrunk by distance. AddOption only marks
 * the list dirty; the next LateUpdate rebuilds the buttons from a pool, binds each to its option
 * and draws them. The selection index changes by clicking a button, by up and down buttons that
 * wrap around the ends and appear only with keyboard and mouse, by the UI's selected button moving
 * onto another carousel button, or by TryForceSelection. Each change fires the callback set with
 * SetOnChangeSelection and redraws.
 */
using Syvebex.Common;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIImageSelectorPanel : UISelectorPanel
{
    /// <summary>
    /// Target anchored position and scale for one button; the selected button gets zero offset and
    /// unit scale.
    /// </summary>
    private struct AnimData
    {
        public Vector2 posAS;
        public Vector3 scale;
    }

    /// <summary>
    /// Distances beyond this many steps are clamped, so farther buttons stack on the outermost
    /// position.
    /// </summary>
    private int buttonsEitherSide = 3;
    private float unselectedScale = 0.9f;
    [SerializeField] private Sprite defaultButtonImage;
    [SerializeField] private UIButton upButton;
    [SerializeField] private UIButton downButton;

    /// <summary>
    /// imageBtnPool holds every created button, hidden ones included; imageBtns holds only those
    /// bound to current options, in option order.
    /// </summary>
    private List<UIAnimatedTransformButton> imageBtnPool = new List<UIAnimatedTransformButton>();
    private List<UIAnimatedTransformButton> imageBtns = new List<UIAnimatedTransformButton>();
    private UIAnimatedTransformButton imageBtnTemplate;
    private System.Action onChangeSelection;
    private int selectedOptionIdx = 0;
    private bool optionsDirty = false;

    public void InvokeOnChangeSelection()
    {
        onChangeSelection?.Invoke();
    }

    public override void OnLMAwake()
    {
        imageBtnTemplate = GetComponentInChildren<UIAnimatedTransformButton>();
        // Starts with 8 buttons, the template included, under the template's parent.
        Util.PopulateListWithButtons(imageBtnPool, imageBtnTemplate, imageBtnTemplate.transform.parent, 8, 
            includeTemplate: true, 
            clearList: true);
        upButton.OnLMAwake();
        downButton.OnLMAwake();
        // Steps the selection back, wrapping from the first option to the last: with 5 options
        // index 0 becomes 4; with none it stays 0.
        upButton.AssignOnClick(() =>
        {
            selectedOptionIdx--;
            if(selectedOptionIdx < 0) { selectedOptionIdx = Mathf.Max(0, imageBtns.Count - 1); }
            InvokeOnChangeSelection();
            DrawButtons();
        });
        // Steps forward, wrapping from the last option back to 0.
        downButton.AssignOnClick(() =>
        {
            selectedOptionIdx++;
            if (selectedOptionIdx >= imageBtns.Count) { selectedOptionIdx = 0; }
            InvokeOnChangeSelection();
            DrawButtons();
        });

        UpdateShouldShowUpDownButtons();
        // Re-run whenever the input device changes, so the arrows hide for controllers.
        IM.Inst.RegisterForInputChanged(UpdateShouldShowUpDownButtons);

        base.OnLMAwake();
    }

    private void UpdateShouldShowUpDownButtons()
    {
        upButton.gameObject.SetActive(IM.CurrentControllerType == InputControllerType.KBM);
        downButton.gameObject.SetActive(IM.CurrentControllerType == InputControllerType.KBM);
    }

    public void SetOnChangeSelection(System.Action callback)
    {
        onChangeSelection = callback;
    }

    public override void AddOption(Option newOption)
    {
        base.AddOption(newOption);
        optionsDirty = true;
    }

    /// <summary>
    /// Rebuilding here batches any number of AddOption calls into one rebuild per frame.
    /// </summary>
    protected override void LateUpdate()
    {
        base.LateUpdate();

        if(optionsDirty)
        {
            PopulateImageButtons();
        }

        // If the UI's selected button is a bound carousel button at another index, that index
        // becomes the selection.
        if(IM.CurrentControllerType == InputControllerType.KBM)
        {
            UIButton curBtn = UIM.Inst.SelectedButton;
            for (int i = 0; i < imageBtns.Count; i++)
            {
                if (imageBtns[i] == curBtn && i != selectedOptionIdx)
                {
                    selectedOptionIdx = i;
                    InvokeOnChangeSelection();
                    DrawButtons(); 
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Hides the whole pool, grows it to at least one button per option, binds buttons to options
    /// by index and snaps them into place without animation.
    /// </summary>
    public void PopulateImageButtons()
    {
        optionsDirty = false;
        imageBtns.Clear();

        foreach (var btn in imageBtnPool)
        {
            btn.gameObject.SetActive(false);
        }

        if (imageBtnPool.Count < options.Count)
        {
            Util.PopulateListWithButtons(imageBtnPool, imageBtnTemplate, imageBtnTemplate.transform.parent, 
                options.Count - imageBtnPool.Count, 
                includeTemplate: false, 
                clearList: false);
        }

        for (int i = 0; i < options.Count; i++)
        {
            // A for-loop variable is shared across iterations, so the index is copied for the
            // click closure; otherwise every button would see the final value of i.
            int btnIdx = i;
            var btn = imageBtnPool[i];
            var option = options[i];
            btn.ClearOnClick(true);
            btn.AssignOnClick(() =>
            {
                AddToLastSelection(option);
                // onChangeSelection fires only when the clicked button was not already selected,
                // while the option callback and redraw run on every click.
                if (selectedOptionIdx != btnIdx)
                {
                    selectedOptionIdx = btnIdx;
                    InvokeOnChangeSelection();
                }
                option.callback?.Invoke();
                DrawButtons();
            });
            imageBtns.Add(btn);

            // Options without a sprite fall back to defaultButtonImage.
            btn.SetSprite(option.sprite != null ? option.sprite : defaultButtonImage);
            btn.SetDisplayString(option.name);
            btn.gameObject.SetActive(true);
        }

        DrawButtons(immediate: true);
    }

    /// <summary>
    /// Later siblings draw over earlier ones. Buttons before the selection are moved to the end in
    /// ascending order, those after to the front, and the selected button goes last, so with 5
    /// buttons and index 2 the order becomes 4, 3, 0, 1, 2 and nearer buttons cover farther ones.
    /// Unselected labels are half transparent.
    /// </summary>
    public void DrawButtons(bool immediate = false)
    {
        for (int i = 0; i < imageBtns.Count; i++)
        {
            if (i < selectedOptionIdx) { imageBtns[i].transform.SetAsLastSibling(); }
            else if (i > selectedOptionIdx) { imageBtns[i].transform.SetAsFirstSibling(); }

            AnimData animData = GetAnimDataForIndex(i);
            imageBtns[i].AnimToPosition(animData.posAS, animData.scale, immediate);
            imageBtns[i].SetTextColor(new Color(1, 1, 1, 0.5f));
        }
        if(imageBtns.Count > 0)
        {
            UIAnimatedTransformButton currBtn = imageBtns[selectedOptionIdx];
            currBtn.transform.SetAsLastSibling();
            currBtn.SetTextColor(new Color(1, 1, 1, 1));
        }

        UpdateSelectedButtonNavigation();
    }

    /// <summary>
    /// Only the selected button gets explicit navigation, up to the previous option and down to the
    /// next, wrapping at both ends; with one option both point at itself.
    /// </summary>
    private void UpdateSelectedButtonNavigation()
    {
        if (imageBtns.Count > 0)
        {
            UIAnimatedTransformButton currBtn = imageBtns[selectedOptionIdx];
            UnityEngine.UI.Navigation navigation = currBtn.Navigation;
            navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            navigation.selectOnUp = imageBtns[selectedOptionIdx == 0 ? imageBtns.Count - 1 : selectedOptionIdx - 1].Selectable;
            navigation.selectOnDown = imageBtns[selectedOptionIdx == imageBtns.Count - 1 ? 0 : selectedOptionIdx + 1].Selectable;
            currBtn.Navigation = navigation;
        }
    }

    /// <summary>
    /// With clamped distance d = selectedOptionIdx - optionIdx, scale is 0.9^|d|, x shifts by -5%
    /// of the panel's sizeDelta width times |d| times 1.05^|d|, and y shifts by half the height
    /// times 0.1 plus half the height times EaseOutCurve(|d|/3), upward for options before the
    /// selection and downward for those after. For |d| = 2 and width 400, scale is 0.81 and x is
    /// -44.1.
    /// </summary>
    private AnimData GetAnimDataForIndex(int optionIdx)
    {
        int spaceFromSelection = selectedOptionIdx - optionIdx;
        if (spaceFromSelection > buttonsEitherSide) { spaceFromSelection = buttonsEitherSide; }
        else if (spaceFromSelection < -buttonsEitherSide) { spaceFromSelection = -buttonsEitherSide; }
        AnimData animData = default;
        animData.scale = Vector3.one;
        Vector2 buttonSize = RectTransform.sizeDelta;
        buttonSize.y *= 0.5f;
        buttonSize.x *= -0.05f;
        if (spaceFromSelection < 0)
        {
            buttonSize.y = -buttonSize.y;
        }
        int selectionDist = Mathf.Abs(spaceFromSelection);
        if (selectionDist > 0)
        {
            animData.scale *= Mathf.Pow(unselectedScale, selectionDist);
            animData.posAS.x += buttonSize.x * selectionDist * Mathf.Pow(1.05f, selectionDist);
            animData.posAS.y += buttonSize.y * 0.1f;
            animData.posAS.y += buttonSize.y * MathfX.EaseOutCurve(Mathf.Abs(spaceFromSelection) / (float)buttonsEitherSide);
        }
        return animData;
    }

    /// <summary>
    /// The centred button, or null before any button is bound.
    /// </summary>
    public UIButton GetRootButton()
    {
        if (imageBtns.Count == 0)
        {
            return null;
        }
        else
        {
            return imageBtns[selectedOptionIdx];
        }
    }

    /// <summary>
    /// Reports the centred option's data rather than the click history in LastSelection, and only
    /// when its runtime type is exactly T.
    /// </summary>
    public override bool TryGetLastSelection<T>(out T lastSingleSelection)
    {
        if (selectedOptionIdx < 0 || selectedOptionIdx >= options.Count) 
        {
            lastSingleSelection = default;
            return false;
        }

        object currentSelection = options[selectedOptionIdx].data;
        if(currentSelection.GetType() == typeof(T))
        {
            lastSingleSelection = (T)currentSelection;
            return true;
        }
        else
        {
            lastSingleSelection = default;
            return false;
        }
    }
    
    /// <summary>
    /// Leaves the buttons alone; the dirty flag makes the next LateUpdate hide them all.
    /// </summary>
    public override void Clear()
    {
        selectedOptionIdx = 0;
        options.Clear();
        optionsDirty = true;
    }

    /// <summary>
    /// Matches the first option whose data Equals the argument; the change callback fires and
    /// buttons snap into place even when that option was already selected, and nothing changes when
    /// no option matches.
    /// </summary>
    public bool TryForceSelection(object toSelectionData)
    {
        for (int i = 0; i < options.Count; i++)
        {
            var option = options[i];
            if (option.data.Equals(toSelectionData))
            {
                selectedOptionIdx = i;

                // force populating as well, in case the buttons have not been populated yet
                if(selectedOptionIdx < 0 || selectedOptionIdx >= imageBtns.Count)
                {
                    PopulateImageButtons();
                }

                onChangeSelection?.Invoke();
                DrawButtons(immediate: true);
                return true;
            }
        }
        return false;
    }   
}
