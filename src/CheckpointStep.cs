/*
 * Saves a checkpoint whenever this step is evaluated or skipped. It writes the difficulty and this
 * step's position in the mission, plus Player_1 actor HP and team EP unless skipping to a
 * checkpoint, then saves and completes.
 */
using UnityEngine;

public class CheckpointStep : MissionStep
{
    private int thisStepIdx = -1;

    protected override void OnLevelStartInternal()
    {
        // IndexOf gives -1 if this step is not in the list, and that value would then be saved.
        thisStepIdx = missionData.AllMissionSteps.IndexOf(this);
    }

    public override bool IsBlocking()
    {
        return false;
    }

    protected override void SkipInternal()
    {
        SetCheckpoint();
    }

    protected override void EvaluateInternal()
    {
        SetCheckpoint();
    }

    private void SetCheckpoint()
    {
        SaveDataGame saveData = SLM.Inst.GetMainGameSaveData();
        // With no save data, nothing is written, but the step still completes.
        if (saveData != null)
        {
            saveData.SetCheckpointDifficulty(GM.Inst.currentDifficulty);
            saveData.SetCheckpointIndex(thisStepIdx);

            // While skipping to a checkpoint, the HP and EP saved earlier are kept. HP is keyed by
            // PoolableActorType, so actors of the same type overwrite one another.
            if (!GM.Inst.IsSkippingToCheckpoint
                && GM.Inst.TryGetTeamData(Team.Player_1, out TeamData playerOneData))
            {
                // Copy the HP of all actors into the save data
                foreach (Actor actor in playerOneData.Actors)
                {
                    if (actor.TryGetAttribute(out AtHP atHP, State.Active))
                    {
                        saveData.SetCheckpointedActorHP(actor.PoolableActorType, atHP.HP);
                    }
                }

                if (playerOneData.TryGetEp(out int ep, State.Active))
                {
                    saveData.SetCheckpointEP(ep);
                }
            }

            SLM.Inst.Save(SLM.SaveFiles.Game);
        }

        OnComplete();
    }

    public override string ToString()
    {
        return "Checkpoint!";
    }
}
