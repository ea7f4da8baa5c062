/*
 * Plays a set of FMOD sound events, each at its own delay after the node starts, and then waits
 * until none of them is still playing. Each started instance goes into events, which Skip and
 * StopInternal use to stop and release it. Sounds flagged for caching are also registered with the
 * sound manager under their cacheKey, where SFXParameterNode later finds them.
 */
using System.Collections;
using System.Collections.Generic;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

/// <summary>
///     A node that is used to play a sound
/// </summary>
public class PlaySoundNode : CutsceneNode
{
    [SerializeField] private SoundData[] soundsToPlay;

    // all events triggered by this node.
    // the cutscene player will not finish until all are finished
    // in case of a skip, it stops all active ones
    private List<FMOD.Studio.EventInstance> events;

    public override void OnLevelStart()
    {
        base.OnLevelStart();

        // Must run before RunNode, which adds to this list without a null check; the capacity
        // matches the number of configured sounds.
        events = new List<FMOD.Studio.EventInstance>(soundsToPlay.Length);
    }


    /// <summary>
    ///     Node is played
    /// </summary>
    protected override IEnumerator RunNode()
    {
        var elapsed = 0f;
        var played = 0;

        // Each frame covers the time window from elapsed up to next, and a sound fires in the
        // frame whose window reaches its delay. For example, with a deltaTime of 0.2, delays of 0
        // and 0.5 fire in the first and third frames. Negative delays are treated as their
        // absolute value.
        while (played < soundsToPlay.Length)
        {
            var next = elapsed + Time.deltaTime;

            for (var i = 0; i < soundsToPlay.Length; i++)
            {
                var delay = Mathf.Abs(soundsToPlay[i].delay);
                if (elapsed <= delay && next > delay)
                {
                    var sound = soundsToPlay[i];
                    var success = false;
                    FMOD.Studio.EventInstance inst = default;

                    if (sound.attachToCamera)
                    {
                        if (sound.sound.TryPlay(out inst, float.NegativeInfinity, CamM.Inst.GetCamTransform().gameObject)
                        )
                        {
                            events.Add(inst);
                            success = true;
                        }
                    }
                    else if (sound.sound.TryPlay(out inst))
                    {
                        events.Add(inst);
                        success = true;
                    }

                    // Only a sound that actually started is cached, so a failed play never
                    // registers a default instance.
                    if (success && sound.cache)
                        if (!GM.Inst.SM.TryAddCachedSound(sound.cacheKey, inst))
                            Debug.LogError("Failed to add cached sound: " + sound.sound.eventPath);

                    // Counts the sound even when it failed to start, so a failed play cannot keep
                    // the loop running forever.
                    played++;
                }
            }

            elapsed = next;
            yield return null;
        }

        bool anyPlaying;

        // Only instances that are valid and report PLAYING keep the node waiting; a failed state
        // query counts as finished.
        do
        {
            anyPlaying = false;
            for (var i = 0; i < events.Count; i++)
            {
                var evt = events[i];

                if (evt.isValid() && evt.getPlaybackState(out var state) == FMOD.RESULT.OK &&
                    state == FMOD.Studio.PLAYBACK_STATE.PLAYING)
                {
                    anyPlaying = true;
                    break;
                }
            }

            if (anyPlaying)
                yield return null;
        } while (anyPlaying);
    }

    public override void Skip()
    {
        StopAllEvents();
    }

    protected override void StopInternal()
    {
        StopAllEvents();
    }

    private void StopAllEvents()
    {
        if (events == null)
            return;

        // Stops each valid instance at once and releases it.
        foreach (var evt in events)
            if (evt.isValid())
            {
                evt.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                evt.release();
            }
    }

    public override string LocalToString()
    {
        var header = "Plays: ";
        var sounds = "";
        foreach (var data in soundsToPlay)
            if (!string.IsNullOrEmpty(data.sound.eventPath))
            {
                // Keeps the last segment of the event path, split on either slash.
                var split = data.sound.eventPath.Split('/', '\\');

                if (split.Length > 0)
                {
                    var name = split[split.Length - 1];
                    sounds += name + ", ";
                }
            }

        if (string.IsNullOrEmpty(sounds)) sounds = "NONE";

        return header + sounds;
    }

    [System.Serializable]
    public struct SoundData
    {
        public FMODSoundAsset sound;
        public float delay;

        public bool attachToCamera;

        [Tooltip("Make this sound accessible to SFXParameterNodes?")]
        public bool cache;

        [Tooltip("Unique key that SFXParameterNodes will use to find this sound")]
        public string cacheKey;
    }
}
