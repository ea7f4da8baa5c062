/*
 * Wraps an animation clip playable and the mixer it feeds, so callers can poll or wait for the
 * clip's end and for its blend-in. It also records fired animation events. The constructor builds
 * the polling delegates and WaitUntil objects once. Destroy tears down both playables and drops
 * the delegates, after which Setup reads false. Event methods need the list that exists only
 * between the constructor and Destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

public struct AnimationHandle
{
    private AnimationClipPlayable playable;
    private Playable mixer;
    private int mixerPortIdx;
    private List<AnimationEventType> firedEvents;

    public Func<bool> isTransitionComplete;
    public Func<bool> isDone;

    public WaitUntil waitUntilTransitionComplete;
    public WaitUntil waitUntilDone;

    private bool setup;
    public bool Setup { get { return setup; } }

    public bool IsValid { get { return playable.IsValid() && mixer.IsValid(); } }

    public float GetClipTime() { return (float)playable.GetTime(); }
    public float GetClipLength() { return playable.GetAnimationClip().length; }
    /// <summary>
    /// Clip time over clip length, e.g. 0.5 s into a 2 s clip gives 0.25.
    /// </summary>
    public float NormalizedClipTime { get { return (float)playable.GetTime() / playable.GetAnimationClip().length; } }

    public AnimationHandle(AnimationClipPlayable playable, int mixerPortIdx)
    {
        this.playable = playable;
        this.mixerPortIdx = mixerPortIdx;
        // The mixer is taken as whatever playable is connected to the clip's output 0, so the clip
        // must already be wired into its mixer.
        this.mixer = playable.GetOutput(0);

        // A struct constructor must assign every field before calling instance members, so these
        // placeholders are set before the delegates below are created from IsDone and
        // IsTransitionComplete.
        isDone = null;
        isTransitionComplete = null;

        waitUntilTransitionComplete = Routine.WaitUntilNone;
        waitUntilDone = Routine.WaitUntilNone;

        setup = true;

        firedEvents = new List<AnimationEventType>();
        // These delegates bind to a boxed copy of the struct as it stands here. They read only
        // playable, mixer and mixerPortIdx, which are set nowhere else.
        isDone = new Func<bool>(IsDone);
        isTransitionComplete = new Func<bool>(IsTransitionComplete);

        waitUntilDone = new WaitUntil(isDone);
        waitUntilTransitionComplete = new WaitUntil(isTransitionComplete);
    }

    public void Destroy()
    {
        if (playable.IsValid())
        {
            playable.Destroy();
        }

        if (mixer.IsValid())
        {
            mixer.Destroy();
        }

        firedEvents.Clear();
        firedEvents = null;
        isTransitionComplete = null;
        isDone = null;
        waitUntilTransitionComplete = null;
        waitUntilDone = null;

        setup = false;
    }

    public bool IsDone()
    {
        return playable.IsValid() && playable.IsDone();
    }

    public bool IsTransitionComplete()
    {
        // Reads true only once this port's input weight is exactly 1, meaning the blend into this
        // clip has finished.
        return mixer.GetInputWeight(mixerPortIdx) == 1;
    }

    /// <summary>
    /// Counts matches in firing order and stops at the count-th one. For example, with [A, B, A]
    /// and count 2, it returns true at the second A. An empty list returns false for any count.
    /// </summary>
    public bool IsEventFired(AnimationEventType animationEvent, int count = 1)
    {
        int countFound = 0;
        for (int i = 0; i < firedEvents.Count; i++)
        {
            if (firedEvents[i] == animationEvent)
            {
                countFound++;
                if (countFound >= count)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool IsWaitingForEventOrEnd(AnimationEventType animationEvent, int count = 1)
    {
        // Stays true while the event hasn't reached count and the clip isn't done, so it suits a
        // WaitWhile-style loop that stops at whichever comes first.
        return !IsEventFired(animationEvent, count) && !IsDone();
    }

    public void ResetAnimationEvents()
    {
        firedEvents.Clear();
    }

    public void FireAnimationEvent(AnimationEventType animationEvent)
    {
        firedEvents.Add(animationEvent);
    }
}
