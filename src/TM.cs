/*
 * Keeps one time-scale request per owner and applies the first active request, in enum order, to
 * Time.timeScale, falling back to 1 when none is active. Registered listeners hear each change of
 * value.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class TM : MonoBehaviour
{
    public static TM Inst { get; private set; }
    /// <summary>
    /// Declaration order is priority order: Debug outranks ControllerDisconnect, and so on. MAX is
    /// only the count.
    /// </summary>
    public enum TimeScaleOwner
    {
        Debug = 0,
        ControllerDisconnect,
        Player,
        Camera,
        Default,
        MAX
    }

    public class TimeScale
    {
        public TimeScaleOwner owner;
        public float scale;
        public bool isModifying;
    }
    private List<TimeScale> timeScales;
    private Action<float> timeScaleChanged;

    public void OnLMAwake()
    {
        Inst = this;
    
        // Filled in enum order, so each entry's index equals its owner's value.
        timeScales = new List<TimeScale>((int)TimeScaleOwner.MAX);
        for (int i = 0; i < (int)TimeScaleOwner.MAX; i++)
        {
            timeScales.Add(new TimeScale
            {
                owner = (TimeScaleOwner)i,
                scale = 1.0f,
                isModifying = false
            }) ;
        }
        SetTimeScale(1.0f, TimeScaleOwner.Default);
        RefreshTimeScale();
    }

    public void RegisterForTimeScaleChanged(Action<float> callback)
    {
        // Removing before adding means a callback registered twice is still invoked only once.
        timeScaleChanged -= callback;
        timeScaleChanged += callback;
    }

    public void SetTimeScale(float scale, TimeScaleOwner owner = TimeScaleOwner.Default)
    {
        foreach(TimeScale timeScaleData in timeScales)
        {
            if (timeScaleData.owner == owner)
            {
                // A scale of exactly 1 counts as no request, so that owner no longer overrides
                // lower-priority owners.
                timeScaleData.isModifying = scale != 1.0f;
                timeScaleData.scale = scale;
                break;
            }
        }
        RefreshTimeScale();
    }

    /// <summary>
    /// The first active entry wins, e.g. Player at 0.5 and Camera at 2 gives 0.5. Listeners are
    /// called before Time.timeScale is assigned.
    /// </summary>
    private void RefreshTimeScale()
    {
        foreach (TimeScale timeScaleValue in timeScales)
        {
            if (timeScaleValue.isModifying)
            {
                if(Time.timeScale != timeScaleValue.scale)
                {
                    timeScaleChanged?.Invoke(timeScaleValue.scale);
                }
                Time.timeScale = timeScaleValue.scale;
                return;
            }
        }

        if (Time.timeScale != 1.0f)
        {
            timeScaleChanged?.Invoke(1.0f);
        }
        Time.timeScale = 1.0f;
    }
}
