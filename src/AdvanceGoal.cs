using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class AdvanceGoal : Goal
{
	[Tooltip("Range to identify possible enemies")] [SerializeField]
	private int threatRange = 10;

	private List<Actor> opposingActors = new List<Actor>();
	private List<Actor> nearbyCover = new List<Actor>();

	private Dictionary<Vector3Int, CoordTargetInfo> threatRangeNodes =
		new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	[SerializeField, Range(1, 3)] [Tooltip("The max ap that can be used to move for general advance")]
	private int maxMoveAP = 3;

	private Dictionary<Vector3Int, CoordTargetInfo> areaFromPlayer = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
	private List<Vector3Int> advancePath = new List<Vector3Int>();
	private Dictionary<Vector3Int, CoordTargetInfo> moveRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	private Dictionary<Vector3Int, CoordTargetInfo> coordsByFlag = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	private Func<Actor, bool> opposingTeamFilter;

	protected override void OnLevelStartInternal(AIBehaviour behaviour)
	{
		base.OnLevelStartInternal(behaviour);
		// Built at level start so it captures this behaviour's opposing team; used to fill
		// opposingActors each turn.
		opposingTeamFilter = (actor) => actor.IsAlive(State.Active) && Util.Is<Team>(actor.Team, behaviour.GameState.opposingTeam);
	}

	public override bool IsValid(AIBehaviour behaviour)
	{
		// should never ever advance / seek cover when cant move e.g. goliath
		if (!behaviour.Owner.CanMove)
		{
			return false;
		}

		bool valid = false;
		// The goal is valid when any action's check passes; all checks still run.
		foreach (var action in actions)
		{
			if (action.validFunc != null && action.validFunc(behaviour.Owner, behaviour.GameState))
			{
				valid = true;
			}
		}

		return valid;
	}

	public override bool SetStartState(AIBehaviour behaviour)
	{
		// Rebuilds the per-turn snapshot: threat area, opposing actors in it, and cover within
		// move range. The Can* checks read these lists, so this must run before them.
		goalAchieved = false;
		threatRangeNodes.Clear();
		threatRangeNodes = GM.Inst.Grid.GetNodesInRange(behaviour.Owner.CalcState.coord, threatRangeNodes, threatRange,
			float.MaxValue, State.Calc);
		GM.Inst.Grid.GetActorsInRange(threatRangeNodes, State.Calc, opposingActors, opposingTeamFilter);
		advancePath.Clear();

		//If there's a marked target, and the target is in our threat range, then set that as the only opposing actor (primary target).
		if(behaviour.GameState.markedTarget != null)
		{
			// A marked target narrows the list to that actor alone; if it is outside threat range
			// the list is emptied, which disables cover advance and enables general advance.
			if(opposingActors.Contains(behaviour.GameState.markedTarget))
			{
				opposingActors.Clear();
				opposingActors.Add(behaviour.GameState.markedTarget);
			}
			else
			{
				//Otherwise we can clear the list of opposing actors since our primary target is elsewhere let's not distract and go after them :O
				opposingActors.Clear();
			}
		}

		if (behaviour.Owner.TryGetAttribute<AtMoveRange>(out var moveRangeAtt, State.Calc) && behaviour.Owner.TryGetAttribute<AtAP>(out var apAtt, State.Calc))
		{
			int maxMoveRange = moveRangeAtt.GetRangeForAp(apAtt.ap);
			moveRange.Clear();
			//Change: is wiser to send the range + 1, sending exact ammount doesn't compensate for the one coord lost in the grid.
			moveRange = GM.Inst.Grid.GetNodesInRange(behaviour.Owner.CalcState.coord, moveRange, maxMoveRange + 1, float.MaxValue, State.Calc, default(OccupySpace), V3IStep.VoluntaryMovement, RangeMode.Free, 1, behaviour.Owner, false);
			GM.Inst.Grid.GetActorsInRange(moveRange, State.Calc, nearbyCover, Grid.coverFilter);
		}
		else
		{
			// Without AP or move range there is no cover to consider, so the list is emptied
			// rather than left from an earlier turn.
			nearbyCover.Clear();
		}

		return true;
	}

	public static void TrimPathForActor(List<Vector3Int> path, Actor pathActor, int maxAP)
	{
		if (pathActor.TryGetAttribute<AtAP>(out var apAtt, State.Active) && pathActor.TryGetAttribute<AtMoveRange>(out var moveRangeAtt, State.Active))
		{
			// cap it at 3 to avoid 20 ap eatbot silliness, also don't use the full ap count so that we leave some ap for building or attacking
			var ap = Mathf.Min(maxAP, apAtt.ap);
			var range = moveRangeAtt.GetRangeForAp(ap);

			// A path of N coords takes N-1 steps, so it fits when Count - 1 <= range; e.g. 5
			// coords with range 4 fits. The end coord must also not be blocked, so a reachable but
			// occupied last tile still trims.
			bool trim = path.Count - 1 <= range;
			if (trim)
			{
				trim &= !GM.Inst.Grid.IsCoordBlocking(path.Last(), OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement, null, pathActor);
			}
			
			// Drops coords from the end until the path both fits the range and ends on a free
			// ground coord. A path can empty out entirely, and callers treat an empty path as no
			// move.
			while (!trim)
			{
				path.RemoveAt(path.Count - 1);
				if (path.Count == 0)
				{
					Debug.LogError("Trimmed entire path why?! (speak to Sam if blocking)", pathActor);
					return;
				}

				trim = path.Count - 1 <= range;
				if (trim)
				{
					trim &= !GM.Inst.Grid.IsCoordBlocking(path.Last(), OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement, null, pathActor);
				}
			}
		}
	}

	public static ActionData GenerateTrimmedPathMoveAction(Vector3Int start, Vector3Int end, int maxPathAP, List<Vector3Int> path, OccupySpace moveSpace, Actor ignoreActor, Actor pathActor)
	{
		path.Clear();
		if (!GM.Inst.Grid.CalculatePath(start, end, path, int.MaxValue, float.MaxValue, moveSpace, State.Active, V3IStep.VoluntaryMovement, ignoreActor, pathActor))
		{
			return null;
		}

		// The path is trimmed in place, so after this call it holds only the part the actor can
		// walk this turn.
		TrimPathForActor(path, pathActor, maxPathAP);
		if (path.Count > 0)
		{
			return ActionGenerator.GetMovementAction(pathActor, path, true);
		}

		// flying actors fall back to a ground path when the air path was trimmed away
		if (moveSpace == OccupySpace.Air && GM.Inst.Grid.CalculatePath(start, end, path, int.MaxValue, float.MaxValue, OccupySpace.Ground, State.Active, V3IStep.VoluntaryMovement, ignoreActor, pathActor))
		{
			TrimPathForActor(path, pathActor, maxPathAP);
			if (path.Count > 0)
			{
				return ActionGenerator.GetMovementAction(pathActor, path, true);
			}
		}

		return null;
	}
	
	static List<Vector3Int> distPath = new List<Vector3Int>();

	//Returns the distance to the actor. If actor is not reachable on the grid will return max int value.
	public static int GetDistanceToActor(AIBehaviour behaviour, Actor actor)
	{
		// int.MaxValue marks an unreachable actor; callers compare it with < against
		// float.MaxValue, so an unreachable actor still wins when it is the only candidate.
		int distance = int.MaxValue;
		
		//NOTE: This point is unchecked, so it could be unnafected by our conditions of navigability, raycasts, etc.
		Vector3Int point = Util.NULL_V3I;
		
		//If there's a node in the actors position, we find a node adjacent to it..
		if(GM.Inst.Grid.TryGetNodeAtCoord(actor.ActiveState.coord, out var node) && GM.Inst.Grid.TryFindNearestValidSurroundingNode(behaviour.Owner.ActiveState.coord, actor.ActiveState.coord, out point, V3IStep.VoluntaryMovement, OccupySpace.Ground, State.Active) )
		{
			distPath.Clear();
			//...then we check if the node can calculate a path between it and the node we are going towards...
			if(behaviour.Owner.CalcState.accessibleArea.TryGetValue(point, out var targetInfo))
			{
				distance = targetInfo.weight;
			}
			else if (GM.Inst.Grid.CalculatePath(behaviour.Owner.ActiveState.coord, point, distPath, int.MaxValue, float.MaxValue, behaviour.Owner.GetMoveSpace(State.Calc), State.Active, V3IStep.VoluntaryMovement, actor, behaviour.Owner))
			{
				// Count - 1 is the step count of the path, matching the weight used from the
				// accessible area.
				distance = distPath.Count-1;
			}
		}

		//We count the nodes in the path as our distance of reference
		return distance;
	}
	
	// ACTION STATES: these only dictate what will be done, we do NOT recheck in here if the action is still valid

	// ACTION -> Advance "generally" towards the enemy position
	[GOAPAction("General Advance", false)]
	public ActionData GeneralAdvancePosition(Actor actor, AIGameState gameState)
	{
		Vector3 enemyDir = Vector3.zero;
		foreach (var opposingActor in gameState.opposingActors)
		{
			if (opposingActor.IsAlive(State.Active))
			{
				enemyDir += opposingActor.ActiveState.coord - actor.ActiveState.coord;
			}
		}

		Vector3Int roundedDir = Vector3Int.RoundToInt(enemyDir);
		Vector3Int target = Util.NULL_V3I;

		if (actor.TryGetAttribute<AtMoveRange>(out var atRange, State.Active))
		{
			// move to the furthest in the general direction they are (unless the furthest would take us past the enemies position)
			target = GM.Inst.Grid.GetFurthestValidCoordInDirection(actor.CalcState.coord,
				enemyDir.normalized, actor, V3IStep.VoluntaryMovement, State.Calc, atRange.GetRangeForAp(maxMoveAP));
			// The inner search only runs when reaching the furthest coord costs less than
			// maxMoveAP, meaning AP would be left over; otherwise the furthest coord is used
			// directly.
			if (actor.CalcState.accessibleArea.TryGetValue(target, out var ti) && atRange.GetApCostOfRange(ti.weight) < maxMoveAP)
			{
				// Starts from our coord plus the summed enemy offset, so with several enemies the
				// point is their combined direction, not any single enemy's coord.
				var enemyCoord = actor.CalcState.coord + roundedDir;
				bool found = false;

				// small fail safe to avoid trying once each tile backwards in our move range, just in case there's usually an issue with our approach here
				var maxMoveBackChecks = 10;
				ActionData action;
				do
				{
					//We found a valid node! YAY!
					if (GM.Inst.Grid.TryGetNodeAtCoord(enemyCoord, out var node) && !GM.Inst.Grid.IsCoordBlocking(enemyCoord, default(OccupySpace), State.Active))
					{
						found = true;
					}
					// else move the "enemy coord" back a step (currently broken)
					else
					{
						//BUG[1]: If we move one step back on a path with no valid steps in said backwards path, we are now going in the completely wrong direction. Instead, we should not have moved forward a step.
						enemyCoord = Vector3Int.RoundToInt(enemyCoord - enemyDir.normalized);
						maxMoveBackChecks--;
					}
				} while (!found && maxMoveBackChecks > 0);

				advancePath.Clear();
				action = GenerateTrimmedPathMoveAction(actor.CalcState.coord, enemyCoord, maxMoveAP, advancePath, actor.GetMoveSpace(State.Calc), actor, actor);
				// A path action is only used when a free coord was found inside the ten checks;
				// otherwise the furthest coord from above is the fallback.
				if (maxMoveBackChecks > 0 && action != null)
				{
					return action;
				}

				Util.ConditionalDebugLog("Failed to find max range point in enemy direction", actor);
			}
		}

		// No move is made when no coord was found or the furthest coord is where the actor already
		// stands.
		if (target != Util.NULL_V3I && target != actor.CalcState.coord)
		{
			return ActionGenerator.GetMovementAction(actor, target);
		}
		else
		{
			return null;
		}
	}

	// PRE_REQ -> only move towards enemy when there are no enemies in current move range
	[GOAPAction("General Advance", true)]
	public bool CanGeneralAdvancePosition(Actor actor, AIGameState gameState)
	{
		// Only valid when nothing opposing is inside the threat range, or a marked target exists
		// outside it.
		return opposingActors.Count == 0;
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("General Advance", false, true)]
	public void GeneralAdvancePositionStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}


	// ACTION -> Advance to cover that is closer to the enemy position than we currently are
	[GOAPAction("Advance To Cover", false)]
	public ActionData AdvanceToCover(Actor actor, AIGameState gameState)
	{
		// start back from the player, as we want to use cover to prevent as many shots back our way as possible
		Vector3Int nearPlayerCoord = Util.NULL_V3I;
		int shortestDist = int.MaxValue;
		Actor nearestEnemy = null;
		// player is taken as the main opposition
		foreach (var opponent in opposingActors)
		{
			if (threatRangeNodes.TryGetValue(opponent.CalcState.coord, out var cti) && cti.weight < shortestDist)
			{
				shortestDist = cti.weight;
				nearPlayerCoord = opponent.CalcState.coord;
				nearestEnemy = opponent;
			}
		}
		
		areaFromPlayer.Clear();
		// shortestDist + 1 keeps the area from the opponent just large enough to include our own
		// coord.
		GM.Inst.Grid.GetNodesInRange(nearPlayerCoord, areaFromPlayer, shortestDist+1, float.MaxValue, State.Active, OccupySpace.Ground, V3IStep.VoluntaryMovement, RangeMode.Free, 1, nearestEnemy, false);
		// loop through nearby cover and find the closest that is more towards the enemy than us and furthest away from the player
		int maxDistFromPlayer = int.MaxValue;
		int maxDistForMe = 0;

		CoverGoal.CoverData bestData = new CoverGoal.CoverData();
		
		foreach (var cover in nearbyCover)
		{
			// ignore cover that is too far away or is invalid
			if (CoverGoal.DoesProvideValidCover(cover.CalcState.coord, actor, gameState.opposingActors, out var cd, CoverPriority.CloseToPlayer))
			{
				if(cd.enemiesBlocking >= 0)
				{
					if(areaFromPlayer.TryGetValue(cd.coord, out var thisCoordWeightFromPlayer))
					{
						// only do anything if closer to the player than the best option so far
						if (thisCoordWeightFromPlayer.weight <= maxDistFromPlayer)
						{
							// is the cover closer to the player or is the player closer to the cover
							if (threatRangeNodes.TryGetValue(cd.coord, out var coverCoordWeightThreat))
							{
								if (coverCoordWeightThreat.weight >= maxDistForMe)
								{
									// Ties on distance from the opponent are broken by how many
									// enemies the cover blocks.
									if (thisCoordWeightFromPlayer.weight < maxDistFromPlayer ||
									    (thisCoordWeightFromPlayer.weight == maxDistFromPlayer &&
									     cd.enemiesBlocking > bestData.enemiesBlocking))
									{
										bestData = cd;
										maxDistFromPlayer = thisCoordWeightFromPlayer.weight;
										maxDistForMe = coverCoordWeightThreat.weight;
									}
								}
							}
						}
					}
				}
			}
		}

		if (bestData.isValid)
		{
			return ActionGenerator.GetMovementAction(actor, bestData.coord);
		}

		return null;
	}

	// PRE_REQ -> only advance to cover when there is cover and there are enemies around
	[GOAPAction("Advance To Cover", true)]
	public bool CanAdvanceToCover(Actor actor, AIGameState gameState)
	{
		return nearbyCover.Count > 0 && opposingActors.Count > 0;
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("Advance To Cover", false, true)]
	public void AdvanceToCoverStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}

	// ACTION -> Advance to the player flag
	[GOAPAction("Flag/DirectToFlag", false)]
	public ActionData AdvanceToFlagDirect(Actor actor, AIGameState gameState)
	{
		advancePath.Clear();
		return GenerateTrimmedPathMoveAction(actor.CalcState.coord, gameState.playerFlag.CalcState.coord,
			maxMoveAP, advancePath, actor.GetMoveSpace(State.Calc), gameState.playerFlag, actor);
	}

	// PRE_REQ -> valid if there is a valid flag to run towards and the target has not already pickup the flag
	[GOAPAction("Flag/DirectToFlag", true)]
	public bool CanAdvanceToFlagDirect(Actor actor, AIGameState gameState)
	{
		return gameState.playerFlag != null && !actor.TryGetAbilityOfType<AbHoldingFlag>(out _, State.Active);
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("Flag/DirectToFlag", false, true)]
	public void AdvanceToFlagDirectStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}

	// ACTION -> Advance to an area around the player flag determined by cover
	[GOAPAction("Flag/CoverToFlag", false)]
	public ActionData AdvanceToFlagCover(Actor actor, AIGameState gameState)
	{
		ActionData.Create(actor, actor.CalcState.coord, Vector3Int.zero);
		advancePath.Clear();
		Vector3Int flagPos = gameState.playerFlag.CalcState.coord;
		// Cover is only searched when the flag coord is outside the accessible area; otherwise the
		// flag path is used directly.
		if (!actor.CalcState.accessibleArea.ContainsKey(flagPos))
		{
			//Correction: Don't apply "ignoreActor" as the flag player, this leads to poor choices for the AI due to the mech not being taken into account for movement. We only use exception for unwalkable areas, so we leave it null.
			// this can be slow not sure why
			coordsByFlag.Clear();
			if (actor.TryGetAttribute<AtAP>(out var apAtt, State.Active) &&
			    actor.TryGetAttribute<AtMoveRange>(out var moveRangeAtt, State.Active))
			{
				// cap it at 3 to avoid 20 ap eatbot silliness, also don't use the full ap count so that we leave some ap for building or attacking
				int ap = Mathf.Min(maxMoveAP, apAtt.ap);
				int maxMoveRange = moveRangeAtt.GetRangeForAp(ap);

				GM.Inst.Grid.GetNodesInRange(gameState.playerFlag.ActiveState.coord, coordsByFlag, maxMoveRange,
					float.MaxValue, State.Calc, OccupySpace.Ground, V3IStep.VoluntaryMovement, RangeMode.Free, 1, null, false);
			}

			// loop through nearby cover and find the closest that is more towards the flag than us and furthest away from the players
			CoverGoal.CoverData bestData = new CoverGoal.CoverData();
			int minDist = int.MaxValue;
			float clo = float.MaxValue;
			Stopwatch sw = new Stopwatch();
			sw.Start();
			foreach (var cover in nearbyCover)
			{
				if (CoverGoal.DoesProvideValidCover(cover.CalcState.coord, actor, gameState.opposingActors, out var cd, CoverPriority.FarFromPlayer))
				{
					if(cd.enemiesBlocking >= 0 && cd.moveWeight >= bestData.moveWeight)
					{
						// Cover within move range of the flag is preferred by step weight;
						// straight-line distance is only used while no such cover has been found.
						if (coordsByFlag.TryGetValue(cover.ActiveState.coord, out var ti) && ti.weight < minDist)
						{
							bestData = cd;
							minDist = ti.weight;
						}
						else if (minDist == int.MaxValue)
						{
							Vector3Int vec = flagPos - cd.coord;
							float dist = vec.magnitude;
							if (dist < clo)
							{
								bestData = cd;
								clo = dist;
							}
							else if (dist == clo)
							{
								if (cd.enemiesBlocking > bestData.enemiesBlocking)
								{
									bestData = cd;
									clo = dist;
								}
							}
						}
					}
				}
			}

			if (bestData.isValid)
			{
				flagPos = bestData.coord;
			}
			sw.Stop();
			Util.ConditionalDebugLog($"Time taken {sw.ElapsedMilliseconds}ms");
		}

		// The path is built toward flagPos, which is the chosen cover coord when cover was found.
		return GenerateTrimmedPathMoveAction(actor.CalcState.coord, flagPos,
			maxMoveAP, advancePath, actor.GetMoveSpace(State.Calc), gameState.playerFlag, actor);
	}

	// PRE_REQ -> valid if there is a valid flag to run towards and the target has not already pickup the flag
	[GOAPAction("Flag/CoverToFlag", true)]
	public bool CanAdvanceToFlagCover(Actor actor, AIGameState gameState)
	{
		return gameState.playerFlag != null && !actor.TryGetAbilityOfType<AbHoldingFlag>(out _, State.Active);
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("Flag/CoverToFlag", false, true)]
	public void AdvanceToFlagCoverStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}

	// ACTION -> Advance to the decepticon base
	[GOAPAction("Flag/DirectToBase", false)]
	public ActionData AdvanceToBaseDirect(Actor actor, AIGameState gameState)
	{
		advancePath.Clear();

		// Change: Now we try to find the nearest base coord in it's accessible area, or if it can't move there, then we default direcly to it's spawn
		var ctf = GM.Inst.CurrentStep as CaptureTheFlagStep;
		// Falls back to the base spawn when no base coord is in the accessible area, and only then
		// searches cover near it.
		var coord = ctf.DecepticonArea.GetNearestCoordInAccessibleArea(actor);
		// Default direcly to the base spawn from wherever we are if that's the case.
		if(coord == Util.NULL_V3I)
		{
			coord = ctf.DecepticonFlagSpawn;
			Util.ConditionalDebugLog("Base not in range move to flag spawn");
		}

		return GenerateTrimmedPathMoveAction(actor.CalcState.coord, coord,
			maxMoveAP, advancePath, actor.GetMoveSpace(State.Calc), gameState.aiFlag, actor);
	}

	// PRE_REQ -> valid if there is a valid base to run towards and the target has not already pickup the flag
	[GOAPAction("Flag/DirectToBase", true)]
	public bool CanAdvanceToBaseDirect(Actor actor, AIGameState gameState)
	{
		return GM.Inst.TryGetActorAbilityData(actor, State.Calc, out var data) && Util.HasAbilityInList(data.allAbilities[State.Calc], typeof(AbHoldingFlag));
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("Flag/DirectToBase", false, true)]
	public void AdvanceToBaseDirectStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}

	// ACTION -> Advance to an area around the decepticon base determined by cover
	[GOAPAction("Flag/CoverToBase", false)]
	public ActionData AdvanceToBaseCover(Actor actor, AIGameState gameState)
	{
		advancePath.Clear();

		// Change: Now we try to find the nearest base coord in it's accessible area, or if it can't move there, then we default direcly to it's spawn
		var ctf = GM.Inst.CurrentStep as CaptureTheFlagStep;
		var coord = ctf.DecepticonArea.GetNearestCoordInAccessibleArea(actor);
		// Default direcly to the base spawn from wherever we are if that's the case.
		if(coord == Util.NULL_V3I)
		{
			coord = ctf.DecepticonFlagSpawn;
			Util.ConditionalDebugLog("Base not in range move to flag spawn");
			//Correction: Don't apply "ignoreActor" as the flag player, this leads to poor choices for the AI due to the mech not being taken into account for movement. We only use exception for unwalkable areas, so we leave it null.
			// this can be slow not sure why
			coordsByFlag.Clear();
			if (actor.TryGetAttribute<AtAP>(out var apAtt, State.Active) &&
			    actor.TryGetAttribute<AtMoveRange>(out var moveRangeAtt, State.Active))
			{
				// cap it at 3 to avoid 20 ap eatbot silliness, also don't use the full ap count so that we leave some ap for building or attacking
				int ap = Mathf.Min(maxMoveAP, apAtt.ap);
				int maxMoveRange = moveRangeAtt.GetRangeForAp(ap);

				GM.Inst.Grid.GetNodesInRange(coord, coordsByFlag, maxMoveRange,
					float.MaxValue, State.Calc, OccupySpace.Ground, V3IStep.VoluntaryMovement, RangeMode.Free, 1, null, false);
			}

			// loop through nearby cover and find the closest that is more towards the flag than us and furthest away from the players
			CoverGoal.CoverData bestData = new CoverGoal.CoverData();
			int minDist = int.MaxValue;
			float clo = float.MaxValue;
			foreach (var cover in nearbyCover)
			{
				if (CoverGoal.DoesProvideValidCover(cover.CalcState.coord, actor, gameState.opposingActors, out var cd, CoverPriority.FarFromPlayer))
				{
					if(cd.enemiesBlocking >= 0 && cd.moveWeight >= bestData.moveWeight)
					{
						if (coordsByFlag.TryGetValue(cover.ActiveState.coord, out var ti) && ti.weight < minDist)
						{
							bestData = cd;
							minDist = ti.weight;
						}
						else if (minDist == int.MaxValue)
						{
							float dist = (coord - cd.coord).magnitude;
							if (dist < clo)
							{
								bestData = cd;
								clo = dist;
							}
							else if (dist == clo)
							{
								if (cd.enemiesBlocking > bestData.enemiesBlocking)
								{
									bestData = cd;
									clo = dist;
								}
							}
						}
					}
				}
			}

			coord = bestData.coord;
		}

		// Here the chosen cover coord is used as the path end, unlike the flag cover action.
		return GenerateTrimmedPathMoveAction(actor.CalcState.coord, coord,
			maxMoveAP, advancePath, actor.GetMoveSpace(State.Calc), gameState.playerFlag, actor);
	}

	// PRE_REQ -> valid if there is a valid base to run towards and the target has not already pickup the flag
	[GOAPAction("Flag/CoverToBase", true)]
	public bool CanAdvanceToBaseCover(Actor actor, AIGameState gameState)
	{
		return GM.Inst.TryGetActorAbilityData(actor, State.Calc, out var data) && Util.HasAbilityInList(data.allAbilities[State.Calc], typeof(AbHoldingFlag));
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("Flag/CoverToBase", false, true)]
	public void AdvanceToBaseCoverStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}
	
	// ACTION -> Advance to the actor with the flag to capture it if it's got one
	[GOAPAction("Flag/EnemyHolder", false)]
	public ActionData AdvanceToEnemyFlagHolder(Actor actor, AIGameState gameState)
	{
		var step = GM.Inst.CurrentStep as CaptureTheFlagStep;
		
		//Which flag holder to we move towards? If more than one, move towards the closest one.
		var movePos = Util.MAX_V3I;
		
		Actor minActor = null;
		float minDist = float.MaxValue;
		if (actor.TryGetAttribute<AtAIBehaviour>(out var behaviours))
		{
			foreach (var a in gameState.opposingActors)
			{
				if (!Util.IsFriend(a.Team, actor.Team))
				{
					if (a.TryGetAbilityOfType<AbHoldingFlag>(out _, State.Active))
					{
						// Distance is in path steps, so a closer holder behind walls can lose to a
						// farther reachable one.
						var d = GetDistanceToActor(behaviours.Behaviour, a);
						if(d < minDist)
						{
							minDist = d;
							minActor = a;
						}
					}
				}
			}	
		}
		
		//Calculate path to the node adjacent to ourselves that is closest to our enemy.
		if(minActor != null)
		{
			GM.Inst.Grid.TryFindNearestValidSurroundingNode(actor.CalcState.coord, minActor.CalcState.coord, out movePos, V3IStep.VoluntaryMovement, actor.CalcState.occupyingSpace, State.Calc, 1.5f);
		}
				
		// With no holder found movePos stays MAX_V3I and the path request simply fails to null.
		advancePath.Clear();
		return GenerateTrimmedPathMoveAction(actor.CalcState.coord, movePos,
			maxMoveAP, advancePath, actor.GetMoveSpace(State.Calc), null, actor);
	}
	
	// PRE_REQ -> valid if there is an enemy holder to move towards
	[GOAPAction("Flag/EnemyHolder", true)]
	public bool CanAdvanceToEnemyFlagHolder(Actor actor, AIGameState gameState)
	{
		if (GM.Inst.CurrentStep is CaptureTheFlagStep)
		{
			foreach (var a in gameState.opposingActors)
			{
				if (!Util.IsFriend(a.Team, actor.Team))
				{
					if (a.TryGetAbilityOfType<AbHoldingFlag>(out _, State.Active))
					{
						return true;
					}
				}
			}	
		}
		
		return false;
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("Flag/EnemyHolder", false, true)]
	public void AdvanceToEnemyFlagHolderStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}
	
	// ACTION -> Advance towards the cube if without it.
	[GOAPAction("AdvanceToCube", false)]
	public ActionData AdvanceToCube(Actor actor, AIGameState gameState)
	{
		var cShot = GM.Inst.CurrentStep as CubeStep;
		
		var movePos = Util.MAX_V3I;
		
		Actor minActor = null;
		float minDist = float.MaxValue;
		if (actor.TryGetAttribute<AtAIBehaviour>(out var behaviours))
		{
			//Find enemies with the cube
			foreach (var a in cShot.CubeActors)
			{
				// Each cube actor is compared by path distance; the move goes straight to its
				// coord, with that actor ignored for blocking.
				var d = GetDistanceToActor(behaviours.Behaviour, a);
				if(d < minDist)
				{
					minDist = d;
					minActor = a;
				}
			}	
		}
		
		if(minActor != null)
		{
			movePos = minActor.CalcState.coord;
		}
		
		advancePath.Clear();
		return GenerateTrimmedPathMoveAction(actor.CalcState.coord, movePos,
			maxMoveAP, advancePath, actor.GetMoveSpace(State.Calc), minActor, actor);
	}
	
	// PRE_REQ -> It's valid if there's a cube to go towards.
	[GOAPAction("AdvanceToCube", true)]
	public bool CanAdvanceToCube(Actor actor, AIGameState gameState)
	{
		var step = GM.Inst.CurrentStep as CubeStep;
		if (step != null)
		{
			
			if (CubeStep.IsActorHoldingCube(actor))
			{
				return false;
			}
			
			if (step.CubeActors?.Count > 0)
			{
				return true;
			}
		}

		return false;
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("AdvanceToCube", false, true)]
	public void AdvanceToCubeStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}
	
	// ACTION -> Advance towards an ally that is holding the cube.
	[GOAPAction("AdvanceToAllyCubeHolder", false)]
	public ActionData AdvanceToAllyCubeHolder(Actor actor, AIGameState gameState)
	{
		var cmp = GM.Inst.CurrentStep as CubeStep;
		
		var movePos = Util.MAX_V3I;
		
		Actor minActor = null;
		float minDist = float.MaxValue;
		if (actor.TryGetAttribute<AtAIBehaviour>(out var behaviours))
		{
			//Find allies with the cube
			foreach (var a in cmp.CurrentCubeHolders)
			{
				if (Util.IsFriend(a.Team, actor.Team))
				{
					var d = GetDistanceToActor(behaviours.Behaviour, a);
					if(d < minDist)
					{
						minDist = d;
						minActor = a;
					}
				}
			}	
		}
		
		//Now find the enemy that is closest to us, so that we can try moving towards an ally that is close to both.
		Actor closenessActor = null;
		minDist = float.MaxValue;
		// Picks the nearest opponent; the node searched for lies next to the ally holder while
		// closest to that opponent, placing us between them.
		foreach (var a in gameState.opposingActors)
		{
			var d = GetDistanceToActor(behaviours.Behaviour, a);
			if (d < minDist)
			{
				minDist = d;
				closenessActor = a;
			}
		}
		
		//Try to see if a node can be found that is close to us and the target close enough between the closest enemy and ally back.
		GM.Inst.Grid.TryFindNearestValidSurroundingNode(closenessActor != null ? closenessActor.CalcState.coord : actor.CalcState.coord, minActor.CalcState.coord, out movePos, V3IStep.VoluntaryMovement, actor.CalcState.occupyingSpace, State.Calc, 1.5f);
				
		advancePath.Clear();
		//Note: It's safer not to send the target actor as context in case the pathfinding is too long to trip checks. [Check GetFurthestValidCoordInDirection() for details]
		return GenerateTrimmedPathMoveAction(actor.CalcState.coord, movePos,
			maxMoveAP, advancePath, actor.GetMoveSpace(State.Calc), null, actor);
	}
	
	// PRE_REQ -> It's valid if there's a cube to go towards.
	[GOAPAction("AdvanceToAllyCubeHolder", true)]
	public bool CanAdvanceToAllyCubeHolder(Actor actor, AIGameState gameState)
	{
		var step = GM.Inst.CurrentStep as CubeStep;
		// Decided by the first holder on the actor's own side.
		if (step != null && step.CurrentCubeHolders.Count > 0)
		{
			foreach (var a in step.CurrentCubeHolders)
			{
				if (Util.IsFriend(a.Team, actor.Team))
				{
					Vector3Int diff = a.ActiveState.coord - actor.ActiveState.coord;
					// Only the first friendly holder is checked; sqrMagnitude above 2 means it is
					// not already in an adjacent or diagonal tile, e.g. offset (1,1,0) gives 2 and
					// is skipped.
					return diff.sqrMagnitude > 2;
				}
			}
		}
		return false;
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("AdvanceToAllyCubeHolder", false, true)]
	public void AdvanceToAllyCubeHolderStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}
	
	// ACTION -> Advance towards an enemy that is holding the cube.
	[GOAPAction("AdvanceToEnemyCubeHolder", false)]
	public ActionData AdvanceToEnemyCubeHolder(Actor actor, AIGameState gameState)
	{
		var cmp = GM.Inst.CurrentStep as CubeStep;
		
		var movePos = Util.MAX_V3I;
		
		Actor minActor = null;
		float minDist = float.MaxValue;
		if (actor.TryGetAttribute<AtAIBehaviour>(out var behaviours))
		{
			//Find enemies with the cube
			foreach (var a in cmp.CurrentCubeHolders)
			{
				if (!Util.IsFriend(a.Team, actor.Team))
				{
					var d = GetDistanceToActor(behaviours.Behaviour, a);
					if(d < minDist)
					{
						minDist = d;
						minActor = a;
					}
				}
			}	
		}
		
		//Calculate path to the node adjacent to ourselves that is closest to our enemy.
		if(minActor != null)
		{
			GM.Inst.Grid.TryFindNearestValidSurroundingNode(actor.CalcState.coord, minActor.CalcState.coord, out movePos, V3IStep.VoluntaryMovement, actor.CalcState.occupyingSpace, State.Calc, 1.5f);
		}
				
		advancePath.Clear();
		//Note: It's safer not to send the target actor as context in case the pathfinding is too long to trip checks. [Check GetFurthestValidCoordInDirection() for details]
		return GenerateTrimmedPathMoveAction(actor.CalcState.coord, movePos,
			maxMoveAP, advancePath, actor.GetMoveSpace(State.Calc), null, actor);
	}
	
	// PRE_REQ -> It's valid if there's a cube to go towards.
	[GOAPAction("AdvanceToEnemyCubeHolder", true)]
	public bool CanAdvanceToEnemyCubeHolder(Actor actor, AIGameState gameState)
	{
		var step = GM.Inst.CurrentStep as CubeStep;
		if (step != null && step.CurrentCubeHolders.Count > 0)
		{
			foreach (var a in step.CurrentCubeHolders)
			{
				if (!Util.IsFriend(a.Team, actor.Team))
				{
					return true;
				}
			}
		}
		return false;
	}

	// POST_CON -> given nothing else would matter, the goal is done next (actor would not be able to move into a better spot before reaching the end of its AP)
	[GOAPAction("AdvanceToEnemyCubeHolder", false, true)]
	public void AdvanceToEnemyCubeHolderStateChange(Actor actor, AIGameState gameState)
	{
		goalAchieved = true;
	}
}
