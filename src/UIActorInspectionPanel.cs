/*
 * Shows an actor's active buffs and debuffs in status-effect slots that PopulateList fills from a
 * template on wake. Each update hides every slot, then fills the first free slot for each buff or
 * debuff in list order, and hides the whole container when nothing was shown.
 */
using System.Collections.Generic;
using UnityEngine;
public class UIActorInspectionPanel : UIPanel
{
    [SerializeField]
    private UIStatusEffect statusEffectBase = null;
    private List<UIStatusEffect> statusEffects = new List<UIStatusEffect>();

    public override void OnLMAwake()
    {
        statusEffects.PopulateList(statusEffectBase, transform.GetChild(0), 4, true);
        foreach (var statusEffect in statusEffects)
        {
            statusEffect.gameObject.SetActive(false);
        }
        base.OnLMAwake();
    }

    public void UpdateStatusEffects(Actor actor)
    {
        // The template's parent is the container. It is shown first and hidden again at the end if
        // no slot gets used.
        statusEffectBase.transform.parent.gameObject.SetActive(true);
        foreach (var statusEffect in statusEffects)
        {
            statusEffect.gameObject.SetActive(false);
        }
        bool anyShown = false;
        // Without ability data, anyShown stays false and the container ends up hidden.
        if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out var abilityData))
        {
            List<Ability> activeAbilities = abilityData.allAbilities[State.Active];
            foreach (var ability in activeAbilities)
            {
                if (ability.IsBuff || ability.IsDebuff)
                {
                    // Once every slot is taken, further buffs and debuffs are not shown.
                    for (int i = 0; i < statusEffects.Count; i++)
                    {
                        if (!statusEffects[i].gameObject.activeSelf) //Display first set that's inactive
                        {
                            statusEffects[i].AssignStatus(ability);
                            statusEffects[i].gameObject.SetActive(true);
                            anyShown = true;
                            break;
                        }
                    }
                }
            }
        }
        if (!anyShown)
        {
            statusEffectBase.transform.parent.gameObject.SetActive(false);
        }
    }
}
