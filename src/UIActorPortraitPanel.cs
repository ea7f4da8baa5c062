/*
 * Shows one actor's portrait and border, greys them out and disables selection when the actor is
 * dead, and can show a tick mark. If a select button is wired in, SetPortrait binds its click to
 * that actor and Cleanup removes the binding. SetupMaterial decides whether the portrait shows
 * plainly or with the radio static material.
 */
using Syvebex.Common;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIActorPortraitPanel : UIPanel
{
    private Color aliveCol = Color.white;
    /// <summary>
    /// SetAlive applies this grey tint to both the image and the border.
    /// </summary>
    private Color deadCol = new Color(0.35f, 0.35f, 0.35f);
    [SerializeField, Tooltip("If there is a button, we use it to select the displayed Actor")]
    private UIButton selectActorButton;


    public Image image;
    public Image border;
    public Image tick;

    public Color Color { get => image.color; set => image.color = value; }

    public override void OnLMAwake()
    {
        if (selectActorButton != null)
        {
            // The optional button is awakened before base.OnLMAwake, which runs the first Show for
            // this panel.
            selectActorButton.OnLMAwake();
        }

        base.OnLMAwake();
    }

    public void SetPortrait(Actor actor)
    {
        image.sprite = actor.portrait;
        if (selectActorButton != null)
        {
            // Clearing first drops the handler bound by any earlier SetPortrait call, so a click
            // acts only on the actor passed now.
            selectActorButton.ClearOnClick();
            selectActorButton.AssignOnClick(() =>
            {
                // While inspecting, a click only changes the inspected actor and returns before
                // the tutorial count and the current-actor change.
                if (GM.Inst.IsInspecting) { GM.Inst.SetInspectedActor(actor); return; }
                GM.Inst.AutoTutorial.IncrementTutorialLockCount(AutoTutorials.Tutorial.ChangeBot);
                GM.Inst.SetCurrentActor(actor);
            });
        }
    }

    public void Cleanup()
    {
        image.sprite = null;
        if (selectActorButton != null)
        {
            selectActorButton.ClearOnClick();
        }
    }

    public void SetupMaterial(BaseActorType baseActorType, SpawnTag tag = SpawnTag.Untagged)
    {
        // Exempt actor types always get the default material. Every other type gets it only if
        // three things hold: an active pooled actor of that type and tag is found, it has an
        // active team attribute, and that team's actor list holds an actor of the same poolable
        // type. Every other case falls through to the radio static material.
        if (CommonUI.Inst.actorsExemptFromStaticMaterial.Contains(baseActorType))
        {
            image.material = CommonUI.Inst.defaultPortraitMaterial;
            return;
        }

        Actor actor;
        if (GM.Inst.Grid.TryFindPooledActor(baseActorType, State.Active, out actor, tag)
        && actor.TryGetAttribute<AtTeam>(out AtTeam teamAttribute, State.Active)
        && GM.Inst.TryGetTeamData(teamAttribute.team, out TeamData teamData))
        {
            foreach (Actor teamActor in teamData.Actors)
            {
                if (actor.PoolableActorType == teamActor.PoolableActorType)
                {
                    image.material = CommonUI.Inst.defaultPortraitMaterial;
                    return;
                }
            }
        }

        image.material = CommonUI.Inst.radioStaticPortraitMaterial;
    }

    public void SetPortrait(Sprite sprite)
    {
        image.sprite = sprite;
    }

    public void SetAlive(bool alive)
    {
        image.color = alive ? aliveCol : deadCol;
        border.color = alive ? aliveCol : deadCol;
        if (selectActorButton != null)
        {
            // Dead actors also get a non-interactable button, so they can't be picked.
            selectActorButton.IsInteractable = alive;
        }
    }

    public void SetTicked(bool ticked)
    {
        tick.gameObject.SetActive(ticked);
    }
}
