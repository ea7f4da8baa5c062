using System;
using System.Collections.Generic;
using UnityEngine;

public static class Navigation
{
    private static Node[] gNodes;
    private static List<Navigation.PathNode> open = new List<Navigation.PathNode>(1536);
    private static Stack<Navigation.PathNode> pooledPathNodes = new Stack<Navigation.PathNode>(1536);
    private static Stack<Navigation.PathNode> activePathNodes = new Stack<Navigation.PathNode>(1536);
    private const Int32 pathNodesPoolSize = 1536;
    private static HashSet<Vector3Int> onOpenList;
    private static Dictionary<Vector3Int, Vector3Int> toCheckCoords = new Dictionary<Vector3Int, Vector3Int>(Util.V3ICOMPARER);
    private static Navigation.PassUnitData currentPathData = default(Navigation.PassUnitData);
    private static List<Dir> checkDirs = new List<Dir>(2);
    private static List<Vector3Int> perimeterNodes = new List<Vector3Int>();
    private static HashSet<Vector3Int> area = new HashSet<Vector3Int>(Util.V3ICOMPARER);
    private static List<Ability> pathActorAbilities = new List<Ability>();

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
        Navigation.pathActorAbilities = null;
    }

    /// <summary>
    /// Takes a node from the pool and tracks it as active so the next search can return it. The
    /// pool grows when empty instead of failing.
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

    public static void OnLMAWake()
    {
        for (Int32 i = 0; i < pathNodesPoolSize; i++)
        {
            Navigation.pooledPathNodes.Push(new Navigation.PathNode());
        }
    }

    /// <summary>
    /// Must run before any search. Until it does, onOpenList is null and CalculatePath refuses to
    /// run.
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
    /// Returns true only for a route of at least two cells, written start-first into returnPath.
    /// returnPath is always cleared first, even when the call fails. Start equal to end is reported
    /// as no path.
    /// </summary>
    public static bool CalculatePath(Vector3Int coordStart, Vector3Int coordEnd, List<Vector3Int> returnPath = null, Dictionary<Vector3Int, CoordTargetInfo> legalArea = null, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, V3IStep moveContext = V3IStep.VoluntaryMovement, Actor ignoreActor = null, Actor pathActor = null, Boolean avoidDamage = false)
    {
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
        Node node;
        if (!GM.Inst.Grid.TryGetNodeAtCoord(coordStart, out node))
        {
            Debug.LogError("Tried to calculate a Path with a non-existant Start Node");
            return false;
        }
        Node node2;
        if (!GM.Inst.Grid.TryGetNodeAtCoord(coordEnd, out node2))
        {
            Debug.LogError("Tried to calculate a Path with a non-existant End Node");
            return false;
        }
        if (coordStart == coordEnd)
        {
            return false;
        }
        // When a legal area is given, both ends must be inside it. The area itself is only checked
        // here and is not passed on to the search.
        if (legalArea != null && !legalArea.ContainsKey(coordEnd) || (legalArea != null && !legalArea.ContainsKey(coordStart)))
        {
            return false;
        }
        if (avoidDamage && (GM.Inst.IsDamageOnCoord(coordStart, pathActor) || GM.Inst.IsDamageOnCoord(coordEnd, pathActor)))
        {
            return false;
        }
        // An end cell held by any ground or air occupant other than ignoreActor is refused before
        // any search runs.
        foreach (Actor actor in GM.Inst.Grid.GetActorsAtCoord(stateContext, coordEnd))
        {
            if (!(actor == ignoreActor) && (actor.ActiveState.occupyingSpace & (OccupySpace.Ground | OccupySpace.Air)) != OccupySpace.None)
            {
                return false;
            }
        }
        // Int32.MaxValue removes the distance limit for a single route. The search stops at the
        // goal, so distance never limits it anyway.
        return Navigation.CalculateNavigation(coordStart, coordEnd, returnPath, null, Int32.MaxValue, moveContext, occupyingSpace, stateContext, ignoreActor, pathActor, avoidDamage);
    }

    /// <summary>
    /// Refills legalArea with every cell reachable from coordStart. Each entry's weight is the
    /// cheapest step count found, and its flag is true where the cell lies on the edge of the area.
    /// </summary>
    public static Boolean CalculateNavigationArea(Vector3Int coordStart, Dictionary<Vector3Int, CoordTargetInfo> legalArea, Int32 manhattanDistance = Int32.MaxValue, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, V3IStep moveContext = V3IStep.VoluntaryMovement, Actor ignoreActor = null, Actor navigationActor = null)
    {
        // default(Vector3Int) as the end is never used, because the goal test only runs when
        // legalArea is null.
        return Navigation.CalculateNavigation(coordStart, default(Vector3Int), null, legalArea, manhattanDistance, moveContext, occupyingSpace, stateContext, ignoreActor, navigationActor, false);
    }

    /// <summary>
    /// One search serves two modes. With legalArea null it stops at the first expanded cell
    /// matching coordEnd in x and z. Otherwise it floods outward and records costs in legalArea.
    /// </summary>
    private static Boolean CalculateNavigation(Vector3Int coordStart, Vector3Int coordEnd = default(Vector3Int), List<Vector3Int> returnPath = null, Dictionary<Vector3Int, CoordTargetInfo> legalArea = null, Int32 manhattenDistance = Int32.MaxValue, V3IStep moveContext = V3IStep.VoluntaryMovement, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active, Actor ignoreActor = null, Actor pathActor = null, Boolean avoidDamage = false)
    {
        // All scratch state is static, so every search starts by returning the previous search's
        // nodes to the pool. Two searches must never run at once.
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
            legalArea.Clear();
            // The start goes in with the default weight, which is the zero that
            // FindBestPathUnitsRecursive treats as the origin of a route.
            legalArea.Add(coordStart, default(CoordTargetInfo));
        }
        Navigation.PathNode pathNode = null;
        Node node;
        if (grid.TryGetNodeAtCoord(coordStart, out node))
        {
            Navigation.open.Add(Navigation.GetPathNode(node, null));
        }
        ActorAbilityData actorAbilityData = null;
        Boolean flag2 = pathActor != null && GM.Inst.TryGetActorAbilityData(pathActor, stateContext, out actorAbilityData);
        if (flag2)
        {
            Navigation.pathActorAbilities = actorAbilityData.allAbilities[stateContext];
        }
        Boolean flag3 = false;
        // Caps the number of cells taken off the open list. A flood over a large area can hit this
        // cap and leave legalArea incomplete without an error, because the error below is only
        // logged for single routes.
        Int32 maxIterations = 1000;
        while (Navigation.open.Count > 0 && maxIterations > 0)
        {
            maxIterations--;
            Navigation.PathNode currentNode = null;
            Int32 index = -1;
            Int32 num = Int32.MaxValue;
            // Linear scan for the lowest cost. On equal costs the earliest-added node wins, so
            // neighbour order decides between routes of equal length.
            for (Int32 i = 0; i < Navigation.open.Count; i++)
            {
                Navigation.PathNode pathNode2 = Navigation.open[i];
                if (pathNode2.cost < num)
                {
                    num = pathNode2.cost;
                    index = i;
                    currentNode = pathNode2;
                }
            }
            if (currentNode == null)
            {
                Util.ConditionalDebugLog("currentNode is null");
            }
            Navigation.open.RemoveAt(index);
            // onOpenList is really the set of cells already queued or expanded. A cell is added
            // when first queued, so each cell is queued at most once and keeps the cost of its
            // first discovery.
            Navigation.onOpenList.Add(currentNode.coord);
            // Only x and z are compared, so an end coord at a different height still counts as
            // reached.
            if (legalArea == null && currentNode.coord.x == coordEnd.x && currentNode.coord.z == coordEnd.z)
            {
                pathNode = currentNode;
                flag3 = true;
                break;
            }
            foreach (Node node2 in currentNode.node.Neighbours)
            {
                if (!Navigation.onOpenList.Contains(node2.Coord))
                {
                    Navigation.PathNode pathNode3 = null;
                    Boolean flag4 = false;
                    if (!grid.IsCoordBlocking(node2.Coord, occupyingSpace, stateContext, moveContext, ignoreActor, pathActor) && (!avoidDamage || (avoidDamage && !GM.Inst.IsDamageOnCoord(node2.Coord, pathActor))))
                    {
                        flag4 = true;
                    }
                    else if (flag2 && Navigation.pathActorAbilities != null)
                    {
                        foreach (Ability ability in Navigation.pathActorAbilities)
                        {
                            if (ability.OverridePath(node2.Coord, currentNode, Navigation.open, out pathNode3, occupyingSpace, stateContext, moveContext, ignoreActor))
                            {
                                flag4 = true;
                                break;
                            }
                        }
                    }
                    if (flag4)
                    {
                        pathNode3 = ((pathNode3 == null) ? Navigation.GetPathNode(node2, currentNode) : pathNode3);
                        if (node2 == null)
                        {
                            Util.ConditionalDebugLog("Null neighbour");
                        }
                        else if (pathNode3.node == null)
                        {
                            Util.ConditionalDebugLog("Node.node is null");
                        }
                        Navigation.open.Add(pathNode3);
                        Navigation.onOpenList.Add(pathNode3.coord);
                        // Cost accumulates along the parent chain. With the default step cost of
                        // 1, the start is 0, its neighbour is 1 and the next ring is 2.
                        pathNode3.cost = pathNode3.stepCost + pathNode3.parent.cost;
                        if (legalArea != null)
                        {
                            if (legalArea.ContainsKey(pathNode3.coord))
                            {
                                CoordTargetInfo value = legalArea[pathNode3.coord];
                                if (pathNode3.cost < value.weight)
                                {
                                    value.weight = pathNode3.cost;
                                }
                                legalArea[pathNode3.coord] = value;
                            }
                            else if (pathNode3.cost <= manhattenDistance)
                            {
                                legalArea.Add(pathNode3.coord, new CoordTargetInfo(pathNode3.cost, false));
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
            // A cell is on the perimeter if any cell one step away in Util.ALL_DIRS is outside the
            // area. Flags are set in a second pass, because the dictionary cannot be written while
            // its keys are being enumerated.
            foreach (Vector3Int vector3Int in Navigation.area)
            {
                foreach (Dir dir in Util.ALL_DIRS)
                {
                    if (!Navigation.area.Contains(Util.Plus(vector3Int, dir)))
                    {
                        Navigation.perimeterNodes.Add(vector3Int);
                        break;
                    }
                }
            }
            for (Int32 i = 0; i < Navigation.perimeterNodes.Count; i++)
            {
                legalArea[Navigation.perimeterNodes[i]] = new CoordTargetInfo(legalArea[Navigation.perimeterNodes[i]].weight, true);
            }
        }
        if (legalArea == null && maxIterations <= 0)
        {
            Debug.LogError("Got stuck trying to find a path between " + coordStart.ToString() + " -> " + coordEnd.ToString());
        }
        if (flag3)
        {
            Navigation.PathNode currentNode = pathNode;
            maxIterations = 10000;
            // The chain is walked from goal back to start, so each coord is put at the front. The
            // start itself, which has no parent, is added after the loop.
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
            returnPath.Insert(0, coordStart);
            // Consecutive coords that are not one cell apart are filled in with unit steps. For
            // example, (0,0,0) followed by (0,0,3) gains (0,0,1) and (0,0,2). At most 10 cells are
            // added per gap.
            for (Int32 i = 0; i < returnPath.Count - 1; i++)
            {
                maxIterations = 10;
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
            return returnPath.Count >= 2;
        }
        Debug.LogWarning("Failed to find path");
        return false;
    }

    /// <summary>
    /// Picks, among routes inside legalArea, the one passing the most priorityTeam units, then the
    /// most secondaryTeam units, then the fewest turns. legalArea must hold step weights from
    /// CalculateNavigationArea, with weight 0 at the start.
    /// </summary>
    public static Boolean CalculatePathPastUnits(Vector3Int coordStart, Vector3Int coordEnd, out Navigation.PassUnitData returnPathData, Dictionary<Vector3Int, CoordTargetInfo> legalArea, Team priorityTeam, Team secondaryTeam = Team.None, OccupySpace occupyingSpace = OccupySpace.None, State stateContext = State.Active)
    {
        returnPathData = default(Navigation.PassUnitData);
        returnPathData.Reset();
        // Starting at Int32.MaxValue lets the first complete route win any tie on unit counts.
        returnPathData.dirChanges = Int32.MaxValue;
        currentPathData.Reset();
        if (GM.Inst.Grid.IsCoordBlocking(coordEnd, OccupySpace.Ground | OccupySpace.Air, stateContext, V3IStep.VoluntaryMovement))
        {
            return false;
        }
        // The route is built backwards from the end. Each recursion step puts a lower-weight
        // neighbour in front until a weight-0 cell is reached.
        currentPathData.path.Add(coordEnd);
        returnPathData = Navigation.FindBestPathUnitsRecursive(currentPathData, priorityTeam, secondaryTeam, legalArea, stateContext, occupyingSpace, ref returnPathData);
        // Reassignments are collected first and applied afterwards. Writing list elements while
        // enumerating the neighbours list would invalidate the enumerator.
        Dictionary<Vector3Int, Vector3Int> dictionary = new Dictionary<Vector3Int, Vector3Int>(Util.V3ICOMPARER);
        foreach (Navigation.PassUnitData.NeighbourData neighbourData in returnPathData.neighbours)
        {
            Node node;
            if (GM.Inst.Grid.TryGetNodeAtCoord(neighbourData.neighbourCoord, out node) && node.GetActors(State.Active).Count != 0)
            {
                Vector3Int vector3Int = Vector3Int.zero;
                // Sums the offsets from the unit to every path cell within one step, diagonals
                // included (squared length up to 2). The sum points toward the side of the path
                // the unit mostly touches.
                foreach (Vector3Int vector3Int2 in returnPathData.path)
                {
                    if ((vector3Int2 - node.Coord).sqrMagnitude <= 2)
                    {
                        vector3Int += (vector3Int2 - node.Coord);
                    }
                }
                // When the summed offset lies within 30 degrees of a cardinal direction it is
                // snapped to that direction. Otherwise it is normalised per axis.
                vector3Int = ((Vector3.Angle(Util.ToVector3(Util.ToDir(vector3Int)), vector3Int) >= 30f) ? Util.ToNormalDirection(vector3Int) : Util.ToVector3Int(Util.ToDir(vector3Int)));
                if (!(vector3Int == Vector3Int.zero))
                {
                    Vector3Int vector3Int3 = neighbourData.neighbourCoord + vector3Int;
                    if (returnPathData.path.Contains(vector3Int3) && neighbourData.pathCoord != vector3Int3)
                    {
                        dictionary.Add(neighbourData.neighbourCoord, vector3Int3);
                    }
                }
            }
        }
        foreach (KeyValuePair<Vector3Int, Vector3Int> keyValuePair in dictionary)
        {
            for (Int32 i = 0; i < returnPathData.neighbours.Count; i++)
            {
                Navigation.PassUnitData.NeighbourData value = returnPathData.neighbours[i];
                if (value.neighbourCoord == keyValuePair.Key)
                {
                    value.pathCoord = keyValuePair.Value;
                    returnPathData.neighbours[i] = value;
                    break;
                }
            }
        }
        return returnPathData.path.Count >= 2;
    }

    /// <summary>
    /// Depth-first search over every strictly descending route. PassUnitData is a struct, but its
    /// lists are shared by every copy, so each step undoes its own list changes after recursing.
    /// dirChanges is copied by value per call.
    /// </summary>
    private static Navigation.PassUnitData FindBestPathUnitsRecursive(Navigation.PassUnitData currentPath, Team priorityTeam, Team secondaryTeam, Dictionary<Vector3Int, CoordTargetInfo> legalArea, State stateContext, OccupySpace occupyingSpace, ref Navigation.PassUnitData bestPath)
    {
        Node node;
        if (legalArea.ContainsKey(currentPath.path[0]) && GM.Inst.Grid.TryGetNodeAtCoord(currentPath.path[0], out node) && !GM.Inst.Grid.IsCoordBlocking(node.Coord, occupyingSpace, stateContext, V3IStep.VoluntaryMovement, null, null))
        {
            foreach (Node node2 in node.Neighbours)
            {
                // Requiring a strictly lower weight keeps every route heading toward the start, so
                // the recursion always ends.
                if (legalArea.ContainsKey(node2.Coord) && legalArea[node2.Coord].weight < legalArea[node.Coord].weight)
                {
                    currentPath.path.Insert(0, node2.Coord);
                    Vector3Int vector3Int = currentPath.path[0];
                    Boolean flag = false;
                    Dir arg;
                    Util.IsInCardinalDirection(vector3Int, currentPath.path[1], out arg);
                    if (currentPath.path.Count > 2)
                    {
                        Dir dir;
                        Util.IsInCardinalDirection(currentPath.path[1], currentPath.path[2], out dir);
                        // A turn is counted when the new segment's direction differs from the next
                        // one. The flag lets exactly this increment be undone later.
                        if (arg != dir)
                        {
                            flag = true;
                            currentPath.dirChanges++;
                        }
                    }
                    Navigation.toCheckCoords.Clear();
                    Navigation.checkDirs.Clear();
                    // Records the cells beside the new cell and beside the previous cell. When the
                    // route is longer than two cells, it also records the cell ahead of the
                    // previous cell and the diagonals on either side of it. Each checked cell maps
                    // to the path cell it is attributed to.
                    Navigation.checkDirs.Add(Util.GetClockwise(arg));
                    Navigation.checkDirs.Add(Util.GetAntiClockwise(arg));
                    foreach (Dir dir2 in Navigation.checkDirs)
                    {
                        Navigation.toCheckCoords.Add(Util.Plus(vector3Int, dir2), vector3Int);
                        Navigation.toCheckCoords.Add(Util.Plus(currentPath.path[1], dir2), currentPath.path[1]);
                        if (currentPath.path.Count > 2)
                        {
                            Navigation.toCheckCoords.Add(Util.Plus(Util.Plus(currentPath.path[1], arg), dir2), currentPath.path[1]);
                        }
                    }
                    if (currentPath.path.Count > 2)
                    {
                        Navigation.toCheckCoords.Add(Util.Plus(currentPath.path[1], arg), currentPath.path[1]);
                    }
                    // These are undo logs. In dictionary a NULL_V3I value means the neighbour was
                    // newly added and must be removed; any other value is the pathCoord to
                    // restore. In dictionary2 and dictionary3, true means the unit was added at
                    // this step and false means it was removed.
                    Dictionary<Vector3Int, Vector3Int> dictionary = new Dictionary<Vector3Int, Vector3Int>(Util.V3ICOMPARER);
                    Dictionary<Vector3Int, Boolean> dictionary2 = new Dictionary<Vector3Int, Boolean>(Util.V3ICOMPARER);
                    Dictionary<Vector3Int, Boolean> dictionary3 = new Dictionary<Vector3Int, Boolean>(Util.V3ICOMPARER);
                    for (Int32 i = 0; i < currentPath.neighbours.Count; i++)
                    {
                        // A cell that was a neighbour stops being one once the route runs through
                        // it. Its old pathCoord is saved so it can be restored.
                        if (currentPath.neighbours[i].neighbourCoord == vector3Int)
                        {
                            dictionary.Add(vector3Int, currentPath.neighbours[i].pathCoord);
                            currentPath.neighbours.RemoveAt(i);
                            break;
                        }
                    }
                    if (currentPath.priorityUnits.Contains(vector3Int))
                    {
                        dictionary2.Add(vector3Int, false);
                        currentPath.priorityUnits.Remove(vector3Int);
                    }
                    if (currentPath.secondaryUnits.Contains(vector3Int))
                    {
                        dictionary3.Add(vector3Int, false);
                        currentPath.secondaryUnits.Remove(vector3Int);
                    }
                    foreach (KeyValuePair<Vector3Int, Vector3Int> keyValuePair in Navigation.toCheckCoords)
                    {
                        Node node3;
                        if (!currentPath.path.Contains(keyValuePair.Key) && GM.Inst.Grid.TryGetNodeAtCoord(keyValuePair.Key, out node3))
                        {
                            Int32 num = -1;
                            for (Int32 j = 0; j < currentPath.neighbours.Count; j++)
                            {
                                if (currentPath.neighbours[j].neighbourCoord == keyValuePair.Key)
                                {
                                    num = j;
                                    break;
                                }
                            }
                            if (num < 0)
                            {
                                Navigation.PassUnitData.NeighbourData item = default(Navigation.PassUnitData.NeighbourData);
                                item.neighbourCoord = keyValuePair.Key;
                                item.pathCoord = keyValuePair.Value;
                                currentPath.neighbours.Add(item);
                                dictionary.Add(keyValuePair.Key, Util.NULL_V3I);
                            }
                            else
                            {
                                Navigation.PassUnitData.NeighbourData value = currentPath.neighbours[num];
                                if (!dictionary.ContainsKey(keyValuePair.Key))
                                {
                                    dictionary.Add(keyValuePair.Key, currentPath.neighbours[num].pathCoord);
                                }
                                value.pathCoord = keyValuePair.Value;
                                currentPath.neighbours[num] = value;
                            }
                            foreach (Actor other in GM.Inst.Grid.GetActorsAtCoord(stateContext, keyValuePair.Key))
                            {
                                // Only the first actor with a team on a cell decides it. Priority
                                // membership is checked before secondary, so a cell never counts
                                // for both.
                                if (other.Team != Team.None)
                                {
                                    if ((other.Team & priorityTeam) != Team.None)
                                    {
                                        if (!currentPath.priorityUnits.Contains(keyValuePair.Key))
                                        {
                                            dictionary2.Add(keyValuePair.Key, true);
                                            currentPath.priorityUnits.Add(keyValuePair.Key);
                                        }
                                        break;
                                    }
                                    if ((other.Team & secondaryTeam) == Team.None)
                                    {
                                        break;
                                    }
                                    if (!currentPath.secondaryUnits.Contains(keyValuePair.Key))
                                    {
                                        dictionary3.Add(keyValuePair.Key, true);
                                        currentPath.secondaryUnits.Add(keyValuePair.Key);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    // Weight 0 marks the origin, so the route is complete and is compared against
                    // the best found so far. Lists are copied element by element because bestPath
                    // must not share lists with the working path.
                    if (legalArea[node2.Coord].weight == 0)
                    {
                        if (currentPath.priorityUnits.Count > bestPath.priorityUnits.Count || (currentPath.priorityUnits.Count == bestPath.priorityUnits.Count && (currentPath.secondaryUnits.Count > bestPath.secondaryUnits.Count || (currentPath.secondaryUnits.Count == bestPath.secondaryUnits.Count && currentPath.dirChanges < bestPath.dirChanges))))
                        {
                            bestPath.path.Clear();
                            foreach (Vector3Int item2 in currentPath.path)
                            {
                                bestPath.path.Add(item2);
                            }
                            bestPath.neighbours.Clear();
                            foreach (Navigation.PassUnitData.NeighbourData item3 in currentPath.neighbours)
                            {
                                bestPath.neighbours.Add(item3);
                            }
                            bestPath.priorityUnits.Clear();
                            foreach (Vector3Int item4 in currentPath.priorityUnits)
                            {
                                bestPath.priorityUnits.Add(item4);
                            }
                            bestPath.secondaryUnits.Clear();
                            foreach (Vector3Int item5 in currentPath.secondaryUnits)
                            {
                                bestPath.secondaryUnits.Add(item5);
                            }
                            bestPath.dirChanges = currentPath.dirChanges;
                        }
                    }
                    else
                    {
                        bestPath = Navigation.FindBestPathUnitsRecursive(currentPath, priorityTeam, secondaryTeam, legalArea, stateContext, occupyingSpace, ref bestPath);
                    }
                    // Undo in reverse of the changes above, so the next sibling neighbour starts
                    // from the same state this one did.
                    currentPath.path.RemoveAt(0);
                    if (flag)
                    {
                        currentPath.dirChanges--;
                    }
                    foreach (KeyValuePair<Vector3Int, Boolean> keyValuePair2 in dictionary2)
                    {
                        if (keyValuePair2.Value)
                        {
                            currentPath.priorityUnits.Remove(keyValuePair2.Key);
                        }
                        else
                        {
                            currentPath.priorityUnits.Add(keyValuePair2.Key);
                        }
                    }
                    foreach (KeyValuePair<Vector3Int, Boolean> keyValuePair3 in dictionary3)
                    {
                        if (keyValuePair3.Value)
                        {
                            currentPath.secondaryUnits.Remove(keyValuePair3.Key);
                        }
                        else
                        {
                            currentPath.secondaryUnits.Add(keyValuePair3.Key);
                        }
                    }
                    foreach (KeyValuePair<Vector3Int, Vector3Int> keyValuePair4 in dictionary)
                    {
                        if (keyValuePair4.Value == Util.NULL_V3I)
                        {
                            for (Int32 k = 0; k < currentPath.neighbours.Count; k++)
                            {
                                if (currentPath.neighbours[k].neighbourCoord == keyValuePair4.Key)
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
                                if (currentPath.neighbours[l].neighbourCoord == keyValuePair4.Key)
                                {
                                    index = l;
                                    break;
                                }
                            }
                            if (index >= 0)
                            {
                                Navigation.PassUnitData.NeighbourData neighbourData = currentPath.neighbours[index];
                                neighbourData.pathCoord = keyValuePair4.Value;
                                currentPath.neighbours[index] = neighbourData;
                            }
                            else
                            {
                                Navigation.PassUnitData.NeighbourData item6;
                                item6.neighbourCoord = keyValuePair4.Key;
                                item6.pathCoord = keyValuePair4.Value;
                                currentPath.neighbours.Add(item6);
                            }
                        }
                    }
                }
            }
        }
        return bestPath;
    }

    /// <summary>
    /// Appends path2 to path1 when path2 starts on path1's last cell, without repeating that shared
    /// cell. For example, [a,b] and [b,c] give [a,b,c]. Both lists must be non-empty.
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
    /// Holds the route with its side cells and the units passed. path is ordered start-first once
    /// complete.
    /// </summary>
    public struct PassUnitData
    {
        public List<Vector3Int> path;
        public List<Navigation.PassUnitData.NeighbourData> neighbours;
        public List<Vector3Int> priorityUnits;
        public List<Vector3Int> secondaryUnits;
        public Int32 dirChanges;

        /// <summary>
        /// Lists are created only when null and otherwise cleared, so copies of this struct keep
        /// sharing the same lists.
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

        public struct NeighbourData
        {
            public Vector3Int neighbourCoord;
            /// <summary>
            /// pathCoord is the route cell this side cell is attributed to.
            /// </summary>
            public Vector3Int pathCoord;
        }
    }

    /// <summary>
    /// Pooled search node. Setup must run before use, because Reset clears only the references and
    /// leaves cost as it was.
    /// </summary>
    public class PathNode
    {
        public Node node;
        public Vector3Int coord;
        public Navigation.PathNode parent;
        public Int32 stepCost;
        public Int32 cost;

        public void Setup(Node node, Navigation.PathNode parent)
        {
            this.node = node;
            this.coord = node.Coord;
            this.parent = parent;
            // Every plain step costs 1, which makes the search expand cells in order of step
            // count.
            this.stepCost = 1;
            this.cost = 0;
        }

        public void Reset()
        {
            this.node = null;
            this.parent = null;
        }
    }
}
