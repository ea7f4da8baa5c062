/*
 * Runs one action-bar button, which shows an ability's icon, either an AP counter or an energon
 * label, a usable or unusable background, and a highlight outline. A click forces this button's
 * selection mode and index, or forces movement mode when the button is already selected. The
 * selected flag changes only through Highlight, so the owning bar must call Highlight after a
 * selection change. Ultimate buttons play a size pulse when they become usable; LateUpdate
 * advances it and Highlight stops it.
 */
using Syvebex.Common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIActionButtonPanel : UIPanel
{
    #region SerializeFields
    [SerializeField]
    private Image outline = null;
    [SerializeField]
    private Image background = null;
    [SerializeField]
    private Image icon = null;
    [SerializeField]
    private UIButton uiButton = null;
    [SerializeField]
    private Sprite usable = null;
    [SerializeField]
    private Sprite unusable = null;
    [SerializeField]
    private UIPipCounterPanel apCostCounter = null;
    [SerializeField]
    private Image energonLabel = null;
    [SerializeField]
    private Image mask = null;
    #endregion

    private float actualFillAmount = 0f;
    /// <summary>
    /// Background size captured on wake; every later size is this value times a scale factor.
    /// </summary>
    private Vector2 baseSizeDelta;
    private Color baseColor;

    private const float HIGHLIGHT_SCALE = 1.1f;
    private const float PULSE_SCALE = 1.3f;

    public Ability DisplayedAbility { get; private set; } = null;
    public int Index { get; private set; } = 0;
    public Selector.SelectionMode SelectionMode;
    private AnimValue<float> pulseAnimValue = null;
    /// <summary>
    /// 1 normally and HIGHLIGHT_SCALE while highlighted. The pulse grows from this value and
    /// returns to it.
    /// </summary>
    private float currentScale;
    private Sprite padlock = null;

    private bool selected = false;

    public bool Selected => selected;

    #region LMBehaviour
    public override void OnLMAwake()
    {
        padlock = CommonUI.Inst.PadlockSprite;
        uiButton.OnLMAwake();
        baseSizeDelta = background.rectTransform.sizeDelta;
        currentScale = 1f;
        apCostCounter.OnLMAwake();
        // Reads the selected flag, which only Highlight sets, so a click toggles back to movement
        // only after the bar has highlighted this button.
        uiButton.AssignOnClick(() => 
        { 
            if (!selected)
            {
                GM.Inst.ForceSelectedAction(SelectionMode, Index);
                CommonSounds.Inst.switchingAbility.TryPlay();
            }
            else 
            { 
                GM.Inst.ForceSelectedAction(Selector.SelectionMode.Movement, 0);  
                uiButton.Deselect(new BaseEventData(EventSystem.current));
            }
        });
        // Maps animation progress through the pulse curve to a size between the current scale and
        // the x of the configured pulse scale.
        pulseAnimValue = new AnimValue<float>((value) => {
            background.rectTransform.sizeDelta = 
            baseSizeDelta * 
            Mathf.Lerp(currentScale, CommonUI.Inst.energonPulseScale.x, CommonUI.Inst.energonPulseCurve.Evaluate(value));
        });
        selected = false;
        base.OnLMAwake();
    }
    #endregion

    #region API
    public void Setup(bool displayAp, Selector.SelectionMode mode, int idx)
    {
        // Exactly one of the AP counter and the energon label is visible.
        apCostCounter.gameObject.SetActive(displayAp);
        energonLabel.gameObject.SetActive(!displayAp);
        SelectionMode = mode;
        Index = idx;
    }

    public void SetDisplayedAbility(Ability displayedAbility)
    {
        DisplayedAbility = displayedAbility;
        icon.sprite = displayedAbility.CanOwnerUseAbility ? displayedAbility.AbilityIcon : padlock;
        apCostCounter.SetMaxValue(displayedAbility.APCost, displayedAbility.APCost);
    }

    public void ShowCanBeUsed(bool canBeUsed, float progressToUse = 0f)
    {
        if (canBeUsed && DisplayedAbility && DisplayedAbility.IsUsable)
        {
            // Checked before the sprite is replaced, so the pulse plays only on the change from
            // unusable to usable, and only for ultimates.
            if(background.sprite != usable && SelectionMode == Selector.SelectionMode.Ultimate)
            {
                pulseAnimValue.Play(1.0f, CommonUI.Inst.energonPulseDuration, AnimValue<float>.Curve.Linear, null, ResetBackgroundScale);
            }
            icon.color = icon.color.RepA(1.0f);
            background.sprite = usable;
        }
        else
        {
            // Failing any of the three conditions dims the icon to half alpha.
            icon.color = icon.color.RepA(0.5f);
            background.sprite = unusable;
        }
        // Abilities whose owner cannot use them show the padlock whatever canBeUsed is.
        if (DisplayedAbility && DisplayedAbility.CanOwnerUseAbility) { icon.sprite = DisplayedAbility.AbilityIcon; }
        else { icon.sprite = padlock; }
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();
        AnimValue<float>.Update(pulseAnimValue);
    }

    public void Cleanup()
    {
        DisplayedAbility = null;
    }

    private void ResetBackgroundScale()
    {
        background.rectTransform.sizeDelta = baseSizeDelta * currentScale;
    }

    public void Highlight(bool highlight)
    {
        if(mask != null) { mask.enabled = !highlight; }
        // Stopping the pulse keeps it from writing sizes over the highlight size set below.
        if (pulseAnimValue.IsAnimating)
        {
            pulseAnimValue.Stop(false);
        }
        currentScale = highlight ? HIGHLIGHT_SCALE : 1f;
		background.rectTransform.sizeDelta = baseSizeDelta * currentScale;
        var color = outline.color;
        color.a = highlight ? 1f : 0f;
        outline.color = color;

        if (highlight)
        {
            // As last sibling, this button is drawn above its siblings, so its enlarged background
            // is not covered.
            transform.SetAsLastSibling();
        }

        selected = highlight;
	}
    #endregion


}
