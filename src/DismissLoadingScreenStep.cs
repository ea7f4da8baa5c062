/*
 * Fades the camera away from the loading screen, resuming music first if asked. The step either
 * completes at once or, when waitForDismissal is set, blocks until the fade finishes.
 */
using UnityEngine;

public class DismissLoadingScreenStep : MissionStep
{
    public bool waitForDismissal = false;
    public bool instant = false;
    public bool playMusicWhenReached = false;

    public override bool IsBlocking()
    {
        return waitForDismissal;
    }

    protected override void SkipInternal()
    {
        OnComplete();
    }

    protected override void StartInternal()
    {
        // While skipping to a checkpoint, nothing is faded or resumed, and EvaluateInternal
        // completes the step as soon as no fade is running.
        if (!GM.Inst.IsSkippingToCheckpoint)
        {
            if (playMusicWhenReached)
            {
                GM.Inst.SM.PauseMusic(false);
                GM.Inst.SM.RestoreAllSounds(0.5f);
            }

            // instant uses a zero duration instead of half a second.
            UIM.Inst.UICameraFade.FadeFromLoadingScreen(instant ? 0 : 0.5f);

            if (!waitForDismissal)
            {
                OnComplete();
            }
        }
    }

    protected override void EvaluateInternal()
    {
        if (!UIM.Inst.UICameraFade.IsFading)
        {
            OnComplete();
        }
    }

    public override string ToString()
    {
        return "Dismiss the loading screen";
    }
}
