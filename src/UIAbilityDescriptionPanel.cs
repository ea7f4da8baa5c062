/*
 * Fills a tooltip-style panel with either one ability (icon, name plus suffix, cost line,
 * description, and a locked reason when its owner cannot use it) or an actor's name and class.
 * Both display methods hide the panel and return false when given null; otherwise they show it and
 * return true. OnLMAwake wakes the child text boxes and the activate button, then hides the button
 * and the locked text, which DisplayAbility switches back on as each ability needs.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIAbilityDescriptionPanel : UIPanel
{
    [SerializeField]
    private UILocalisedTMPMultiTextBox header = null;
    [SerializeField]
    private UILocalisedTMPTextBox cost = null;
    [SerializeField]
    private UILocalisedTMPTextBox abilityDesc = null;
    [SerializeField]
    private UILocalisedTMPTextBox lockedText = null;
    [SerializeField]
    private Image icon = null;
    [SerializeField]
    private Image defaultBackground = null;
    [SerializeField]
    private Image activateAbilitybackground = null;
    [SerializeField]
    private UIButton activateAbilityButton = null;

    public UIButton ActivateAbilityButton => activateAbilityButton;

    public override void OnLMAwake()
    {
        header.OnLMAwake();
        cost.OnLMAwake();
        abilityDesc.OnLMAwake();
        lockedText.OnLMAwake();
        activateAbilityButton.OnLMAwake();

        // Both start hidden. DisplayAbility sets them for each ability, while DisplayActorInfo
        // never touches them.
        activateAbilityButton.gameObject.SetActive(false);
        lockedText.gameObject.SetActive(false);

        base.OnLMAwake();
    }

    public bool DisplayAbility(Ability ability)
    {
        if (ability == null)
        {
            Show(false, false);
            return false;
        }

        Show(true, false);

        // True only when the ability has a targeting-mode stat and that stat equals None; an
        // ability without the stat counts as needing a target.
        bool isSetTargeting = ability.TryGetStat(Ability.Stat.TargettingMode, out int tMode) && (TargetMode)tMode == TargetMode.None;
        bool canUse = ability.CanOwnerUseAbility;

        // Exactly one background is active. Traced cases: targeting None and usable shows the
        // activate background and the button; targeting needed and usable shows only the default
        // background; any unusable ability shows the activate background and the locked text, with
        // no button.
        defaultBackground.gameObject.SetActive(!isSetTargeting & canUse);
        activateAbilitybackground.gameObject.SetActive(isSetTargeting || !canUse);
        activateAbilityButton.gameObject.SetActive(isSetTargeting & canUse);
        lockedText.gameObject.SetActive(!canUse);

        if (isSetTargeting)
        {
            activateAbilityButton.SetDisplayString(ability.displayName);
        }

        if (!canUse)
        {
            // Only read in the attack branch, where it picks between two locked-text keys.
            bool disabled = ability.Owner.TryGetAbilityOfType(out AbDisarmed abDisarmed);
            // Stays -1 when the ability is usable but matches none of the holding-flag, attack or
            // ultimate checks.
            int stringId = -1;

            // An unusable ability gets its key before any owner check. After that, the
            // holding-flag check wins over the attack and ultimate checks.
            if (!ability.IsUsable)
            {
                stringId = 2705;
            }
            else
            {
                if (ability.Owner.TryGetAbilityOfType(out AbHoldingFlag abHolding))
                {
                    stringId = 2605;
                }
                else if (ability.IsAttack())
                {
                    stringId = disabled ? 1919 : 1917;
                }
                else if (ability.IsUltimate())
                {
                    stringId = 1918;
                }
            }

            lockedText.DisplayString.ChangeKey(stringId);
        }

        icon.sprite = ability.AbilityIcon;
        // Two keys, name then suffix, so the header is built from both parts.
        header.ChangeKeys(new int[] { ability.displayName.LocalisationKey, ability.displayNameSuffix.LocalisationKey });

        cost.gameObject.SetActive(true);
        // Attacks show their AP cost and ultimates their EP cost truncated to an int, so 2.9 shows
        // as 2. Any other ability hides the cost line.
        if (ability.IsAttack())
        {
            cost.DisplayString.ChangeKey(628);
            cost.DisplayString.Value0 = ability.APCost.ToString();
        }
        else if (ability.IsUltimate())
        {
            cost.DisplayString.ChangeKey(629);
            cost.DisplayString.Value0 = ((int)ability.EPCost).ToString();
        }
        else
        {
            cost.gameObject.SetActive(false);
        }

        // The ability is handed the description's display string before that string's key is
        // switched to the ability's description key.
        ability.SetupCustomDescription(abilityDesc.DisplayString);
        abilityDesc.DisplayString.ChangeKey(ability.displayDescription.LocalisationKey);

        return true;
    }

    public bool DisplayActorInfo(Actor actor)
    {
        if (actor == null)
        {
            Show(false, false);
            return false;
        }

        Show(true, false);

        header.ChangeKeys(new int[] { actor.displayName.LocalisationKey });

        // Without class data, the description keeps whatever key it last had.
        if (CommonActor.Inst.TryGetClassData(actor.actorClass, out var classData))
        {
            abilityDesc.DisplayString.ChangeKey(classData.displayName.LocalisationKey);
        }

        // Only the cost line is hidden here. The icon, backgrounds, locked text and button keep
        // their state from any ability shown earlier.
        cost.gameObject.SetActive(false);

        return true;
    }
}
