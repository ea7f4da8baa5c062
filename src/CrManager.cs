/*
 * Drives an endless credits run. Runway segments scroll along −z, are removed once their end
 * reaches z = 0, and are replaced with random unused ones so the laid-out run stays at least
 * MINIMUM_RUNWAY_LENGTH long. OnCreditsStart must be called first: it hides every segment,
 * collects the active actors of six fixed types and starts the first actor cycle. Update does
 * nothing until it sets initialized. After that, any pressed input swaps to the next actor, which
 * runs in from behind at a random x while the previous actor slides back.
 */
using Syvebex.Common;
using NaughtyAttributes;
using RTLTMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class CrManager : MonoBehaviour
{
    /// <summary>
    /// Total segment length Update keeps laid out. For example, with segments of 40, 40 and 30 it
    /// keeps adding until the sum reaches 110, the first total not below 100.
    /// </summary>
    private float MINIMUM_RUNWAY_LENGTH = 100f;

    public Camera cameraAnchor;
    [SerializeField]
    private float scrollSpeed = 1f;
    [SerializeField]
    private float xSpeed = 1f;
    [SerializeField]
    private Vector2 runwayWidth;
    [SerializeField]
    private Transform avatarAnchor;
    [SerializeField]
    private List<Actor> actors = new List<Actor>(6);
    [SerializeField]
    private CrSegment[] segments;

    /// <summary>
    /// segmentBag holds inactive segments not yet drawn in the current round. activeSegments is the
    /// laid-out run in placement order, and each new entry is attached to the end of the previous
    /// one.
    /// </summary>
    private List<CrSegment> segmentBag = new List<CrSegment>(8);
    private List<CrSegment> activeSegments = new List<CrSegment>(8);
    private Actor ActiveActor => actors[activeActorsIdx];
    private int activeActorsIdx;
    /// <summary>
    /// Recomputed on every read by summing the active lengths, so it drops as soon as a segment is
    /// removed.
    /// </summary>
    private float RunLength
    {
        get
        {
            float s = 0f;
            foreach (CrSegment segment in activeSegments)
            {
                s += segment.Length;
            }
            return s;
        }
    }

    private Routine cycleActorsRoutine = new Routine(false);
    private Vector3 targetActorPosWS;
    private bool initialized;

    public void OnCreditsStart()
    {
        // The anchor camera must start inactive; if it does not, the error is logged and
        // Debug.Break pauses the editor.
        if(cameraAnchor.gameObject.activeSelf)
        {
            Debug.LogError($"Camera Anchor is active on awake, this could break in game");
            Debug.Break();
        }

        foreach (var segment in segments)
        {
            segment.OnCrAwake();
        }

        if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.Bumblebee, State.Active, out Actor actor))
        {
            actors.Add(actor);
        }
        if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.Windblade, State.Active, out actor))
        {
            actors.Add(actor);
        }
        if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.OptimusPrime, State.Active, out actor))
        {
            actors.Add(actor);
        }
        if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.Arcee, State.Active, out actor))
        {
            actors.Add(actor);
        }
        if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.Grimlock, State.Active, out actor))
        {
            actors.Add(actor);
        }
        if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.Wheeljack, State.Active, out actor))
        {
            actors.Add(actor);
        }

        // Each found actor is set to identity rotation, and its avatar rotation is reset too.
        foreach (var model in actors)
        {
            model.transform.rotation = Quaternion.identity;
            ((TransformerAvatar)model.Avatar).ResetRotation();
        }

        if (actors.Count == 0)
        {
            Debug.LogError("No Actors could be found for Credits");
        }
        else
        {
            // Starting at the last index makes the first cycle wrap to index 0, so the first actor
            // found runs in first and the last one is the actor slid back.
            activeActorsIdx = actors.Count - 1;
            cycleActorsRoutine.Start(CycleActorsRoutine());
        }
        initialized = true;
    }

    private void Update()
    {
        if (!initialized)
        {
            return;
        }

        // Move Segments
        Vector3 directionThisFrame = new Vector3(0, 0, -1f) * scrollSpeed * Time.deltaTime;

        // Segments move along −z at scrollSpeed units per second; at speed 1 and 60 fps that is
        // 1/60 unit per frame.
        foreach (var segment in activeSegments)
        {
            segment.transform.position += directionThisFrame;
        }

        // Remove Segments Behind Screen & Reset
        for (int i = activeSegments.Count - 1; i >= 0; i--)
        {
            // The loop runs backward so that RemoveAt does not shift entries still to be checked.
            if (activeSegments[i].EndPosWS.z <= 0f)
            {
                activeSegments[i].SetActive(false);
                activeSegments.RemoveAt(i);
            }
        }

        // Check for Run Length increase
        bool failedOnce = false;
        // failedOnce allows one bag refill per frame. If a second refill is needed in the same
        // frame, or a refill finds nothing, the loop logs and breaks instead of spinning.
        while (RunLength < MINIMUM_RUNWAY_LENGTH)
        {
            if (segmentBag.Count == 0)
            {
                foreach (var segment in segments)
                {
                    if (!segment.IsActive)
                    {
                        segmentBag.Add(segment);
                    }
                }
                if (failedOnce || segmentBag.Count == 0) // if you're already tried to get more, then there probably just aren't enough not active
                {
                    Debug.LogError($"Ran out of free segments, run way is too short");
                    break;
                }
                failedOnce = true;
            }

            int nextSegment = UnityEngine.Random.Range(0, segmentBag.Count);
            // The drawn segment is attached to the end of the last active one, or placed with its
            // start at the origin when none is active.
            segmentBag[nextSegment].SetActive(true, activeSegments.Count > 0 ? activeSegments.Last() : null);
            activeSegments.Add(segmentBag[nextSegment]);
            // remove from bag and continue
            segmentBag.RemoveAt(nextSegment);
        }

        if(actors.Count > 0)
        {
            UpdateActors();
        }
    }

    private void UpdateActors()
    {
        TransformerAvatar activeAvatar = (TransformerAvatar)ActiveActor.Avatar;
        // Input is ignored while a cycle runs or while the avatar is missing or mid-transform, so
        // one press cannot start a second cycle on top of the first.
        if (cycleActorsRoutine.IsRunning 
            || activeAvatar == null 
            || activeAvatar.IsAnimatingTransform)
        {
            return;
        }

        if(IM.Inst.IsAnyInput(InputState.Down))
        {
            cycleActorsRoutine.Start(CycleActorsRoutine());
        }
    }

    private IEnumerator CycleActorsRoutine()
    {
        Actor lastActor = ActiveActor;

        // Advances with wrap-around; with 3 actors, index 2 goes to 0.
        activeActorsIdx++;
        if (activeActorsIdx >= actors.Count)
        {
            activeActorsIdx = 0;
        }

        // With a single actor the outgoing and incoming actor are the same one, so it slides back
        // and then runs in again.
        Actor newActor = ActiveActor;
        // Animate last Off
        Vector3 backDir = new Vector3(0f, 0f, -3f);
        // The outgoing actor eases 3 units backward along z over 1 second.
        Vector3 startPos = lastActor.transform.position;
        Vector3 endPos = lastActor.transform.position + backDir;
        float t = 0f;
        float animTime = 1f;
        while (t < animTime)
        {
            t += Time.deltaTime;
            lastActor.transform.position = Vector3.Lerp(startPos, endPos, MathfX.EaseInCurve(t / animTime));
            yield return null;
        }

        // Swap Forms
        TransformerAvatar newAvatar = (TransformerAvatar)newActor.Avatar;
        newAvatar.SetForm(TransformerAvatar.Form.Bot);
        yield return null;
        if (!newAvatar.TrySetIdle(AnimClip.Navigation_Run_Loop))
        {
            Util.ConditionalDebugLog($"Failed to set idle on Active Avatar");
        }

        targetActorPosWS = avatarAnchor.position;
        // Only x is randomised, between runwayWidth.x and runwayWidth.y; y and z come from
        // avatarAnchor.
        targetActorPosWS.x = UnityEngine.Random.Range(runwayWidth.x, runwayWidth.y);

        // The incoming actor starts 3 units behind its target and eases in over 2 seconds.
        startPos = targetActorPosWS + backDir;
        endPos = targetActorPosWS;
        t = 0f;
        animTime = 2f;
        while (t < animTime)
        {
            t += Time.deltaTime;
            newActor.transform.position = Vector3.Lerp(startPos, endPos, MathfX.EaseOutCurve(t / animTime));
            yield return null;
        }
    }
}
