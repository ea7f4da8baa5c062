using System.Collections;
using UnityEngine;


/// <summary>
/// A node that is used to stop playing an animation
/// </summary>
public class StopAnimationNode : CutsceneNode
{

    /// <summary>
    /// Not read by this node; RunNode ends at once and Skip does nothing.
    /// </summary>
    public CutscenePosition position;

    protected override IEnumerator RunNode()
    {
        yield break;
    }

    public override void Skip()
    {
    }
}
