/*
 * Builds a vertical list of option buttons and section headers, taken from pools of clones of
 * template objects. AddOption reuses an inactive pooled button or clones a new one. Its click
 * handler records the selection, remembers the button and runs the option's callback. When
 * lockNavigationToSelector is set, it also links up and down navigation in a loop and points left
 * and right at the side buttons. Clear hides every pooled object and empties the lists.
 * LateUpdate, used only with a joypad, follows the selected button: it links the side buttons into
 * it, can invoke it, and scrolls smoothly toward it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Syvebex.Common;
using UnityEngine.Events;
using NaughtyAttributes;

public class UIVerticalSelectorPanel : UISelectorPanel
{
    #region Classes
    /// <summary>
    /// A pooled header. Its GameObject's active state marks whether it is in use or free.
    /// </summary>
    public class UIHeader
    {
        public Transform    transform;
        public UILocalisedTMPTextBox    textBox;

        public bool IsActive
        {
            get => transform.gameObject.activeSelf;
            set => transform.gameObject.SetActive(value);
        }
    }

    /// <summary>
    /// Pairs a displayed button with the option it shows, so the code can find a button from an
    /// option's data.
    /// </summary>
    public struct ButtonOptionTuple
    {
        public UIButton button;
        public Option   option;
    }
    #endregion
    #region Serialized
    [SerializeField]    private GameObject  headerTemplateGo;
    [SerializeField]    private UIButton    leftButton;
    [SerializeField]    private UIButton    rightButton;
    /// <summary>
    /// When true, pooled buttons use explicit navigation, and AddOption wires their links.
    /// </summary>
    [SerializeField]    private bool        lockNavigationToSelector = true;
    [SerializeField]    private bool        invokeButtonOnSelection;
    [SerializeField]    private float       selectedButtonScale = 1.1f;
    #endregion
    #region Vars
    /// <summary>
    /// The initial capacities set how many objects OnLMAwake creates in advance: no headers and six
    /// buttons.
    /// </summary>
    protected List<UIHeader>    headerPool = new List<UIHeader>(0);
    protected List<UIButton>    buttonPool = new List<UIButton>(6);

    protected List<ButtonOptionTuple>   assignedButtons = new List<ButtonOptionTuple>();
    protected UIButton  buttonTemplate;
    protected ScrollRect    scrollRect;

    protected UIButton  rootButton;
    protected UIButton  lastSelectedSelectorButtonWithGamepad;
    /// <summary>
    /// The normalized scroll height that LateUpdate eases toward while a joypad is in use.
    /// </summary>
    protected float targetGamePadNormalizedScrollY;
    #endregion
    #region Properties
    public UIButton LastInvokedButton { get; private set; }
    #endregion
    //---
    #region Unity Functions
    public override void OnLMAwake()
    {
        scrollRect = GetComponentInChildren<ScrollRect>();

        // The template is the first UIButton child. Clones are made while it is still active, and
        // each clone deactivates itself. The template is hidden afterwards.
        buttonTemplate = GetComponentInChildren<UIButton>();
        for (int i = 0; i < buttonPool.Capacity; ++i)
            InstantiateButtonToPool();
        buttonTemplate.OnLMAwake();
        buttonTemplate.gameObject.SetActive(false);

        if (headerTemplateGo == null)
            Debug.LogError(name + " is missing a Header GO", gameObject);
        headerTemplateGo.SetActive(false);
        for (int i = 0; i < headerPool.Capacity; ++i)
            InstantiateHeaderToPool();

        // Until Clear or AddOption changes it, the root is the first pooled button.
        rootButton = buttonPool[0];

        base.OnLMAwake();
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();

        if (IM.CurrentControllerType == InputControllerType.Joypad)
        {
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            float currentY = 0;
            bool isSelectedOptionInPanel = false;
            // Finds the vertical extent of the active buttons in world space and the Y position of
            // the selected button, if the selected button is in this panel.
            foreach(UIButton button in buttonPool)
            {
                if(button.gameObject.activeSelf)
                {
                    minY = Mathf.Min(minY, button.transform.position.y);
                    maxY = Mathf.Max(maxY, button.transform.position.y);

                    if (button == UIM.Inst.SelectedButton)
                    {
                        isSelectedOptionInPanel = true;
                        currentY = button.transform.position.y;
                        // The side-button links and the optional invoke run once for each change
                        // of selection, not every frame.
                        if(lastSelectedSelectorButtonWithGamepad != button)
                        {
                            lastSelectedSelectorButtonWithGamepad = button;

                            if (leftButton != null && lockNavigationToSelector)
                            {
                                //this allows navigation InTO the panel from the left
                                var nav = leftButton.Navigation;
                                nav.selectOnRight = lastSelectedSelectorButtonWithGamepad.Selectable;
                                leftButton.Navigation = nav;
                            }

                            if (rightButton != null && lockNavigationToSelector)
                            {
                                //this allows navigation InTO the panel from the right
                                var nav = rightButton.Navigation;
                                nav.selectOnLeft = lastSelectedSelectorButtonWithGamepad.Selectable;
                                rightButton.Navigation = nav;
                            }

                            if (invokeButtonOnSelection)
                                button.Invoke();

                        }
                    }
                }
            }

            if(isSelectedOptionInPanel)
            {
                // The scroll target comes from where the selected button sits between the lowest
                // and highest active buttons.
                targetGamePadNormalizedScrollY = minY.Percent(maxY, currentY);
            }

            if(scrollRect != null)
            {
                // Eases toward the target by unscaledDeltaTime*10 of the gap each frame, which is
                // about a sixth of the gap at 60 fps. Unscaled time keeps it moving while the game
                // is paused.
                scrollRect.normalizedPosition = scrollRect.normalizedPosition.RepY(Mathf.Lerp(scrollRect.normalizedPosition.y, targetGamePadNormalizedScrollY, Time.unscaledDeltaTime * 10));
            }
        }
    }
    #endregion
    #region Virtual Functions
    protected UIButton InstantiateButtonToPool()
    {
        UIButton newButton = Instantiate(buttonTemplate, buttonTemplate.transform.parent);
        newButton.OnLMAwake();
        newButton.gameObject.SetActive(false);

        // Explicit mode turns off automatic navigation, so only the links set in AddOption apply.
        if(lockNavigationToSelector)
        {
            UnityEngine.UI.Navigation currentNavigation = newButton.Navigation;
            currentNavigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            newButton.Navigation = currentNavigation;
        }

        buttonPool.Add(newButton);
        return newButton;
    }

    protected UIHeader InstantiateHeaderToPool()
    {
        GameObject  obj = Instantiate(headerTemplateGo, headerTemplateGo.transform.parent);
        UIHeader    newHeader = new UIHeader
        {
            transform = obj.transform,
            textBox = obj.GetComponentInChildren<UILocalisedTMPTextBox>(true),
        };
        newHeader.textBox.OnLMAwake();
        newHeader.IsActive = false;
        headerPool.Add(newHeader);
        return newHeader;
    }

    public override void Clear()
    {
        foreach (UIHeader header in headerPool)
            header.IsActive = false;

        foreach (UIButton btn in buttonPool)
            btn.gameObject.SetActive(false);

        // Clearing rootButton lets the next option added become the default.
        options.Clear();
        assignedButtons.Clear();
        rootButton = null;
    }

    public override void AddOption(Option newOption)
    {
        base.AddOption(newOption);

        if(scrollRect != null)
        {
            // A normalized y of 1 is the top of a ScrollRect, so the list jumps back to its start
            // when an option is added.
            scrollRect.normalizedPosition = scrollRect.normalizedPosition.RepY(1);
            targetGamePadNormalizedScrollY = 1;
        }

        // The first inactive pooled button is reused, and the pool grows only when all of them are
        // in use.
        UIButton newOptionButton = null;
        foreach(UIButton button in buttonPool)
        {
            if(!button.gameObject.activeSelf)
            {
                newOptionButton = button;
                break;
            }
        }

        if(newOptionButton == null)
            newOptionButton = InstantiateButtonToPool();

        newOptionButton.gameObject.SetActive(true);
        if (newOption.name != null)
            newOptionButton.SetDisplayString(newOption.name);

        if(newOption.sprite != null)
            newOptionButton.SetSprite(newOption.sprite);

        var nav = newOptionButton.Navigation;

        newOptionButton.transform.SetAsLastSibling();
        newOptionButton.ClearOnClick();
        // An option without a callback shows as a button that cannot be clicked.
        newOptionButton.IsInteractable = newOption.callback != null;
        // Handlers left on a reused button are removed first. This also drops anything added by
        // AddCallbackToAllButtons.
        newOptionButton.AssignOnClick(() =>
        {
            AddToLastSelection(newOption);
            LastInvokedButton = newOptionButton;
            newOption.callback?.Invoke();
        });

        // The button that was last until now gets this new one below it.
        if (assignedButtons.Count > 0 && lockNavigationToSelector)
        {
            var prevNav = assignedButtons[assignedButtons.Count - 1].button.Navigation;
            prevNav.selectOnDown = newOptionButton.Selectable;
            assignedButtons[assignedButtons.Count - 1].button.Navigation = prevNav;
        }

        assignedButtons.Add(new ButtonOptionTuple
        {
            button = newOptionButton,
            option = newOption,
        });

        if(lockNavigationToSelector)
        {
            nav.selectOnLeft = leftButton?.Selectable;
            nav.selectOnRight = rightButton?.Selectable;

            // Example with options A, B and C: adding C gives C up to B and C down to A, and the
            // block below gives A up to C. The list therefore wraps in both directions.
            nav.selectOnUp = assignedButtons.Count < 2 ? null : (Selectable)assignedButtons[assignedButtons.Count - 2].button.Selectable;
            nav.selectOnDown = (Selectable)assignedButtons[0].button.Selectable;

            newOptionButton.Navigation = nav;
        }

        //don't let the first button navigate UP to the window topbar
        //instead, navigate up to the last option - the bottom of the panel
        if(lockNavigationToSelector)
        {
            nav = assignedButtons[0].button.Navigation;
            nav.selectOnUp = (Selectable)newOptionButton.Selectable;
            assignedButtons[0].button.Navigation = nav;
        }

        // Only the first option after a Clear becomes the default this way.
        if (rootButton == null)
            SetDefaultOption(newOption);
    }

    public void SetDefaultOption(Option option)
    {
        foreach (ButtonOptionTuple tuple in assignedButtons)
        {
            // There is no break, so when several options share the same data, the last matching
            // button becomes the root.
            if (tuple.option.data == option.data)
                rootButton = tuple.button;
        }
    }

    UIHeader GetFreeHeader()
    {
        foreach (UIHeader h in headerPool)
            if (!h.IsActive)
                return h;

        // Uses the first inactive header, otherwise clones a new one.
        return InstantiateHeaderToPool();
    }

    public void AddHeader(int locKey)
    {
        var header = GetFreeHeader();
        header.IsActive = true;
        header.textBox.DisplayString.ChangeKey(locKey);
        // Moving the header to the end places it after everything added so far, so headers and
        // options appear in the order they were added.
        header.transform.SetAsLastSibling();
    }

    public void AddHeader(DisplayString text)
    {
        var header = GetFreeHeader();
        header.IsActive = true;
        header.textBox.DisplayString.CopyLocFrom(text);
        header.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Applies to every pooled button, including inactive ones. Buttons cloned later do not receive
    /// it, and reusing a button in AddOption removes it.
    /// </summary>
    public void AddCallbackToAllButtons(UnityAction callback)
    {
        for (int i = 0; i < buttonPool.Count;++i)
            buttonPool[i].AssignOnClick(callback);
    }

    public virtual UIButton GetRootButton()
    {
        return rootButton;
    }

    /// <summary>
    /// The index counts positions in options. The button is found by matching that option's data,
    /// and the first match is returned. An index out of range gives false and null.
    /// </summary>
    public bool TryGetButtonAtIdx(int optionIdx, out UIButton button)
    {
        if (optionIdx >= 0 && optionIdx < options.Count)
        {
            object data = options[optionIdx].data;
            foreach (ButtonOptionTuple tuple in assignedButtons)
            {
                if (tuple.option.data == data)
                {
                    button = tuple.button;
                    return true;
                }
            }
        }

        button = null;
        return false;
    }

    /// <summary>
    /// Checks the whole pool, so buttons that are currently hidden also count.
    /// </summary>
    public bool ContainsButton(UIButton button)
    {
        return buttonPool.Contains(button);
    }
    #endregion
}
