/*
 * Completes at the start or the end of teamToWaitFor's turn, as chosen by waitForTurnStart. On
 * start, if Computer_1's team data exists, it shows a clear-area sub-objective whose count and max
 * equal that team's actor count.
 */
using UnityEngine;

public class WaitForTeamTurnStep : MissionStep
{
    [SerializeField] 
    private DisplayString stepDescription = new DisplayString(2582);

    [SerializeField, Tooltip("True for turn start, false for turn end")] 
    private bool waitForTurnStart;
    [SerializeField]
    private Team teamToWaitFor;

    public override bool IsBlocking()
    {
        return false;
    }

    protected override void SkipInternal()
    {
    }

    protected override void OnLevelStartInternal()
    {
        subObjective.subObjective = SubObjective.ClearArea;
    }

    protected override void StartInternal()
    {
        if (GM.Inst.TryGetTeamData(Team.Computer_1, out var teamData))
        {
            // count and max start equal, so the sub-objective begins full.
            subObjective.max = subObjective.count = teamData.Actors.Count;
            UIM.Inst.UIMissionPanel.SetMissionDescription(stepDescription.LocalisationKey);
            UIM.Inst.UIMissionPanel.SetNewSubObjective(subObjective);

        }
    }

    public override void OnTurnEnd(Team team)
    {
        // Depending on the flag, only one of OnTurnEnd and OnTurnStart can complete the step.
        if (!waitForTurnStart)
        {
            if(teamToWaitFor == team)
            {
                OnComplete();
            }
            
        }
    }

    public override void OnTurnStart(Team team)
    {
        if (waitForTurnStart)
        {
            if(teamToWaitFor == team)
            {
                OnComplete();
            }
            
        }
    }

    public override string ToString()
    {
        return $"Wait for {teamToWaitFor} turn";
    }
}
