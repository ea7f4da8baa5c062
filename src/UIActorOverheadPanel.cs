/*
 * Drives an actor's overhead panel. On awake it links up its child parts: a text stack, an
 * optional pip health bar and a status-effect bar. SetActor styles the panel for an ally or an
 * enemy from the actor's team flag, and sizes the fold scales from the number of extra pip rows.
 * UpdateUI pings the HP difference as floating text and then sets the expanded or minimized mode.
 * Folding works through animFolding, which is ticked in Update and calls LerpFolding. LerpFolding
 * blends every recorded RectTransform between two snapshots captured with editor buttons, so
 * expandedData and minimizedData must hold matching entries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using NaughtyAttributes;

public class UIActorOverheadPanel : UIOverheadPanel
{
    #region Serialized
    [Header("Image Swaps")]
    [SerializeField]    private UISprite bgCoverPassiveSprite;
    [SerializeField]    private UISprite bgCoverSelectedSprite;
    [SerializeField]    private UISprite allyBgMainSprite;
    [SerializeField]    private UISprite enemyBgMainSprite;
    [SerializeField]    private UISprite allyBgEndSprite;
    [SerializeField]    private UISprite enemyBgEndSprite;
    [SerializeField]    private UISprite allyHpPipSprite;
    [SerializeField]    private UISprite enemyHpPipSprite;
    [SerializeField]    private UISprite allyHpPipBgSprite;
    [SerializeField]    private UISprite enemyHpPipBgSprite;
    [SerializeField]    private float allyHpPipSpace;
    [SerializeField]    private float enemyHpPipSpace;
    /// <summary>
    /// Must be positive, because SetActor divides by it with integer division to count extra rows
    /// of HP pips.
    /// </summary>
    [SerializeField]    private int pipsPerRow;

    [Header("Components")]
    [SerializeField]    private UILocalisedTMPTextBox actorName;
    [SerializeField]    private UIImage bgMainImage;
    [SerializeField]    private UIImage bgEndImage;
    [SerializeField]    private UIImage bgCoverImage;
    [SerializeField]    private Image coverIndicator;
    [SerializeField]    private UILocalisedTMPTextBox outOfRangeText;
    #endregion
    #region Vars
    private UIPipCounterPanel healthBar;
    private GridLayoutGroup healthBarLayout;
    /// <summary>
    /// Used in rotation through nextDisplayStringIdx, so consecutive HP pings each get a different
    /// string instead of sharing one.
    /// </summary>
    private DisplayString[] hpNumberDisplayString = new DisplayString[3];
    private int nextDisplayStringIdx;
    private AnimValue<float> animFolding;

    /// <summary>
    /// Filled by the Save buttons and read by LerpFolding. The entries are paired by index, so both
    /// snapshots must list the same children in the same order.
    /// </summary>
    [SerializeField]
    [ReadOnly]
    private FoldData expandedData = new FoldData();
    [SerializeField]
    [ReadOnly]
    private FoldData minimizedData = new FoldData();
    #endregion
    #region Properties
    public UITextStackPanel TextStack { get; private set; }
    #endregion
    //---
    #region Unity Functions
    public override void OnLMAwake()
    {
        outOfRangeText.OnLMAwake();
        outOfRangeText.gameObject.SetActive(false);

        // Uniformly scales whatever particle effect is current. The null check covers the frames
        // when no effect is playing.
        pfxSize = new AnimValue<float>(t =>
        {
            if (pfx != null)
                pfx.transform.localScale = Vector3.one * t;
        });

        // GetComponentInChildren skips inactive objects by default, so the panel is activated
        // before the lookups below.
        gameObject.SetActive(true);

        base.OnLMAwake();

        bgMainImage.OnLMAwake();
        bgEndImage.OnLMAwake();
        bgCoverImage.OnLMAwake();

        for (int i = 0; i < hpNumberDisplayString.Length; ++i)
            hpNumberDisplayString[i] = new DisplayString(59);

        TextStack = GetComponentInChildren<UITextStackPanel>();
        TextStack.OnLMAwake();

        healthBar = GetComponentInChildren<UIPipCounterPanel>();
        // The health bar is optional, and every later use of it is null-checked.
        if (healthBar != null)
        {
            healthBar.OnLMAwake();
            healthBarLayout = healthBar.GetComponentInChildren<GridLayoutGroup>();
        }

        StatusEffects = GetComponentInChildren<UIHorizontalImageBarPanel>();
        StatusEffects.OnLMAwake();

        animFolding = new AnimValue<float>(LerpFolding);
        // The folding animation must exist before SetUIVisibilityMode, which plays it. Passing
        // immediate snaps the panel straight to minimized.
        ResetHeight();
        SetUIVisibilityMode(false, true);
    }

    private void Update()
    {
        // Both animations advance only here, so they stop while this component is disabled.
        AnimValue<float>.Update(animFolding);
        AnimValue<float>.Update(pfxSize);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        healthBar = null;
        healthBarLayout = null;
        hpNumberDisplayString = null;
        TextStack = null;
    }
    #endregion
    //---
    #region Custom Functions
    public void ShowOutOfRange(bool show)
    {
        outOfRangeText.gameObject.SetActive(show);
    }
    #endregion
    //---
    #region Virtual Functions
    public override void SetActor(Actor actor)
    {
        displayedActor = actor;

        //Don't copy this locKey by value to this UI as we don't want to delete it later by accident
        actorName.OnLMAwake();
        actorName.DisplayString.CopyLocFrom(displayedActor.displayName);

        StatusEffects.ResetUI();

        // If the actor has no active HP attribute, atHp is left at its default and no extra pip
        // rows are counted below.
        var hasHp = actor.TryGetAttribute<AtHP>(out var atHp, State.Active);
        if (hasHp)
            ResetHealthUI(atHp.maxHp, atHp.HP);

        bool isEnemy;
        // The actor counts as an enemy when its team has the Computer bit. An actor with no team
        // attribute gets the ally styling.
        if (actor.ActiveState.TryGetAttribute<AtTeam>(out var atTeam))
            isEnemy = (atTeam.team & Team.Computer) != 0;
        else
            isEnemy = false;

        bgMainImage.SetSprite(isEnemy ? enemyBgMainSprite : allyBgMainSprite);
        bgEndImage.SetSprite(isEnemy ? enemyBgEndSprite : allyBgEndSprite);

        if (healthBar != null)
        {
            healthBar.SetPipSprite((isEnemy ? enemyHpPipSprite : allyHpPipSprite).GetSprite());
            healthBar.SetBackgroundSprite((isEnemy ? enemyHpPipBgSprite : allyHpPipBgSprite).GetSprite());
            healthBarLayout.spacing = new Vector2(isEnemy ? enemyHpPipSpace : allyHpPipSpace, 5);
        }

        // Extra pip rows beyond the first. For example, maxHp 11 with pipsPerRow 5 gives (11-1)/5
        // = 2, so the expanded y scale is 1.9, the minimized y scale is 3.2 and offsetHeight rises
        // by 0.2. With maxHp 5 the result is 0 and both scales stay at 1. offsetHeight is
        // increased rather than assigned, so each call adds to its current value.
        var max = hasHp ? atHp.maxHp - 1 : 0;
        max /= pipsPerRow;
        expandedData.scale = new Vector2(1, 1 + 0.45f * max);
        minimizedData.scale = new Vector2(1, 1 + 1.1f * max);
        offsetHeight += 0.1f * max;

        
        // A zero duration reapplies the current mode at once with the new scales, before the
        // height is reset.
        animFolding.Play(Expanded ? 1 : 0, 0, AnimValue<float>.Curve.EaseInOut);
        ResetHeight();
    }

    public override void SetUIVisibilityMode(bool expanded, bool immediate = false)
    {
        Expanded = expanded;
        animFolding.Play(expanded ? 1 : 0, immediate ? 0f : UIPANEL_TRANSITION_TIME, AnimValue<float>.Curve.EaseInOut);
    }

    public override void ResetHealthUI(int maxHP, int currentHP)
    {
        DisplayedHP = currentHP;
        healthBar?.SetMaxValue(maxHP, currentHP);
        healthBar?.SetPotentialMod(0);
    }

    public override void ShowPotentialHPMod(int hpMod)
    {
        healthBar?.AddPotentialMod(hpMod);
    }

    public override void UpdateCoverIndicator(bool inCover)
    {
        coverIndicator?.gameObject.SetActive(inCover);
    }

    public override void UpdateUI(bool fullOpacity, int displayHp, Vector3Int selectedCoord)
    {
        // With a health bar, the stored value is clamped to its range. For example, -3 becomes 0.
        DisplayedHP = healthBar == null ? displayHp : Mathf.Clamp(displayHp, 0, healthBar.MaxValue);

        if (healthBar != null)
        {
            if (healthBar.CurrentDisplayedValue != displayHp)
            {
                // A ping is shown only when the HP changed and the old value was between 1 and
                // MaxValue. For example, going from 7 to 4 pings "3" as a falling danger text,
                // while a change starting from 0 shows nothing.
                if (healthBar.CurrentDisplayedValue > 0 && healthBar.CurrentDisplayedValue <= healthBar.MaxValue)
                {
                    var displayString = hpNumberDisplayString[nextDisplayStringIdx];
                    nextDisplayStringIdx = (nextDisplayStringIdx + 1) % hpNumberDisplayString.Length;
                    displayString.Value0 = Mathf.Abs(displayHp - healthBar.CurrentDisplayedValue).ToString();

                    if (displayHp < healthBar.CurrentDisplayedValue)
                        UIM.UITextPinger.PingTextWS(healthBar.LastPipPos, UITextPinger.PingAnim.Fall, CommonGraphic.Danger, displayString, UITextPinger.TextSize.Medium, true);
                    else
                        UIM.UITextPinger.PingTextWS(healthBar.LastPipPos, UITextPinger.PingAnim.Rise, CommonGraphic.NetGain, displayString, UITextPinger.TextSize.Medium, true);
                }
            }
        }

        // This must come after the ping, because the ping compares the new value with the old
        // CurrentDisplayedValue.
        healthBar?.SetValue(displayHp);
        healthBar?.SetPotentialMod(0);
        // fullOpacity is used as the expanded flag.
        SetUIVisibilityMode(fullOpacity);
    }

    public override void UpdateCurrentActorIndicator(bool isCurrentActor)
    {
        bgCoverImage.SetSprite(isCurrentActor ? bgCoverSelectedSprite : bgCoverPassiveSprite);
    }

    public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
    {
        // For a non-immediate show with a particle effect, the base delay becomes at least the
        // effect's scale time. For example, a delay of 0 turns into UIPANEL_TRANSITION_TIME.
        // Without an effect, the delay is passed through unchanged.
        float t = 0;

        if (pfx)
        {
            t = immediate ? 0 : UIPANEL_TRANSITION_TIME;
            pfxSize.Play(show ? 1 : 0, t, AnimValue<float>.Curve.EaseInOut);
        }

        return base.Show(show, immediate, Mathf.Max(t, delay));
    }

    public override void PlayPFX(ParticleType pfxType)
    {
        pfx?.StopParticles();
        // The old effect is stopped before the new one starts under the panel's parent. The new
        // effect is then snapped to full or zero size to match whether the panel is shown.
        pfx = PSM.Inst.Play(pfxType, transform.parent);
        pfxSize.Play(IsShown ? 1 : 0, 0, AnimValue<float>.Curve.EaseInOut);
    }

    public override void StopPFX()
    {
        pfx?.StopParticles();
        pfx = null;
    }
    #endregion

    /// <summary>
    /// Editor buttons. Save records the current layout as a snapshot, and Load previews a snapshot
    /// by folding fully to it with t 1 or 0.
    /// </summary>
    [Button("Save Expanded Fold Data")]
    void SaveExpandedFoldData() => SaveFoldData(expandedData);

    [Button("Save Minimized Fold Data")]
    void SaveMinimizedFoldData() => SaveFoldData(minimizedData);

    [Button("Load Expanded Fold Data")]
    void LoadExpandedFoldData() => LerpFolding(1);

    [Button("Load Minimized Fold Data")]
    void LoadMinimizedFoldData() => LerpFolding(0);

    
    void SaveFoldData(FoldData data)
    {
        // The snapshot records each direct child of the first child, in hierarchy order, together
        // with its current position and size.
        anchor = transform.GetChild(0).GetComponent<RectTransform>();

        data.rectTransformDatas.Clear();

        for (int i = 0; i < anchor.childCount; i++)
        {
            var newRTData =  anchor.GetChild(i).GetComponent<RectTransform>() ;

            data.rectTransformDatas.Add(new RectTransformData()
            {
                rectTransform = newRTData,
                anchoredPos = newRTData.anchoredPosition,
                sizeDelta = newRTData.sizeDelta
            });
        }

        // The status icon size is taken from the grid's cell width, and the grid itself is stored
        // for LerpFolding to resize.
        StatusEffects = GetComponentInChildren<UIHorizontalImageBarPanel>();
        var sizeGrid = StatusEffects.GetComponent<GridLayoutGroup>();
        data.statusIconSize = sizeGrid.cellSize.x;
        data.statusIconGrid = sizeGrid;
    }
    private void LerpFolding(float t)
    {
        // The pairing below is by index, so snapshots of different lengths cannot be blended and
        // folding does nothing.
        if(expandedData.rectTransformDatas.Count != minimizedData.rectTransformDatas.Count)
        {
            Debug.LogError("Expanded Fold Data and Minimized Fold Data do not match in Actor Overhead UI", gameObject);
            return;
        }

        for(int i = 0; i < expandedData.rectTransformDatas.Count; i++)
        {
            var expandedRT = expandedData.rectTransformDatas[i];
            var minimzedRT = minimizedData.rectTransformDatas[i];
            // Only entries marked scalable take the fold scale, and that scale is multiplied
            // component-wise into the blended size.
            var scale = expandedRT.scalable ? Vector2.Lerp(minimizedData.scale, expandedData.scale, t) : Vector2.one;

            // Writes go through the minimized entry's transform reference. Both snapshots point at
            // the same children when they were saved from the same hierarchy.
            minimzedRT.rectTransform.anchoredPosition = Vector2.Lerp(minimzedRT.anchoredPos, expandedRT.anchoredPos, t);
            minimzedRT.rectTransform.sizeDelta = Vector2.Lerp(minimzedRT.sizeDelta, expandedRT.sizeDelta, t) * scale;
        }

        var sizeValue = Mathf.Lerp(minimizedData.statusIconSize, expandedData.statusIconSize, t);
        minimizedData.statusIconGrid.cellSize = new Vector2(sizeValue, sizeValue);

        // Both endpoints are equal, so currentScale becomes 1/500 (0.002) for every t.
        currentScale = Mathf.Lerp(1f / 500, 1f / 500, t);
    }

    /// <summary>
    /// A serializable layout snapshot. Apply sets the stored positions and sizes directly and does
    /// not use the scale field.
    /// </summary>
    [System.Serializable]
    public class FoldData
    {
        [HideInInspector]
        public Vector2 scale = new Vector2(1, 1);
        public GridLayoutGroup statusIconGrid;
        public float statusIconSize;
        public List<RectTransformData> rectTransformDatas = new List<RectTransformData>();

        public void Apply()
        {
            foreach(var rtData in rectTransformDatas)
            {
                rtData.rectTransform.anchoredPosition = rtData.anchoredPos;
                rtData.rectTransform.sizeDelta = rtData.sizeDelta;
            }

            statusIconGrid.cellSize = new Vector2(statusIconSize, statusIconSize);
        }
    }
}
