/*
 * Shows one line of dialogue with a speaker portrait and voice-over as a cutscene step. The
 * dialogue coroutine shows the portrait, scales it up, plays the voice clip and waits on the
 * cutscene manager's dialogue display. It then scales the portrait back down and hides it. The
 * running flag marks whether the dialogue is on screen, and Skip uses it to choose between hiding
 * the dialogue and showing the portrait. ShowPortrait sets the shared portrait field that the
 * other steps use.
 */
using UnityEngine;
using Syvebex.Common;
using System.Collections;
using RoboRyanTron.SearchableEnum;

[System.Serializable]
public class DialogueNode : CutsceneNode
{
    [SearchableEnum]
    public PoolableActorType actor = PoolableActorType.None;
    public DisplayString characterName;
    public DisplayString dialogue;
    private CutscenePosition overridePosition;
    public CutsceneEmotion emotion;
    protected bool running = false;
    protected UIActorPortraitPanel portrait;
    private Routine dialogueRoutine = new Routine();
    /// <summary>
    /// Kept separate from dialogueRoutine so a scale can be stopped and restarted without ending
    /// the dialogue.
    /// </summary>
    protected Routine scalePortraitRoutine = new Routine();

    protected override System.Collections.IEnumerator RunNode()
    {
        yield return DisplayDialogue();
    }

    protected WaitWhile DisplayDialogue()
    {
        return dialogueRoutine.Start(DialogueRoutine());
    }

    private IEnumerator DialogueRoutine()
    {
        running = true;

        ShowPortrait();

        // Not awaited, so the portrait grows while the voice clip and the dialogue start.
        scalePortraitRoutine.Start(ScalePortrait(1.2f));

        if (CommonBase<CommonVO>.Inst == null)
        {
            CommonVO.LoadCommonAssetInstance();
        }
        CommonVO.Inst.TryPlayVOClip(dialogue.LocalisationKey);

        yield return CM.Inst.DisplayDialogue(overridePosition, characterName.LocalisationKey, dialogue.LocalisationKey);

        // Stops an unfinished grow before starting the shrink back to 1, so two scale coroutines
        // never write the scale at the same time.
        if (scalePortraitRoutine.IsRunning)
        {
            scalePortraitRoutine.Stop();
        }
        yield return scalePortraitRoutine.Start(ScalePortrait(1));

        HidePortrait();

        yield return null; // Add time for the animator to update

        running = false;
    }

    protected IEnumerator ScalePortrait(float scale)
    {
        if (portrait != null)
        {
            float timer = 0;
            float time = 0.2f;
            Vector3 startScale = portrait.RectTransform.localScale;
            Vector3 endScale = Vector3.one * scale;
            while (timer < time)
            {
                timer += Time.deltaTime;

                // Eased over 0.2 seconds, e.g. at a timer of 0.1 the curve input is 0.5. The name
                // label is scaled in step with the portrait.
                Vector3 s = Vector3.Lerp(startScale, endScale, MathfX.EaseInOutCurve(timer / time));
                portrait.RectTransform.localScale = s;
                CM.Inst.SetNameLabelScale(s, overridePosition);

                yield return null;

                //Sometimes when skipping, the lerp finishes prematurley and total mayhem ensues.
                if (scale > 0)
                {
                    if (!portrait.gameObject.activeInHierarchy || !portrait.gameObject.activeSelf)
                    {
                        if (!portrait.IsAnimating)
                        {
                            portrait.Show(true, false, 0f);
                        }
                    }
                }
            }

            portrait.RectTransform.localScale = endScale;
        }
    }

    public override void Skip()
    {
        // If the dialogue is up it is hidden; otherwise the portrait is shown instead.
        if (running)
            CM.Inst.HideDialogue();
        else
            ShowPortrait();

        if (scalePortraitRoutine.IsRunning)
        {
            scalePortraitRoutine.Stop();
        }

        if (portrait != null)
        {
            // Resets the portrait to normal size in case a scale was stopped partway through.
            portrait.RectTransform.localScale = Vector3.one;
        }

        running = false;
    }

    public void ShowPortrait()
    {
        CutscenePositionData data = CM.Inst.GetPositionData(overridePosition);
        // Nothing is shown when the manager has no portrait for this actor.
        if (CM.Inst.TryGetPortrait(actor, out portrait))
        {
            BaseActorType baseActorType;
            if(CommonActor.Inst.TryGetBaseType(actor, out baseActorType))
            {
                portrait.SetupMaterial(baseActorType);
            }
            portrait.RectTransform.position = data.Position;
            portrait.Show(true, false, 0f);
            CM.Inst.SetActorInPosition(actor, overridePosition);
            CM.Inst.ChangeEmotion(emotion);
        }
    }

    public void HidePortrait()
    {
        if (portrait != null)
        {
            CM.Inst.RemoveActorInPosition(overridePosition);
            portrait.Show(false, false, 0f);
        }
    }
}
