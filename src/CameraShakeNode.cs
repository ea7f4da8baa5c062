/*
 * Shakes the camera after an optional delay. It sets the same trauma value every frame for
 * shakeTime seconds, or until stopped when indefinite is set. Indefinite shakes register callbacks
 * so that any StopCameraShakeNode entered later sets breakout, and Skip sets it as well.
 */
using System.Collections;
using UnityEngine;

public class CameraShakeNode : CutsceneNode
{
    [Range(0f, 1f)]
    public float shakeStrength = 0.35f;
    public float shakeTime = 0.25f;
    public bool indefinite;
    public float delay;

    private bool breakout;

    protected override IEnumerator RunNode()
    {
        breakout = false;
        if (indefinite)
        {
            AddCallbacks();
        }

        // A delay of zero or less skips this wait entirely.
        float delayTimer = delay;
        while (delayTimer > 0)
        {
            delayTimer -= Time.deltaTime;
            yield return null;
        }

        float t = 0f;
        CamM.Inst.SetShakeTrauma(shakeStrength);

        while (t < shakeTime || indefinite)
        {
            t += Time.deltaTime;
            // Trauma is set again on every frame of the loop, not only once before it.
            CamM.Inst.SetShakeTrauma(shakeStrength);
            yield return null;

            if (breakout)
            {
                break;
            }
        }

        RemoveCallbacks();
    }

    public override void Skip()
    {
        breakout = true;
        RemoveCallbacks();
    }

    protected override void OnNodeEnter(CutsceneNode nodeEntered)
    {
        if(nodeEntered is StopCameraShakeNode stopCameraShakeNode)
        {
            breakout = true;
        }
    }

    public override string LocalToString()
    {
        return $"Camera shake{(indefinite ? " (indefinitely)" : "")}";
    }
}
