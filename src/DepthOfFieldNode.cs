/*
 * Turns the camera depth of field on or off as a cutscene step. Running then holds the node for
 * blockingTime, while skipping applies the same setting without waiting. Both do nothing when
 * there is no GM instance.
 */
using System.Collections;
using UnityEngine;
public class DepthOfFieldNode : CutsceneNode
{
    [SerializeField]
    private float blockingTime;
    [SerializeField]
    private bool depthOfFieldEnable;

    public override void Skip()
    {
        if (GM.Inst == null)
        {
            return;
        }

        CamM.Inst.SetDepthOfField(depthOfFieldEnable);
    }

    protected override System.Collections.IEnumerator RunNode()
    {
        if (GM.Inst == null)
        {
            yield break;
        }

        CamM.Inst.SetDepthOfField(depthOfFieldEnable);

        yield return NodeRoutine.WaitForSeconds(blockingTime);
    }

    public override string LocalToString()
    {
        return string.Format("Depth of Field " + (depthOfFieldEnable ? "enabled" : "disabled"));
    }
}
