/*
 * Builds an attack that damages the first actor at the target coord and then forces that actor to
 * run. The destination is picked at random among the reachable coords that cost it exactly 2 AP.
 * The steps are chained: attack, then damage, then the move path. The forced move is added only
 * after the damage step is in. The three fields are scratch buffers that each call clears and
 * refills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ActionGenerator;

public class AbSonicShock : AbAttack
{
	private List<Vector3Int> targetMoveRange = new List<Vector3Int>();
	private List<Vector3Int> path = new List<Vector3Int>();
	private Dictionary<Vector3Int, CoordTargetInfo> actionRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
	{
		// Deal 1 damage
		// Force the target to move somewhere two AP away if possbile.
		ActionData action = ActionData.Create(Owner, sourceCoord, targetCoord);

		ActionStep attackStep;
		if(AddInitialAttackStep(action, out attackStep) == StepAddResult.SuccessfulAdd)
		{
			List<Actor> actorsAtTarget = GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoord);
			// Only the first actor listed at the coord is affected. Any others there are ignored.
			Actor targetActor = actorsAtTarget.Count > 0 ? actorsAtTarget[0] : null;

			if (targetActor != null && targetActor.IsTargetable(State.Calc))
			{
				// Add damage step
				ActionStep damageStep = CalculateDamageStep(targetActor);
				if (action.TryAddNextStep(attackStep, damageStep) == StepAddResult.SuccessfulAdd)
				{
					if (targetActor.TryGetAttribute(out AtMoveRange targetRange, State.Active))
					{
						actionRange.Clear();
						// Nodes are gathered from the target's calculated coord out to the
						// distance its move-range attribute allows for 2 AP.
						actionRange = GM.Inst.Grid.GetNodesInRange(
							targetActor.CalcState.coord,
							actionRange,
							targetRange.GetRangeForAp(2),
							float.MaxValue,
							State.Calc,
							OccupySpace.Ground,
							V3IStep.Run
							);

						// gather locations that would result in target spending only 2 AP
						targetMoveRange.Clear();
						foreach (KeyValuePair<Vector3Int, CoordTargetInfo> indexedRange in actionRange)
						{
							// The range contains cheaper coords as well. Keeping only the weights
							// that convert to exactly 2 AP means a node one tile away that costs 1
							// AP is left out.
							if (targetRange.GetApCostOfRange(indexedRange.Value.weight) == 2)
							{
								targetMoveRange.Add(indexedRange.Key);
							}
						}

						if (targetMoveRange.Count > 0)
						{
							// Pick a random spot
							int selectRange = UnityEngine.Random.Range(0, targetMoveRange.Count);
							Vector3Int pickedPath = targetMoveRange[selectRange];

							// Force them to run there
							path.Clear();
							if (GM.Inst.Grid.CalculatePath(
									targetActor.CalcState.coord,
									pickedPath,
									path,
									int.MaxValue,
									float.MaxValue,
									OccupySpace.Ground,
									State.Active,
									V3IStep.VoluntaryMovement,
									null,
									targetActor))
							{
								ActionStep lastStep = null;
								// The move chains after the damage step as Run steps for the
								// target, marked as a victim.
								if (ActionGenerator.TryAddMovePathToAction(
									targetActor,
									path,
									action,
									damageStep,
									ref lastStep,
									null,
									null,
									V3IStep.Run,
									AAnim.Move,
									this,
									TargetType.Victim
									) != StepAddResult.StoppedPreAdd)
								{
									// When the path was at least partly added, the last move step
									// is marked to skip its visual step.
									lastStep.visualStep = VisualStep.IgnoreVisualStep;
								}
							}
						}
						else
						{
							Util.ConditionalDebugLog(string.Format(
								"TargetMoveRange is empty! {0} cant run anywhere for 2AP",
								targetActor), null);
						}
					}
				}
			}
		}

		return action;
	}
}
