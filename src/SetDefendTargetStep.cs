/*
 * Registers one or more actor types as defend targets in the mission fail conditions, after having
 * player one's actors bark about the objective; the step completes within the same start call.
 */
using System.Collections.Generic;
using UnityEngine;
using RoboRyanTron.SearchableEnum;

public class SetDefendTargetStep : MissionStep
{
    [SearchableEnum, SerializeField]
    private List<PoolableActorType> defendTargetTypes = new List<PoolableActorType>();

    public override bool IsBlocking()
    {
        return false;
    }

    protected override void StartInternal()
    {
        TeamData td;
		if (GM.Inst.TryGetTeamData(Team.Player_1, out td))
        {
            ObjectiveBarkType objBarkType = ObjectiveBarkType.Protect_Start;
			// Any None entry in the list switches the bark from a protect-start line to a
			// protect-success line; the loop stops at the first one found.
			foreach(PoolableActorType poolActor in defendTargetTypes)
			{
                if(poolActor == PoolableActorType.None)
				{
                    objBarkType = ObjectiveBarkType.Protect_Success;
                    break;
                }
            }
            BM.Inst.TryPlayBarkFromRandomActor(td.Actors, BarkType.Objective, (int)objBarkType);
            // Defend bark triggers are cleared only when player one's team data was found.
            BM.Inst.ClearDefendBarkTriggers();
        }

        SetDefendTarget();
        OnComplete();
    }

    protected override void SkipInternal()
    {
        
    }

    private void SetDefendTarget()
    {
		foreach(PoolableActorType poolActor in defendTargetTypes)
		{
            missionData.MissionFailConditions.SetDefendTarget(poolActor);
        }
	}

	public override string ToString()
    {
        var s = "";
		foreach(var type in defendTargetTypes)
		{
			s += type + ", ";
		}
		return "Defend " + s;
    }
}
