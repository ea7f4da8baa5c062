/*
 * Drives the six action-bar buttons for one actor: a class attack, three tiered attacks and two
 * ultimates. SetActor picks the ability shown on each button, first from the actor type's ability
 * link, which must resolve all six, and otherwise from the actor's active ability lists. UpdateUI
 * highlights the button that matches the current selection and marks each shown button usable or
 * not from the actor's AP, EP and flags. LateUpdate runs a movement-mode tutorial timer and pulses
 * whichever elements SetScaling flagged. OnLMAwake has to run first, since it fills the button
 * array and assigns each button's mode and index.
 */
using Syvebex.Common;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System.Linq;

public class UIActionBarPanel : UIPanel
{
    [SerializeField]
    private UIActionButtonPanel classAttackButton = null;
    [SerializeField]
    private UIActionButtonPanel tierAttackButton0 = null;
    [SerializeField]
    private UIActionButtonPanel tierAttackButton1 = null;
    [SerializeField]
    private UIActionButtonPanel tierAttackButton2 = null;
    [SerializeField]
    private UIActionButtonPanel ultimateAttackButton0 = null;
    [SerializeField]
    private UIActionButtonPanel ultimateAttackButton1 = null;

    /// <summary>
    /// Filled from every UIActionButtonPanel below this object, inactive ones included, so it can
    /// hold more than the six serialized buttons.
    /// </summary>
    private UIActionButtonPanel[] allAttackButtons = null;
    private Actor displayedActor = null;

    /// <summary>
    /// Curve and factors LateUpdate uses to compute the pulse scale.
    /// </summary>
    private CommonUI.PipAnimationInfo tutAnimInfo;

    /// <summary>
    /// Flags set through SetScaling. LateUpdate pulses only the flagged elements.
    /// </summary>
    private UIM.ScaleElement scaleElements = UIM.ScaleElement.None;

    /// <summary>
    /// Seconds a button has stayed selected while the actor cannot attack; LateUpdate compares it
    /// with the mission's prompt delay.
    /// </summary>
    private float selectionTimer = 0f;

    #region LMBehaviour
    public override void OnLMAwake()
    {
        // The true argument includes inactive children, so buttons hidden in the prefab are still
        // woken and cleaned up.
        allAttackButtons = GetComponentsInChildren<UIActionButtonPanel>(true);
        foreach (var abp in allAttackButtons)
        {
            abp.OnLMAwake();
        }

        //Assign each button its selection mode and index
        classAttackButton.Setup(true, Selector.SelectionMode.Attack, 0);
        tierAttackButton0.Setup(true, Selector.SelectionMode.Attack, 1);
        tierAttackButton1.Setup(true, Selector.SelectionMode.Attack, 2);
        tierAttackButton2.Setup(true, Selector.SelectionMode.Attack, 3);
        // Ultimate buttons show the energon label instead of an AP counter. Their indices restart
        // at 0, so mode and index together identify a button.
        ultimateAttackButton0.Setup(false, Selector.SelectionMode.Ultimate, 0);
        ultimateAttackButton1.Setup(false, Selector.SelectionMode.Ultimate, 1);

        tutAnimInfo = CommonUI.Inst.GetPipAnimInfo(CommonUI.PipType.TutorialUI);

        base.OnLMAwake();
    }

    /// <summary>
    /// Clears the actor, which stops UpdateUI and the tutorial timer, and drops each button's
    /// ability reference.
    /// </summary>
    public void Cleanup()
    {
        displayedActor = null;
        foreach (var button in allAttackButtons)
        {
            button.Cleanup();
        }
    }
    #endregion

    #region API
    public void SetActor(Actor actor = null)
    {
        // Stored before the null check, so a null actor stops UpdateUI while the buttons keep
        // their last abilities.
        displayedActor = actor;

        if (actor == null)
        {
            return;
        }

        AtTeam team = null;
        // Stays 0 when the actor has no team or the team has no data, so neither ultimate reaches
        // its EP threshold.
        float currentEP = 0;
        if (actor.TryGetAttribute(out team) && GM.Inst.TryGetTeamData(team.team, out var teamData))
        {
            teamData.TryGetEp(out var epValue);
            currentEP = epValue;
        }

        UpdateEPDisplay(currentEP);

        // The link path is tried first. The active-abilities path runs when this actor type has no
        // link or the link does not resolve all six abilities.
        if (!(GM.Inst.TryGetActorAbilityLink(actor.PoolableActorType, out var actorLink) && TrySetupAbilitiesFromWrapper(actor, actorLink)))
        {
            TrySetupAbilitiesFromActiveAbilities(actor);
        }
    }

    /// <summary>
    /// Resolves the link's abilities by display type through TryGetInstanceOfAbility on the actor.
    /// A later entry of the same type overwrites an earlier one. Groups with fewer abilities than
    /// needed (one class, three tiered, two ultimate) are skipped, which leaves those slots empty.
    /// Buttons change only when all six slots resolve; on false, nothing has been altered.
    /// </summary>
    private bool TrySetupAbilitiesFromWrapper(Actor actor, ActorAbilityLink actorLink)
    {
        Ability attackAbility = null;
        Ability tieredAttackAbility1 = null;
        Ability tieredAttackAbility2 = null;
        Ability tieredAttackAbility3 = null;
        Ability ultimateAbility1 = null;
        Ability ultimateAbility2 = null;

        foreach (var ac in actorLink.CurrentAbilities)
        {
            if(ac == null)
            {
                Debug.LogWarning("ActorAbilityLink has a null entry " + actorLink.name, actorLink);
            }
            else if (ac.abilityType == AbilityDisplayType.ClassAttack)
            {
                if (ac.abilities.Count > 0)
                {
                    actor.TryGetInstanceOfAbility(ac.abilities[0], out attackAbility);
                }
            }
            else if (ac.abilityType == AbilityDisplayType.TieredAttack)
            {
                // Only the first three entries are used; any extra entries are ignored.
                if (ac.abilities.Count >= 3)
                {
                    actor.TryGetInstanceOfAbility(ac.abilities[0], out tieredAttackAbility1);
                    actor.TryGetInstanceOfAbility(ac.abilities[1], out tieredAttackAbility2);
                    actor.TryGetInstanceOfAbility(ac.abilities[2], out tieredAttackAbility3);

                }
            }
            else if (ac.abilityType == AbilityDisplayType.Ultimate)
            {
                if (ac.abilities.Count >= 2)
                {
                    actor.TryGetInstanceOfAbility(ac.abilities[0], out ultimateAbility1);
                    actor.TryGetInstanceOfAbility(ac.abilities[1], out ultimateAbility2);
                }
            }
        }

        // A failed lookup leaves its variable null and fails this test, so a partial set never
        // reaches the buttons.
        if (attackAbility && tieredAttackAbility1 && tieredAttackAbility2 && tieredAttackAbility3 && ultimateAbility1 && ultimateAbility2)
        {
            // Every button in the array is shown, including any beyond the six that receive no
            // ability here.
            foreach (var button in allAttackButtons)
            {
                button.Show(true, false);
            }

            classAttackButton.SetDisplayedAbility(attackAbility);
            tierAttackButton0.SetDisplayedAbility(tieredAttackAbility1);
            tierAttackButton1.SetDisplayedAbility(tieredAttackAbility2);
            tierAttackButton2.SetDisplayedAbility(tieredAttackAbility3);
            ultimateAttackButton0.SetDisplayedAbility(ultimateAbility1);
            ultimateAttackButton1.SetDisplayedAbility(ultimateAbility2);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Hides every button first, so only slots that receive an ability end up visible. Returns
    /// false, with all buttons hidden, when the actor has no active ability data.
    /// </summary>
    private bool TrySetupAbilitiesFromActiveAbilities(Actor actor)
    {
        foreach (var button in allAttackButtons)
        {
            button.Show(false, false);
        }

        ActorAbilityData abilityData;
        if (!GM.Inst.TryGetActorAbilityData(actor, State.Active, out abilityData))
        {
            return false;
        }

        List<Ability> attackAbilities = abilityData.attackAbilities[State.Active];
        List<Ability> ultimateAbilities = abilityData.ultimateAbilities[State.Active];

        // First, we need to determine what kind of attacks the ability data has
        int assignedAttackIndex = 0;

        // If ability data doesn't have any tiered abilities, then just fill it how we were before,
        // In order of the ability list
        if (!abilityData.HasUpTo_1Class_3Tiered_2UltAbilities())
        {
            // Positional fill: attack i goes to slot i, and slots 4 and 5 are the ultimate
            // buttons. Five attacks, for example, fill the class button, all three tier buttons
            // and the first ultimate button, while a seventh attack gets no button. The ultimate
            // loop below runs afterwards and overwrites those ultimate buttons when ultimates
            // exist.
            for (int i = 0; i < attackAbilities.Count; ++i)
            {
                UIActionButtonPanel buttonToAssign = null;
                switch (assignedAttackIndex)
                {
                    case 0: buttonToAssign = classAttackButton; break;
                    case 1: buttonToAssign = tierAttackButton0; break;
                    case 2: buttonToAssign = tierAttackButton1; break;
                    case 3: buttonToAssign = tierAttackButton2; break;
                    case 4: buttonToAssign = ultimateAttackButton0; break;
                    case 5: buttonToAssign = ultimateAttackButton1; break;
                }

                if (buttonToAssign != null)
                {
                    buttonToAssign.SetDisplayedAbility(attackAbilities[i]);
                    buttonToAssign.Show(true, false);
                }

                ++assignedAttackIndex;
            }
        }
        // Otherwise, let's go ability by ability and put them in the right buttons based on 
        // Their tier, if they have it (1, 2, 3)
        // Or if they're the class attack
        else
        {
            for (int i = 0; i < attackAbilities.Count; ++i)
            {
                Ability currentAbility = attackAbilities[i];
                UIActionButtonPanel buttonToAssign = null;
                // Tiered attacks are placed by AP cost, with costs 1, 2 and 3 going to the first,
                // second and third tier buttons. Two attacks with the same cost, or two class
                // attacks, land on the same button, and the later one wins.
                switch (currentAbility.displayType)
                {
                    case AbilityDisplayType.ClassAttack:
                    {
                        buttonToAssign = classAttackButton;
                        break;
                    }
                    case AbilityDisplayType.TieredAttack:
                    {
                        if (currentAbility.APCost == 1)
                        {
                            buttonToAssign = tierAttackButton0;
                        }
                        else if (currentAbility.APCost == 2)
                        {
                            buttonToAssign = tierAttackButton1;
                        }
                        else if (currentAbility.APCost == 3)
                        {
                            buttonToAssign = tierAttackButton2;
                        }
                        else
                        {
                            // The ability is left without a button and the loop carries on.
                            Debug.LogError($"Ability {currentAbility.name} doesn't have valid AP cost for tier ability");
                        }
                        break;
                    }
                    default:
                        Debug.LogError($"Ability {currentAbility.name} does not have an attack AbilityType");
                        break;
                }

                if (buttonToAssign != null)
                {
                    buttonToAssign.SetDisplayedAbility(attackAbilities[i]);
                    buttonToAssign.Show(true, false);
                }

                ++assignedAttackIndex;
            }
        }

        int assignedUltimateIndex = 0;
        // Only the first two ultimates are shown; any further ones get no button.
        for (int i = 0; i < ultimateAbilities.Count; ++i)
        {
            UIActionButtonPanel buttonToAssign = null;
            switch (assignedUltimateIndex)
            {
                case 0: buttonToAssign = ultimateAttackButton0; break;
                case 1: buttonToAssign = ultimateAttackButton1; break;
            }
            if (buttonToAssign != null)
            {
                buttonToAssign.SetDisplayedAbility(ultimateAbilities[i]);
                buttonToAssign.Show(true, false);
            }
            ++assignedUltimateIndex;
        }

        return true;
    }

    /// <summary>
    /// EP is divided by 100, so the first ultimate counts as usable from 50 EP and the second from
    /// 100. For example, 75 EP gives 0.75, which marks the first as usable and the second not. The
    /// progress value passed along comes from MathfX.Percent over each half.
    /// </summary>
    private void UpdateEPDisplay(float ep, float epMod = float.MaxValue)
    {
        float abDiv = (ep / 100f);
       
        ultimateAttackButton0.ShowCanBeUsed(abDiv >= 0.5f, MathfX.Percent(0f, 0.5f, abDiv));
        ultimateAttackButton1.ShowCanBeUsed(abDiv >= 1f, MathfX.Percent(0.5f, 1f, abDiv));
    }

    public void UpdateUI(Selector.SelectionModeIndex selectedAction, Selector.SelectionResult selectionResult)
    {
        // Without an actor, whether from SetActor(null) or Cleanup, the buttons keep their last
        // highlight and usable state.
        if (displayedActor == null) { return; }

        int selectedAbility = selectedAction.abilityIndex;

        // A missing team or AP attribute counts as 0 EP or 0 AP, so ultimates or attacks fail
        // their cost checks unless the cost is 0 or below.
        int ep = displayedActor.TryGetAttribute(out AtTeam team) ? team.GetTeamEP() : 0;
        int ap = displayedActor.TryGetAttribute(out AtAP attAP) ? attAP.ap : 0;
        displayedActor.TryGetAttribute(out AtHP attributeHP);

        TeamData teamData = null;
        bool hasTeamData = team != null && GM.Inst.TryGetTeamData(team.team, out teamData);

        selectionResult.action?.GetAPMod(displayedActor);

        int epMod = selectionResult.action != null && hasTeamData ?
            selectionResult.action.GetEPMod(teamData) :
            0;
        if (selectionResult.action != null && attributeHP != null)
        {
            selectionResult.action.GetHPMod(displayedActor);
        }

        foreach (var attackButton in allAttackButtons)
        {
            // n.b. 'IsShown' checks visibility of button, whereas 'IsVisible' checks visibility of all containing objects
            // UI is automatically turned off when your camera is off, so IsVisible will be false during free-roam
            // We need 'IsShown' for this reason 
            if (attackButton.IsShown)
            {
                // Both checks are needed because attack and ultimate indices overlap; the class
                // attack and the first ultimate both have index 0.
                attackButton.Highlight((selectedAbility == attackButton.Index) && (selectedAction.mode == attackButton.SelectionMode));

                // With no current step, every ability counts as free of conflicts.
                bool noConflictingAbilities = GM.Inst.CurrentStep?.CanUseAbility(attackButton.DisplayedAbility) ?? true;

                if (attackButton.SelectionMode == Selector.SelectionMode.Ultimate)
                {
                    int ultCost = (int)attackButton.DisplayedAbility.EPCost;
                    // The EP cost is truncated to an int before comparing, so a cost of 49.9
                    // passes with 49 EP.
                    attackButton.ShowCanBeUsed(noConflictingAbilities && displayedActor.CanUltimate && ultCost <= ep && attackButton.DisplayedAbility.IsUsable);
                }
                else if (attackButton.SelectionMode == Selector.SelectionMode.Attack)
                {
                    attackButton.ShowCanBeUsed(noConflictingAbilities && displayedActor.CanAttack && attackButton.DisplayedAbility.APCost <= ap && attackButton.DisplayedAbility.IsUsable);
                }
            }
        }

        // Runs after the loop, so for an actor that can ultimate, these EP thresholds overwrite
        // the ultimate buttons' state set above. Only the button's own IsUsable check still
        // applies on top.
        if (displayedActor.CanUltimate)
        {
            UpdateEPDisplay(ep, epMod);
        }
    }

    /// <summary>
    /// Resets every scale to one so elements that are no longer flagged don't stay frozen at a
    /// pulse size. LateUpdate then pulses only the flagged ones.
    /// </summary>
    public void SetScaling(UIM.ScaleElement scale)
    {
        scaleElements = scale;
        transform.localScale = Vector3.one;
        classAttackButton.transform.localScale = Vector3.one;
        tierAttackButton0.transform.localScale = Vector3.one;
        tierAttackButton1.transform.localScale = Vector3.one;
        tierAttackButton2.transform.localScale = Vector3.one;
        ultimateAttackButton0.transform.localScale = Vector3.one;
        ultimateAttackButton1.transform.localScale = Vector3.one;
    }
    #endregion

    protected override void LateUpdate()
    {
        base.LateUpdate();

        // The tutorial timer only advances while the actor cannot attack, the tutorial is allowed
        // and some button is selected.
        if (displayedActor != null && !displayedActor.CanAttack && SLM.SaveDataSettings.IsAutoTutorialAllowed(AutoTutorials.Tutorial.ReturnToMovementMode))
        {
            bool isSelected = false;
            foreach (var b in allAttackButtons)
            {
                if (b.Selected)
                {
                    isSelected = true;
                    break;
                }
            }
            if (isSelected)
            {
                selectionTimer += Time.deltaTime;
                // Past the delay, TryShowMovementModeTutorial is called again on every frame for
                // as long as a button stays selected.
                if (selectionTimer > CommonMission.Inst.timeUntilReturnToMovementPrompt)
                {
                    GM.Inst.AutoTutorial.TryShowMovementModeTutorial();
                }
            }
            else
            {
                selectionTimer = 0;
            }
        }

        // Mathf.Repeat keeps the curve input in [0, 1), so the pulse loops every 1/timeMult
        // seconds, offset by sinDelay. For example, a curve value of 0.5 with scaleMult 0.2 and
        // scaleMod 1 gives a scale of 1.1.
        float scale = tutAnimInfo.curve.Evaluate(Mathf.Repeat(Time.timeSinceLevelLoad * tutAnimInfo.timeMult - tutAnimInfo.sinDelay, 1f));
        scale = (scale * tutAnimInfo.scaleMult + tutAnimInfo.scaleMod);
        Vector3 pulseScale = Vector3.one * scale;
        // Each flag is tested on its own, so any combination of elements can pulse at once, all at
        // the same scale.
        if ((scaleElements & UIM.ScaleElement.ActionBar) != 0)
        {
            transform.localScale = pulseScale;
        }
        if ((scaleElements & UIM.ScaleElement.ClassAttack) != 0)
        {
            classAttackButton.transform.localScale = pulseScale;
        }
        if ((scaleElements & UIM.ScaleElement.TierAttack1) != 0)
        {
            tierAttackButton0.transform.localScale = pulseScale;
        }
        if ((scaleElements & UIM.ScaleElement.TierAttack2) != 0)
        {
            tierAttackButton1.transform.localScale = pulseScale;
        }
        if ((scaleElements & UIM.ScaleElement.TierAttack3) != 0)
        {
            tierAttackButton2.transform.localScale = pulseScale;
        }
        if ((scaleElements & UIM.ScaleElement.Ultimate1) != 0)
        {
            ultimateAttackButton0.transform.localScale = pulseScale;
        }
        if ((scaleElements & UIM.ScaleElement.Ultimate2) != 0)
        {
            ultimateAttackButton1.transform.localScale = pulseScale;
        }
    }
}
