/*
 * Moves an AI actor beside a cover object that shields it from nearby opponents. IsValid works
 * from the Active state and decides whether moving is worthwhile: usable cover must exist within
 * threat range, and the actor must not already be covered against every opposing actor.
 * SetStartState then gathers opposing actors within threatRange in the Calc state. The Nearby
 * Cover action uses that list, through DoesProvideValidCover, to score the four side nodes of each
 * cover object in move range, then walks to the best one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CoverGoal : Goal
{
    /// <summary>
    /// Radius given to GetNodesInRange, both when IsValid looks for cover and when SetStartState
    /// gathers opposing actors.
    /// </summary>
    [SerializeField, Tooltip("Range to identify possible enemies")]
    private int threatRange = 10;

    /// <summary>
    /// Filled by SetStartState and read by MoveToNearbyCover, so the action depends on
    /// SetStartState having run first.
    /// </summary>
    private List<Actor> opposingActors = new List<Actor>();
    private Dictionary<Vector3Int, CoordTargetInfo> threatRangeNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    /// <summary>
    /// Reused buffer for the nodes the actor can reach this turn.
    /// </summary>
    private Dictionary<Vector3Int, CoordTargetInfo> coverNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    private Func<Actor, bool> coverActorOnlyFilter;

    protected override void OnLevelStartInternal(AIBehaviour behaviour)
    {
        base.OnLevelStartInternal(behaviour);

        // Matches actors whose Active-state team shares a bit with the behaviour's opposing team;
        // actors without an AtTeam attribute never match.
        coverActorOnlyFilter = (actor) =>
        {
            AtTeam teamAtt;
            if (actor.TryGetAttribute(out teamAtt, State.Active))
            {
                return ((teamAtt.team & behaviour.GameState.opposingTeam) != Team.None);
            }

            return false;
        };
    }

    public override bool IsValid(AIBehaviour behaviour)
    {
        threatRangeNodes.Clear();
        // Searched from the Active coord in the Active state, so this check sees the real board
        // rather than the planner's Calc state.
        threatRangeNodes = GM.Inst.Grid.GetNodesInRange(behaviour.Owner.ActiveState.coord, threatRangeNodes, threatRange, float.MaxValue, State.Active, OccupySpace.None, V3IStep.VoluntaryMovement, RangeMode.Free, 1, null, false);

        //Confirm that this node has a valid cover set in the threat range
        Node currCoverNode;
        // The result is not checked: if no node is found, currCoverNode stays null, the
        // null-conditional below makes the neighbour test false, and no node is skipped.
        GM.Inst.Grid.TryGetNodeAtCoord(behaviour.Owner.ActiveState.coord, out currCoverNode);
        bool isCoverValidInRange = false;
        foreach (var kvp in threatRangeNodes)
        {
            Node coverNode;
            if (GM.Inst.Grid.TryGetNodeAtCoord(kvp.Key, out coverNode))
            {
                // Cover nodes adjacent to the actor's current node are skipped, so only cover the
                // actor would have to move to counts.
                if (currCoverNode?.Neighbours.Contains(coverNode) == true)
                {
                    continue;
                }

                // Accumulates with OR, so a single qualifying node anywhere in range makes cover
                // available.
                isCoverValidInRange |= coverNode.CanProvideCover(State.Active, behaviour.Owner.Team);
            }
        }

        //Get what team the ai valid our position against
        var isCurrentCoverPointUsable = behaviour.GameState.inCover;
        if (isCurrentCoverPointUsable)
        {
            // The team the position is tested against is Team.Energon when the AI's team is a
            // friend of Team.Player, and Team.Player otherwise.
            Team aiTeam = Util.IsFriend(behaviour.Owner.Team, Team.Player) ? Team.Energon : Team.Player;

            //Raycast to the enemies to confirm that our position does in fact have cover from them
            foreach (var actor in behaviour.GameState.opposingActors)
            {
                // Accumulated with AND, so a single opposing actor the position does not cover
                // against makes it unusable; with no opposing actors the flag stays true.
                isCurrentCoverPointUsable &= TransformerAvatar.IsCoverValidVsTeam(actor.Team, aiTeam, behaviour.Owner.ActiveState.coord);
            }

            if (isCurrentCoverPointUsable)
            {
                // The actor is already covered against everyone, so the goal is not needed.
                return false;
            }
        }

        return isCoverValidInRange;
    }

    public override bool SetStartState(AIBehaviour behaviour)
    {
        goalAchieved = false;

        //Get all opposing teams in range
        threatRangeNodes.Clear();
        // Unlike IsValid, this uses the Calc coord and state so it matches the planner's simulated
        // position; the team test in the filter still reads the Active-state attribute.
        threatRangeNodes = GM.Inst.Grid.GetNodesInRange(behaviour.Owner.CalcState.coord, threatRangeNodes, threatRange, float.MaxValue, State.Calc, OccupySpace.None, V3IStep.VoluntaryMovement, RangeMode.Free, 1, null, false);
        GM.Inst.Grid.GetActorsInRange(threatRangeNodes, State.Calc, opposingActors, (actor) =>
        {
            AtTeam teamAtt;
            if (actor.TryGetAttribute(out teamAtt, State.Active))
            {
                return ((teamAtt.team & behaviour.GameState.opposingTeam) != Team.None);
            }

            return false;
        });

        return true;
    }

    /// <summary>
    /// Scores the four side nodes of the cover actor at coverCoord and returns, through
    /// bestCoverData, the one the AI should stand on. A side counts only if it lies in aiActor's
    /// Calc accessibleArea, whose weight becomes moveWeight. The first valid side is always taken.
    /// A later valid side replaces it only when it has at least one enemy blocked and a better
    /// moveWeight for coverPriority: lower for CloseToPlayer, higher for FarFromPlayer. Returns
    /// false when no side is valid.
    /// </summary>
    public static bool DoesProvideValidCover(Vector3Int coverCoord, Actor aiActor, List<Actor> opposingActors, out CoverData bestCoverData, CoverPriority coverPriority = CoverPriority.CloseToPlayer)
    {
        Grid grid = GM.Inst.Grid;

        // Takes the first actor at the coord as the cover object; its occupying space is used in
        // every blocking test below.
        Actor coverActor = grid.GetActorsAtCoord(State.Calc, coverCoord)[0];

        // lastAddedDir holds the offset of a blocking side node from the cover node, so the shifted
        // coord lies one step past that side.
        Vector3Int lastAddedDir = Vector3Int.zero; //if the coord we're trying to get to is already occupied... shift around it
        bestCoverData = new CoverData();
        for (int dir = 0; dir < 4; dir++)
        {
            CoverData currCoverData = new CoverData()
            {
                dir = (Dir)dir,
                enemiesBlocking = 0,
                coord = Util.Plus(coverCoord, (Dir)dir),
                isValid = false
            };

            if (aiActor.CalcState.accessibleArea.ContainsKey(currCoverData.coord))
            {
                currCoverData.moveWeight = aiActor.CalcState.accessibleArea[currCoverData.coord].weight;

                //If cover data is occupied
                if (grid.IsCoordBlocking(currCoverData.coord, coverActor.CalcState.occupyingSpace, State.Calc, V3IStep.VoluntaryMovement))
                {
                    // A side occupied by an actor that itself provides cover is stepped past: the
                    // candidate moves one node further out in the same direction, and is valid
                    // only if that node is reachable and free. For example, cover at (5,0,5) with
                    // side (6,0,5) held by another cover actor tries (7,0,5). Any other blocker
                    // leaves the side invalid.
                    foreach (var actor in grid.GetActorsAtCoord(State.Calc, currCoverData.coord))
                    {
                        ActorAbilityData actorAbilityData;
                        AbCover abCover;
                        if (GM.Inst.TryGetActorAbilityData(actor, State.Calc, out actorAbilityData) && Util.HasAbilityInList(actorAbilityData.nonGlobalAbilities[State.Calc], out abCover) && abCover.OnGetProvideCover(aiActor.Team))
                        {
                            lastAddedDir = currCoverData.coord - coverCoord;
                            Vector3Int newCoord = Util.Plus(currCoverData.coord, Util.ToDir(lastAddedDir));

                            //Then offset the cover position by that nodes offset from the cover node position
                            if (aiActor.CalcState.accessibleArea.ContainsKey(newCoord) && !grid.IsCoordBlocking(newCoord, coverActor.CalcState.occupyingSpace, State.Calc, V3IStep.VoluntaryMovement))
                            {
                                currCoverData.coord = newCoord;
                                currCoverData.moveWeight = aiActor.CalcState.accessibleArea[currCoverData.coord].weight;
                                currCoverData.isValid = true;
                                // Stops at the first cover actor that yields a usable shifted
                                // node.
                                break;
                            }
                        }
                    }
                }
                else
                {
                    currCoverData.isValid = true;
                }

                if (opposingActors.Count > 0)
                {
                    foreach (var actor in opposingActors)
                    {
                        // Counts living opposing actors whose direction from the candidate points
                        // against dir, that is, back across the cover object. For example, with
                        // dir's vector (1,0,0) and the candidate at (6,0,5), an enemy at (2,0,5)
                        // gives a normalised direction of (-1,0,0) and a dot product of -1, so it
                        // is counted.
                        if (actor.IsAlive(State.Active) && Vector3.Dot(Util.ToNormalDirection(actor.CalcState.coord - currCoverData.coord), Util.ToVector3Int(currCoverData.dir)) < 0)
                        {
                            currCoverData.enemiesBlocking++;
                        }
                    }
                }

                if (currCoverData.isValid)
                {
                    if (!bestCoverData.isValid)
                    {
                        bestCoverData = currCoverData;
                    }
                    else if (currCoverData.enemiesBlocking > 0)
                    {
                        if (coverPriority.Is(CoverPriority.FarFromPlayer))
                        {
                            bestCoverData = (currCoverData.moveWeight > bestCoverData.moveWeight ? currCoverData : bestCoverData);
                        }
                        else
                        {
                            bestCoverData = (currCoverData.moveWeight < bestCoverData.moveWeight ? currCoverData : bestCoverData);
                        }
                    }
                }
            }
        }

        return bestCoverData.isValid;
    }

    #region GOAPActions
    [GOAPAction("Nearby Cover", false)]
    public ActionData MoveToNearbyCover(Actor actor, AIGameState gameState)
    {
        ActionData ret = ActionData.Create(actor, actor.CalcState.coord, default(Vector3Int));

        AtMoveRange atMoveRange;
        actor.TryGetAttribute<AtMoveRange>(out atMoveRange, State.Calc);

        AtAP atAP;
        actor.TryGetAttribute<AtAP>(out atAP, State.Calc);

        Grid grid = GM.Inst.Grid;

        // Nodes are gathered from the Calc coord but in the Active state, within the range the
        // current AP buys.
        coverNodes.Clear();
        coverNodes = grid.GetNodesInRange(actor.CalcState.coord, coverNodes, atMoveRange.GetRangeForAp(atAP.ap), float.MaxValue, State.Active, OccupySpace.None, V3IStep.VoluntaryMovement, RangeMode.Free, 1, null, false);

        //This is the results of the cover query
        List<Actor> actors = new List<Actor>();

        // Starts at int.MaxValue so any valid side node beats it; if isValid stays false, the
        // action returns null.
        var bestCoverData = new CoverData { moveWeight = int.MaxValue, isValid = false };
        //Sort for actors with cover
        if (grid.GetActorsInRange(coverNodes, State.Calc, actors, Grid.coverFilter))
        {
            // Path weight of the best cover object so far, tightened together with bestCoverData.
            int bestRange = int.MaxValue;

            //Find closest cover AND is provides valid cover against enemies

            foreach (var actorInNode in actors)
            {
                //Parse the resulting list and make sure that our units is actually capable of using that cover point
                ActorAbilityData abilityData;
                AbCover abCover;
                CoverData coverData;
                // A candidate must provide cover to the planning team, lie closer by path weight
                // than the best cover so far, and have a valid side node cheaper to reach than the
                // best side so far. Both measures tighten as the loop runs, so a later cover
                // object must beat the earlier winner on both.
                if (GM.Inst.TryGetActorAbilityData(actorInNode, State.Calc, out abilityData) && Util.HasAbilityInList(abilityData.nonGlobalAbilities[State.Calc], out abCover) && abCover.OnGetProvideCover(gameState.actorTeam) && coverNodes[actorInNode.CalcState.coord].weight < bestRange
                    && DoesProvideValidCover(actorInNode.CalcState.coord, actor, opposingActors, out coverData, CoverPriority.CloseToPlayer) && coverData.moveWeight < bestCoverData.moveWeight)
                {
                    bestRange = coverNodes[actorInNode.CalcState.coord].weight;
                    bestCoverData = coverData;
                }
            }
        }

        if (bestCoverData.isValid)
        {
            List<Vector3Int> path = new List<Vector3Int>();
            // The path is computed in the Active state from the Calc coord; if no path is found,
            // the action is dropped.
            if (grid.CalculatePath(actor.CalcState.coord, bestCoverData.coord, path, int.MaxValue, float.MaxValue, actor.GetMoveSpace(State.Calc), State.Active, V3IStep.VoluntaryMovement, null, actor))
            {
                return ActionGenerator.GetMovementAction(actor, path, true);
            }
            else
            {
                return null;
            }
        }
        else
        {
            return null;
        }
    }

    [GOAPAction("Nearby Cover", true)]
    public bool MoveToNearbyCoverValid(Actor actor, AIGameState gameState)
    {
        // Checks only that the actor can move; whether cover exists is left to IsValid and to the
        // action itself.
        return actor.CanMove;
    }

    [GOAPAction("Nearby Cover", false, true)]
    public void MoveToNearbyCoverStateUpdate(Actor actor, AIGameState gameState)
    {
        // Reaching cover fulfils the goal in a single step.
        goalAchieved = true;
    }

    /// <summary>
    /// Result of scoring one side of a cover object; the default value has isValid false, which
    /// DoesProvideValidCover treats as nothing found.
    /// </summary>
    public struct CoverData
    {
        public Dir dir;
        /// <summary>
        /// Opposing actors on the far side of the cover, as counted in DoesProvideValidCover.
        /// </summary>
        public int enemiesBlocking;
        /// <summary>
        /// Weight of coord in the actor's accessibleArea.
        /// </summary>
        public int moveWeight;
        public Vector3Int coord;
        public bool isValid;
    }

    #endregion
}
