/*
 * Shows the other actors of the displayed actor's team as portraits, and that team's EP in an
 * energon bar. SetActor clears every portrait slot and fills the two large slots first, then up to
 * five small ones, taking teammates in list order from the displayed actor onward. It stacks the
 * shown large portraits and pushes the team's EP into the bar. UpdateUI later previews how the
 * selected action's EP modifier would change the bar. Every EP value goes through UpdateEPDisplay
 * into AnimateEpValues, which starts fill, preview and pulse animations that Update advances each
 * frame.
 */
using Syvebex.Common;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIPortraitsPanel : UIPanel
{
    [SerializeField]
    private UIActorPortraitPanel actorPortraitTemplate;
    [SerializeField]
    private UIActorPortraitPanel smallActorPortraitTemplate;
    [SerializeField]
    private Transform smallPortraitParent;
    /// <summary>
    /// The actor passed to SetActor; null means nothing is shown and UpdateUI does nothing.
    /// </summary>
    private Actor displayedActor;
    /// <summary>
    /// Set in SetActor and read by RefreshEnergonBar to keep the bar inactive.
    /// </summary>
    private bool hideEnergon;
    private bool animateEnergonScale;

    public float verticalSpace;
    public float lowerOffset;

    /// <summary>
    /// Large portrait slots. OnLMAwake creates two from the template, and AddActorPortrait fills
    /// these before any small slot.
    /// </summary>
    List<UIActorPortraitPanel> actorPortraits = new List<UIActorPortraitPanel>(2);
    /// <summary>
    /// Small portrait slots, five of them, used only once every large slot is shown.
    /// </summary>
    List<UIActorPortraitPanel> smallActorPortraits = new List<UIActorPortraitPanel>(5);

    [SerializeField]
    private GameObject energonBar;
    [SerializeField]
    private Image energonFill;
    [SerializeField]
    private Image energonPreview;
    [SerializeField]
    private Image lockImage;
    private AnimValue<float> energonFillAnim, energonPreviewAnim;
    /// <summary>
    /// The EP value last passed to UpdateEPDisplay, kept so the next call can tell whether EP is
    /// rising.
    /// </summary>
    private float baseDisplayedEp;
    /// <summary>
    /// True when the latest UpdateEPDisplay call raised EP; AnimateEpValues plays the pulse only in
    /// that case.
    /// </summary>
    private bool baseEpAnimatingUp;
    private AnimValue<float> energonPulseAnim;
    private CommonUI.PipAnimationInfo barAnimInfo;
    /// <summary>
    /// Local position of the first large portrait, recorded before any layout change, so
    /// SetPositions can stack the others below it.
    /// </summary>
    private Vector2 portraitPos;

    public override void OnLMAwake()
    {
        // Pip animation info for the tutorial UI pip type, kept as a field.
        barAnimInfo = CommonUI.Inst.GetPipAnimInfo(CommonUI.PipType.TutorialUI);
        portraitPos = actorPortraitTemplate.gameObject.transform.localPosition;

        Util.PopulateListWithPanels(actorPortraits, actorPortraitTemplate, actorPortraitTemplate.transform.parent, 2, true);
        Util.PopulateListWithPanels(smallActorPortraits, smallActorPortraitTemplate, smallPortraitParent, 5, true);

        // Makes the energon bar the last sibling, so it draws over the portrait clones created
        // just above under the same parent.
        energonBar.transform.SetAsLastSibling();

        ClearButtons();

        // The pulse maps its 0..1 value through the shared pulse curve to a scale between one and
        // the shared pulse scale.
        energonPulseAnim = new AnimValue<float>((value) =>
        {
            energonBar.transform.localScale = Vector3.Lerp(Vector3.one, CommonUI.Inst.energonPulseScale, CommonUI.Inst.energonPulseCurve.Evaluate(value));
        });

        energonFillAnim = new AnimValue<float>((value) =>
        {
            energonFill.fillAmount = value;

        });
        
        energonPreviewAnim = new AnimValue<float>((value) =>
        {
            energonPreview.fillAmount = value;
        });

        // Starting point for the rising check in UpdateEPDisplay; at this point it holds the bar's
        // current fill fraction.
        baseDisplayedEp = energonFill.fillAmount;
        // Snaps both bars to their animations' end values, so the first Play starts from a
        // consistent fill.
        energonFill.fillAmount = energonFillAnim.valueEnd;        
        energonPreview.fillAmount = energonPreviewAnim.valueEnd;

        base.OnLMAwake();
    }

    /// <summary>
    /// Stacks the shown large portraits downward from portraitPos, verticalSpace apart. For
    /// example, with verticalSpace 60 the second shown portrait sits at portraitPos.y - 60.
    /// </summary>
    void SetPositions()
    {
        int count = 0;
        int shownCount = 0;
        foreach (UIActorPortraitPanel panel in actorPortraits)
        {
            if (panel.IsShown)
            {
                shownCount++;
            }
        }

        

        for (int i = 0; i < shownCount; i ++ )
        {
            if (actorPortraits[i].IsShown)
            {
                (actorPortraits[i].transform as RectTransform).localPosition = new Vector3 (portraitPos.x, portraitPos.y - verticalSpace * count, 0);
                count++;
            }

        }
    }

    /// <summary>
    /// Hides every portrait immediately and deactivates the small-portrait container;
    /// AddActorPortrait reactivates it when it uses a small slot.
    /// </summary>
    public void ClearButtons()
    {
        foreach (UIActorPortraitPanel panel in actorPortraits)
        {
            panel.Show(false, true);
        }
        foreach (UIActorPortraitPanel panel in smallActorPortraits)
        {
            panel.Show(false, true);
        }
        smallPortraitParent.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows the teammates of the given actor. The actor itself gets no portrait. A null actor only
    /// clears the panel. Nothing is shown if the actor has no team attribute or the team has no
    /// data.
    /// </summary>
    public void SetActor(Actor actor = null)
    {
        displayedActor = actor;

        ClearButtons();

        if (actor == null)
        {
            return;
        }

        AtTeam atTeam;
        TeamData teamData;
        if (actor.TryGetAttribute(out atTeam) && GM.Inst.TryGetTeamData(atTeam.team, out teamData))
        {
            // The bar is hidden for a team friendly to the player that is displayed as Decepticon.
            hideEnergon = Util.IsFriend(atTeam.team, Team.Player) && atTeam.displayTeam == DisplayTeam.Decepticon;
            RefreshEnergonBar(teamData);
            
            List<Actor> actors = teamData.Actors;

            // Walks the team list starting at the displayed actor and wrapping round. With 4
            // actors and the actor at index 2, the order is 2, 3, 0, 1, and index 2 is skipped as
            // the displayed actor.
            int firstActorPosition = actors.IndexOf(actor);
            for (int i = 0; i < actors.Count; ++i)
            {
                int currentActorIdx = (i + firstActorPosition) % actors.Count;
                // If the actor is missing from the list, IndexOf gives -1, and C# remainder keeps
                // the sign: -1 % 4 is -1. This check logs such an index, pauses the editor and
                // skips it.
                if (currentActorIdx < 0 || currentActorIdx >= actors.Count)
                {
                    Debug.LogError("Portraits Panel tried to find an Actor with idx " + currentActorIdx + " but it was out of range (" + actors.Count + ")", gameObject);
                    Debug.Break();
                    continue;
                }
                if (actors[currentActorIdx] != displayedActor)
                {
                    AddActorPortrait(actors[currentActorIdx]);
                }
            }
            // Positions are set after every AddActorPortrait call, so SetPositions sees the final
            // shown state.
            SetPositions();

            int ep;
            teamData.TryGetEp(out ep, State.Calc);
            UpdateEPDisplay(ep);
        }
    }
    /// <summary>
    /// Applies the team's calculated EP to the bar. The bar is active only when this panel doesn't
    /// hide it and UIM hasn't disabled energon.
    /// </summary>
    public void RefreshEnergonBar(TeamData teamData)
    {
        int ep;
        teamData.TryGetEp(out ep, State.Calc);
        UpdateEPDisplay(ep);

        energonBar.SetActive(!hideEnergon && !UIM.Inst.EnergonDisabled);
    }

    public void SetEnergonBarScaling(bool scale)
    {
        animateEnergonScale = scale;
        ResetEnergonScale();
    }

    /// <summary>
    /// Each show or hide snaps the bar back to normal scale, stops any running pulse, and shows the
    /// lock image while energon gain is not allowed.
    /// </summary>
    public override WaitWhile Show(bool show, bool immediate = false, float delay = 0f)
    {
        ResetEnergonScale();
        energonPulseAnim.Stop(false);
        lockImage.gameObject.SetActive(!LM.Inst.EnergonGainAllowed);
        
        return base.Show(show, immediate, delay);
    }

    void ResetEnergonScale()
    {
        energonBar.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Uses the first hidden large slot, or else the first hidden small slot. When all seven slots
    /// are taken, the actor gets no portrait and an error is logged.
    /// </summary>
    void AddActorPortrait(Actor actor)
    {
        foreach (UIActorPortraitPanel portraitPanel in actorPortraits)
        {
            if (!portraitPanel.IsShown)
            {
                portraitPanel.Show(true, true);
                portraitPanel.SetPortrait(actor);
                portraitPanel.SetAlive(actor.IsAlive());
                return;
            }
        }
        foreach (UIActorPortraitPanel smallPortraitPanel in smallActorPortraits)
        {
            if (!smallPortraitPanel.IsShown)
            {
                smallPortraitParent.gameObject.SetActive(true);
                smallPortraitPanel.Show(true, true);
                smallPortraitPanel.SetPortrait(actor);
                smallPortraitPanel.SetAlive(actor.IsAlive());
                return;
            }
        }
        Debug.LogError("Ran out of portraits, consinder increasing count ");
    }

    /// <summary>
    /// Recomputes the bar against the current team's active EP, with the selected action's EP
    /// modifier as a preview; with no action the modifier is 0.
    /// </summary>
    public void UpdateUI(Selector.SelectionModeIndex selectedAction, Selector.SelectionResult selectionResult)
    {
        if (displayedActor == null)
        {
            return;
        }

        TeamData teamData;
        if (GM.Inst.TryGetCurrentTeam(out teamData))
        {
            int ep;
            teamData.TryGetEp(out ep, State.Active);
            int epMod = (selectionResult.action != null) ? selectionResult.action.GetEPMod(teamData) : 0;
            UpdateEPDisplay(ep, epMod);
        }
    }

    /// <summary>
    /// Converts EP on a 0..100 scale to fill fractions. For ep 40 and epMod +20 the fill goes to
    /// 0.4 and the preview to 0.6. For epMod -10 the fill goes to 0.3 and the preview stays at 0.4,
    /// showing the cost. With no modifier the preview drops to the fill but never rises.
    /// </summary>
    void UpdateEPDisplay(float ep, float epMod = 0)
    {
        // Must be computed before baseDisplayedEp is overwritten on the next line.
        baseEpAnimatingUp = ep > baseDisplayedEp;

        baseDisplayedEp = ep;

        float epFill = ep / 100f;
        float epPreview = (ep + epMod) / 100f;
        if (epMod > 0)
        {
            AnimateEpValues(epFill, epPreview);
        }
        else if (epMod < 0)
        {
            AnimateEpValues(epPreview, epFill);
        }
        else
        {
            AnimateEpValues(epFill, Mathf.Min(energonPreview.fillAmount, epFill));
        }
    }

    public void Cleanup()
    {
        displayedActor = null;

        foreach(UIActorPortraitPanel actorPortraitPanel in actorPortraits)
        {
            actorPortraitPanel.Cleanup();
        }
        foreach (UIActorPortraitPanel actorPortraitPanel in smallActorPortraits)
        {
            actorPortraitPanel.Cleanup();
        }
        ClearButtons();
    }

    void AnimateEpValues(float epFill, float epPreview)
    {
        if (baseEpAnimatingUp)
        {
            // Pulse when a rising fill crosses half or full. For example, going from 0.45 to 0.55
            // crosses 0.5.
            if ((energonFill.fillAmount < 0.5f && epFill >= 0.5f) || (energonFill.fillAmount < 1f && epFill >= 1f))
            {
                energonPulseAnim.Play(1f, CommonUI.Inst.energonPulseDuration, AnimValue<float>.Curve.Linear, null, ResetEnergonScale);
            }
        }

        float epMultiplier = 0.3f;
        float minBarLength = UIPANEL_TRANSITION_TIME;
        // Restarts an animation only when its target changes, so repeated UpdateUI calls with the
        // same values don't restart a running animation. The duration is 0.3 seconds per full bar
        // of change, floored at the panel transition time; a 0.5 change asks for 0.15 seconds
        // before that floor.
        if (energonFillAnim.valueEnd != epFill)
        {
            energonFillAnim.Play(epFill, Mathf.Max(Mathf.Abs(epFill - energonFill.fillAmount) * epMultiplier, minBarLength));
        }
        if (energonPreviewAnim.valueEnd != epPreview)
        {
            energonPreviewAnim.Play(epPreview, Mathf.Max(Mathf.Abs(epPreview - energonPreview.fillAmount) * epMultiplier, minBarLength));
        }
    }

    /// <summary>
    /// Advances the three bar animations every frame; without this, Play calls would never reach
    /// their targets.
    /// </summary>
    private void Update()
    {
        AnimValue<float>.Update(energonFillAnim);
        AnimValue<float>.Update(energonPreviewAnim);
        AnimValue<float>.Update(energonPulseAnim);
    }
}
