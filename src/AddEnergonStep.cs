/*
 * Grants a configured Energon amount when the mission step starts, by injecting a ModifyEP action
 * aimed at the first active actor of the chosen team. It then completes immediately; it never
 * blocks or counts as gameplay, and skipping does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AddEnergonStep : MissionStep
{
	[SerializeField]
	private Team team;
	[SerializeField, Range(0, 100)]
	private int energonToAdd;

	private List<Actor> teamActors = new List<Actor>();

	public override bool IsGameplay() => false;
	public override bool IsBlocking() => false;

	protected override void StartInternal()
	{
		ApplyEnergon();
		OnComplete();
	}

	protected override void SkipInternal() {}

	private void ApplyEnergon()
	{
		GM.Inst.Grid.GetActorsInTeam(State.Active, team, ref teamActors);

		// Only teamActors[0] is the action's target; an empty team logs an error, adds nothing,
		// and the step still completes.
		if (teamActors.Count > 0)
		{
			ActionData actionData = ActionData.Create(null, Vector3Int.zero, Vector3Int.zero);
			ActionStep actionStep = ActionStep.CreateInt(teamActors[0], IntStep.ModifyEP, energonToAdd);
			actionData.TryAddNextStep(null, actionStep);
			GM.Inst.InjectAction(actionData);
		}
		else { Debug.LogError($"Cannot add EP to Team with no actors"); }
	}

	public override string ToString()
	{
		return $"{team} gains {energonToAdd} Energon";
	}
}
