using UnityEngine;

/// <summary>
/// A one-shot flag: reading IsTriggered consumes it.
/// </summary>
public class Trigger
{
    private bool isTriggered;

    /// <summary>
    /// should rarely (if ever) be used -- does not consume and therefore leaves the trigger tripped.
    /// </summary>
    public bool IsTriggeredNoneConsume => isTriggered;

    /// <summary>
    /// check the state of the system trigger and consuming it if tripped.
    /// </summary>
    public bool IsTriggered
    {
        get
        {
            bool triggerState = isTriggered;
            // Resets the flag on read, so only the first reader after Trip sees true.
            isTriggered = false;
            return triggerState;
        }
    }

    public void Trip()
    {
        isTriggered = true;
    }

    public void Clear()
    {
        isTriggered = false;
    }
}
