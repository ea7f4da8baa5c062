/*
 * Holds the level's grid: nodes keyed by integer coordinate, the set of actors on it for each
 * simulation State, and the spawners and grid blockers found in the scene, and answers spatial
 * queries over them. OnLMAwake must run first to create the containers. OnLevelStart then gathers
 * scene objects, links adjacent nodes and places actors on their nodes in the Active state, and
 * Cleanup tears this down again. ResetGridState makes the Calc actor set equal to the Active one,
 * so speculative work starts from the live state. Range flooding, blocking checks, line-of-fire
 * raycasts and spawn searches share scratch collections held in fields, so a returned scratch
 * dictionary or list is overwritten by the next call. A per-frame count of expensive calculations
 * is logged and reset in OnLateUpdate.
 */
using Syvebex.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

public class Grid
{
	/// <summary>
	/// One entry of the breadth-first queue in GetNodesInRange. It holds the node to expand, the
	/// weight its neighbours will receive, and a direction restriction in which Dir.MAX means any
	/// neighbour.
	/// </summary>
	public struct ProcessRangeData
	{
		public Node node;

		public int currWeight;

		public Dir dir;
	}

	/// <summary>
	/// Reaching this count only logs an error in TryAddSpawnStep and TryCreateActionStep; the spawn
	/// still goes ahead.
	/// </summary>
	public const int SPAWN_LIMIT = 12;

	/// <summary>
	/// ArtStub lists keyed by each stub's runtime type. OnLevelStart fills it and TryGetStubList
	/// reads it.
	/// </summary>
	private Dictionary<Type, List<ArtStub>> artStubDict = new Dictionary<Type, List<ArtStub>>();

	/// <summary>
	/// One actor set per State value below State.Null, indexed by that State.
	/// </summary>
	private StateWrapper<HashSet<Actor>> actors;

	/// <summary>
	/// Snapshot of the Calc set. ResetGridState loops over this copy rather than over the Calc set
	/// itself while it calls GM.Inst.RemoveActor.
	/// </summary>
	private HashSet<Actor> copyHashSet = new HashSet<Actor>();

	/// <summary>
	/// Scene nodes as FindObjectsOfType returned them. Cleanup sets this to null, so Nodes and
	/// OnLevelEnd rely on OnLevelStart having run since.
	/// </summary>
	private Node[] nodeArray;

	/// <summary>
	/// Coordinate lookup built with Util.V3ICOMPARER. Two scene nodes on the same rounded
	/// coordinate would make Dictionary.Add throw in OnLevelStart.
	/// </summary>
	private Dictionary<Vector3Int, Node> nodes;

	/// <summary>
	/// Incremented by GetNodesInRange and by the static CalculatePath when it is given a legal
	/// area; OnLateUpdate resets it each frame.
	/// </summary>
	private int expensiveCalculationsThisFrame;

	/// <summary>
	/// Shared empty list that GetActorsAtCoord returns for coordinates with no node. It is cleared
	/// on every miss, so callers should neither keep it nor add to it.
	/// </summary>
	private List<Actor> noActorList = new List<Actor>();

	private const int MAX_EXPENSIVE_CALCULATIONS_PER_FRAME = 15;

	/// <summary>
	/// Above this count the per-frame report becomes an error rather than a conditional log.
	/// </summary>
	private const int ERROR_EXPENSIVE_CALCULATIONS_PER_FRAME = 30;

	private List<ActorSpawner> spawners;

	/// <summary>
	/// Counts spawn steps built since the last OnLevelStart. It is compared with SPAWN_LIMIT only
	/// for logging.
	/// </summary>
	private int currentNumSpawns;

	/// <summary>
	/// Keys are the order in which GetComponentsInChildren returned the blockers under the Actors
	/// object, starting at 0. RemoveBlockerStep.BlockerIdxs refers to that order.
	/// </summary>
	private Dictionary<int, GridBlocker> gridBlockers;

	/// <summary>
	/// Scratch list that TryAddSpawnStep fills when a disabled spawner redirects a spawn onto a
	/// living player-controlled actor.
	/// </summary>
	private List<Actor> playerActors = new List<Actor>();

	/// <summary>
	/// Transform of the scene object named "Actors". Grid blockers are read from its children, and
	/// pooled actors are requested with it as their parent.
	/// </summary>
	private Transform actorParent;

	/// <summary>
	/// Scratch result of the ring search in TryFindValidSpawnCoord.
	/// </summary>
	private Dictionary<Vector3Int, CoordTargetInfo> surroundingCoords = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	/// <summary>
	/// Scratch flood result shared by both TryFindNearestValidSurroundingNode overloads.
	/// </summary>
	private Dictionary<Vector3Int, CoordTargetInfo> surroundingNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	/// <summary>
	/// Static predicate set in OnLMAwake. It is true for actors whose Active non-global abilities
	/// include AbCover.
	/// </summary>
	public static Func<Actor, bool> coverFilter;

	/// <summary>
	/// Scratch legal area filled by the instance CalculatePath when a distance limit is given.
	/// </summary>
	private Dictionary<Vector3Int, CoordTargetInfo> pathArea = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	private List<Vector3Int> added = new List<Vector3Int>();

	/// <summary>
	/// FIFO queue for GetNodesInRange. It is dequeued with RemoveAt(0), so each dequeue shifts the
	/// remaining entries.
	/// </summary>
	private List<ProcessRangeData> processDatas = new List<ProcessRangeData>();

	/// <summary>
	/// Together with prevStateContext this identifies what the canNodeBlockFire cache is valid for;
	/// a raycast with a different team or state clears the cache.
	/// </summary>
	private Team prevSourceTeam;

	/// <summary>
	/// ResetGridState sets this to State.MAX so the next raycast always clears the cache.
	/// </summary>
	private State prevStateContext;

	/// <summary>
	/// Memoised CanNodeBlockFire answers. They are valid only for one sourceTeam and state pair,
	/// and only until ResetGridState runs.
	/// </summary>
	private Dictionary<Node, bool> canNodeBlockFire = new Dictionary<Node, bool>(256);

	private HashSet<Vector3Int> coordsToRemove = new HashSet<Vector3Int>(Util.V3ICOMPARER);

	/// <summary>
	/// Per-direction scratch flags for RaycastBlockersInRange, indexed by cardinal Dir; diagBlocked
	/// and nCoord follow the same indexing.
	/// </summary>
	private bool[] cardinalBlocked = new bool[4];

	private bool[] diagBlocked = new bool[4];

	private Vector3Int[] nCoord = new Vector3Int[4];

	public HashSet<Actor> GetActors(State state)
	{
		return actors[state];
	}

	/// <summary>
	/// Team is treated as a flag mask: an actor matches when it shares any flag with team, and
	/// Team.None matches only actors that have no team. The caller's list is cleared first, so it
	/// holds only this call's matches.
	/// </summary>
	public void GetActorsInTeam(State state, Team team, ref List<Actor> teamActors)
	{
		teamActors.Clear();
		foreach (Actor actor in actors[state])
		{
			// Example: with team = Player|Computer_1, an actor on Computer_1 matches through the
			// shared bit. With team = None the bitwise test is always None, so the second clause
			// is needed.
			if ((actor.Team & team) != Team.None || (team == Team.None && actor.Team == Team.None))
			{
				teamActors.Add(actor);
			}
		}
	}

	public Node[] Nodes => nodeArray;

	/// <summary>
	/// Must run before any other member, since it creates the per-State actor sets, the node
	/// lookup, the spawner list and the blocker map that the rest of the class dereferences.
	/// </summary>
	public void OnLMAwake()
	{
		actors = new StateWrapper<HashSet<Actor>>();
		for (int i = 0; i < (int)State.Null; i++)
		{
			actors[i] = new HashSet<Actor>();
		}
		nodes = new Dictionary<Vector3Int, Node>(Util.V3ICOMPARER);
		spawners = new List<ActorSpawner>();
		gridBlockers = new Dictionary<int, GridBlocker>();
		coverFilter = delegate(Actor coverActor)
		{
			return GM.Inst.TryGetActorAbilityData(coverActor, State.Active, out var data) && Util.HasAbilityInList(data.nonGlobalAbilities[State.Active], typeof(AbCover));
		};
		currentNumSpawns = 0;
		Navigation.OnLMAWake();
	}

	/// <summary>
	/// Releases level data but keeps the containers created by OnLMAwake, so OnLevelStart can run
	/// again afterwards.
	/// </summary>
	public void Cleanup()
	{
		artStubDict.Clear();
		nodes.Clear();
		gridBlockers.Clear();
		foreach (ActorSpawner spawner in spawners)
		{
			spawner.Cleanup();
		}
		spawners.Clear();
		if (nodeArray != null)
		{
			foreach (Node node in nodeArray)
			{
				node.Cleanup();
			}
		}
		// An empty array is passed to Navigation.InitNavData after the nodes are cleaned, so
		// navigation data is rebuilt without the old nodes before the field becomes null.
		nodeArray = new Node[0];
		Navigation.InitNavData(nodeArray);
		nodeArray = null;
		for (int j = 0; j < (int)State.Null; j++)
		{
			actors[(State)j].Clear();
		}
	}

	/// <summary>
	/// The order of steps matters. Nodes must be in the lookup before neighbours are linked, before
	/// InitNavData and before actors look up their node. Grid blockers and actors are collected
	/// after the difficulty enablers' Setup has run.
	/// </summary>
	public void OnLevelStart()
	{
		artStubDict.Clear();
		nodes.Clear();
		gridBlockers.Clear();
		spawners.Clear();
		ArtStub[] artStubs = UnityEngine.Object.FindObjectsOfType<ArtStub>();
		foreach (ArtStub artStub in artStubs)
		{
			if (!artStubDict.TryGetValue(artStub.GetType(), out var stubs))
			{
				stubs = new List<ArtStub>();
				artStubDict.Add(artStub.GetType(), stubs);
			}
			stubs.Add(artStub);
		}
		for (int j = 0; j < (int)State.Null; j++)
		{
			actors[(State)j].Clear();
		}
		nodeArray = UnityEngine.Object.FindObjectsOfType<Node>();
		foreach (Node node in nodeArray)
		{
			node.OnLevelStart();
			// Dictionary.Add throws here if two nodes share a rounded coordinate.
			nodes.Add(node.Coord, node);
		}
		Navigation.InitNavData(nodeArray);
		// Links each node to every node one Dir step away, in both directions. Where the opposite
		// direction is also a Dir value, the same pair is reached again from the other node, so
		// AddNeighbour can see a pair twice.
		foreach (Node node in nodeArray)
		{
			for (int l = 0; l < (int)Dir.MAX; l++)
			{
				Node other = null;
				if (nodes.TryGetValue(Util.Plus(node.Coord, (Dir)l), out other))
				{
					node.AddNeighbour(other);
					other.AddNeighbour(node);
				}
			}
		}
		DifficultyEnabler[] difficultyEnablers = UnityEngine.Object.FindObjectsOfType<DifficultyEnabler>();
		foreach (DifficultyEnabler difficultyEnabler in difficultyEnablers)
		{
			difficultyEnabler.Setup();
		}
		// If the Actors object is missing, only an error is logged: no grid blockers are
		// registered and actorParent stays null for later pooled spawns.
		actorParent = GameObject.Find("Actors")?.transform;
		if (actorParent == null)
		{
			Debug.LogError("Actor Parent is NULL, please check scene set up");
		}
		else
		{
			GridBlocker[] componentsInChildren = actorParent.GetComponentsInChildren<GridBlocker>();
			int blockerIndex = 0;
			foreach (GridBlocker gridBlocker in componentsInChildren)
			{
				gridBlocker.OnLevelStart();
				gridBlockers.Add(blockerIndex, gridBlocker);
				blockerIndex++;
			}
		}
		Actor[] sceneActors = UnityEngine.Object.FindObjectsOfType<Actor>();
		// Each actor is placed at its rounded position. Actors with no node there are skipped and
		// never initialised, with an error unless IsAllowedOffGrid. Only placed actors join the
		// Active set.
		foreach (Actor actor in sceneActors)
		{
			if (!nodes.TryGetValue(VectorX.ToVector3Int(actor.transform.position), out var actorNode))
			{
				if (!actor.IsAllowedOffGrid)
				{
					Debug.LogError("There is no Node " + VectorX.ToVector3Int(actor.transform.position) + " for Actor " + actor.name, actor.gameObject);
				}
			}
			else
			{
				actor.Initialise();
				actor.OnActorAddedToGrid(State.Active);
				// Placed without an environment reaction, since this is initial setup rather than
				// movement.
				actor.SetNode(State.Active, actorNode, triggerEnvironmentReaction: false);
				actors[State.Active].Add(actor);
			}
		}
		spawners = new List<ActorSpawner>(UnityEngine.Object.FindObjectsOfType<ActorSpawner>());
		foreach (ActorSpawner spawner in spawners)
		{
			spawner.OnLevelStart();
		}
		currentNumSpawns = 0;
	}

	/// <summary>
	/// Throws if nodeArray is null, that is before OnLevelStart or after Cleanup.
	/// </summary>
	public void OnLevelEnd()
	{
		foreach (Node node in nodeArray)
		{
			node.OnLevelEnd();
		}
	}

	public bool TryGetStubList(Type type, out List<ArtStub> stubs)
	{
		return artStubDict.TryGetValue(type, out stubs);
	}

	/// <summary>
	/// Rebuilds the Calc set from the Active set. Calc-only actors, such as speculative spawns, are
	/// removed through GM first, and the fire-blocking cache is dropped because it may hold Calc
	/// results.
	/// </summary>
	public void ResetGridState()
	{
		copyHashSet.Clear();
		copyHashSet.UnionWith(actors[State.Calc]);
		foreach (Actor calcActor in copyHashSet)
		{
			if (!actors[State.Active].Contains(calcActor))
			{
				GM.Inst.RemoveActor(State.Calc, calcActor);
			}
		}
		copyHashSet.Clear();
		actors[State.Calc].Clear();
		actors[State.Calc].UnionWith(actors[State.Active]);
		canNodeBlockFire.Clear();
		prevStateContext = State.MAX;
		prevSourceTeam = Team.None;
	}

	/// <summary>
	/// Example: 20 calculations in a frame give a conditional log, 31 give an error, and 15 or
	/// fewer log nothing. The count always returns to zero.
	/// </summary>
	public void OnLateUpdate()
	{
		if (expensiveCalculationsThisFrame > ERROR_EXPENSIVE_CALCULATIONS_PER_FRAME)
		{
			Debug.LogError("Ran " + expensiveCalculationsThisFrame + " expensive Grid calculations this frame");
		}
		else if (expensiveCalculationsThisFrame > MAX_EXPENSIVE_CALCULATIONS_PER_FRAME)
		{
			Util.ConditionalDebugLog("Ran " + expensiveCalculationsThisFrame + " expensive Grid calculations this frame");
		}
		expensiveCalculationsThisFrame = 0;
	}

	public void ClearNodeDebug()
	{
	}

	/// <summary>
	/// Returns the node's own list for that state, or the shared empty list when the coordinate has
	/// no node.
	/// </summary>
	public List<Actor> GetActorsAtCoord(State state, Vector3Int coord)
	{
		if (nodes.TryGetValue(coord, out var node))
		{
			return node.GetActors(state);
		}
		noActorList.Clear();
		return noActorList;
	}

	/// <summary>
	/// Only the keys of nodeRange are used. A supplied list is cleared and refilled. When none is
	/// supplied a local list is built, so only the return value, true if any actor passed the
	/// filter, reaches the caller.
	/// </summary>
	public bool GetActorsInRange(Dictionary<Vector3Int, CoordTargetInfo> nodeRange, State state, List<Actor> actorsFound = null, Func<Actor, bool> filter = null)
	{
		if (actorsFound != null)
		{
			actorsFound.Clear();
		}
		else
		{
			actorsFound = new List<Actor>();
		}
		foreach (Vector3Int key in nodeRange.Keys)
		{
			List<Actor> actorsAtCoord = GetActorsAtCoord(state, key);
			foreach (Actor actor in actorsAtCoord)
			{
				if (filter != null)
				{
					if (filter(actor))
					{
						actorsFound.Add(actor);
					}
				}
				else
				{
					actorsFound.Add(actor);
				}
			}
		}
		return actorsFound.Count > 0;
	}

	/// <summary>
	/// Same as the dictionary overload. A coordinate listed twice adds its actors twice.
	/// </summary>
	public bool GetActorsInRange(List<Vector3Int> nodeRange, State state, List<Actor> actorsFound = null, Func<Actor, bool> filter = null)
	{
		if (actorsFound != null)
		{
			actorsFound.Clear();
		}
		else
		{
			actorsFound = new List<Actor>();
		}
		foreach (Vector3Int coord in nodeRange)
		{
			List<Actor> actorsAtCoord = GetActorsAtCoord(state, coord);
			foreach (Actor actor in actorsAtCoord)
			{
				if (filter != null)
				{
					if (filter(actor))
					{
						actorsFound.Add(actor);
					}
				}
				else
				{
					actorsFound.Add(actor);
				}
			}
		}
		return actorsFound.Count > 0;
	}

	public bool TryGetNodeAtCoord(Vector3Int coord, out Node node)
	{
		return nodes.TryGetValue(coord, out node);
	}

	public bool IsCoordValidNode(Vector3Int coord)
	{
		return nodes.ContainsKey(coord);
	}

	/// <summary>
	/// For each index, removes the blocker from the map, takes its actors off the Active grid and
	/// deactivates them. An index that is absent, including one repeated in the same step, logs an
	/// error. Returns true only when every index was found: {0,0} removes blocker 0 once and
	/// returns false.
	/// </summary>
	public bool TryRemoveGridBlockers(RemoveBlockerStep step)
	{
		int removedCount = 0;
		for (int i = 0; i < step.BlockerIdxs.Length; i++)
		{
			if (gridBlockers.TryGetValue(step.BlockerIdxs[i], out var blocker))
			{
				gridBlockers.Remove(step.BlockerIdxs[i]);
				foreach (Actor actor in blocker.Actors)
				{
					RemoveActorFromGrid(State.Active, actor);
					actor.gameObject.SetActive(value: false);
				}
				removedCount++;
			}
			else
			{
				Debug.LogError($"Failed to remove grid blocker at index {step.BlockerIdxs[i]}");
			}
		}
		return removedCount == step.BlockerIdxs.Length;
	}

	/// <summary>
	/// Team-member and dialogue-role types are first resolved to the concrete type picked by the
	/// mission or by CM, then the search recurses. Other types are matched by a scan of the Active
	/// actors, whatever state is passed.
	/// </summary>
	public bool TryFindPooledActor(PoolableActorType actorType, State state, out Actor outActor, SpawnTag tag = SpawnTag.Untagged)
	{
		outActor = null;
		if (Util.IsMultiplayerTeamMember(actorType))
		{
			if (LM.Inst.Mission.TryGetSelectedTeamMember(actorType, out var otherActorType))
			{
				TryFindPooledActor(otherActorType, state, out outActor, tag);
			}
			else
			{
				// This branch logs but does not return early; outActor is still null, so the
				// method returns false.
				Debug.LogError("Failed to find Actor for Team member " + actorType + ", Mission or Cutscene may not be spawning Actor on Team " + actorType);
			}
		}
		else if (Util.TryCastToDialogueRole(actorType, out var role))
		{
			if (CM.Inst.TryGetActorForRole(role, out var roleActorType))
			{
				TryFindPooledActor(roleActorType, state, out outActor, tag);
			}
			else
			{
				Debug.LogError("Failed to find Actor in " + role + ", Mission or Cutscene may not be spawning Actor in " + role);
				return false;
			}
		}
		else
		{
			PoolableActorPrefab actorPrefab = null;
			// Every match overwrites outActor, so when several actors match, the last one in
			// HashSet enumeration order is returned.
			foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active))
			{
				if (actor.TryGetPoolableActorPrefab(out actorPrefab) && actorPrefab.pooledActorType == actorType && (tag == SpawnTag.Untagged || tag == actorPrefab.spawnTag))
				{
					outActor = actor;
				}
			}
		}
		return outActor != null;
	}

	/// <summary>
	/// Like the PoolableActorType overload, but it compares the base type that CommonActor maps
	/// each pooled type to. It also scans the Active set, and the last match wins.
	/// </summary>
	public bool TryFindPooledActor(BaseActorType baseActorType, State state, out Actor outActor, SpawnTag tag = SpawnTag.Untagged)
	{
		outActor = null;
		PoolableActorPrefab actorPrefab = null;
		foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active))
		{
			if (actor.TryGetPoolableActorPrefab(out actorPrefab) && CommonBase<CommonActor>.Inst.TryGetBaseType(actorPrefab.pooledActorType, out var baseType) && baseType == baseActorType && (tag == SpawnTag.Untagged || tag == actorPrefab.spawnTag))
			{
				outActor = actor;
			}
		}
		return outActor != null;
	}

	/// <summary>
	/// Spawner positions are rounded to grid coordinates before the membership test.
	/// </summary>
	public void DisableSpawners(HashSet<Vector3Int> coords)
	{
		foreach (ActorSpawner spawner in spawners)
		{
			if (coords.Contains(VectorX.ToVector3Int(spawner.transform.position)))
			{
				spawner.SetDisabled();
			}
		}
	}

	public void EnableAllSpawners()
	{
		foreach (ActorSpawner spawner in spawners)
		{
			spawner.SetEnabled();
		}
	}

	/// <summary>
	/// Finds the spawner on spawnerCoord, moves the spawn to a free node nearby, and appends a
	/// pooled-actor AddToGrid step to the action after lastStep. If that step is added, a
	/// ClearActiveIcon visual step follows it, triggered on anim completion. Returns the add
	/// result, or StoppedPreAdd when no spawner or node is found.
	/// </summary>
	public StepAddResult TryAddSpawnStep(PoolableActorType type, Team team, Vector3Int spawnerCoord, ActionData action, out ActionStep addedStep, ActionTrigger trigger = null, ActionStep lastStep = null, bool requiresSpawner = true, bool forceClearCoord = false, bool forceAddStep = false, bool animateIn = true, SpawnTag spawnTag = SpawnTag.Untagged, bool spawnInvisible = false)
	{
		addedStep = null;
		bool foundSpawn = false;
		ActorSpawner actorSpawner = null;
		if (requiresSpawner)
		{
			foreach (ActorSpawner spawner in spawners)
			{
				if (!(VectorX.ToVector3Int(spawner.transform.position) == spawnerCoord))
				{
					continue;
				}
				// A disabled spawner sends the spawn to the coordinate of a random living
				// player-controlled actor. actorSpawner stays null, so later error logs carry no
				// context object.
				if (spawner.DisabledSpawningHere)
				{
					GetActorsInTeam(State.Active, Team.PlayerControlled, ref playerActors);
					for (int playerIndex = playerActors.Count - 1; playerIndex >= 0; playerIndex--)
					{
						if (!playerActors[playerIndex].IsAlive(State.Active))
						{
							playerActors.RemoveAt(playerIndex);
						}
					}
					if (playerActors.Count <= 0)
					{
						// With no living player actor, the search moves on to any other spawner on
						// the same coordinate. If there is none, foundSpawn stays false and the
						// "No spawner found" error follows.
						continue;
					}
					spawnerCoord = playerActors[UnityEngine.Random.Range(0, playerActors.Count)].ActiveState.coord;
					foundSpawn = true;
					break;
				}
				actorSpawner = spawner;
				foundSpawn = true;
				break;
			}
		}
		else
		{
			foundSpawn = true;
		}
		if (foundSpawn && TryGetNodeAtCoord(spawnerCoord, out var node))
		{
			// Searches the Calc state with three rings. On failure the error is logged and the
			// step is still built, using whatever node the search last assigned.
			if (!TryFindValidSpawnCoord(spawnerCoord, out node, State.Calc, spawnerCoordCanBeValid: true, 3, null, forceClearCoord))
			{
				Debug.LogError($"Couldn't find any valid node for spawner coord {spawnerCoord},", actorSpawner);
			}
			PooledActorData pooledActorData = new PooledActorData
			{
				actorType = type,
				coord = node.Coord,
				team = team,
				tag = spawnTag,
				spawnInvisible = spawnInvisible
			};
			ActionStep actionStep = ActionStep.CreatePooledActor(null, PooledActorStep.AddToGrid, pooledActorData, trigger);
			StepAddResult result = action.TryAddNextStep(lastStep, actionStep);
			// Counted even when the step is not added, so SPAWN_LIMIT tracks attempts.
			currentNumSpawns++;
			if (currentNumSpawns >= SPAWN_LIMIT)
			{
				Debug.LogError($"Spawning Mission Actor {currentNumSpawns}! The limit is {SPAWN_LIMIT}!");
			}
			if (result == StepAddResult.Added)
			{
				addedStep = actionStep;
				// The icon is cleared at spawnerCoord, the spawner or redirect coordinate, not at
				// node.Coord where the actor will appear.
				ActionStep clearIconStep = ActionStep.CreateVisualStep(null, VisualStep.ClearActiveIcon, spawnerCoord, Icon.MAX, CommonGraphic.Default, UIGridIcons.LifeSpan.UntilSpawn, 1f, ActionTrigger.Create(ActionTrigger.TriggerType.AnimComplete, null, default(Vector3Int), 1));
				action.TryAddNextStep(actionStep, clearIconStep);
			}
			return result;
		}
		Debug.LogError($"No spawner found at {spawnerCoord}");
		return StepAddResult.StoppedPreAdd;
	}

	/// <summary>
	/// Simpler variant of TryAddSpawnStep. Disabled spawners are not redirected, the search uses
	/// the Active state, and the step is returned without being attached to any action, with only
	/// type and coord set.
	/// </summary>
	public bool TryCreateActionStep(PoolableActorType type, Vector3Int spawnerCoord, out ActionStep addedStep, bool requiresSpawner = true, bool forceClearCoord = false, bool forceAddStep = false, bool animateIn = true)
	{
		addedStep = null;
		bool foundSpawn = false;
		ActorSpawner actorSpawner = null;
		if (requiresSpawner)
		{
			foreach (ActorSpawner spawner in spawners)
			{
				if (VectorX.ToVector3Int(spawner.transform.position) == spawnerCoord)
				{
					actorSpawner = spawner;
					foundSpawn = true;
					break;
				}
			}
		}
		else
		{
			foundSpawn = true;
		}
		if (foundSpawn && TryGetNodeAtCoord(spawnerCoord, out var node))
		{
			if (!TryFindValidSpawnCoord(spawnerCoord, out node, State.Active, spawnerCoordCanBeValid: true, 3, null, forceClearCoord))
			{
				Debug.LogError($"Couldn't find any valid node for spawner coord {spawnerCoord},", actorSpawner);
			}
			PooledActorData poolData = new PooledActorData
			{
				actorType = type,
				coord = node.Coord
			};
			addedStep = ActionStep.CreatePooledActor(null, PooledActorStep.AddToGrid, poolData);
			currentNumSpawns++;
			if (currentNumSpawns >= SPAWN_LIMIT)
			{
				Debug.LogError($"Spawning Mission Actor {currentNumSpawns}! The limit is {SPAWN_LIMIT}!");
			}
			return true;
		}
		Debug.LogError($"No spawner found at {spawnerCoord}");
		return false;
	}

	/// <summary>
	/// True when spawnCoord has no actors and may be used itself, with spawnNode left on it. When
	/// it is occupied or not allowed, the method either force-clears it or searches growing rings
	/// for an empty node. False when spawnCoord has no node or no ring yields a free one.
	/// </summary>
	public bool TryFindValidSpawnCoord(Vector3Int spawnCoord, out Node spawnNode, State state = State.Active, bool spawnerCoordCanBeValid = true, int maxIterations = 3, HashSet<Vector3Int> invalidCoords = null, bool forceClearCoord = false)
	{
		if (!TryGetNodeAtCoord(spawnCoord, out spawnNode))
		{
			return false;
		}
		List<Actor> actors = spawnNode.GetActors(state);
		if (actors.Count > 0 || !spawnerCoordCanBeValid)
		{
			// Force-clearing needs spawnerCoordCanBeValid. The occupants' removal is only queued
			// through InjectAction, but the coordinate is reported valid at once.
			if (forceClearCoord && spawnerCoordCanBeValid)
			{
				ActionData action = ActionData.Create(null, spawnCoord, spawnCoord);
				ActionStep lastStep = null;
				foreach (Actor actor in actors)
				{
					Util.ConditionalDebugLog("FORCE REMOVING ACTOR " + actor.name + " FOR SPAWN!");
					ActionStep actionStep = ActionStep.CreateActor(actor, ActorStep.RemoveFromGrid);
					// The chain skips steps that were stopped before being added, so each later
					// removal links to the last step that was actually added.
					if (action.TryAddNextStep(lastStep, actionStep) != StepAddResult.StoppedPreAdd)
					{
						lastStep = actionStep;
					}
				}
				GM.Inst.InjectAction(action);
				return true;
			}
			bool foundSpawn = false;
			int iteration = 0;
			int ring = 0;
			while (!foundSpawn && iteration < maxIterations)
			{
				ring++;
				surroundingCoords.Clear();
				// The radius grows as ring * 1.45, so 1.45, 2.9, 4.35 with the default of 3
				// iterations. The first ring just covers the 8 surrounding cells.
				surroundingCoords = GetNodesInRange(spawnCoord, surroundingCoords, int.MaxValue, ring * 1.45f, state, OccupySpace.None, V3IStep.VoluntaryMovement, RangeMode.Free, 1, null, includeCoord: false);
				// The first empty node not in invalidCoords wins, in dictionary enumeration order
				// rather than by distance. On a miss, spawnNode is left on the last node
				// inspected.
				foreach (Vector3Int key in surroundingCoords.Keys)
				{
					if (TryGetNodeAtCoord(key, out spawnNode))
					{
						actors = spawnNode.GetActors(state);
						if (actors.Count != 0)
						{
							continue;
						}
						if (invalidCoords == null || !invalidCoords.Contains(key))
						{
							foundSpawn = true;
							return true;
						}
					}
				}
				iteration++;
			}
			if (!foundSpawn)
			{
				return false;
			}
		}
		return spawnerCoordCanBeValid;
	}

	/// <summary>
	/// Public entry point that resolves the coordinate to its node. Unknown coordinates return
	/// false with a null prefab.
	/// </summary>
	public bool TryAddPooledActorToGrid(PooledActorData actorData, State state, out PoolableActorPrefab spawnedPrefab, Team overrideTeam = Team.None)
	{
		if (nodes.TryGetValue(actorData.coord, out var node))
		{
			return TryAddPooledActorToGrid(node, actorData, state, out spawnedPrefab, overrideTeam);
		}
		spawnedPrefab = null;
		return false;
	}

	/// <summary>
	/// Places a pooled actor on node in the given state, assigns its team, applies the spawn
	/// options in actorData, and notifies GM and BM. It refuses when the node already holds an
	/// actor of the same pooled type, or when GM has no pooled actor to give.
	/// </summary>
	private bool TryAddPooledActorToGrid(Node node, PooledActorData actorData, State state, out PoolableActorPrefab spawnedPrefab, Team overrideTeam = Team.None)
	{
		if (node != null)
		{
			foreach (Actor actor in node.GetActors(state))
			{
				if (actor.TryGetPoolableActorPrefab(out var actorPrefab) && actorData.actorType == actorPrefab.pooledActorType)
				{
					spawnedPrefab = null;
					return false;
				}
			}
			PoolableActorPrefab pooledActor = GM.Inst.GetPooledActor(actorData.actorType, node.Coord, actorParent);
			if (pooledActor != null)
			{
				// Calc is reset to Active before placement, so both states start equal for the new
				// actor.
				pooledActor.actor.CalcState.ResetToState(pooledActor.actor.ActiveState);
				pooledActor.actor.SetNode(state, node, triggerEnvironmentReaction: false);
				actors[state].Add(pooledActor.actor);
				pooledActor.actor.OnActorAddedToGrid(state);
				// These branches exclude each other. An AI actor spawned in Active state goes to
				// the AI manager, and neither overrideTeam nor the two-player team applies. In
				// Calc state the AI check fails, so overrideTeam is used.
				if (pooledActor.actor.TryGetAttribute<AtAIBehaviour>(out var aiBehaviour, State.Active) && state == State.Active)
				{
					GM.Inst.AIM.OnAISpawn(pooledActor.actor, aiBehaviour.Behaviour);
				}
				else if (overrideTeam != Team.None)
				{
					if (pooledActor.actor.TryGetAttribute<AtTeam>(out var teamAttribute, State.Active) && teamAttribute.team != overrideTeam)
					{
						teamAttribute.team = overrideTeam;
						pooledActor.actor.RefreshTeam();
					}
				}
				else if (LM.Inst.Mission != null && LM.Inst.Mission.SupportingTwoPlayers && state == State.Active && pooledActor.actor.TryGetAttribute<AtTeam>(out var playerTeamAttribute, State.Active) && Util.IsFriend(playerTeamAttribute.team, Team.Player) && LM.Inst.Mission.TryGetPlayerTeamForActor(pooledActor.pooledActorType, out var team))
				{
					playerTeamAttribute.team = team;
					pooledActor.actor.RefreshTeam();
				}
				pooledActor.spawnTag = actorData.tag;
				if (actorData.spawnWithLookAt)
				{
					pooledActor.actor?.Avatar.LookAt(actorData.lookAtOnSpawn, 0f);
				}
				if (actorData.startHP > 0 && pooledActor.actor.TryGetAttribute<AtHP>(out var hpAttribute, State.Active))
				{
					hpAttribute.SetHP(actorData.startHP);
					// Calc is reset again so it picks up the new HP.
					pooledActor.actor.CalcState.ResetToState(pooledActor.actor.ActiveState);
					if (pooledActor.actor.TryGetOverheadUI<UIActorOverheadPanel>(out var ui))
					{
						ui.UpdateUI(ui.Expanded, hpAttribute.HP, pooledActor.actor.ActiveState.coord);
					}
				}
				spawnedPrefab = pooledActor;
				GM.Inst.OnActorAddedToGrid(pooledActor.actor);
				// Spawns during play in Active state get OnTurnStart at once, with the current
				// team's actors, or null when GM reports no current team.
				if (state == State.Active && GM.Inst.IsPlayingLevel)
				{
					List<Actor> actorsOnTeam = null;
					if (GM.Inst.TryGetCurrentTeam(out var teamData))
					{
						actorsOnTeam = teamData.Actors;
					}
					pooledActor.actor.OnTurnStart(pooledActor.actor.Team, actorsOnTeam);
				}
				if (actorData.spawnInvisible)
				{
					pooledActor.actor.Avatar.MakeInvisible();
				}
				BM.Inst.OnActorAddedToGrid(pooledActor.actor);
				return true;
			}
		}
		spawnedPrefab = null;
		return false;
	}

	public bool TryGetPooledActorFromGrid(Vector3Int coord, PoolableActorType actorType, State state, out PoolableActorPrefab actorPrefab)
	{
		if (nodes.TryGetValue(coord, out var node))
		{
			return TryGetPooledActorFromGrid(node, actorType, state, out actorPrefab);
		}
		actorPrefab = null;
		return false;
	}

	/// <summary>
	/// Returns the first actor on the node whose pooled type matches. A null node returns false.
	/// </summary>
	public bool TryGetPooledActorFromGrid(Node node, PoolableActorType actorType, State state, out PoolableActorPrefab actorPrefab)
	{
		if (node != null)
		{
			foreach (Actor actor in node.GetActors(state))
			{
				if (actor.TryGetPoolableActorPrefab(out actorPrefab) && actorPrefab.pooledActorType == actorType)
				{
					return true;
				}
			}
		}
		actorPrefab = null;
		return false;
	}

	/// <summary>
	/// Resets the actor to its source prefab and reparents it under GM's pooled-actor parent.
	/// </summary>
	private void RemovePooledActorFromGrid(State state, PoolableActorPrefab poolablePrefab)
	{
		poolablePrefab.actor.ResetToPrefab(poolablePrefab.sourceActor);
		poolablePrefab.transform.SetParent(GM.Inst.PooledActorPrefabParent.transform);
	}

	/// <summary>
	/// Takes the actor off the node at its coordinate for that state and out of that state's set,
	/// then notifies it. Pool-spawned actors are reset and reparented. The GameObject is
	/// deactivated whichever state is passed.
	/// </summary>
	public void RemoveActorFromGrid(State state, Actor actor)
	{
		if (TryGetNodeAtCoord(actor.GetState(state).coord, out var node))
		{
			node.RemoveActorFromNode(state, actor);
		}
		actors[state].Remove(actor);
		actor.OnActorRemovedFromGrid(state);
		if (actor.TryGetPoolableActorPrefab(out var prefab) && prefab.spawnedThroughPool)
		{
			RemovePooledActorFromGrid(state, prefab);
		}
		actor.gameObject.SetActive(value: false);
		// Only logs null entries found in the Active set; nothing is removed.
		foreach (Actor activeActor in actors[State.Active])
		{
			if (activeActor == null)
			{
				Debug.LogError("FOUND NULL ACTOR");
			}
		}
	}

	/// <summary>
	/// Floods from targetCoord within literalDistance, where the default 1.5 covers the eight
	/// surrounding cells. It picks the cell closest to startCoord that is not blocking and has at
	/// least one non-blocking neighbour. Returns false, with coord left at Util.MAX_V3I, when none
	/// qualifies.
	/// </summary>
	public bool TryFindNearestValidSurroundingNode(Vector3Int startCoord, Vector3Int targetCoord, out Vector3Int coord, V3IStep moveContext, OccupySpace occupySpace, State contextState, float literalDistance = 1.5f)
	{
		surroundingNodes.Clear();
		surroundingNodes = GetNodesInRange(targetCoord, surroundingNodes, int.MaxValue, literalDistance, contextState, OccupySpace.None, moveContext);
		coord = Util.MAX_V3I;
		float nearestDistance = float.MaxValue;
		foreach (KeyValuePair<Vector3Int, CoordTargetInfo> surroundingNode in surroundingNodes)
		{
			float distance = Vector3Int.Distance(startCoord, surroundingNode.Key);
			bool blocked = IsCoordBlocking(surroundingNode.Key, occupySpace, contextState, moveContext);
			bool hasOpenNeighbour = false;
			if (TryGetNodeAtCoord(surroundingNode.Key, out var node))
			{
				foreach (Node neighbour in node.Neighbours)
				{
					hasOpenNeighbour |= !IsCoordBlocking(neighbour.Coord, occupySpace, contextState, moveContext);
				}
			}
			if (distance < nearestDistance && !blocked && hasOpenNeighbour)
			{
				coord = surroundingNode.Key;
				nearestDistance = distance;
			}
		}
		return coord != Util.MAX_V3I;
	}

	/// <summary>
	/// Variant that uses a precomputed reachable area. Among the non-blocking flooded cells found
	/// in accessableArea, it picks the one with the lowest weight there. Ties keep the first found,
	/// because the comparison is strict.
	/// </summary>
	public bool TryFindNearestValidSurroundingNode(Vector3Int targetCoord, out Vector3Int coord, V3IStep moveContext, OccupySpace occupySpace, Dictionary<Vector3Int, CoordTargetInfo> accessableArea, float literalDistance = 1.5f)
	{
		surroundingNodes.Clear();
		surroundingNodes = GetNodesInRange(targetCoord, surroundingNodes, int.MaxValue, literalDistance, State.Active, OccupySpace.None, moveContext);
		coord = Util.MAX_V3I;
		int lowestWeight = int.MaxValue;
		foreach (KeyValuePair<Vector3Int, CoordTargetInfo> surroundingNode in surroundingNodes)
		{
			if (!IsCoordBlocking(surroundingNode.Key, occupySpace) && accessableArea.TryGetValue(surroundingNode.Key, out var areaInfo) && areaInfo.weight < lowestWeight)
			{
				coord = surroundingNode.Key;
				lowestWeight = areaInfo.weight;
			}
		}
		return coord != Util.MAX_V3I;
	}

	/// <summary>
	/// Aims maxRange cells from sourceCoord along direction, then steps back one direction unit at
	/// a time until a cell is in the accessible area and not blocking. Example: direction (1,0,0),
	/// range 3 tries offsets 3, 2 and 1. If none is valid, maxRange reaches 0 and Util.NULL_V3I is
	/// returned.
	/// </summary>
	public Vector3Int GetFurthestValidCoordInDirection(Vector3Int sourceCoord, Vector3 direction, Actor actor, V3IStep moveContext, State contextState, int maxRange = 0, Dictionary<Vector3Int, CoordTargetInfo> accessibleArea = null)
	{
		Vector3Int result = Util.NULL_V3I;
		// Defaults to the actor's Calc accessible area; a maxRange of zero or less is derived from
		// the actor's AP and move range.
		accessibleArea = accessibleArea ?? actor.CalcState.accessibleArea;
		if (maxRange <= 0 && actor.TryGetAttribute<AtAP>(out var apAttribute, contextState) && actor.TryGetAttribute<AtMoveRange>(out var moveRangeAttribute, contextState))
		{
			maxRange = moveRangeAttribute.GetRangeForAp(apAttribute.ap);
		}
		if (maxRange > 0)
		{
			Vector3Int coord = Vector3Int.RoundToInt((Vector3)sourceCoord + direction * maxRange);
			bool found = false;
			while (!found && maxRange > 0)
			{
				if (accessibleArea.ContainsKey(coord) && !IsCoordBlocking(coord, actor.CalcState.occupyingSpace, contextState, moveContext, actor, actor))
				{
					found = true;
				}
				if (!found)
				{
					coord = Vector3Int.RoundToInt((Vector3)coord - direction);
					maxRange--;
				}
			}
			if (maxRange > 0)
			{
				result = coord;
			}
		}
		return result;
	}

	/// <summary>
	/// Opposite search to GetFurthestValidCoordInDirection. It starts minRange cells from the
	/// actor's Calc coordinate, not from sourceCoord, and walks outward. Example: minRange 1 with
	/// an AP range of 3 tries offsets 1, 2 and 3, else returns Util.NULL_V3I. Actors without AP or
	/// move range also get NULL_V3I.
	/// </summary>
	public Vector3Int GetClosestValidCoordInDirection(Vector3Int sourceCoord, Vector3 direction, int minRange, Actor actor, V3IStep moveContext, State contextState)
	{
		Vector3Int result = Util.NULL_V3I;
		if (actor.TryGetAttribute<AtAP>(out var apAttribute, contextState) && actor.TryGetAttribute<AtMoveRange>(out var moveRangeAttribute, contextState))
		{
			int rangeForAp = moveRangeAttribute.GetRangeForAp(apAttribute.ap);
			int range = minRange;
			Vector3Int coord = Vector3Int.RoundToInt((Vector3)actor.CalcState.coord + direction * range);
			bool found = false;
			while (!found && rangeForAp >= range)
			{
				if (actor.CalcState.accessibleArea.ContainsKey(coord) && !IsCoordBlocking(coord, actor.CalcState.occupyingSpace, contextState, moveContext, actor, actor))
				{
					found = true;
				}
				if (!found)
				{
					coord = Vector3Int.RoundToInt((Vector3)coord + direction);
					range++;
				}
			}
			if (range <= rangeForAp)
			{
				result = coord;
			}
		}
		return result;
	}

	/// <summary>
	/// Index 0 is checked too, so a path that starts on the mover's own cell needs that mover as
	/// ignoreActor. Example: 5 coords with index 2 blocking and trim on leave indices 0 and 1, and
	/// the method returns false.
	/// </summary>
	public bool ValidatePath(List<Vector3Int> path, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, V3IStep moveContext = V3IStep.VoluntaryMovement, Actor ignoreActor = null, bool trim = false)
	{
		int blockedIndex = -1;
		for (int i = 0; i < path.Count; i++)
		{
			if (IsCoordBlocking(path[i], occupyingSpace, stateContext, moveContext, ignoreActor))
			{
				blockedIndex = i;
				break;
			}
		}
		if (blockedIndex >= 0 && trim)
		{
			path.RemoveRange(blockedIndex, path.Count - blockedIndex);
		}
		return blockedIndex == -1;
	}

	public bool CalculatePath(Vector3Int start, Vector3Int end, List<Vector3Int> path, int manhattanDistance = int.MaxValue, float literalDistance = float.MaxValue, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, V3IStep moveContext = V3IStep.VoluntaryMovement, Actor ignoreActor = null, Actor pathActor = null)
	{
		pathArea.Clear();
		// With both limits left at their maximum, no area is built and navigation is unrestricted.
		// Otherwise a flood from start into the shared pathArea bounds the search.
		Dictionary<Vector3Int, CoordTargetInfo> legalArea = ((manhattanDistance == int.MaxValue && literalDistance == float.MaxValue) ? null : GetNodesInRange(start, pathArea, manhattanDistance, literalDistance, stateContext, occupyingSpace, moveContext));
		return CalculatePath(start, end, path, legalArea, occupyingSpace, stateContext, moveContext, ignoreActor, pathActor);
	}

	/// <summary>
	/// Only searches with a legal area count as expensive calculations for the per-frame report.
	/// </summary>
	public static bool CalculatePath(Vector3Int start, Vector3Int end, List<Vector3Int> path, Dictionary<Vector3Int, CoordTargetInfo> legalArea, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, V3IStep moveContext = V3IStep.VoluntaryMovement, Actor ignoreActor = null, Actor pathActor = null)
	{
		if (legalArea != null)
		{
			GM.Inst.Grid.expensiveCalculationsThisFrame++;
		}
		if (Navigation.CalculatePath(start, end, path, legalArea, occupyingSpace, stateContext, moveContext, ignoreActor, pathActor))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Walks from start in the normalised direction until manhattanDistance steps are taken, the
	/// grid ends or a cell blocks. Blocking is tested in State.Calc whatever stateContext is
	/// passed. True when at least one step beyond start was added.
	/// </summary>
	public static bool CalculatePathInDir(Vector3Int start, Vector3Int dir, List<Vector3Int> path, int manhattanDistance = int.MaxValue, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, V3IStep moveContext = V3IStep.VoluntaryMovement, Actor ignoreActor = null)
	{
		dir = Util.ToNormalDirection(dir);
		path.Clear();
		Vector3Int coord = start;
		path.Add(coord);
		for (int i = 0; i < manhattanDistance; i++)
		{
			coord += dir;
			if (!GM.Inst.Grid.TryGetNodeAtCoord(coord, out var _) || GM.Inst.Grid.IsCoordBlocking(coord, occupyingSpace, State.Calc, moveContext, ignoreActor))
			{
				break;
			}
			path.Add(coord);
		}
		return path.Count > 1;
	}

	/// <summary>
	/// Thin wrapper that forwards to Navigation with the team priorities.
	/// </summary>
	public bool CalculatePathPastUnits(Vector3Int start, Vector3Int end, out Navigation.PassUnitData pathData, Dictionary<Vector3Int, CoordTargetInfo> legalArea, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, Actor ignoreActor = null, Team priorityTeam = Team.Computer_1, Team secondaryTeam = Team.None)
	{
		return Navigation.CalculatePathPastUnits(start, end, out pathData, legalArea, priorityTeam, secondaryTeam, occupyingSpace, stateContext);
	}

	/// <summary>
	/// Breadth-first flood from coord that adds reachable coordinates to nodesInRange and returns
	/// the same dictionary. Weight counts steps from forceWeight: with forceWeight 1 and
	/// manhattanDistance 2, the first ring gets weight 1 and is expanded, and the second gets
	/// weight 2 and is marked perimeter. Cells beyond literalDistance or blocking are skipped, and
	/// they mark the node being expanded as perimeter.
	/// </summary>
	public Dictionary<Vector3Int, CoordTargetInfo> GetNodesInRange(Vector3Int coord, Dictionary<Vector3Int, CoordTargetInfo> nodesInRange, int manhattanDistance = int.MaxValue, float literalDistance = float.MaxValue, State stateContext = State.Active, OccupySpace occupyingSpace = OccupySpace.None, V3IStep moveContext = V3IStep.VoluntaryMovement, RangeMode rangeMode = RangeMode.Free, int forceWeight = 1, Actor ignoreActor = null, bool includeCoord = false)
	{
		GM.Inst.Grid.expensiveCalculationsThisFrame++;
		if (includeCoord && !nodesInRange.ContainsKey(coord))
		{
			nodesInRange.Add(coord, default(CoordTargetInfo));
		}
		// A zero or negative limit, or a coordinate without a node, returns the dictionary
		// unchanged, apart from the optional includeCoord entry.
		if (manhattanDistance <= 0 || literalDistance <= 0f || !nodes.TryGetValue(coord, out var currentNode))
		{
			return nodesInRange;
		}
		added.Clear();
		processDatas.Clear();
		Dictionary<Vector3Int, CoordTargetInfo> result = nodesInRange;
		switch (rangeMode)
		{
		case RangeMode.Free:
			processDatas.Add(new ProcessRangeData
			{
				node = currentNode,
				currWeight = forceWeight,
				dir = Dir.MAX
			});
			break;
		case RangeMode.Cardinal:
		{
			for (int j = 0; j < (int)Dir.MAX; j++)
			{
				processDatas.Add(new ProcessRangeData
				{
					node = currentNode,
					currWeight = forceWeight,
					dir = (Dir)j
				});
			}
			break;
		}
		case RangeMode.Melee:
			processDatas.Add(new ProcessRangeData
			{
				node = currentNode,
				currWeight = forceWeight,
				dir = Dir.MAX
			});
			// Melee ignores the given distance: radius 1.5 reaches the eight surrounding cells.
			manhattanDistance = int.MaxValue;
			literalDistance = 1.5f;
			break;
		case RangeMode.Self:
			processDatas.Add(new ProcessRangeData
			{
				node = currentNode,
				currWeight = forceWeight,
				dir = Dir.MAX
			});
			result.Add(currentNode.Coord, default(CoordTargetInfo));
			// Radius 0.5 excludes every neighbour, so only the centre remains, and the
			// out-of-range neighbours mark it perimeter.
			literalDistance = 0.5f;
			break;
		case RangeMode.Square:
			processDatas.Add(new ProcessRangeData
			{
				node = currentNode,
				currWeight = forceWeight,
				dir = Dir.MAX
			});
			// Example: manhattanDistance 2 gives radius 2.84, which keeps the corner at distance
			// about 2.83, so the result is a 5x5 square. With 1, the radius 1.42 just keeps the
			// diagonals.
			literalDistance = 1.42f * manhattanDistance;
			manhattanDistance = int.MaxValue;
			break;
		default:
			Debug.LogError("RangeMode " + rangeMode + " not supported");
			break;
		}
		Vector3 centre = currentNode.Coord;
		int weight = forceWeight;
		int maxWeight = manhattanDistance;
		float sqrLiteralDistance = literalDistance * literalDistance;
		// A centre already present as perimeter, from includeCoord or an earlier call, is
		// rewritten with only its weight. The centre itself is not excluded: expanding a neighbour
		// can reach it and add it unless it blocks.
		if (result.TryGetValue(currentNode.Coord, out var centreInfo) && centreInfo.isPerimeter)
		{
			result[currentNode.Coord] = new CoordTargetInfo(centreInfo.weight);
		}
		while (processDatas.Count > 0)
		{
			added.Clear();
			currentNode = processDatas[0].node;
			weight = processDatas[0].currWeight;
			Dir dir = processDatas[0].dir;
			processDatas.RemoveAt(0);
			foreach (Node neighbour in currentNode.Neighbours)
			{
				Vector3Int neighbourCoord = neighbour.Coord;
				if (dir != Dir.MAX && !(neighbourCoord == Util.Plus(currentNode.Coord, dir)))
				{
					continue;
				}
				bool blocked = false;
				CoordTargetInfo info = default(CoordTargetInfo);
				// Out-of-radius cells count as blocked without calling IsCoordBlocking. The radius
				// is compared in squared form around the original centre.
				blocked = ((!((centre - (Vector3)neighbourCoord).sqrMagnitude > sqrLiteralDistance)) ? IsCoordBlocking(neighbourCoord, occupyingSpace, stateContext, moveContext, ignoreActor) : true);
				if (!blocked)
				{
					if (result.TryGetValue(neighbourCoord, out var existingInfo))
					{
						// A cell is revisited only by a strictly lower weight, which then
						// overwrites it and expands it again.
						if (existingInfo.weight <= weight)
						{
							continue;
						}
						info.weight = weight;
						if (weight < maxWeight)
						{
							result[neighbourCoord] = info;
							processDatas.Add(new ProcessRangeData
							{
								node = neighbour,
								currWeight = weight + 1,
								dir = dir
							});
						}
						else
						{
							info.isPerimeter = true;
							result[neighbourCoord] = info;
						}
					}
					else
					{
						info.weight = weight;
						if (weight < maxWeight)
						{
							result.Add(neighbourCoord, info);
							processDatas.Add(new ProcessRangeData
							{
								node = neighbour,
								currWeight = weight + 1,
								dir = dir
							});
						}
						else
						{
							info.isPerimeter = true;
							result.Add(neighbourCoord, info);
						}
					}
				}
				else if (result.TryGetValue(currentNode.Coord, out var currentInfo))
				{
					result[currentNode.Coord] = new CoordTargetInfo(currentInfo.weight, isPerimeter: true);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// True when GM reports the coordinate blocked for this mover, or when any actor there other
	/// than ignoreActor either shares an OccupySpace flag or has abilities that block the
	/// coordinate. With OccupySpace.None the flag test never matches, so only abilities can block.
	/// </summary>
	public bool IsCoordBlocking(Vector3Int coord, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, V3IStep moveContext = V3IStep.VoluntaryMovement, Actor ignoreActor = null, Actor pathActor = null)
	{
		if (GM.Inst.IsBlockingCoord(coord, pathActor, moveContext, stateContext))
		{
			return true;
		}
		List<Actor> actorsAtCoord = GetActorsAtCoord(stateContext, coord);
		bool blocking = false;
		foreach (Actor actor in actorsAtCoord)
		{
			if (!(actor != ignoreActor))
			{
				continue;
			}
			if ((actor.GetState(stateContext).occupyingSpace & occupyingSpace) != OccupySpace.None)
			{
				blocking = true;
			}
			if (GM.Inst.TryGetActorAbilityData(actor, stateContext, out var data))
			{
				blocking |= Util.IsBlockingCoord(data.nonGlobalAbilities[stateContext], coord, pathActor, moveContext);
			}
			if (blocking)
			{
				break;
			}
		}
		return blocking;
	}

	/// <summary>
	/// Steps from startCoord toward endCoord in increments of 0.71 cells, testing each rounded cell
	/// except the two ends. A cell blocks if its node can block fire, or if both side cells, one
	/// step toward the end in x and one in z, can, which closes diagonal gaps. Cells without nodes
	/// never block. At most 500 steps are taken. When clear, hitCoord is endCoord.
	/// </summary>
	public bool RaycastOverGrid(Vector3Int startCoord, Vector3Int endCoord, out Vector3Int hitCoord, OccupySpace occupyingSpace, State state, Team sourceTeam = Team.None, Actor ignoreActor = null)
	{
		if (sourceTeam != prevSourceTeam || state != prevStateContext)
		{
			canNodeBlockFire.Clear();
			prevSourceTeam = sourceTeam;
			prevStateContext = state;
		}
		int stepsLeft = 500;
		Vector3 point = startCoord;
		Vector3 step = (Vector3)endCoord - (Vector3)startCoord;
		step.Normalize();
		step *= 0.71f;
		Vector3Int cell = startCoord;
		Vector3Int sideCell = startCoord;
		do
		{
			int blockedSides = 0;
			point += step;
			cell = VectorX.ToVector3Int(point);
			if (!Util.V3ICOMPARER.Equals(cell, endCoord) && !Util.V3ICOMPARER.Equals(cell, startCoord))
			{
				if (nodes.TryGetValue(cell, out var node) && CanNodeBlockFire(node, state, sourceTeam))
				{
					hitCoord = cell;
					return true;
				}
				sideCell = cell;
				// When start and end share x, the comparison is false, so the side cell is taken
				// at x - 1; z below works the same way.
				sideCell.x += ((endCoord.x > startCoord.x) ? 1 : (-1));
				if (nodes.TryGetValue(sideCell, out node) && CanNodeBlockFire(node, state, sourceTeam))
				{
					blockedSides++;
				}
				sideCell = cell;
				sideCell.z += ((endCoord.z > startCoord.z) ? 1 : (-1));
				if (nodes.TryGetValue(sideCell, out node) && CanNodeBlockFire(node, state, sourceTeam))
				{
					blockedSides++;
				}
				if (blockedSides == 2)
				{
					hitCoord = cell;
					return true;
				}
			}
			stepsLeft--;
		}
		while (!Util.V3ICOMPARER.Equals(cell, endCoord) && stepsLeft > 0);
		hitCoord = endCoord;
		return false;
	}

	/// <summary>
	/// Memoised per node. Empty nodes never block, and occupied ones ask the node. The cache does
	/// not record team or state itself; callers clear it when those change.
	/// </summary>
	public bool CanNodeBlockFire(Node node, State stateContext, Team sourceTeam)
	{
		if (!canNodeBlockFire.TryGetValue(node, out var canBlock))
		{
			if (node.GetActors(stateContext).Count > 0)
			{
				canBlock = node.CanBlockFire(stateContext, sourceTeam);
			}
			else
			{
				canBlock = false;
			}
			canNodeBlockFire.Add(node, canBlock);
		}
		return canBlock;
	}

	/// <summary>
	/// Removes from range, in place, every coordinate that cannot be targeted from startCoord, and
	/// returns the same dictionary. If startCoord has no node, range is returned unchanged.
	/// </summary>
	public Dictionary<Vector3Int, CoordTargetInfo> RaycastBlockersInRange(Vector3Int startCoord, Dictionary<Vector3Int, CoordTargetInfo> range, OccupySpace occupyingSpace, Team sourceTeam, State stateContext = State.Active)
	{
		if (sourceTeam != prevSourceTeam || stateContext != prevStateContext)
		{
			canNodeBlockFire.Clear();
			prevSourceTeam = sourceTeam;
			prevStateContext = stateContext;
		}
		for (int i = 0; i < 4; i++)
		{
			cardinalBlocked[i] = false;
			diagBlocked[i] = false;
			nCoord[i] = Util.NULL_V3I;
		}
		if (TryGetNodeAtCoord(startCoord, out var node))
		{
			bool anyCardinalBlocked = false;
			// Records which of the four cardinal neighbours can block fire.
			for (int j = 0; j < (int)Dir.MAX; j++)
			{
				nCoord[j] = Util.Plus(startCoord, (Dir)j);
				if (TryGetNodeAtCoord(nCoord[j], out var neighbourNode))
				{
					cardinalBlocked[j] = CanNodeBlockFire(neighbourNode, stateContext, sourceTeam);
					if (cardinalBlocked[j])
					{
						anyCardinalBlocked = true;
					}
				}
			}
			// Diagonal k lies between Dir k and its anticlockwise neighbour. It is blocked when
			// both of those cardinals block, or when exactly one does and the diagonal cell itself
			// can block fire. When neither blocks it stays open.
			for (int k = 0; k < (int)Dir.MAX; k++)
			{
				Dir antiClockwise = Util.GetAntiClockwise((Dir)k);
				if (cardinalBlocked[(int)antiClockwise] && cardinalBlocked[k])
				{
					diagBlocked[k] = true;
					continue;
				}
				if (!cardinalBlocked[(int)antiClockwise] && !cardinalBlocked[k])
				{
					continue;
				}
				Vector3Int coord = Util.Plus(nCoord[k], antiClockwise);
				if (TryGetNodeAtCoord(coord, out var diagonalNode))
				{
					diagBlocked[k] = CanNodeBlockFire(diagonalNode, stateContext, sourceTeam);
				}
			}
			coordsToRemove.Clear();
			foreach (KeyValuePair<Vector3Int, CoordTargetInfo> rangeEntry in range)
			{
				Vector3Int targetCoord = rangeEntry.Key;
				// First pass: every target whose direct ray is blocked is marked for removal.
				if (RaycastOverGrid(startCoord, targetCoord, out var _, occupyingSpace, stateContext, sourceTeam))
				{
					coordsToRemove.Add(targetCoord);
				}
			}
			// Peeking round corners: from each open cardinal neighbour next to a blocked one, a
			// second ray can restore a marked target. The neighbour's own coordinate is excluded.
			if (anyCardinalBlocked)
			{
				for (int l = 0; l < (int)Dir.MAX; l++)
				{
					if (cardinalBlocked[l])
					{
						continue;
					}
					if (!cardinalBlocked[(int)Util.GetClockwise((Dir)l)] && !cardinalBlocked[(int)Util.GetAntiClockwise((Dir)l)])
					{
						continue;
					}
					foreach (KeyValuePair<Vector3Int, CoordTargetInfo> rangeEntry in range)
					{
						if (rangeEntry.Key != nCoord[l] && coordsToRemove.Contains(rangeEntry.Key) && !RaycastOverGrid(nCoord[l], rangeEntry.Key, out var _, occupyingSpace, stateContext, sourceTeam))
						{
							coordsToRemove.Remove(rangeEntry.Key);
						}
					}
				}
			}
			foreach (KeyValuePair<Vector3Int, CoordTargetInfo> rangeEntry in range)
			{
				Vector3Int targetCoord = rangeEntry.Key;
				if (coordsToRemove.Contains(targetCoord))
				{
					continue;
				}
				// A blocked diagonal removes every remaining target at or beyond both neighbour
				// coordinates that bound that diagonal, even when its ray was clear.
				bool inQuadrant0 = diagBlocked[0] && targetCoord.x <= nCoord[3].x && targetCoord.z >= nCoord[0].z;
				bool inQuadrant1 = diagBlocked[1] && targetCoord.x >= nCoord[1].x && targetCoord.z >= nCoord[0].z;
				bool inQuadrant2 = diagBlocked[2] && targetCoord.x >= nCoord[1].x && targetCoord.z <= nCoord[2].z;
				if (inQuadrant0 || inQuadrant1 || inQuadrant2 || (diagBlocked[3] && targetCoord.x <= nCoord[3].x && targetCoord.z <= nCoord[2].z))
				{
					coordsToRemove.Add(targetCoord);
					continue;
				}
				bool hasTargetable = false;
				List<Actor> actorsAtCoord = GetActorsAtCoord(stateContext, targetCoord);
				foreach (Actor actor in actorsAtCoord)
				{
					if (actor.IsTargetable(stateContext))
					{
						hasTargetable = true;
					}
					// One covered actor removes the coordinate even if other targetable actors
					// share it.
					if (actor.CanTakeCover(stateContext) && CheckForNeighbouringCover(startCoord, targetCoord, stateContext, actor.Team))
					{
						coordsToRemove.Add(targetCoord);
					}
				}
				// Coordinates with actors but none targetable are removed; empty coordinates stay.
				if (!hasTargetable && actorsAtCoord.Count > 0)
				{
					coordsToRemove.Add(targetCoord);
				}
			}
			foreach (Vector3Int removeCoord in coordsToRemove)
			{
				if (range.ContainsKey(removeCoord))
				{
					range.Remove(removeCoord);
				}
			}
		}
		return range;
	}

	/// <summary>
	/// True when an ability of an actor at targetPos reports cover against startPos. Otherwise the
	/// signed angle between Dir.Up and the direction from target to start selects the one side
	/// facing the shooter, and that neighbour is checked for cover in the Active state. Exact
	/// angles of ±45 and ±135 match no branch and return false.
	/// </summary>
	public bool CheckForNeighbouringCover(Vector3Int startPos, Vector3Int targetPos, State stateContext, Team teamInCover)
	{
		if (startPos == targetPos)
		{
			return false;
		}
		List<Actor> actorsAtCoord = GetActorsAtCoord(stateContext, targetPos);
		foreach (Actor actor in actorsAtCoord)
		{
			if (GM.Inst.TryGetActorAbilityData(actor, stateContext, out var data))
			{
				foreach (Ability ability in data.allAbilities[stateContext])
				{
					if (ability.OnCheckCoordForCover(startPos, targetPos, stateContext, teamInCover))
					{
						return true;
					}
				}
			}
		}
		float angle = Vector3.SignedAngle((Vector3)Util.ToVector3Int(Dir.Up), (Vector3)(startPos - targetPos), Vector3.up);
		if (angle > -45f && angle < 45f)
		{
			if (TryGetNodeAtCoord(Util.Plus(targetPos, Dir.Up), out var upNode) && upNode.CanProvideCover(State.Active, teamInCover))
			{
				return true;
			}
		}
		else if (angle > 45f && angle < 135f)
		{
			if (TryGetNodeAtCoord(Util.Plus(targetPos, Dir.Right), out var rightNode) && rightNode.CanProvideCover(State.Active, teamInCover))
			{
				return true;
			}
		}
		else if (angle > 135f || angle < -135f)
		{
			if (TryGetNodeAtCoord(Util.Plus(targetPos, Dir.Down), out var downNode) && downNode.CanProvideCover(State.Active, teamInCover))
			{
				return true;
			}
		}
		else if (angle > -135f && angle < -45f && TryGetNodeAtCoord(Util.Plus(targetPos, Dir.Left), out var leftNode) && leftNode.CanProvideCover(State.Active, teamInCover))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Checks path indices 1 to endIndex inclusive, skipping the start and anything past the path's
	/// end. True at the first node that gives cover to actorTeam or holds an actor friendly to it.
	/// Coordinates without nodes are skipped.
	/// </summary>
	public bool CheckForObstacleInPath(List<Vector3Int> path, int endIndex, State stateContext, Team actorTeam)
	{
		for (int i = 1; i <= endIndex && i < path.Count; i++)
		{
			if (!TryGetNodeAtCoord(path[i], out var node))
			{
				continue;
			}
			if (node.CanProvideCover(stateContext, actorTeam))
			{
				return true;
			}
			List<Actor> actors = node.GetActors(stateContext);
			if (actors.Count <= 0)
			{
				continue;
			}
			foreach (Actor actor in actors)
			{
				if (Util.IsFriend(actor.Team, actorTeam))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Returns the node at the rounded position if one exists. Otherwise every node is scanned for
	/// the smallest squared distance. With no nodes at all the result is null.
	/// </summary>
	public Node GetNearestNode(Vector3 targetPos)
	{
		Vector3Int coord = Syvebex.Common.VectorX.ToVector3Int(targetPos);
		if (TryGetNodeAtCoord(coord, out var node))
		{
			return node;
		}
		float nearestSqrDistance = float.MaxValue;
		Node result = null;
		foreach (KeyValuePair<Vector3Int, Node> entry in nodes)
		{
			float sqrMagnitude = (targetPos - (Vector3)entry.Key).sqrMagnitude;
			if (sqrMagnitude < nearestSqrDistance)
			{
				nearestSqrDistance = sqrMagnitude;
				result = entry.Value;
			}
		}
		return result;
	}
}
