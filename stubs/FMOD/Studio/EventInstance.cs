// Stand-in for FMOD Studio: an event instance. Silent; it keeps its values, and once started it
// plays for FMODUnity.RuntimeManager.EventLengthSeconds of real time (paused time not counted),
// then reports STOPPED.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMOD.Studio
{
    /// <summary>
    /// Every method call in this struct looks up the shared states table with the same handle, so
    /// copies of one EventInstance share a single State.
    /// </summary>
    public struct EventInstance
    {
        private sealed class State
        {
            public Guid id;
            public bool started;
            public bool stopped;
            public bool paused;
            public float startTime;
            public float pausedAt;
            public float volume = 1f;
            public float pitch = 1f;
            public ATTRIBUTES_3D attributes;
            public readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        }

        private static readonly Dictionary<int, State> states = new Dictionary<int, State>();
        private static int nextHandle;

        private int handle;

        internal static EventInstance Create(Guid id)
        {
            EventInstance instance = new EventInstance();
            instance.handle = ++nextHandle;
            states[instance.handle] = new State { id = id };
            return instance;
        }

        private State Get()
        {
            states.TryGetValue(handle, out State state);
            return state;
        }

        public bool isValid()
        {
            return Get() != null;
        }

        public RESULT start()
        {
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.started = true;
            state.stopped = false;
            state.startTime = Time.realtimeSinceStartup;
            state.pausedAt = state.startTime;
            return RESULT.OK;
        }

        /// <summary>
        /// The mode is ignored and the stop takes effect at once, while in FMOD Studio ALLOWFADEOUT
        /// lets the event fade out before it stops.
        /// </summary>
        public RESULT stop(STOP_MODE mode)
        {
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.stopped = true;
            return RESULT.OK;
        }

        /// <summary>
        /// Removes the state at once, so isValid turns false immediately, while FMOD Studio only
        /// marks the instance and destroys it once it has stopped.
        /// </summary>
        public RESULT release()
        {
            return states.Remove(handle) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE playbackState)
        {
            playbackState = PLAYBACK_STATE.STOPPED;
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (state.started && !state.stopped)
            {
                float now = state.paused ? state.pausedAt : Time.realtimeSinceStartup;
                if (now - state.startTime < FMODUnity.RuntimeManager.EventLengthSeconds)
                {
                    playbackState = PLAYBACK_STATE.PLAYING;
                }
                else
                {
                    state.stopped = true;
                }
            }
            return RESULT.OK;
        }

        public RESULT setPaused(bool paused)
        {
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (paused && !state.paused)
            {
                state.pausedAt = Time.realtimeSinceStartup;
            }
            else if (!paused && state.paused)
            {
                state.startTime += Time.realtimeSinceStartup - state.pausedAt;
            }
            state.paused = paused;
            return RESULT.OK;
        }

        public RESULT getPaused(out bool paused)
        {
            State state = Get();
            paused = state != null && state.paused;
            return state == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.parameters[name] = value;
            return RESULT.OK;
        }

        /// <summary>
        /// An unknown name gives OK and 0 here, while FMOD Studio gives ERR_EVENT_NOTFOUND.
        /// </summary>
        public RESULT getParameterByName(string name, out float value)
        {
            value = 0f;
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.parameters.TryGetValue(name, out value);
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            State state = Get();
            volume = state != null ? state.volume : 0f;
            return state == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT setPitch(float pitch)
        {
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.pitch = pitch;
            return RESULT.OK;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.attributes = attributes;
            return RESULT.OK;
        }

        public RESULT getDescription(out EventDescription description)
        {
            description = new EventDescription();
            State state = Get();
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            description.id = state.id;
            return RESULT.OK;
        }
    }
}
