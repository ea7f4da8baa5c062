/*
 * Runs the computer-controlled side's turn, one actor at a time. OnTurnStart fills a turn queue of
 * living actors sorted by turn order, plus a second list sorted by ultimate priority.
 * SelectAIAction is then called repeatedly as a coroutine. Each call either continues the current
 * actor or pops the next one from the queue's end, and leaves at most one ActionData in AIAction.
 * OnActionEnd must be reported after each action so the queue can absorb spawned actors, drop dead
 * ones and re-sort. The static range and kill checks read the shared instance through GM.Inst.AIM,
 * so they depend on the actor currently chosen there.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AIM
{
	/// <summary>
	/// Selects which reach IsTargetInAbilityRange tests: plain ability range, area of effect,
	/// overwatch range, or the area of effect aimed at the neighbouring cell toward the target.
	/// </summary>
	public enum RangeType
	{
		Default,
		AoE,
		Overwatch,
		Overlap,
		MAX
	}

	/// <summary>
	/// Actors still waiting to act this turn. They are sorted ascending, and SelectAction takes
	/// from the end, so the highest turn order acts first.
	/// </summary>
	private List<Actor> orderedActors = new List<Actor>();

	/// <summary>
	/// Living actors sorted ascending by UltimatePriority. The ultimate evaluation walks this list
	/// from the front.
	/// </summary>
	private List<Actor> ultimatePriorityActors = new List<Actor>();

	private Team opposingTeam = Team.Player;

	/// <summary>
	/// Actors that survive the first lethal hit the kill check finds against them;
	/// CanAbilityKillTarget consumes the entry on that first check.
	/// </summary>
	private HashSet<Actor> unkillableActors = new HashSet<Actor>();

	/// <summary>
	/// Scratch list of both player teams' actors, refilled only when the chosen actor is trapped in
	/// a storm path.
	/// </summary>
	private List<Actor> playerActors = new List<Actor>(6);

	private List<Vector3Int> escapePath = new List<Vector3Int>();

	private Routine selectAction = new Routine();

	private Routine evaluateUltimateRoutine = new Routine();

	/// <summary>
	/// Reused buffer for the fallback movement search; GetNodesInRange's return value replaces it.
	/// </summary>
	private Dictionary<Vector3Int, CoordTargetInfo> moveNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	private List<Vector3Int> apPath = new List<Vector3Int>();

	/// <summary>
	/// Static path buffer shared by every IsTargetInAbilityRange call.
	/// </summary>
	private static List<Vector3Int> abilPath = new List<Vector3Int>();

	/// <summary>
	/// Actor whose turn is in progress; null between actors. SelectAction clears it once the actor
	/// has nothing more to do.
	/// </summary>
	private Actor chosenActor;

	private ActionData aiAction;

	/// <summary>
	/// Number of actions the chosen actor has already produced, used to play the idle or
	/// malfunction animation only when it produced none.
	/// </summary>
	private int chosenActorActionCount;

	/// <summary>
	/// Set from the active goal; once the behaviour's queued actions run out, the actor's turn ends
	/// even if the behaviour is not complete.
	/// </summary>
	private bool endTurnAfterGoal;

	public bool AITurnComplete
	{
		get
		{
			// The turn ends only when the queue is empty and no actor is still mid-turn.
			if (orderedActors.Count == 0 && chosenActor == null)
			{
				return true;
			}
			return false;
		}
	}

	public bool ChosenActorTurnComplete => chosenActor == null;

	public ActionData AIAction => aiAction;

	public void OnAISpawn(Actor actor, AIBehaviour behaviour)
	{
		behaviour.OnLevelStart(actor);
	}

	public void OnLevelStart()
	{
		unkillableActors.Clear();
		CommonBase<CommonAI>.Inst.SetAlwaysTakeKillShot(takeTheShot: false);
	}

	public bool TryAddUnkillableActor(Actor actor)
	{
		return unkillableActors.Add(actor);
	}

	public bool IsActorUnkillable(Actor actor)
	{
		return unkillableActors.Contains(actor);
	}

	public void RemoveUnkillableStatus(Actor actor)
	{
		unkillableActors.Remove(actor);
	}

	/// <summary>
	/// Rebuilds both actor lists from the team's living actors and resets the chosen actor, so it
	/// must run before the first SelectAIAction call of a turn.
	/// </summary>
	public void OnTurnStart(TeamData teamData)
	{
		List<Actor> actors = teamData.Actors;
		orderedActors.Clear();
		orderedActors.AddRange(actors);
		foreach (Actor actor in actors)
		{
			if (!actor.IsAlive())
			{
				orderedActors.Remove(actor);
			}
		}
		SortAITurnList();
		ultimatePriorityActors.Clear();
		ultimatePriorityActors.AddRange(orderedActors);
		SortAIUltimateList();
		// If the team carries the Computer flag its opponents are Player, otherwise Computer.
		opposingTeam = (((teamData.team & Team.Computer) != 0) ? Team.Player : Team.Computer);
		chosenActor = null;
		chosenActorActionCount = 0;
	}

	/// <summary>
	/// Bubble sort, ascending by CalculateTurnOrder, with ties broken by ascending BaseTurnSpeed.
	/// For example, orders 3, 1, 2 become 1, 2, 3, so the order-3 actor is taken first. A pair
	/// where either actor lacks an AI behaviour is never swapped.
	/// </summary>
	private void SortAITurnList()
	{
		if (orderedActors.Count <= 2)
		{
			return;
		}
		for (int last = orderedActors.Count - 1; last > 0; last--)
		{
			for (int i = 0; i < last; i++)
			{
				Actor current = orderedActors[i];
				Actor next = orderedActors[i + 1];
				if (current.TryGetAttribute(out AtAIBehaviour currentBehaviour) && next.TryGetAttribute(out AtAIBehaviour nextBehaviour))
				{
					int currentOrder = currentBehaviour.Behaviour.CalculateTurnOrder();
					int nextOrder = nextBehaviour.Behaviour.CalculateTurnOrder();
					if (currentOrder > nextOrder || (currentOrder == nextOrder && currentBehaviour.Behaviour.BaseTurnSpeed > nextBehaviour.Behaviour.BaseTurnSpeed))
					{
						orderedActors[i] = orderedActors[i + 1];
						orderedActors[i + 1] = current;
					}
				}
			}
		}
		for (int index = orderedActors.Count - 1; index >= 0; index--)
		{
			Actor actor = orderedActors[index];
			actor.TryGetAttribute<AtAIBehaviour>(out AtAIBehaviour _);
		}
	}

	/// <summary>
	/// Same bubble sort keyed only on UltimatePriority, ascending, so the lowest value is tried
	/// first for ultimates.
	/// </summary>
	private void SortAIUltimateList()
	{
		if (ultimatePriorityActors.Count <= 2)
		{
			return;
		}
		for (int last = ultimatePriorityActors.Count - 1; last > 0; last--)
		{
			for (int i = 0; i < last; i++)
			{
				Actor current = ultimatePriorityActors[i];
				Actor next = ultimatePriorityActors[i + 1];
				if (current.TryGetAttribute(out AtAIBehaviour currentBehaviour) && next.TryGetAttribute(out AtAIBehaviour nextBehaviour))
				{
					int currentPriority = currentBehaviour.Behaviour.UltimatePriority;
					int nextPriority = nextBehaviour.Behaviour.UltimatePriority;
					if (currentPriority > nextPriority)
					{
						ultimatePriorityActors[i] = ultimatePriorityActors[i + 1];
						ultimatePriorityActors[i + 1] = current;
					}
				}
			}
		}
		for (int index = ultimatePriorityActors.Count - 1; index >= 0; index--)
		{
			Actor actor = ultimatePriorityActors[index];
			actor.TryGetAttribute<AtAIBehaviour>(out AtAIBehaviour _);
		}
	}

	public WaitWhile SelectAIAction(TeamData teamData)
	{
		return selectAction.Start(SelectAction(teamData));
	}

	/// <summary>
	/// Produces one action per call for the chosen actor. In order, it tries a storm escape, then
	/// an action already queued on the behaviour, then the first valid goal's action queue, and
	/// otherwise falls back to CalculateDefaultAction for actors with no behaviour. After a
	/// one-second pause, it either ends the actor's turn or counts the action.
	/// </summary>
	private IEnumerator SelectAction(TeamData teamData)
	{
		aiAction = null;
		if (!chosenActor)
		{
			if (orderedActors.Count < 1)
			{
				Util.ConditionalDebugLog("Out of ordered actors, ending AI turn");
				yield break;
			}
			// Takes the last queued actor, the one with the highest turn order, and removes it
			// from the queue.
			chosenActor = orderedActors[orderedActors.Count - 1];
			// The flag is true while the queue still holds as many actors as the team lists.
			GM.Inst.SetCurrentActor(chosenActor, orderedActors.Count == teamData.Actors.Count);
			orderedActors.Remove(chosenActor);
			chosenActorActionCount = 0;
			endTurnAfterGoal = false;
		}
		if ((bool)chosenActor)
		{
			// While injected actions are processing, this call does nothing and leaves aiAction
			// null; the actor stays chosen for the next call.
			if (GM.Inst.IsProcessingInjectedActions)
			{
				Util.ConditionalDebugLog("Waiting for actor to be set");
			}
			else
			{
				if (chosenActor.TryGetAttribute(out AtAIBehaviour aiBehaviour) && aiBehaviour.Behaviour != null)
				{
					ActionData.Create(chosenActor, default(Vector3Int), default(Vector3Int));
					if (GM.Inst.TryGetActorAbilityData(chosenActor, State.Active, out ActorAbilityData actorAbilityData))
					{
						actorAbilityData.ShowAllOnTextStack();
					}
					AIBehaviour behaviour = aiBehaviour.Behaviour;
					AnimClip anim = behaviour.NoActionClip;
					// Storm escape takes priority over any behaviour action when the actor stands
					// in the energon storm's path.
					if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.EnergonStormDirector, State.Active, out Actor stormDirector, SpawnTag.Untagged) && stormDirector.TryGetAbilityOfType(out AbEnergonStormDirector stormAbility) && stormAbility.IsActorTrappedInStormPath(chosenActor))
					{
						playerActors.Clear();
						if (GM.Inst.TryGetTeamData(Team.Player_1, out TeamData playerTeam))
						{
							playerActors.AddRange(playerTeam.Actors);
						}
						if (GM.Inst.TryGetTeamData(Team.Player_2, out playerTeam))
						{
							playerActors.AddRange(playerTeam.Actors);
						}
						// Sums the offsets toward every living player actor outside the storm's
						// next cells and normalises them. For example, players offset by (2,0,0)
						// and (0,0,2) give the direction (0.71,0,0.71).
						Vector3 escapeDirection = Vector3.zero;
						for (int i = 0; i < playerActors.Count; i++)
						{
							Actor playerActor = playerActors[i];
							if (playerActor.IsAlive() && !stormAbility.nextCoords.Contains(playerActor.ActiveState.coord))
							{
								escapeDirection += playerActor.ActiveState.coord - chosenActor.ActiveState.coord;
							}
						}
						escapeDirection = escapeDirection.normalized;
						bool foundEscape = false;
						Vector3Int escapeCoord = chosenActor.ActiveState.coord;
						int attemptsLeft = 20;
						// Steps outward along the direction from the previous probe, rounding each
						// step to a cell. It stops at the first valid node outside the storm or
						// after 20 failed probes.
						do
						{
							escapeCoord = Vector3Int.RoundToInt((Vector3)escapeCoord + escapeDirection);
							if (GM.Inst.Grid.IsCoordValidNode(escapeCoord) && !stormAbility.nextCoords.Contains(escapeCoord))
							{
								foundEscape = true;
							}
							else
							{
								attemptsLeft--;
							}
						}
						while (!foundEscape && attemptsLeft > 0);
						if (attemptsLeft != 0)
						{
							escapePath.Clear();
							if (GM.Inst.Grid.CalculatePath(chosenActor.ActiveState.coord, escapeCoord, escapePath, int.MaxValue, float.MaxValue, chosenActor.GetMoveSpace(State.Calc), State.Calc, V3IStep.VoluntaryMovement, null, chosenActor))
							{
								aiAction = ActionGenerator.GetMovementAction(chosenActor, escapePath, true);
							}
						}
					}
					else if (aiBehaviour.Behaviour.RemainActionCount > 0)
					{
						aiAction = behaviour.GetNextAction();
					}
					else if (!behaviour.HasMalfunctioned())
					{
						Goal targetGoal = null;
						// Goals are tried in list order and the first valid one wins; after each
						// invalid goal the coroutine waits one frame.
						for (int j = 0; j < behaviour.goals.Count; j++)
						{
							if (behaviour.goals[j] != null)
							{
								if (behaviour.goals[j].IsValid(behaviour))
								{
									targetGoal = behaviour.goals[j];
									break;
								}
								yield return null;
							}
						}
						if ((bool)targetGoal)
						{
							if (!targetGoal.SetStartState(behaviour))
							{
								Debug.LogError($"Failed to start state for goal {targetGoal}");
							}
							// All action queues must be calculated before GetActionQueue reads the
							// queue for this behaviour.
							yield return targetGoal.CalculateAllActionQueues(behaviour);
							Queue<System.Func<Actor, AIGameState, ActionData>> actionQueue = targetGoal.GetActionQueue(behaviour);
							behaviour.SetActionQueue(actionQueue);
							endTurnAfterGoal = targetGoal.ForceEndTurn;
							aiAction = behaviour.GetNextAction();
						}
					}
					else
					{
						anim = AnimClip.Ability_Malfunction;
					}
					yield return new WaitForSeconds(1f);
					// An action with no steps counts as no action.
					if (aiAction != null && aiAction.steps.Count == 0)
					{
						aiAction = null;
					}
					// The actor's turn ends when its behaviour reports completion, when a
					// forced-end goal has no queued actions left, or when no action was produced.
					if (behaviour.TurnComplete || (endTurnAfterGoal && behaviour.RemainActionCount == 0) || aiAction == null)
					{
						// The idle or malfunction clip plays only if the actor produced nothing at
						// all this turn. The malfunction clip uses NoActionClip as its fallback,
						// and the coroutine waits for the clip to finish.
						if (aiAction == null && chosenActorActionCount == 0 && chosenActor.Avatar.TryPlay(anim, out AnimationHandle handle, (anim == AnimClip.Ability_Malfunction) ? behaviour.NoActionClip : AnimClip.None))
						{
							if (anim == AnimClip.Ability_Malfunction)
							{
								CommonBase<CommonAI>.Inst.malfunctionPFXData.TryPlay(chosenActor, out var _);
							}
							yield return handle.waitUntilDone;
						}
						chosenActor = null;
					}
					else
					{
						chosenActorActionCount++;
					}
				}
				else
				{
					CalculateDefaultAction();
				}
			}
		}
	}

	/// <summary>
	/// Keeps the turn queue in step with the board after an action. On the Computer side, newly
	/// spawned AI actors are appended; dead actors, and this team's actors no longer on its roster,
	/// are removed; and the queue is re-sorted only if it changed.
	/// </summary>
	public void OnActionEnd(ActionData action, TeamData teamData)
	{
		bool listChanged = false;
		foreach (ActionStep step in action.steps)
		{
			if (step.pooledActorStep == PooledActorStep.AddToGrid && Util.IsFriend(teamData.team, Team.Computer))
			{
				List<Actor> actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Active, step.pooledActorValue.coord);
				foreach (Actor spawnedActor in actorsAtCoord)
				{
					if (spawnedActor.TryGetAttribute(out AtAIBehaviour _) && !orderedActors.Contains(spawnedActor))
					{
						orderedActors.Add(spawnedActor);
						listChanged = true;
					}
				}
			}
		}
		// Iterates backwards so RemoveAt does not shift entries that have not been checked yet.
		for (int index = orderedActors.Count - 1; index >= 0; index--)
		{
			Actor actor = orderedActors[index];
			bool remove = !actor.IsAlive();
			if (actor.TryGetAttribute(out AtTeam teamAttr) && teamAttr.team == teamData.team)
			{
				remove |= !teamData.Actors.Contains(actor);
			}
			if (remove)
			{
				orderedActors.RemoveAt(index);
				listChanged = true;
			}
		}
		if ((bool)chosenActor && !chosenActor.IsAlive())
		{
			chosenActor = null;
		}
		if (listChanged)
		{
			SortAITurnList();
		}
		// Clears AIAction only if the finished action is the one this class handed out.
		if (action == aiAction)
		{
			aiAction = null;
		}
	}

	/// <summary>
	/// Decides whether the ability can reach targetCoord from sourceCoord, optionally after moving.
	/// When the reach from the source misses, it paths toward a free cell near the target, trims
	/// the path to what the AP budget allows, and tests reach from the last few reachable path
	/// cells.
	/// </summary>
	public static bool IsTargetInAbilityRange(Vector3Int sourceCoord, Vector3Int targetCoord, Ability ability, bool withMovement = true, RangeType rangeType = RangeType.Default, int maxAPUse = 3)
	{
		Dictionary<Vector3Int, CoordTargetInfo> reach;
		// In the default mode, a target cell holding an actor with the dust ability is never
		// reachable.
		if (rangeType == RangeType.Default)
		{
			foreach (Actor actor in GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoord))
			{
				if (actor.TryGetAbilityOfType<AbDust>(out AbDust _))
				{
					return false;
				}
			}
		}
		switch (rangeType)
		{
		case RangeType.AoE:
			reach = ability.GetAreaOfEffect(sourceCoord, sourceCoord);
			break;
		case RangeType.Overwatch:
			reach = ability.GetOverwatchRange(sourceCoord);
			break;
		case RangeType.Overlap:
		{
			// Overlap: if the adjacent cell toward the target is in range, reach becomes the area
			// of effect aimed at that cell; otherwise the plain range is kept.
			reach = ability.GetRange(sourceCoord);
			Dir dir = Util.ToDir(targetCoord - sourceCoord);
			if (reach.ContainsKey(Util.Plus(sourceCoord, dir)))
			{
				reach = ability.GetAreaOfEffect(sourceCoord, Util.Plus(sourceCoord, dir));
			}
			break;
		}
		default:
			reach = ability.GetRange(sourceCoord);
			break;
		}
		if (withMovement && !reach.ContainsKey(targetCoord))
		{
			// Movement is costed for the AI's currently chosen actor, not for whatever stands at
			// sourceCoord.
			Actor chosenActor = GM.Inst.AIM.chosenActor;
			Dictionary<Vector3Int, CoordTargetInfo> accessibleArea = chosenActor.ActiveState.accessibleArea;
			if (!GM.Inst.Grid.TryFindNearestValidSurroundingNode(sourceCoord, targetCoord, out Vector3Int nearestCoord, V3IStep.VoluntaryMovement, OccupySpace.Ground, State.Calc, 1.5f))
			{
				return false;
			}
			if (chosenActor.TryGetAttribute(out AtMoveRange moveRange) && chosenActor.TryGetAttribute(out AtAP apAttr))
			{
				abilPath.Clear();
				// When the nearest cell is outside the accessible area, its move weight becomes
				// the path length minus one, that is, the number of steps.
				if (!accessibleArea.TryGetValue(nearestCoord, out CoordTargetInfo nearestInfo))
				{
					if (!GM.Inst.Grid.CalculatePath(sourceCoord, nearestCoord, abilPath, int.MaxValue, float.MaxValue, chosenActor.GetMoveSpace(State.Calc), State.Active, V3IStep.VoluntaryMovement, null, chosenActor))
					{
						return false;
					}
					nearestInfo.weight = abilPath.Count - 1;
				}
				// AP left for moving after paying for the ability, capped by maxAPUse. For
				// example, 5 AP with a cap of 3 and a cost of 1 leaves 2; zero or less means no
				// movement is possible.
				int availableAp = Mathf.Min(apAttr.ap, maxAPUse) - ability.APCost;
				if (availableAp <= 0)
				{
					return false;
				}
				int apCost = moveRange.GetApCostOfRange(nearestInfo.weight);
				if (apCost > availableAp)
				{
					if (abilPath.Count <= 0 && !GM.Inst.Grid.CalculatePath(sourceCoord, nearestCoord, abilPath, int.MaxValue, float.MaxValue, chosenActor.GetMoveSpace(State.Calc), State.Active, V3IStep.VoluntaryMovement, null, chosenActor))
					{
						return false;
					}
					// Drops cells from the path's end until the remaining steps cost no more than
					// the available AP.
					do
					{
						abilPath.RemoveAt(abilPath.Count - 1);
						apCost = moveRange.GetApCostOfRange(abilPath.Count - 1);
					}
					while (apCost > availableAp);
					// localMod sets how many trailing path cells to test: the AoE radius for
					// zero-range abilities, otherwise the distance of the ability's range band.
					int localMod = 0;
					if (ability.TryGetStat(Ability.Stat.AbilityRange, out var stat) && stat == 0)
					{
						ability.TryGetStat(Ability.Stat.AoERadius, out localMod);
					}
					else
					{
						localMod = CommonBase<CommonAbility>.Inst.GetRangeData(stat).distance;
					}
					// Tests reach from the last localMod + 1 cells of the trimmed path, skipping
					// blocking cells. For example, with 6 cells and localMod 2, cells 3 to 5 are
					// checked.
					for (int pathIndex = Mathf.Max(abilPath.Count - 1 - localMod, 0); pathIndex < abilPath.Count; pathIndex++)
					{
						if (GM.Inst.Grid.IsCoordBlocking(abilPath[pathIndex]))
						{
							continue;
						}
						switch (rangeType)
						{
						case RangeType.AoE:
							reach = ability.GetAreaOfEffect(abilPath[pathIndex], abilPath[pathIndex]);
							break;
						case RangeType.Overwatch:
							reach = ability.GetOverwatchRange(abilPath[pathIndex]);
							break;
						case RangeType.Overlap:
						{
							reach = ability.GetRange(abilPath[pathIndex]);
							Dir pathDir = Util.ToDir(targetCoord - abilPath[pathIndex]);
							if (reach.ContainsKey(Util.Plus(abilPath[pathIndex], pathDir)))
							{
								reach = ability.GetAreaOfEffect(abilPath[pathIndex], Util.Plus(abilPath[pathIndex], pathDir));
							}
							break;
						}
						default:
							reach = ability.GetRange(abilPath[pathIndex]);
							break;
						}
						if (reach.ContainsKey(targetCoord))
						{
							return true;
						}
					}
					return false;
				}
				return true;
			}
			return false;
		}
		return reach.ContainsKey(targetCoord);
	}

	/// <summary>
	/// Reports a kill when the damage stat brings HP to zero or below, for example 4 HP against 5
	/// damage. An unkillable target instead loses that status and gets a false result with
	/// immunityLost set, so only a later check can report the kill.
	/// </summary>
	public static bool CanAbilityKillTarget(Ability ability, Actor target, out bool immunityLost)
	{
		immunityLost = false;
		if (ability.TryGetStat(Ability.Stat.Damage, out int damage) && target.TryGetAttribute(out AtHP attr) && attr.HP - damage <= 0)
		{
			if (GM.Inst.AIM.unkillableActors.Remove(target))
			{
				Util.ConditionalDebugLog($"Easy Immunity is removed for {target}");
				immunityLost = true;
				return false;
			}
			return true;
		}
		return false;
	}

	public bool CanAIAffordUltimate()
	{
		// The ultimate is affordable only at exactly 100 EP, and only if at least one actor in the
		// ultimate list can use its ultimate.
		if (GM.Inst.TryGetCurrentTeam(out TeamData teamData) && teamData.TryGetEp(out int ep) && ep == 100)
		{
			bool canUltimate = false;
			foreach (Actor ultimatePriorityActor in ultimatePriorityActors)
			{
				canUltimate |= ultimatePriorityActor.CanUltimate;
			}
			return canUltimate;
		}
		return false;
	}

	public WaitWhile EvaluateUltimateRules()
	{
		aiAction = null;
		SortAIUltimateList();
		return evaluateUltimateRoutine.Start(EvaluateAllActorsForUltimateRule());
	}

	/// <summary>
	/// Tries each ultimate rule in configured order, and within a rule each actor in ascending
	/// priority. The first actor whose ultimate satisfies the rule and who is still alive in the
	/// calculated state supplies aiAction, and the search stops. If nothing matches, aiAction stays
	/// null. It waits one frame after each actor it gets through and after each rule.
	/// </summary>
	private IEnumerator EvaluateAllActorsForUltimateRule()
	{
		int index = 0;
		while (index < CommonBase<CommonAI>.Inst.ultimateRules.Length)
		{
			CommonAI.UltimateRule ultimateRule = CommonBase<CommonAI>.Inst.ultimateRules[index];
			for (int i = 0; i < ultimatePriorityActors.Count; i++)
			{
				Actor actor = ultimatePriorityActors[i];
				if (!actor.IsAlive() || !actor.CanUltimate || !actor.CanMove)
				{
					continue;
				}
				if (actor.TryGetAttribute(out AtAIBehaviour attr))
				{
					Vector3Int targetCoord = Util.NULL_V3I;
					bool ruleMet = false;
					Ability ultimateAbility = attr.Behaviour.GameState.ultimateAbility;
					if (ultimateAbility == null)
					{
						continue;
					}
					// The navigation range is computed only during the first rule pass, and only
					// when none exists yet.
					if (index == 0 && ultimateAbility.UltimateRangeCount == 0)
					{
						ultimateAbility.CalculateNavigationRange(actor.ActiveState.coord);
					}
					switch (ultimateRule)
					{
					case CommonAI.UltimateRule.TakeOutTarget:
						// A kill shot also requires CanTakeKillShot to allow this actor by name.
						ruleMet = CommonBase<CommonAI>.Inst.CanTakeKillShot(actor.name) && ultimateAbility.CanDefeatEnemyActor(attr.Behaviour, out targetCoord);
						break;
					case CommonAI.UltimateRule.HealCommander:
						ruleMet = ultimateAbility.CanHealCommander(attr.Behaviour, out targetCoord);
						break;
					case CommonAI.UltimateRule.HealNamedGrunt:
						ruleMet = ultimateAbility.CanHealNamedGrunt(attr.Behaviour, out targetCoord);
						break;
					case CommonAI.UltimateRule.HitMultipleEnemies:
						ruleMet = ultimateAbility.CanHitMultipleEnemyActors(attr.Behaviour, out targetCoord);
						break;
					case CommonAI.UltimateRule.HealMultipleAllies:
						ruleMet = ultimateAbility.CanHealMultipleAllyActors(attr.Behaviour, out targetCoord);
						break;
					case CommonAI.UltimateRule.CaptureFlag:
						ruleMet = ultimateAbility.CanCaptureFlag(attr.Behaviour, out targetCoord);
						break;
					}
					if (ruleMet)
					{
						aiAction = ultimateAbility.GetAction(actor.ActiveState.coord, targetCoord);
						if (!actor.IsAlive(State.Calc))
						{
							aiAction = null;
						}
						else
						{
							Util.ConditionalDebugLog($"Valid AI {attr.Behaviour.Owner} " + $"for ultimate rule {ultimateRule}", attr.Behaviour.Owner);
							yield break;
						}
					}
				}
				yield return null;
			}
			Util.ConditionalDebugLog($"No valid AI for ultimate rule {ultimateRule}");
			yield return null;
			index++;
		}
	}

	/// <summary>
	/// Stops both coroutines before clearing state, so neither can write to aiAction afterwards.
	/// </summary>
	public void Cleanup()
	{
		if (selectAction.IsRunning)
		{
			selectAction.Stop(true);
		}
		if (evaluateUltimateRoutine.IsRunning)
		{
			evaluateUltimateRoutine.Stop(true);
		}
		orderedActors.Clear();
		ultimatePriorityActors.Clear();
		unkillableActors.Clear();
		chosenActor = null;
		aiAction = null;
	}

	public void ClearUnkillableActors()
	{
		unkillableActors.Clear();
	}

	/// <summary>
	/// Fallback for an actor with no AI behaviour. It attacks the nearest opposing target within
	/// the widest affordable ability's range and ends the actor's turn. Otherwise it moves, keeping
	/// the actor chosen only when CalculateMoveAction returns false.
	/// </summary>
	private void CalculateDefaultAction()
	{
		chosenActor.TryGetAttribute(out AtAP attr, State.Calc);
		// The chosen ability can be null if nothing fits the AP, and the actor then only moves.
		Ability ability = CalculateAbilityToUse(chosenActor, attr.ap);
		if (ability != null && ActionGenerator.FindNearestTarget(ability.GetRange(chosenActor.CalcState.coord), opposingTeam, out Vector3Int targetCoord, State.Calc))
		{
			aiAction = ActionGenerator.GetAttackAction(chosenActor, targetCoord, ref ability);
			chosenActor = null;
		}
		else if (CalculateMoveAction(attr))
		{
			chosenActor = null;
		}
	}

	/// <summary>
	/// Returns the affordable attack ability with the most cells in range. Ties keep the earlier
	/// ability; the result is null when nothing fits maxApCost.
	/// </summary>
	private Ability CalculateAbilityToUse(Actor actor, int maxApCost)
	{
		int bestRangeCount = -1;
		Ability result = null;
		if (GM.Inst.TryGetActorAbilityData(actor, State.Calc, out ActorAbilityData actorAbilityData))
		{
			foreach (Ability attackAbility in actorAbilityData.attackAbilities[State.Calc])
			{
				if (attackAbility.APCost <= maxApCost)
				{
					Dictionary<Vector3Int, CoordTargetInfo> range = attackAbility.GetRange(actor.CalcState.coord);
					if (range.Count > bestRangeCount)
					{
						bestRangeCount = range.Count;
						result = attackAbility;
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Moves toward the nearest opposing target within movement range. It returns false only when a
	/// movement action was made and AP should remain for an ability; the actor then stays chosen
	/// for another action.
	/// </summary>
	private bool CalculateMoveAction(AtAP atAP)
	{
		Grid grid = GM.Inst.Grid;
		int movementRange = chosenActor.CalcState.GetMovementRange(-1);
		moveNodes.Clear();
		moveNodes = grid.GetNodesInRange(chosenActor.CalcState.coord, moveNodes, movementRange, float.MaxValue, State.Active, OccupySpace.Ground, V3IStep.VoluntaryMovement, RangeMode.Free);
		if (ActionGenerator.FindNearestTarget(moveNodes, opposingTeam, out Vector3Int targetCoord, State.Calc))
		{
			// Aims one cell short of the target along its normalised direction from the actor.
			targetCoord -= Util.ToNormalDirection(targetCoord - chosenActor.CalcState.coord);
			if (!grid.TryFindNearestValidSurroundingNode(targetCoord, out Vector3Int validCoord, V3IStep.VoluntaryMovement, chosenActor.GetMoveSpace(State.Calc), chosenActor.CalcState.accessibleArea))
			{
				// With no valid cell near the target, no action is produced and the actor's turn
				// is ended.
				return true;
			}
			apPath.Clear();
			if (grid.CalculatePath(chosenActor.CalcState.coord, validCoord, apPath, int.MaxValue, float.MaxValue, chosenActor.GetMoveSpace(State.Calc), State.Calc, V3IStep.VoluntaryMovement, null, chosenActor))
			{
				chosenActor.TryGetAttribute(out AtMoveRange attr, State.Calc);
				int apCostOfRange = attr.GetApCostOfRange(apPath.Count - 1);
				// If the path uses exactly all the AP, it simply moves to the destination.
				if (apCostOfRange == atAP.ap)
				{
					aiAction = ActionGenerator.GetMovementAction(chosenActor, validCoord, false, true);
					return true;
				}
				// Picks an ability payable from the leftover AP. For example, 3 AP and a move
				// costing 1 allows abilities up to 2 AP.
				Ability ability = CalculateAbilityToUse(chosenActor, atAP.ap - apCostOfRange);
				if (ability == null)
				{
					aiAction = ActionGenerator.GetMovementAction(chosenActor, validCoord, false, true);
					return true;
				}
				int stopIndex = -1;
				// Finds the first path cell from which the ability's range contains the target,
				// and makes that cell the move destination.
				for (int i = 0; i < apPath.Count; i++)
				{
					foreach (KeyValuePair<Vector3Int, CoordTargetInfo> entry in ability.GetRange(apPath[i]))
					{
						if (entry.Key == targetCoord)
						{
							stopIndex = i;
							break;
						}
					}
					if (stopIndex > -1)
					{
						validCoord = apPath[i];
						break;
					}
				}
				if (stopIndex > -1)
				{
					for (int index = apPath.Count - 1; index > stopIndex; index--)
					{
						apPath.RemoveAt(index);
					}
				}
				aiAction = ActionGenerator.GetMovementAction(chosenActor, validCoord, false, true);
				return false;
			}
		}
		return true;
	}
}
