/*
 * A cutscene node that waits a set number of seconds of frame time; Skip does nothing.
 */
using System.Collections;
using UnityEngine;

public class WaitForSecondsNode : CutsceneNode
{
    public float seconds;

    protected override IEnumerator RunNode()
    {
        float t = 0;
        // Zero or negative seconds end the wait without yielding a frame.
        while(t < seconds)
        {
            t += Time.deltaTime;
            yield return null;
        }
    }

    public override void Skip()
    {
        
    }

    public override string LocalToString()
    {
        return string.Format("Wait for {0} seconds", seconds);
    }
}
