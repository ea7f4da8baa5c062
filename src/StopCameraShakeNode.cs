/*
 * Does nothing when run or skipped and only supplies a descriptive label.
 */
using System.Collections;

public class StopCameraShakeNode : CutsceneNode
{
    protected override IEnumerator RunNode()
    {
        yield break;
    }

    public override void Skip()
    {
    }

    public override string LocalToString()
    {
        return "Camera shake STOP";
    }
}
