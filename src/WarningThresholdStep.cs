/*
 * On start, sets the warning-layer threshold on GM.Inst.SM and refreshes the warning layer, then
 * completes on the first evaluation; the step is neither gameplay nor blocking.
 */
using NaughtyAttributes;
using UnityEngine;

public class WarningThresholdStep : MissionStep
{
    [Range(0f, 1f), Tooltip("When the last unit has less than this (0 = no health, 1 = max health), warning music will kick in")]
    public float newThresholdPercentage;

    public override bool IsGameplay()
    {
        return false;
    }

    public override bool IsBlocking()
    {
        return false;
    }

    protected override void StartInternal()
    {
        GM.Inst.SM.warningLayerThreshold = newThresholdPercentage;
        GM.Inst.SM.UpdateWarningLayer();
    }

    protected override void EvaluateInternal()
    {
        OnComplete();
    }

    protected override void SkipInternal()
    {
    }

    public override string ToString()
    {
        return $"Set the WarningLayer threshold to {newThresholdPercentage} % mid-mission";
    }
}
