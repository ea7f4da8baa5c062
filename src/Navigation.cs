/*
 * Finds routes over a grid of Node objects with a uniform-cost search, and can instead map every
 * coord reachable from a start together with its step cost. CalculatePath and
 * CalculateNavigationArea both run the shared CalculateNavigation loop; all of them reuse one set
 * of static work collections, so searches must not overlap. PathNode objects come from a pool
 * filled by OnLMAWake and are handed back by CleanNavData before each search.
 * CalculatePathPastUnits takes an area filled by CalculateNavigationArea and walks its weights
 * down from the end coord. It picks the route that passes beside the most priority-team units,
 * then the most secondary-team units, then the fewest turns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Navigation
{
    private static Node[] gNodes;
    /// <summary>
    /// Frontier of the current search. Each pass scans it for the lowest cost instead of keeping it
    /// sorted.
    /// </summary>
    private static List<Navigation.PathNode> open = new List<Navigation.PathNode>(1536);
    /// <summary>
    /// Idle PathNodes; GetPathNode pops from here and CleanNavData pushes them back.
    /// </summary>
    private static Stack<Navigation.PathNode> pooledPathNodes = new Stack<Navigation.PathNode>(1536);
    /// <summary>
    /// Every PathNode handed out since the last CleanNavData, kept so they can all be returned to
    /// the pool in one sweep.
    /// </summary>
    private static Stack<Navigation.PathNode> activePathNodes = new Stack<Navigation.PathNode>(1536);
    private const Int32 pathNodesPoolSize = 1536;
    /// <summary>
    /// Holds every coord already put on the frontier or expanded, so each coord enters the frontier
    /// at most once per search. It is null until InitNavData runs.
    /// </summary>
    private static HashSet<Vector3Int> onOpenList;
    /// <summary>
    /// Scratch map from a coord beside the path to the path coord it flanks, refilled at each
    /// recursion step.
    /// </summary>
    private static Dictionary<Vector3Int, Vector3Int> toCheckCoords = new Dictionary<Vector3Int, Vector3Int>(Util.V3ICOMPARER);
    /// <summary>
    /// Shared working route for CalculatePathPastUnits. Its lists are reused across calls, and
    /// every recursion level edits these same lists.
    /// </summary>
    private static Navigation.PassUnitData currentPathData = default(Navigation.PassUnitData);
    private static List<Dir> checkDirs = new List<Dir>(2);
    /// <summary>
    /// Scratch lists for the perimeter pass that runs at the end of an area search.
    /// </summary>
    private static List<Vector3Int> perimeterNodes = new List<Vector3Int>();
    private static HashSet<Vector3Int> area = new HashSet<Vector3Int>(Util.V3ICOMPARER);
    /// <summary>
    /// Abilities of the path actor for the current search. They may let an otherwise blocked
    /// neighbour be entered.
    /// </summary>
    private static List<Ability> pathActorAbilities = new List<Ability>();

    /// <summary>
    /// Returns every active PathNode to the pool and empties the frontier and visited set.
    /// onOpenList must already exist, so InitNavData has to run first.
    /// </summary>
    private static void CleanNavData()
    {
        while (Navigation.activePathNodes.Count > 0)
        {
            Navigation.PathNode pathNode = Navigation.activePathNodes.Pop();
            pathNode.Reset();
            Navigation.pooledPathNodes.Push(pathNode);
        }
        Navigation.open.Clear();
        Navigation.onOpenList.Clear();
        // Ability data is fetched fresh for each search, so nothing carries over from an earlier
        // actor.
        Navigation.pathActorAbilities = null;
    }

    /// <summary>
    /// Hands out a pooled PathNode set up for node with the given parent. It builds a new one only
    /// when the pool is empty. Each node is tracked as active, so the next CleanNavData reclaims
    /// it.
    /// </summary>
    public static Navigation.PathNode GetPathNode(Node node, Navigation.PathNode parent)
    {
        if (Navigation.pooledPathNodes.Count == 0)
        {
            Util.ConditionalDebugLog("Creating new PathNode, consider increasing initial size of pool.");
            Navigation.pooledPathNodes.Push(new Navigation.PathNode());
        }
        Navigation.PathNode pathNode = Navigation.pooledPathNodes.Pop();
        pathNode.Setup(node, parent);
        Navigation.activePathNodes.Push(pathNode);
        return pathNode;
    }

    /// <summary>
    /// Fills the pool up front so ordinary searches allocate no PathNodes.
    /// </summary>
    public static void OnLMAWake()
    {
        for (Int32 i = 0; i < pathNodesPoolSize; i++)
        {
            Navigation.pooledPathNodes.Push(new Navigation.PathNode());
        }
    }

    /// <summary>
    /// Stores the grid nodes and creates the visited set. It must run before any search, since
    /// CleanNavData and the null check in CalculatePath both rely on onOpenList.
    /// </summary>
    public static void InitNavData(Node[] nodes)
    {
        Navigation.gNodes = nodes;
        Navigation.onOpenList = new HashSet<Vector3Int>(Util.V3ICOMPARER);
        foreach (Node node in Navigation.gNodes)
        {
            Navigation.onOpenList.Add(Util.NULL_V3I);
        }
        Navigation.CleanNavData();
    }

    /// <summary>
    /// Validates the request, then searches for a route from coordStart to coordEnd and writes it
    /// into returnPath, start first. It returns false when either coord has no node, when both
    /// coords are equal, when an endpoint lies outside legalArea or is damaged while avoidDamage is
    /// set, or when the end is occupied. legalArea is only checked here; the search itself gets
    /// null, so the route is not limited to that area.
    /// </summary>
    public static bool CalculatePath(Vector3Int coordStart, Vector3Int coordEnd, List<Vector3Int> returnPath = null, Dictionary<Vector3Int, CoordTargetInfo> legalArea = null, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, V3IStep moveContext = V3IStep.VoluntaryMovement, Actor ignoreActor = null, Actor pathActor = null, Boolean avoidDamage = false)
    {
        // With no list supplied, a throwaway list is used, so the call only reports whether a
        // route exists.
        if (returnPath == null)
        {
            returnPath = new List<Vector3Int>();
        }
        else
        {
            returnPath.Clear();
        }
        if (Navigation.onOpenList == null)
        {
            Debug.LogError("Tried to calculate a Path with null open list data");
            return false;
        }
        Node startNode;
        if (!GM.Inst.Grid.TryGetNodeAtCoord(coordStart, out startNode))
        {
            Debug.LogError("Tried to calculate a Path with a non-existant Start Node");
            return false;
        }
        Node endNode;
        if (!GM.Inst.Grid.TryGetNodeAtCoord(coordEnd, out endNode))
        {
            Debug.LogError("Tried to calculate a Path with a non-existant End Node");
            return false;
        }
        // Equal endpoints give no path of two or more coords, so this counts as failure.
        if (coordStart == coordEnd)
        {
            return false;
        }
        if (legalArea != null && !legalArea.ContainsKey(coordEnd) || (legalArea != null && !legalArea.ContainsKey(coordStart)))
        {
            return false;
        }
        if (avoidDamage && (GM.Inst.IsDamageOnCoord(coordStart, pathActor) || GM.Inst.IsDamageOnCoord(coordEnd, pathActor)))
        {
            return false;
        }
        // Any actor other than ignoreActor that fills ground or air space at the destination makes
        // the end unreachable.
        foreach (Actor actor in GM.Inst.Grid.GetActorsAtCoord(stateContext, coordEnd))
        {
            if (!(actor == ignoreActor) && (actor.ActiveState.occupyingSpace & (OccupySpace.Ground | OccupySpace.Air)) != OccupySpace.None)
            {
                return false;
            }
        }
        return Navigation.CalculateNavigation(coordStart, coordEnd, returnPath, null, Int32.MaxValue, moveContext, occupyingSpace, stateContext, ignoreActor, pathActor, avoidDamage);
    }

    /// <summary>
    /// Clears legalArea and fills it with every coord reachable from coordStart. Each entry holds
    /// its step cost as weight, and perimeter coords are flagged. Coords costing more than
    /// manhattanDistance are still searched through but are not recorded. Read the result from
    /// legalArea.
    /// </summary>
    public static Boolean CalculateNavigationArea(Vector3Int coordStart, Dictionary<Vector3Int, CoordTargetInfo> legalArea, Int32 manhattanDistance = Int32.MaxValue, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, V3IStep moveContext = V3IStep.VoluntaryMovement, Actor ignoreActor = null, Actor navigationActor = null)
    {
        return Navigation.CalculateNavigation(coordStart, default(Vector3Int), null, legalArea, manhattanDistance, moveContext, occupyingSpace, stateContext, ignoreActor, navigationActor, false);
    }

    /// <summary>
    /// Runs in two modes. With legalArea null it searches for coordEnd and builds returnPath.
    /// Otherwise it explores outward, filling legalArea, and has no goal. Costs are given when a
    /// coord is first found and never lowered afterwards. With the default stepCost of 1, that
    /// discovery order gives each coord its fewest-steps cost.
    /// </summary>
    private static Boolean CalculateNavigation(Vector3Int coordStart, Vector3Int coordEnd = default(Vector3Int), List<Vector3Int> returnPath = null, Dictionary<Vector3Int, CoordTargetInfo> legalArea = null, Int32 manhattenDistance = Int32.MaxValue, V3IStep moveContext = V3IStep.VoluntaryMovement, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, Actor ignoreActor = null, Actor pathActor = null, Boolean avoidDamage = false)
    {
        Navigation.CleanNavData();
        Grid grid = GM.Inst.Grid;
        if (legalArea == null)
        {
            foreach (Actor actor in grid.GetActorsAtCoord(stateContext, coordEnd))
            {
                if (!(actor == ignoreActor) && (actor.ActiveState.occupyingSpace & (OccupySpace.Ground | OccupySpace.Air)) != OccupySpace.None)
                {
                    return false;
                }
            }
        }
        else
        {
            // The start is recorded with a default entry, so it exists before any neighbour is
            // scored.
            legalArea.Clear();
            legalArea.Add(coordStart, default(CoordTargetInfo));
        }
        Navigation.PathNode goalNode = null;
        Node startNode;
        if (grid.TryGetNodeAtCoord(coordStart, out startNode))
        {
            Navigation.open.Add(Navigation.GetPathNode(startNode, null));
        }
        ActorAbilityData actorAbilityData = null;
        // Abilities are looked up only when a path actor is given and has ability data in this
        // state.
        Boolean hasPathActorAbilities = pathActor != null && GM.Inst.TryGetActorAbilityData(pathActor, stateContext, out actorAbilityData);
        if (hasPathActorAbilities)
        {
            Navigation.pathActorAbilities = actorAbilityData.allAbilities[stateContext];
        }
        Boolean foundPath = false;
        // Caps the number of expansions at 1000; once it runs out, the loop stops whatever is left
        // on the frontier.
        Int32 maxIterations = 1000;
        while (Navigation.open.Count > 0 && maxIterations > 0)
        {
            maxIterations--;
            Navigation.PathNode currentNode = null;
            Int32 index = -1;
            Int32 lowestCost = Int32.MaxValue;
            // Linear scan for the cheapest frontier entry. The strict comparison means that on
            // equal costs, the entry added earliest wins.
            for (Int32 i = 0; i < Navigation.open.Count; i++)
            {
                Navigation.PathNode openNode = Navigation.open[i];
                if (openNode.cost < lowestCost)
                {
                    lowestCost = openNode.cost;
                    index = i;
                    currentNode = openNode;
                }
            }
            if (currentNode == null)
            {
                Util.ConditionalDebugLog("currentNode is null");
            }
            Navigation.open.RemoveAt(index);
            // The start node is added to the visited set here, when it is expanded; every other
            // node is added when it is pushed.
            Navigation.onOpenList.Add(currentNode.coord);
            // The goal test compares only x and z, so a node at another height above the end coord
            // also completes the path.
            if (legalArea == null && currentNode.coord.x == coordEnd.x && currentNode.coord.z == coordEnd.z)
            {
                goalNode = currentNode;
                foundPath = true;
                break;
            }
            foreach (Node neighbourNode in currentNode.node.Neighbours)
            {
                // Visited coords are skipped entirely, so a coord found a second time by a cheaper
                // route keeps its first cost.
                if (!Navigation.onOpenList.Contains(neighbourNode.Coord))
                {
                    Navigation.PathNode neighbourPathNode = null;
                    Boolean canEnter = false;
                    // A neighbour is entered when the grid does not block it and, under
                    // avoidDamage, it holds no damage. Failing that, the first ability whose
                    // OverridePath accepts it may supply a ready-made PathNode.
                    if (!grid.IsCoordBlocking(neighbourNode.Coord, occupyingSpace, stateContext, moveContext, ignoreActor, pathActor) && (!avoidDamage || (avoidDamage && !GM.Inst.IsDamageOnCoord(neighbourNode.Coord, pathActor))))
                    {
                        canEnter = true;
                    }
                    else if (hasPathActorAbilities && Navigation.pathActorAbilities != null)
                    {
                        foreach (Ability ability in Navigation.pathActorAbilities)
                        {
                            if (ability.OverridePath(neighbourNode.Coord, currentNode, Navigation.open, out neighbourPathNode, occupyingSpace, stateContext, moveContext, ignoreActor))
                            {
                                canEnter = true;
                                break;
                            }
                        }
                    }
                    if (canEnter)
                    {
                        // A node supplied by an ability is used as is; otherwise a pooled node is
                        // parented to the current one.
                        neighbourPathNode = ((neighbourPathNode == null) ? Navigation.GetPathNode(neighbourNode, currentNode) : neighbourPathNode);
                        if (neighbourNode == null)
                        {
                            Util.ConditionalDebugLog("Null neighbour");
                        }
                        else if (neighbourPathNode.node == null)
                        {
                            Util.ConditionalDebugLog("Node.node is null");
                        }
                        Navigation.open.Add(neighbourPathNode);
                        Navigation.onOpenList.Add(neighbourPathNode.coord);
                        // Running cost: parent cost plus this step. With stepCost 1, a coord three
                        // moves from the start costs 0+1+1+1 = 3.
                        neighbourPathNode.cost = neighbourPathNode.stepCost + neighbourPathNode.parent.cost;
                        // An existing entry keeps the lower of its weight and the new cost and is
                        // written back. A new coord is recorded only within manhattenDistance; for
                        // example, with a limit of 3, a cost-4 coord is still expanded but never
                        // added.
                        if (legalArea != null)
                        {
                            if (legalArea.ContainsKey(neighbourPathNode.coord))
                            {
                                CoordTargetInfo existingInfo = legalArea[neighbourPathNode.coord];
                                if (neighbourPathNode.cost < existingInfo.weight)
                                {
                                    existingInfo.weight = neighbourPathNode.cost;
                                }
                                legalArea[neighbourPathNode.coord] = existingInfo;
                            }
                            else if (neighbourPathNode.cost <= manhattenDistance)
                            {
                                legalArea.Add(neighbourPathNode.coord, new CoordTargetInfo(neighbourPathNode.cost, false));
                            }
                        }
                    }
                }
            }
        }
        if (legalArea != null)
        {
            Navigation.perimeterNodes.Clear();
            Navigation.area.Clear();
            Navigation.area.UnionWith(legalArea.Keys);
            // A coord is on the perimeter when any direction in Util.ALL_DIRS leads outside the
            // area. Copying the keys into a hash set gives fast lookups.
            foreach (Vector3Int areaCoord in Navigation.area)
            {
                foreach (Dir dir in Util.ALL_DIRS)
                {
                    if (!Navigation.area.Contains(Util.Plus(areaCoord, dir)))
                    {
                        Navigation.perimeterNodes.Add(areaCoord);
                        break;
                    }
                }
            }
            // Perimeter flags are written in a separate pass, after the loop over the area has
            // finished, and each coord keeps its weight.
            for (Int32 i = 0; i < Navigation.perimeterNodes.Count; i++)
            {
                legalArea[Navigation.perimeterNodes[i]] = new CoordTargetInfo(legalArea[Navigation.perimeterNodes[i]].weight, true);
            }
        }
        if (legalArea == null && maxIterations <= 0)
        {
            Debug.LogError("Got stuck trying to find a path between " + coordStart.ToString() + " -> " + coordEnd.ToString());
        }
        if (foundPath)
        {
            Navigation.PathNode currentNode = goalNode;
            maxIterations = 10000;
            // Walks parents back from the goal, putting each coord at the front. The parentless
            // start node is left out here.
            while (currentNode.parent != null)
            {
                maxIterations--;
                returnPath.Insert(0, currentNode.coord);
                currentNode = currentNode.parent;
            }
            if (legalArea == null && maxIterations <= 0)
            {
                Debug.LogError("Got stuck trying to find a path between " + coordStart.ToString() + " -> " + coordEnd.ToString() + " (Got stuck finding a none-null node.parent)");
                return false;
            }
            // The start coord is added explicitly because the parent walk stops before it.
            returnPath.Insert(0, coordStart);
            for (Int32 i = 0; i < returnPath.Count - 1; i++)
            {
                maxIterations = 10;
                // Where two consecutive coords are more than one unit apart, a coord stepped by
                // Util.ToNormalDirection is inserted and the gap is tested again from it. Each gap
                // gets up to 10 insertions; for example, a diagonal pair has a sqrMagnitude of 2,
                // which is over 1.
                while (maxIterations > 0 && (returnPath[i] - returnPath[i + 1]).sqrMagnitude > 1)
                {
                    returnPath.Insert(i + 1, returnPath[i] + Util.ToNormalDirection(returnPath[i + 1] - returnPath[i]));
                    i++;
                    maxIterations--;
                }
                if (maxIterations == 0)
                {
                    Debug.LogError("Tried to patch a hole in a path but got lost");
                }
            }
            // A usable path needs at least a start and one further coord.
            return returnPath.Count >= 2;
        }
        Debug.LogWarning("Failed to find path");
        return false;
    }

    /// <summary>
    /// Chooses, among routes that run from coordEnd down through strictly falling legalArea weights
    /// to a weight-0 coord, the one that passes beside the most priority-team units, then
    /// secondary-team units, then makes the fewest turns. legalArea is expected to come from
    /// CalculateNavigationArea. Afterwards it adjusts which path coord each occupied neighbour is
    /// tied to.
    /// </summary>
    public static Boolean CalculatePathPastUnits(Vector3Int coordStart, Vector3Int coordEnd, out Navigation.PassUnitData returnPathData, Dictionary<Vector3Int, CoordTargetInfo> legalArea, Team priorityTeam, Team secondaryTeam = Team.None, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active)
    {
        returnPathData = default(Navigation.PassUnitData);
        returnPathData.Reset();
        // Starting with the most turns possible means the first complete route always replaces the
        // empty best. For example, a route with 0 priority units, 0 secondary units and 4 turns
        // beats the MaxValue turn count.
        returnPathData.dirChanges = Int32.MaxValue;
        currentPathData.Reset();
        // A destination filled by ground or air occupants cannot end a route.
        if (GM.Inst.Grid.IsCoordBlocking(coordEnd, OccupySpace.Ground | OccupySpace.Air, stateContext, V3IStep.VoluntaryMovement))
        {
            return false;
        }
        // The route grows from the end backwards. Coords are put at the front, so the finished
        // list runs from start to end.
        currentPathData.path.Add(coordEnd);
        returnPathData = Navigation.FindBestPathUnitsRecursive(currentPathData, priorityTeam, secondaryTeam, legalArea, stateContext, occupyingSpace, ref returnPathData);
        // Changes are collected first and applied afterwards. Setting an item in a List<T> while
        // it is being enumerated with foreach makes the enumerator throw.
        Dictionary<Vector3Int, Vector3Int> pathCoordChanges = new Dictionary<Vector3Int, Vector3Int>(Util.V3ICOMPARER);
        foreach (Navigation.PassUnitData.NeighbourData neighbourData in returnPathData.neighbours)
        {
            Node unitNode;
            if (GM.Inst.Grid.TryGetNodeAtCoord(neighbourData.neighbourCoord, out unitNode) && unitNode.GetActors(State.Active).Count != 0)
            {
                Vector3Int offsetToPath = Vector3Int.zero;
                // Adds up offsets to every path coord in the unit's 3x3 ring, diagonals included.
                // This gives the side of the unit the path mostly lies on.
                foreach (Vector3Int pathCoord in returnPathData.path)
                {
                    if ((pathCoord - unitNode.Coord).sqrMagnitude <= 2)
                    {
                        offsetToPath += (pathCoord - unitNode.Coord);
                    }
                }
                // If the summed offset lies within 30 degrees of the vector for its Dir, it snaps
                // to that direction; otherwise Util.ToNormalDirection is used. A zero sum means no
                // change.
                offsetToPath = ((Vector3.Angle(Util.ToVector3(Util.ToDir(offsetToPath)), offsetToPath) >= 30f) ? Util.ToNormalDirection(offsetToPath) : Util.ToVector3Int(Util.ToDir(offsetToPath)));
                if (!(offsetToPath == Vector3Int.zero))
                {
                    Vector3Int targetPathCoord = neighbourData.neighbourCoord + offsetToPath;
                    // The neighbour is retied only when the stepped coord is on the path and
                    // differs from its current link.
                    if (returnPathData.path.Contains(targetPathCoord) && neighbourData.pathCoord != targetPathCoord)
                    {
                        pathCoordChanges.Add(neighbourData.neighbourCoord, targetPathCoord);
                    }
                }
            }
        }
        foreach (KeyValuePair<Vector3Int, Vector3Int> pathCoordChange in pathCoordChanges)
        {
            for (Int32 i = 0; i < returnPathData.neighbours.Count; i++)
            {
                Navigation.PassUnitData.NeighbourData neighbour = returnPathData.neighbours[i];
                if (neighbour.neighbourCoord == pathCoordChange.Key)
                {
                    neighbour.pathCoord = pathCoordChange.Value;
                    returnPathData.neighbours[i] = neighbour;
                    break;
                }
            }
        }
        return returnPathData.path.Count >= 2;
    }

    /// <summary>
    /// Depth-first search over every strictly descending route from the head, which is path[0]. All
    /// levels share currentPath's lists: each step edits them in place, recurses, then replays its
    /// undo logs, so the lists come back unchanged. Weights fall at every step, so the recursion
    /// always ends. The work grows with the number of such routes.
    /// </summary>
    private static Navigation.PassUnitData FindBestPathUnitsRecursive(Navigation.PassUnitData currentPath, Team priorityTeam, Team secondaryTeam, Dictionary<Vector3Int, CoordTargetInfo> legalArea, State stateContext, OccupySpace occupyingSpace, ref Navigation.PassUnitData bestPath)
    {
        Node headNode;
        // The head must be inside the area, exist on the grid and not be blocked. Otherwise this
        // branch adds nothing.
        if (legalArea.ContainsKey(currentPath.path[0]) && GM.Inst.Grid.TryGetNodeAtCoord(currentPath.path[0], out headNode) && !GM.Inst.Grid.IsCoordBlocking(headNode.Coord, occupyingSpace, stateContext, V3IStep.VoluntaryMovement, null, null))
        {
            foreach (Node nextNode in headNode.Neighbours)
            {
                // Only strictly lower weights are followed, which rules out cycles.
                if (legalArea.ContainsKey(nextNode.Coord) && legalArea[nextNode.Coord].weight < legalArea[headNode.Coord].weight)
                {
                    currentPath.path.Insert(0, nextNode.Coord);
                    Vector3Int newCoord = currentPath.path[0];
                    Boolean addedTurn = false;
                    Dir newDir;
                    // newDir points from the new head to the previous head, and nextDir is the
                    // direction of the segment after that.
                    Util.IsInCardinalDirection(newCoord, currentPath.path[1], out newDir);
                    if (currentPath.path.Count > 2)
                    {
                        Dir nextDir;
                        Util.IsInCardinalDirection(currentPath.path[1], currentPath.path[2], out nextDir);
                        // A turn is counted when the new segment's direction differs from the next
                        // one. addedTurn lets exactly this increment be undone later.
                        if (newDir != nextDir)
                        {
                            addedTurn = true;
                            currentPath.dirChanges++;
                        }
                    }
                    // The cells flanking the new segment on both sides are checked. When there is
                    // an earlier segment, so are the cell one step past path[1] along newDir and
                    // that cell's flanks. On a straight run that cell is path[2] and is filtered
                    // out below; at a corner it is the cell outside the bend.
                    Navigation.toCheckCoords.Clear();
                    Navigation.checkDirs.Clear();
                    Navigation.checkDirs.Add(Util.GetClockwise(newDir));
                    Navigation.checkDirs.Add(Util.GetAntiClockwise(newDir));
                    foreach (Dir sideDir in Navigation.checkDirs)
                    {
                        Navigation.toCheckCoords.Add(Util.Plus(newCoord, sideDir), newCoord);
                        Navigation.toCheckCoords.Add(Util.Plus(currentPath.path[1], sideDir), currentPath.path[1]);
                        if (currentPath.path.Count > 2)
                        {
                            Navigation.toCheckCoords.Add(Util.Plus(Util.Plus(currentPath.path[1], newDir), sideDir), currentPath.path[1]);
                        }
                    }
                    if (currentPath.path.Count > 2)
                    {
                        Navigation.toCheckCoords.Add(Util.Plus(currentPath.path[1], newDir), currentPath.path[1]);
                    }
                    // These are undo logs. In neighbourUndo a NULL_V3I value means the neighbour
                    // was newly added and must be removed; any other value is the pathCoord to
                    // restore. In priorityUndo and secondaryUndo, true means the unit was added at
                    // this step and false means it was removed.
                    Dictionary<Vector3Int, Vector3Int> neighbourUndo = new Dictionary<Vector3Int, Vector3Int>(Util.V3ICOMPARER);
                    Dictionary<Vector3Int, Boolean> priorityUndo = new Dictionary<Vector3Int, Boolean>(Util.V3ICOMPARER);
                    Dictionary<Vector3Int, Boolean> secondaryUndo = new Dictionary<Vector3Int, Boolean>(Util.V3ICOMPARER);
                    // The new head is now on the path, so it stops being a neighbour or a unit
                    // beside the path, and the old state is logged.
                    for (Int32 i = 0; i < currentPath.neighbours.Count; i++)
                    {
                        if (currentPath.neighbours[i].neighbourCoord == newCoord)
                        {
                            neighbourUndo.Add(newCoord, currentPath.neighbours[i].pathCoord);
                            currentPath.neighbours.RemoveAt(i);
                            break;
                        }
                    }
                    if (currentPath.priorityUnits.Contains(newCoord))
                    {
                        priorityUndo.Add(newCoord, false);
                        currentPath.priorityUnits.Remove(newCoord);
                    }
                    if (currentPath.secondaryUnits.Contains(newCoord))
                    {
                        secondaryUndo.Add(newCoord, false);
                        currentPath.secondaryUnits.Remove(newCoord);
                    }
                    // This loop finishes before the recursive call further down, so the deeper
                    // Clear of the shared toCheckCoords cannot disturb it. Coords already on the
                    // path are skipped.
                    foreach (KeyValuePair<Vector3Int, Vector3Int> checkEntry in Navigation.toCheckCoords)
                    {
                        Node checkNode;
                        if (!currentPath.path.Contains(checkEntry.Key) && GM.Inst.Grid.TryGetNodeAtCoord(checkEntry.Key, out checkNode))
                        {
                            Int32 neighbourIndex = -1;
                            for (Int32 j = 0; j < currentPath.neighbours.Count; j++)
                            {
                                if (currentPath.neighbours[j].neighbourCoord == checkEntry.Key)
                                {
                                    neighbourIndex = j;
                                    break;
                                }
                            }
                            if (neighbourIndex < 0)
                            {
                                Navigation.PassUnitData.NeighbourData addedNeighbour = default(Navigation.PassUnitData.NeighbourData);
                                addedNeighbour.neighbourCoord = checkEntry.Key;
                                addedNeighbour.pathCoord = checkEntry.Value;
                                currentPath.neighbours.Add(addedNeighbour);
                                neighbourUndo.Add(checkEntry.Key, Util.NULL_V3I);
                            }
                            else
                            {
                                Navigation.PassUnitData.NeighbourData existingNeighbour = currentPath.neighbours[neighbourIndex];
                                if (!neighbourUndo.ContainsKey(checkEntry.Key))
                                {
                                    // Only the first change at this step is logged, so the undo
                                    // restores the value from before this step.
                                    neighbourUndo.Add(checkEntry.Key, currentPath.neighbours[neighbourIndex].pathCoord);
                                }
                                existingNeighbour.pathCoord = checkEntry.Value;
                                currentPath.neighbours[neighbourIndex] = existingNeighbour;
                            }
                            // The first actor with a team decides the coord. It counts as priority
                            // if its flags overlap priorityTeam, secondary if they overlap
                            // secondaryTeam, and is otherwise ignored.
                            foreach (Actor other in GM.Inst.Grid.GetActorsAtCoord(stateContext, checkEntry.Key))
                            {
                                if (other.Team != Team.None)
                                {
                                    if ((other.Team & priorityTeam) != Team.None)
                                    {
                                        if (!currentPath.priorityUnits.Contains(checkEntry.Key))
                                        {
                                            priorityUndo.Add(checkEntry.Key, true);
                                            currentPath.priorityUnits.Add(checkEntry.Key);
                                        }
                                        break;
                                    }
                                    if ((other.Team & secondaryTeam) == Team.None)
                                    {
                                        break;
                                    }
                                    if (!currentPath.secondaryUnits.Contains(checkEntry.Key))
                                    {
                                        secondaryUndo.Add(checkEntry.Key, true);
                                        currentPath.secondaryUnits.Add(checkEntry.Key);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    // A weight of 0 marks the bottom of the area, where the route is complete and
                    // gets scored.
                    if (legalArea[nextNode.Coord].weight == 0)
                    {
                        if (currentPath.priorityUnits.Count > bestPath.priorityUnits.Count || (currentPath.priorityUnits.Count == bestPath.priorityUnits.Count && (currentPath.secondaryUnits.Count > bestPath.secondaryUnits.Count || (currentPath.secondaryUnits.Count == bestPath.secondaryUnits.Count && currentPath.dirChanges < bestPath.dirChanges))))
                        {
                            // Elements are copied into bestPath's own lists because currentPath's
                            // lists are undone straight after.
                            bestPath.path.Clear();
                            foreach (Vector3Int pathCoord in currentPath.path)
                            {
                                bestPath.path.Add(pathCoord);
                            }
                            bestPath.neighbours.Clear();
                            foreach (Navigation.PassUnitData.NeighbourData neighbour in currentPath.neighbours)
                            {
                                bestPath.neighbours.Add(neighbour);
                            }
                            bestPath.priorityUnits.Clear();
                            foreach (Vector3Int unitCoord in currentPath.priorityUnits)
                            {
                                bestPath.priorityUnits.Add(unitCoord);
                            }
                            bestPath.secondaryUnits.Clear();
                            foreach (Vector3Int unitCoord in currentPath.secondaryUnits)
                            {
                                bestPath.secondaryUnits.Add(unitCoord);
                            }
                            bestPath.dirChanges = currentPath.dirChanges;
                        }
                    }
                    else
                    {
                        bestPath = Navigation.FindBestPathUnitsRecursive(currentPath, priorityTeam, secondaryTeam, legalArea, stateContext, occupyingSpace, ref bestPath);
                    }
                    // Undo runs in reverse: drop the head, remove any turn added here, then
                    // restore the unit lists and neighbour links.
                    currentPath.path.RemoveAt(0);
                    if (addedTurn)
                    {
                        currentPath.dirChanges--;
                    }
                    foreach (KeyValuePair<Vector3Int, Boolean> priorityChange in priorityUndo)
                    {
                        if (priorityChange.Value)
                        {
                            currentPath.priorityUnits.Remove(priorityChange.Key);
                        }
                        else
                        {
                            currentPath.priorityUnits.Add(priorityChange.Key);
                        }
                    }
                    foreach (KeyValuePair<Vector3Int, Boolean> secondaryChange in secondaryUndo)
                    {
                        if (secondaryChange.Value)
                        {
                            currentPath.secondaryUnits.Remove(secondaryChange.Key);
                        }
                        else
                        {
                            currentPath.secondaryUnits.Add(secondaryChange.Key);
                        }
                    }
                    foreach (KeyValuePair<Vector3Int, Vector3Int> neighbourChange in neighbourUndo)
                    {
                        // NULL_V3I means the neighbour was added at this step and is removed. Any
                        // other value is the old link: it is restored if the neighbour is still
                        // listed, or the neighbour is re-added if this step removed it.
                        if (neighbourChange.Value == Util.NULL_V3I)
                        {
                            for (Int32 k = 0; k < currentPath.neighbours.Count; k++)
                            {
                                if (currentPath.neighbours[k].neighbourCoord == neighbourChange.Key)
                                {
                                    currentPath.neighbours.RemoveAt(k);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            Int32 index = -1;
                            for (Int32 l = 0; l < currentPath.neighbours.Count; l++)
                            {
                                if (currentPath.neighbours[l].neighbourCoord == neighbourChange.Key)
                                {
                                    index = l;
                                    break;
                                }
                            }
                            if (index >= 0)
                            {
                                Navigation.PassUnitData.NeighbourData neighbourData = currentPath.neighbours[index];
                                neighbourData.pathCoord = neighbourChange.Value;
                                currentPath.neighbours[index] = neighbourData;
                            }
                            else
                            {
                                Navigation.PassUnitData.NeighbourData restoredNeighbour;
                                restoredNeighbour.neighbourCoord = neighbourChange.Key;
                                restoredNeighbour.pathCoord = neighbourChange.Value;
                                currentPath.neighbours.Add(restoredNeighbour);
                            }
                        }
                    }
                }
            }
        }
        return bestPath;
    }

    /// <summary>
    /// Appends path2 onto path1, dropping path2's first coord. It works only when that coord equals
    /// path1's last, and path1 is left untouched on failure. Both lists must be non-empty.
    /// </summary>
    public static Boolean TryCombinePaths(List<Vector3Int> path1, List<Vector3Int> path2)
    {
        if (path1[path1.Count - 1] != path2[0])
        {
            return false;
        }
        for (Int32 i = 1; i < path2.Count; i++)
        {
            path1.Add(path2[i]);
        }
        return true;
    }

    /// <summary>
    /// Result of CalculatePathPastUnits: the route from start to end, the cells flanking it with
    /// the path coord each flanks, coords of priority-team and secondary-team units beside it, and
    /// its turn count.
    /// </summary>
    public struct PassUnitData
    {
        public List<Vector3Int> path;
        public List<Navigation.PassUnitData.NeighbourData> neighbours;
        public List<Vector3Int> priorityUnits;
        public List<Vector3Int> secondaryUnits;
        public Int32 dirChanges;

        /// <summary>
        /// Creates any missing list, then empties them all. Existing list instances are kept, so
        /// copies of this struct that share them are emptied too.
        /// </summary>
        public void Reset()
        {
            if (this.path == null)
            {
                this.path = new List<Vector3Int>();
            }
            this.path.Clear();
            if (this.neighbours == null)
            {
                this.neighbours = new List<Navigation.PassUnitData.NeighbourData>();
            }
            this.neighbours.Clear();
            if (this.priorityUnits == null)
            {
                this.priorityUnits = new List<Vector3Int>();
            }
            this.priorityUnits.Clear();
            if (this.secondaryUnits == null)
            {
                this.secondaryUnits = new List<Vector3Int>();
            }
            this.secondaryUnits.Clear();
            this.dirChanges = 0;
        }

        /// <summary>
        /// A cell beside the route and the route coord it is tied to.
        /// </summary>
        public struct NeighbourData
        {
            public Vector3Int neighbourCoord;
            public Vector3Int pathCoord;
        }
    }

    /// <summary>
    /// Search record for one grid node: parent link for rebuilding the route, cost of the last
    /// step, and total cost from the start.
    /// </summary>
    public class PathNode
    {
        public Node node;
        public Vector3Int coord;
        public Navigation.PathNode parent;
        public Int32 stepCost;
        public Int32 cost;

        /// <summary>
        /// stepCost defaults to 1, and cost stays 0 until the search adds the parent's cost.
        /// </summary>
        public void Setup(Node node, Navigation.PathNode parent)
        {
            this.node = node;
            this.coord = node.Coord;
            this.parent = parent;
            this.stepCost = 1;
            this.cost = 0;
        }

        /// <summary>
        /// Drops node and parent references so pooled nodes hold no grid or chain alive; coord and
        /// costs stay stale until the next Setup.
        /// </summary>
        public void Reset()
        {
            this.node = null;
            this.parent = null;
        }
    }
}
