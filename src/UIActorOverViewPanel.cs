/*
 * Shows the selected actor's portrait and name, plus pip counters for HP and AP. SetActor sets
 * maximum and current values, while UpdateUI refreshes current values on each call and shows the
 * AP change the selected action would cause. A tutorial pulse can scale the AP counter;
 * SetAPBarScaling turns it on or off and LateUpdate applies it.
 */
using Syvebex.Common;
using UnityEngine;
using UnityEngine.UI;

public class UIActorOverviewPanel : UIPanel
{
    #region SerializeFields
    [SerializeField]
    private Image portrait = null;
    [SerializeField]
    private UIPipCounterPanel hpCounter = null;
    public UIPipCounterPanel HpCounter => hpCounter;

    [SerializeField]
    private UIPipCounterPanel apCounter = null;
    public UIPipCounterPanel ApCounter => apCounter;

    [SerializeField]
    private UILocalisedTMPTextBox name = null;
    #endregion

    private CommonUI.PipAnimationInfo tutAnimInfo;
    private bool animateAPScale = false;

    public Actor DisplayedActor => displayedActor;

    private Actor displayedActor = null;

    #region LMBehaviour
    public override void OnLMAwake()
    {
        base.OnLMAwake();
        name.OnLMAwake();
        HpCounter.OnLMAwake();
        ApCounter.OnLMAwake();

        tutAnimInfo = CommonUI.Inst.GetPipAnimInfo(CommonUI.PipType.TutorialUI);
    }
    #endregion

    #region API
    public void SetActor(Actor actor)
    {
        displayedActor = actor;

        if (actor == null) { return; }

        AtTeam team = null;
        int currentAP = 0;
        int maxAP = 0;
        // A missing AP or HP attribute gives that counter 0 max and 0 current.
        if (actor.TryGetAttribute(out AtAP apAttribute))
        {
            currentAP = apAttribute.ap;
            maxAP = apAttribute.maxAp;
        }
        apCounter.SetMaxValue(maxAP, currentAP);

        int currentHP = 0;
        int maxHP = 0;
        if (actor.TryGetAttribute(out AtHP hpAttribute))
        {
            currentHP = hpAttribute.HP;
            maxHP = hpAttribute.maxHp;
        }
        hpCounter.SetMaxValue(maxHP, currentHP);

        if (actor.TryGetAttribute(out team) && GM.Inst.TryGetTeamData(team.team, out var teamData)) { teamData.TryGetEp(out var epValue); }

        // Without a large portrait the image is disabled rather than left showing the previous
        // actor.
        if (actor.portraitLarge != null)
        {
            portrait.sprite = actor.portraitLarge;
            portrait.enabled = true;
        }
        else
        {
            portrait.enabled = false;
        }

        name.DisplayString.ChangeKey(actor.displayName.LocalisationKey);
    }

    public void UpdateUI(Selector.SelectionModeIndex selectedAction, Selector.SelectionResult selectionResult)
    {
        if (displayedActor == null) { return; }

        int ap = displayedActor.TryGetAttribute(out AtAP attributeAP) ? attributeAP.ap : 0;
        int hp = displayedActor.TryGetAttribute(out AtHP attributeHP) ? attributeHP.HP : 0;

        // Despite its name, this holds the selected action's AP mod for this actor, or 0 when no
        // action is selected.
        int epMod = selectionResult.action != null ?
            selectionResult.action.GetAPMod(displayedActor, true) :
            0;

        apCounter.SetValue(ap);
        apCounter.SetPotentialMod(epMod);

        hpCounter.SetValue(hp);
        // HP gets a potential mod of 0 on every update; ShowPotentialHPMod adds to it separately.
        hpCounter.SetPotentialMod(0);
    }

    public void ShowPotentialHPMod(int mod)
    {
        // Skipped when the counter reference is null.
        hpCounter?.AddPotentialMod(mod);
    }
    #endregion

    protected override void LateUpdate()
    {
        base.LateUpdate();

        if (animateAPScale) 
        {
            // Same looping pulse formula as the action bar, applied only to the AP counter.
            float scale = tutAnimInfo.curve.Evaluate(Mathf.Repeat(Time.timeSinceLevelLoad * tutAnimInfo.timeMult - tutAnimInfo.sinDelay, 1f));
            apCounter.transform.localScale = Vector3.one * (scale * tutAnimInfo.scaleMult + tutAnimInfo.scaleMod);
        }
    }

    public void Cleanup()
    {
        displayedActor = null;
    }

    public void SetAPBarScaling(bool scale)
    {
        animateAPScale = scale;
        // Resets to normal size so that switching the pulse off leaves the counter unscaled.
        apCounter.transform.localScale = Vector3.one;
    }
}
