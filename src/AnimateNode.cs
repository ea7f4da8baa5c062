/*
 * Shakes or colour-flashes the dialogue portrait in a cutscene position, then eases it back to how
 * it looked before. RunNode resolves the position to an actor type and then to that actor's
 * portrait. It runs Shake or Flash for animTime seconds, or until stopped when loop is set, and
 * finishes with ReturnRoutine. Looping nodes register callbacks so that OnNodeEnter sees a later
 * StopAnimationNode for the same position and sets breakLoop, which both animation loops check
 * after every frame.
 */
using System.Collections;
using UnityEngine;

public class AnimateNode : CutsceneNode
{
    /// <summary>
    /// MAX comes after the usable values and has no case in the switch in RunNode, so it animates
    /// nothing and only runs the return step.
    /// </summary>
    public enum AnimType
    {
        Shake,
        Flash,

        MAX
    }

    /// <summary>
    /// Seconds taken to ease the portrait back to its saved position, rotation and colour.
    /// </summary>
    private const float RESET_TIME = 0.2f;

    public CutscenePosition position;
    public AnimType animation;
    [Tooltip("How many cycles the animation will go through per second")]
    public float animFrequency;
    [Tooltip("Amplitude for certain effects. Does not affect Flash")]
    public float animStrength;
    public bool loop;
    [ConditionalHide(nameof(loop), true, shouldEnable: true)]
    public float animTime;
    public Color flashColor;

    /// <summary>
    /// Set by OnNodeEnter and cleared at the start of each run, so a stop from an earlier run
    /// cannot cut the next one short.
    /// </summary>
    private bool breakLoop;
    private Routine shakeRoutine = new Routine(false);
    private Routine flashRoutine = new Routine(false);
    private Routine returnRoutine = new Routine(false);


    protected override IEnumerator RunNode()
    {
        if (loop)
        {
            // Only looping nodes listen for later nodes, because a timed animation ends once
            // animTime has passed.
            AddCallbacks();
        }

        breakLoop = false;
        // If no actor holds this position, the node ends at once.
        if(!CM.Inst.TryGetActorInPosition(position, out PoolableActorType actorType))
        {
            yield break;
        }

        if(CM.Inst.TryGetPortrait(actorType, out UIActorPortraitPanel portrait))
        {
            RectTransform portraitRT = portrait.RectTransform;
            // Origin values are captured before animating so that ReturnRoutine has something to
            // restore.
            Vector3 originPos = portraitRT.position;
            Quaternion originRot = portraitRT.localRotation;
            Color originColor = portrait.Color;

            switch (animation)
            {
                case AnimType.Shake:
                    yield return shakeRoutine.Start(Shake(portraitRT));
                    originColor = portrait.Color;   // Ensure it doesn't look weird if hit mid-way through.
                    break;
                case AnimType.Flash:
                    yield return flashRoutine.Start(Flash(portrait.image));
                    originPos = portraitRT.position; // Ensure it doesn't look weird if hit mid-way through.
                    break;
            }
            // Runs after either animation type and puts back position, rotation and colour over
            // RESET_TIME.
            yield return returnRoutine.Start(ReturnRoutine(portraitRT, portrait.image, originPos, originRot, originColor));
        }

        RemoveCallbacks();
    }

    private IEnumerator Shake(Transform portraitTransform)
    {
        float t = 0f;
        float freqT = 0f;
        // Length of one sweep. With animFrequency 2 this is 0.5 s: the first 0.5 s moves from the
        // origin to +animStrength on x, and the next 0.5 s moves to −animStrength.
        float freqMaxT = 1f / animFrequency;

        Vector3 origin = portraitTransform.position;
        Vector3 pointA = origin;
        Vector3 offset = new Vector3(animStrength, 0f, 0f);

        // When loop is set this condition stays true, so only breakLoop ends the shake.
        while (t < animTime || loop)
        {
            portraitTransform.position = Vector3.Lerp(pointA, origin + offset, freqT / freqMaxT);

            // At the end of a sweep the reached point becomes the new start and the offset flips
            // sign, so the portrait keeps swinging between the two sides of its origin.
            if(freqT >= freqMaxT)
            {
                freqT = 0f;
                pointA = origin + offset;
                offset *= -1f;
            }

            t += Time.deltaTime;
            freqT += Time.deltaTime;
            yield return null;

            if (breakLoop)
            {
                break;
            }
        }
    }
    private IEnumerator Flash(UnityEngine.UI.Image portraitImg)
    {
        float t = 0f;
        float freqT = 0f;
        // Length of one fade. With animFrequency 4, the image takes 0.25 s to reach flashColor and
        // another 0.25 s to fade back.
        float freqMaxT = 1f / animFrequency;

        Color originColor = portraitImg.color;
        Color targetColor = flashColor;

        while (t < animTime || loop)
        {
            portraitImg.color = Color.Lerp(originColor, targetColor, freqT / freqMaxT);

            // Swapping the two colours at the end of each fade makes the next fade run in the
            // other direction.
            if (freqT >= freqMaxT)
            {
                var t2 = originColor;
                originColor = targetColor;
                targetColor = t2;
                freqT = 0f;
            }

            t += Time.deltaTime;
            freqT += Time.deltaTime;
            yield return null;

            if(breakLoop)
            {
                break;
            }
        }
    }

    private IEnumerator ReturnRoutine(Transform portraitTransform, UnityEngine.UI.Image portraitImg, Vector3 resetPos, Quaternion resetRot, Color resetColor)
    {
        float t = 0f;

        while (t < RESET_TIME)
        {
            float x = t / RESET_TIME;
            // Each frame lerps from the current value by a growing fraction, so most of the change
            // happens early; the exact values are set after the loop.
            portraitTransform.position = Vector3.Lerp(portraitTransform.position, resetPos, x);
            portraitTransform.localRotation = Quaternion.Lerp(portraitTransform.localRotation, resetRot, x);
            portraitImg.color = Color.Lerp(portraitImg.color, resetColor, x);

            t += Time.deltaTime;

            yield return null;
        }

        portraitTransform.position = resetPos;
        portraitTransform.localRotation = resetRot;
        portraitImg.color = resetColor;
    }

    public override void Skip()
    {
        RemoveCallbacks();
    }

    protected override void OnNodeEnter(CutsceneNode nodeEntered)
    {
        // Only a StopAnimationNode aimed at this same position stops the loop.
        if (nodeEntered is StopAnimationNode stopAnimNode && stopAnimNode.position == position)
        {
            breakLoop = true;
        }
    }

    public override string LocalToString()
    {
        return $"{animation} {position} Portrait(s)";
    }
}
