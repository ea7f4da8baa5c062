/*
 * Wraps a Unity Button so that pointer, selection and code-driven navigation swap between
 * standard, hover and click sprites, play select and click sounds, and fire clicks only when
 * CanBeUsed allows it. OnLMAwake has to run before the other members, because it caches the
 * Button, RectTransform and text box, gathers the raycast graphics and wires the default click
 * listeners. The pointer handlers and Select/Deselect share isPointerDown and
 * IsHighlightGraphicShown. Every sprite change goes through ChangeSprite, which applies the
 * always-highlighted override and the select sound. A scale pulse coroutine runs separately from
 * the sprite state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System;
using Rewired;
using System.Collections.Generic;
using System.Collections;
using Syvebex.Common;
using TMPro;

/// <summary>
/// Unity adds a Button when this component is added, and OnLMAwake and the sprite calls depend on
/// it.
/// </summary>
[RequireComponent(typeof(Button))]
public class UIButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    protected RectTransform rectTransform;
    public RectTransform RectTransform => rectTransform;
    protected Button button;
    protected UILocalisedTMPTextBox textBox;
    [SerializeField]
    private Image optionalIcon;
    public Sprite standardSprite;
    public Sprite hoverSprite;
    public Sprite clickSprite;
    [SerializeField]
    private UIButtonPrompt prompt;
    [SerializeField]
    protected FMODSoundAsset onSelectSound;
    [SerializeField]
    protected FMODSoundAsset onClickSound;
    [SerializeField]
    protected bool playMenuBackSound;
    [SerializeField][ActionIdProperty(typeof(RewiredConsts.Action))]
    private int simulateInput = -1;

    public bool IsHighlightGraphicShown { get; private set; }
    private bool isPointerDown = false;
    private bool isAlwaysDisplayingHighlighted = false;
    public bool IsAlwaysDisplayingHighlighted
    {
        get => isAlwaysDisplayingHighlighted;
        set
        {
            // Only a real change re-resolves the sprite, so assigning the same value again does
            // nothing.
            if (value != isAlwaysDisplayingHighlighted)
            {
                isAlwaysDisplayingHighlighted = value;
                ResetDisplayedSprite();
            }
        }
    }
    public void ResetDisplayedSprite()
    {
        // The override wins first, then whether the highlighted object is one of this button's
        // raycast graphics, then the standard sprite. Hover is set without the select sound. If
        // the needed sprite is unassigned, the image is left as it is.
        if (isAlwaysDisplayingHighlighted && hoverSprite != null)
        {
            ChangeSprite(hoverSprite, false);
        }
        else if (!isAlwaysDisplayingHighlighted)
        {
            if (IsInputOverButton && hoverSprite != null)
            {
                ChangeSprite(hoverSprite, false);
            }
            else if (standardSprite != null)
            {
                ChangeSprite(standardSprite, true);
            }
        }
    }
    public bool IsInteractable
    {
        get => button.IsInteractable();
        set
        {
            button.interactable = value;
            // A non-interactable button also hides its image, and making it interactable again
            // shows the image.
            if(button.image != null)
                button.image.enabled = button.interactable;
        }
    }
    public Selectable Selectable
    {
        get => button;
    }

    public UnityEngine.UI.Navigation Navigation
    {
        get
        {
            return button.navigation;
        }
        set
        {
            button.navigation = value;
        }
    }

    /// <summary>
    /// These are the graphics under this button with raycastTarget set, collected in OnLMAwake.
    /// Children added later are not compared by IsInputOverButton.
    /// </summary>
    private List<Graphic> raycastTargets = new List<Graphic>();
    public bool IsInputOverButton
    {
        get
        {
            // This is true only when UIM reports a highlighted object and that object is one of
            // the cached raycast graphics, not just any descendant of this button.
            if (UIM.Inst.TryGetHighlightedUI(out GameObject highlighted))
            {
                foreach (Graphic graphic in raycastTargets)
                {
                    if (graphic.gameObject == highlighted)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    private Routine scalePulseRoutine = new Routine(false);

    public virtual void OnLMAwake()
    {
        // Components are cached first because the listeners and sprite calls below go through
        // button.
        rectTransform = GetComponent<RectTransform>();
        button = GetComponent<Button>();
        textBox = GetComponentInChildren<UILocalisedTMPTextBox>();

        if (prompt != null)
        {
            prompt.OnLMAwake();
        }
        if (textBox != null)
        {
            textBox.OnLMAwake();
        }

        if (button == null)
        {
            Debug.LogError("Button component is null on UIButton " + name, gameObject);
        }

        // Passing false skips inactive children, so graphics disabled at this point never count as
        // over the button. Each call to OnLMAwake appends these graphics and the listeners again.
        foreach (Graphic graphic in GetComponentsInChildren<Graphic>(false))
        {
            if (graphic.raycastTarget)
            {
                raycastTargets.Add(graphic);
            }
        }

        //If we want it to play nicely with input, there needs to be a button so invoke that by default
        if (simulateInput != -1)
        {
            AssignOnClick(SimulateInput);
        }

        // With playMenuBackSound set, onClickSound is not wired even when it is valid.
        if (playMenuBackSound)
        {
            AssignOnClick(() =>
            {
                CommonSounds.Inst.menuBackSound.TryPlay();
            });
        }
        else if (onClickSound.IsValid)
        {
            AssignOnClick(() =>
            {
                onClickSound.TryPlay();
            });
        }

        // Every button starts on its standard sprite. If IsAlwaysDisplayingHighlighted is already
        // set, ChangeSprite turns this into the hover sprite.
        OnUnhighlighted();
    }

    public virtual void AssignOnClick(UnityAction callback)
    {
        // CanBeUsed is checked when the click fires, not when the listener is added, so a click
        // during a scene transition or fade runs nothing.
        button.onClick.AddListener(() =>
        {
            if (CanBeUsed())
            {
                callback();                
            }
        });
    }

    public void ClearOnClick(bool restoreSFX = false)
    {
        // This also drops the sound and simulated-input listeners from OnLMAwake. The simulated
        // input is always restored, the click sound only on request, and the menu back sound
        // never.
        button.onClick.RemoveAllListeners();
        if (restoreSFX && onClickSound.IsValid)
        {
            AssignOnClick(() =>
            {
                onClickSound.TryPlay();
            });
        }
        if (simulateInput != -1)
        {
            AssignOnClick(SimulateInput);
        }
    }

    public void SimulateInput()
    {
        UIM.Inst.SimulateInput(simulateInput);
    }

    public void SetSprite(Sprite sprite)
    {
        // When an icon is set, the icon changes and the background stays with ChangeSprite.
        // Without an icon, the next ChangeSprite call replaces this sprite.
        if (optionalIcon == null)
        {
            button.image.sprite = sprite;
        }
        else
        {
            optionalIcon.sprite = sprite;
        }
    }

    public bool TryGetDisplayString(out DisplayString displayString)
    {
        if (textBox != null)
        {
            displayString = textBox.DisplayString;
            return true;
        }
        else
        {
            displayString = null;
            return false;
        }
    }

    public void SetDisplayString(DisplayString displayString)
    {
        if (textBox != null)
        {
            textBox.DisplayString = displayString;
        }
        else
        {
            Debug.LogError("Tried to set text for Button (" + name + ") with no TMP Text Component", gameObject);
        }
    }

    /// <summary>
    /// This changes the key on the existing DisplayString instead of replacing it.
    /// </summary>
    public void SetDisplayStringKey(int newKey)
    {
        textBox.DisplayString.ChangeKey(newKey);
    }

    public void SetTextColor(Color color)
    {
        if (textBox != null)
        {
            textBox.SetTextColor(color);
        }
    }

    public void SetTextMargin(Vector4 margin)
    {
        textBox?.SetTextMargin(margin);
    }

    public void SetTextMarginOffset(Vector4 margin)
    {
        textBox?.SetTextMarginOffset(margin);
    }

    public void ResetTextMargin()
    {
        textBox?.ResetTextMargin();
    }

    public void SetTextFontAsset(TMP_FontAsset asset)
    {
        if (textBox != null)
        {
            textBox.SetTextFontAsset(asset);
        }
    }

    /// <summary>
    /// Called when doing our own navigation code
    /// </summary>
    public void NavigateToNextButton(AxisEventData axisEvent)
    {
        if (button == null)
        {
            Util.ConditionalDebugLog(name + " has a null button, maybe OnLMAwake() was never called?", gameObject);
            return;
        }

        // OnMove lets the Selectable follow its navigation settings and change the EventSystem
        // selection. If the new selection carries a UIButton, it is then handed to UIM.
        button.OnMove(axisEvent);
        if (EventSystem.current.currentSelectedGameObject)
        {
            UIButton codeNav = EventSystem.current.currentSelectedGameObject.GetComponent<UIButton>();
            if (codeNav)
            {
                UIM.Inst.SetSelectedButton(codeNav, true);
                // Clearing the flag stops a later Deselect on this button from invoking the click.
                isPointerDown = false;
            }
        }
    }

    public void OnHighlighted(bool playSelectSFX = true)
    {
        if (hoverSprite != null)
        {
            ChangeSprite(hoverSprite, playSelectSFX);
        }
        IsHighlightGraphicShown = true;
    }

    public void OnUnhighlighted()
    {
        if (standardSprite != null)
        {
            ChangeSprite(standardSprite, true);
        }
        IsHighlightGraphicShown = false;
    }

    public void Select(BaseEventData baseEventData)
    {
        if (!CanBeUsed())
        {
            return;
        }

        // This shows the click sprite and sets isPointerDown, so the matching Deselect fires the
        // click.
        if (clickSprite != null)
        {
            ChangeSprite(clickSprite, true);
        }
        isPointerDown = true;
    }

    public void Deselect(BaseEventData baseEventData)
    {
        if (!CanBeUsed())
        {
            return;
        }

        if (hoverSprite != null)
        {
            ChangeSprite(hoverSprite, true);
        }
        // The click fires only if Select or OnPointerDown set the flag first. The flag is not
        // cleared here.
        if (isPointerDown)
        {
            Invoke();
        }
    }

    public void OnPointerEnter(PointerEventData pointerEventData)
    {
        if (clickSprite != null && hoverSprite != null)
        {
            // Coming back while still pressed shows the click sprite again. Both sprites must be
            // assigned for any swap.
            ChangeSprite(isPointerDown && button.IsInteractable() ? clickSprite : hoverSprite, true);
        }
        IsHighlightGraphicShown = true;
    }

    public void OnPointerExit(PointerEventData pointerEventData)
    {
        if (standardSprite != null && hoverSprite != null)
        {
            // Leaving while pressed falls back to hover instead of standard, so the button still
            // looks engaged.
            ChangeSprite(isPointerDown && button.IsInteractable() ? hoverSprite : standardSprite, true);
        }
        IsHighlightGraphicShown = false;
    }

    public void OnPointerDown(PointerEventData pointerEventData)
    {
        if (!CanBeUsed())
        {
            return;
        }

        isPointerDown = true;
        if (clickSprite != null && button.IsInteractable())
        {
            ChangeSprite(clickSprite, true);
        }
    }

    public void OnPointerUp(PointerEventData pointerEventData)
    {
        if (!CanBeUsed())
        {
            return;
        }

        isPointerDown = false;
        // After release, the sprite follows whether the pointer is still over the button: standard
        // when it is not, and hover when it is and the button is interactable.
        if (standardSprite != null && !IsHighlightGraphicShown)
        {
            ChangeSprite(standardSprite, true);
        }
        else if (hoverSprite != null && IsHighlightGraphicShown 
            && button.IsInteractable())
        {
            ChangeSprite(hoverSprite, true);
        }
    }

    protected void ChangeSprite(Sprite newSprite, bool playSelectSFX = true)
    {
        // The override replaces any requested sprite with hoverSprite, so while it is on, the
        // button never leaves hover.
        if (IsAlwaysDisplayingHighlighted)
        {
            newSprite = hoverSprite;
        }
        if (button == null)
        { 
            Debug.LogError("A UIButton (" + name + ") is missing it's Button Component", gameObject);
        }
        // The sound and the assignment happen only on an actual change. For example, going from
        // standard to hover plays onSelectSound once, and a repeated hover request is silent.
        // Moving to any sprite other than hoverSprite never plays it.
        if (button.image.sprite != newSprite)
        {
            if (playSelectSFX && newSprite == hoverSprite)
            {
                onSelectSound.TryPlay();
            }
            button.image.sprite = newSprite;
        }
    }

    public void Invoke()
    {
        if (CanBeUsed())
        {
            // This goes through onClick, so every listener runs, each with its own CanBeUsed
            // check.
            button?.onClick.Invoke();
        }
    }

    public void StartScalePulse(bool loop)
    {
        // A call while a pulse is running is ignored, including a call with a different loop
        // value.
        if (!scalePulseRoutine.IsRunning)
        {
            scalePulseRoutine.Start(ScalePulseRoutine(loop));
        }
    }

    public void StopScaleRoutine()
    {
        if (scalePulseRoutine.IsRunning)
        {
            scalePulseRoutine.Stop(true);
            // This resets to unit scale, not to the scale captured when the pulse began.
            rectTransform.localScale = Vector3.one;
        }
    }

    private IEnumerator ScalePulseRoutine(bool loop)
    {
        // One cycle lasts 1.6 s and lerps from the starting scale toward 1.15 times that scale by
        // the curve value. For example, at t = 0.8 s the curve receives 0.5.
        float t = 0;
        float animTime = 1.6f;

        Vector3 baseScale = rectTransform.localScale;
        Vector3 endScale = baseScale * 1.15f;

        const float delay = 0.4f;

        while (t < animTime)
        {
            t += Time.deltaTime;
            float t2 = Mathf.Clamp01(t / animTime);

            rectTransform.localScale = Vector3.Lerp(baseScale, endScale, MathfX.BounceLoopCurve(t2));
            yield return null;

            // The check follows the yield, so the frame at the end of the curve is shown first.
            // Looping resets t and waits 0.4 s, so a looping pulse ends only when it is stopped.
            if (loop && t2 == 1)
            {
                t = 0;
                yield return new WaitForSeconds(delay);
            }
        }

        // This is reached only without looping, and it restores the scale captured at the start.
        rectTransform.localScale = baseScale;
    }

    public bool CanBeUsed()
    {
        // The button is usable only while active in the hierarchy and while no scene transition,
        // camera fade, visible fade background or UI stack animation is under way. Press, release,
        // select and click paths check this, but hover enter and exit do not.
        return gameObject.activeInHierarchy
            && !LM.Inst.IsTransitioningScene
            && !UIM.Inst.UICameraFade.IsFading
            && !UIM.Inst.UICameraFade.isBackgroundVisible
            && !UIM.Inst.IsStackAnimating();
    }
}
