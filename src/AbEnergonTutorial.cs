/*
 * Shows a tutorial panel when an action leaves the owner's team EP at or above a trigger amount it
 * was below before, and hides the panel when a later action lowers EP. OnActionEnd scans the
 * finished action's steps for EP changes. The hasDisplayedTutorial flag is reset when the owner
 * joins the grid and carried over by CopyAbility, and it keeps the panel from reopening until EP
 * drops again. With removeWhenFinished set, closing the panel also injects an action that removes
 * this ability from its owner.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "EnergonTutorial", menuName = "RID/Abilities/Passives/Energon Tutorial", order = 1)]
public class AbEnergonTutorial : Ability
{
    [Header("Tutorial Window")]
    [SerializeField] private bool playAudio;
    [SerializeField] private DisplayString heading;
    [SerializeField] private TutorialPrompt prompt;
    [SpaceAttribute]
    [SerializeField] private EnergonCost epAmountTrigger = EnergonCost.Half;
    [Tooltip("if true, this will only show the tutorial dialogue once, else it'll keep displaying every time the EP gets raised above the trigger amount")]
    [SerializeField] private bool removeWhenFinished = false;

    /// <summary>
    /// Serialized but hidden from the inspector; it is the only field CopyAbility carries over.
    /// </summary>
    [HideInInspector, SerializeField] private bool hasDisplayedTutorial = false;

    public override bool IsGlobalAbility => true;

    public override void CopyAbility(Ability abil)
    {
        AbEnergonTutorial abTutorial = (AbEnergonTutorial)abil;

        hasDisplayedTutorial = abTutorial.hasDisplayedTutorial;
    }

    public override void OnOwnerAddedToGrid(State state)
    {
        base.OnOwnerAddedToGrid(state);

        // Reset for whichever state the owner is added in, so a copied true value does not survive
        // a fresh placement.
        hasDisplayedTutorial = false; 
    }

    public override void OnActionEnd(ActionData action)
    {
        foreach (ActionStep step in action.steps)
        {
            if (step.intStep == IntStep.ModifyEP && Owner.TryGetAttribute(out AtTeam teamAttr))
            {
                // get EP and the difference that was caused
                int currentEP = teamAttr.GetTeamEP(State.Active);
                // currentEP is read after the whole action, so difference is the EP before this
                // step only when this is the action's last EP change. Example: if the trigger
                // casts to 5, a gain of 2 ending at 6 gives difference 4, below 5, so the panel
                // shows; the same gain ending at 8 gives 6 and is skipped.
                int difference = currentEP - step.intValue;

                // if gaining EP and hasn't already displayed tutorial
                if (step.intValue > 0 && !hasDisplayedTutorial)
                {
                    // if difference didn't reach the EP required or is already above the required stop
                    if (currentEP < ((int)epAmountTrigger) || (difference >= ((int)epAmountTrigger)))
                    {
                        // Moves on to the next step, so a later EP gain in the same action can
                        // still trigger the panel.
                        continue;
                    }

                    hasDisplayedTutorial = true;

                    // display UI
                    UIM.Inst.hideTutorialPanel = false;
                    UIM.Inst.UITutorialPanel.SetTutorial(title: heading, prompt: prompt);
                    UIM.Inst.UITutorialPanel.Show(true);

                    // play VO if requested
                    if (!playAudio)
                    {
                        // Ending the scan here means a later EP loss in the same action is not
                        // seen until another action ends.
                        break;
                    }

                    CommonBase<CommonVO>.Inst.TryPlayVOClip(prompt.body.LocalisationKey);

                    break;
                }
                // if losing EP and tutorial is displayed
                else if (step.intValue < 0 && hasDisplayedTutorial)
                {
                    // close window
                    UIM.Inst.hideTutorialPanel = true;
                    UIM.Inst.UITutorialPanel.Show(false);

                    // Clearing the flag lets a later gain show the panel again, unless the removal
                    // below also runs.
                    hasDisplayedTutorial = false;

                    // remove the ability if set to
                    if (removeWhenFinished)
                    {
                        // Removal runs as its own injected action rather than as steps added to
                        // the action that just finished.
                        ActionData removeTask = ActionData.Create(Owner);
                        ActionStep removeStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, this);
                        removeTask.TryAddNextStep(null, removeStep);

                        GM.Inst.InjectAction(removeTask, true);
                    }
                }
            }
        }

        base.OnActionEnd(action);
    }
}
