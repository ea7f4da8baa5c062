/*
 * A blocking, non-gameplay step that runs a one-second wait routine and completes on the first
 * evaluation after the routine stops. Skipping stops the routine if it is still going and switches
 * the camera to Game mode.
 */
using UnityEngine;
using System.Collections.Generic;

public class IntroCameraStep : MissionStep
{
    private Routine introCameraRoutine = new Routine(false);

    // ===---===---=== MissionStep Methods ===---===---=== //
    public override bool IsGameplay() => false;
    public override bool IsBlocking() => true;

    protected override void StartInternal()
    {
        introCameraRoutine.Start(IntroCameraRoutine());
    }

    protected override void EvaluateInternal()
    {
        if (!introCameraRoutine.IsRunning)
        {
            OnComplete();
        }
    }

    private System.Collections.IEnumerator IntroCameraRoutine()
    {
        // The routine only waits; it does no camera work.
        yield return new WaitForSeconds(1);
    }

    protected override void SkipInternal()
    {
        if (introCameraRoutine.IsRunning)
        {
            introCameraRoutine.Stop(true);
        }

        CamM.Inst.SetCamMode(CamM.CamMode.Game, true, true);
    }

    public override string ToString() => "OBSOLETE - We just use the Game Camera";
}
