/*
 * Turns a click on a grid coordinate into a SelectionResult for the active actor. In movement mode
 * it classifies what stands on the coordinate and builds a select, attack or move action. In
 * attack or ultimate mode it computes the ability's threat area, restricts the cursor, and builds
 * an attack action only when the coordinate lies inside that area and the actor can pay for it.
 * The two index helpers move a SelectionModeIndex through the actor's attack list followed by its
 * ultimate list. Two static dictionaries serve as scratch buffers shared by every call.
 */
using System.Collections.Generic;
using UnityEngine;

public static class Selector {

    #region Enums & Structs

    /// <summary>
    /// Classification of the clicked coordinate in movement mode. CalculateSelectedCoordContext
    /// picks the first that applies in the order FriendlyActorWithAP, TargetableByAttackActor,
    /// InspectOpponent, and falls back to Default when no actor was recorded.
    /// </summary>
    public enum CoordContext {
        Default,
        FriendlyActorWithAP,
        TargetableByAttackActor,
        InspectOpponent,
    }

    /// <summary>
    /// limitedCoordTargets is filled only in attack and ultimate modes, and is empty unless the
    /// ability uses cardinal targeting; action stays null when nothing valid can be done, even if
    /// ability has been set.
    /// </summary>
    public struct SelectionResult {
        public CoordContext context;
        public List<Vector3Int> limitedCoordTargets;
        public Dictionary<Vector3Int, CoordTargetInfo> threatRange;
        public Actor selectedActor;
        public ActionData action;
        public Ability ability;
    }

    public enum SelectionMode {
        Movement,
        Attack,
        Ultimate,
        MAX //not a valid Action type, only used so can be used to effectively loop through all Actions
    }

    /// <summary>
    /// abilityIndex indexes the actor's attack list when mode is Attack and its ultimate list when
    /// mode is Ultimate.
    /// </summary>
    public struct SelectionModeIndex {
        public SelectionMode mode;
        public int abilityIndex;

        public static SelectionModeIndex DefaultMoveAction {
            get {
                return new SelectionModeIndex { mode = SelectionMode.Movement, abilityIndex = 0 };
            }
        }
    }
    #endregion

    #region Accessors

    /// <summary>
    /// Attack and Ultimate look up the chosen ability and compute its threat range; they produce an
    /// attack action only when the coordinate is inside that range and the actor's flags, AP and
    /// team EP allow it.
    /// </summary>
    public static SelectionResult CalculateSelection(SelectionModeIndex selectedAction, Actor actorSource, Vector3Int selectedCoord) {

        SelectionResult result = new SelectionResult();
        switch(selectedAction.mode) {
            case SelectionMode.Movement:
                SetTargetMode(TargetMode.Free);
                CalculateSelectedCoordContext(actorSource, selectedCoord, ref result);
                switch(result.context) {
                    case CoordContext.FriendlyActorWithAP:
                        result.action = ActionGenerator.GetSelectActorAction(actorSource, result.selectedActor);
                        break;
                    case CoordContext.TargetableByAttackActor:
                        // result.ability already holds the default attack chosen during
                        // classification; it is passed by ref so the generator can replace it.
                        result.action = ActionGenerator.GetAttackAction(actorSource, selectedCoord, ref result.ability);
                        break;
                    case CoordContext.InspectOpponent:
                    default:
                        // InspectOpponent and Default both become a move; while the game manager
                        // is inspecting, the move targets the actor's own coordinate instead of
                        // the clicked one.
                        result.action = ActionGenerator.GetMovementAction(actorSource, GM.Inst.IsInspecting ? actorSource.ActiveState.coord : selectedCoord, true, true);
                        break;
                }
                break;

            case SelectionMode.Attack:
            case SelectionMode.Ultimate:
                if(actorSource.TryGetSelectionAbility(selectedAction, out result.ability)) {
                    // If the step forbids the ability or it is not usable, the else branch hands
                    // out the shared buffer as it stands, without clearing or refilling it.
                    if(GM.Inst.CurrentStep.CanUseAbility(result.ability) && result.ability.IsUsable) {
                        threatened.Clear();

                        int range;
                        // For a range-1 ability the threat area comes from the actor's accessible
                        // movement area rather than the ability's own range: every node it could
                        // still walk to after paying the cost, plus the nodes around the edge of
                        // that walk.
                        if(result.ability.TryGetStat(Ability.Stat.AbilityRange, out range) && range == 1) {
                            
                            Actor srcActorForParticleFxForUltis = actorSource;
                            AtAP apAtt;
                            int epCost;
                            // epCost here receives the ability's ApCost stat. Example: 5 AP and a
                            // cost of 2 gives GetRangeForAp(3). When the actor cannot move and the
                            // ability is not an ultimate, maxRange stays 0, so only nodes of
                            // weight 0 qualify.
                            if (srcActorForParticleFxForUltis.ActiveState.TryGetAttribute<AtAP>(out apAtt) && result.ability.TryGetStat(Ability.Stat.ApCost, out epCost))
                            {
                                int maxRange = 0;
                                if (srcActorForParticleFxForUltis.CanMove || result.ability.IsUltimate())
                                {
                                    AtMoveRange moveRangeAtt;
                                    if (srcActorForParticleFxForUltis.ActiveState.TryGetAttribute<AtMoveRange>(out moveRangeAtt))
                                    {
                                        maxRange = moveRangeAtt.GetRangeForAp(apAtt.ap - epCost);
                                    }
                                }
                                // A node within range is skipped entirely when any actor on it has
                                // an active AbDust ability.
                                foreach (var nodeEntry in srcActorForParticleFxForUltis.ActiveState.accessibleArea)
                                {
                                    if (nodeEntry.Value.weight <= maxRange)
                                    {
                                        List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(State.Active, nodeEntry.Key);
                                        bool nodeHasDust = false;
                                        AbDust abDust;
                                        foreach (var actor in actors)
                                        {
                                            if ((bool)actor.TryGetAbilityOfType(out abDust, state: State.Active))
                                            {
                                                nodeHasDust = true;
                                                break;
                                            }
                                        }
                                        if (nodeHasDust)
                                        {
                                            Debug.Log($"Skipping dust node {nodeEntry.Key}");
                                            continue;
                                        }
                                        if (!threatened.ContainsKey(nodeEntry.Key))
                                        {
                                            threatened.Add(nodeEntry.Key, nodeEntry.Value);
                                        }
                                        // Nodes on the perimeter of the accessible area, or
                                        // exactly at the affordable limit, are expanded by
                                        // collecting grid nodes within 1.5 of them, so tiles just
                                        // past the walkable edge are threatened too.
                                        if (nodeEntry.Value.isPerimeter || nodeEntry.Value.weight == maxRange)
                                        {
                                            surroundingNodes.Clear();
                                            surroundingNodes = GM.Inst.Grid.GetNodesInRange(nodeEntry.Key, surroundingNodes, int.MaxValue, 1.5f, stateContext: State.Active);
                                            foreach (var groundNode in surroundingNodes)
                                            {
                                                List<Actor> actorss = GM.Inst.Grid.GetActorsAtCoord(State.Active, groundNode.Key);
                                                nodeHasDust = false;
                                                AbDust abDusts;
                                                foreach (var actor in actorss)
                                                {
                                                    if ((bool)actor.TryGetAbilityOfType(out abDusts, state: State.Active))
                                                    {
                                                        nodeHasDust = true;
                                                        break;
                                                    }
                                                }
                                                if (nodeHasDust)
                                                {
                                                    Debug.Log($"Skipping surrounding dust node {groundNode.Key}");
                                                    continue;
                                                }
                                                if (!threatened.ContainsKey(groundNode.Key))
                                                {
                                                    // Neighbours are stored with the CoordTargetInfo of
                                                    // the node they were reached from, not their own,
                                                    // and the first node to claim a coordinate keeps it.
                                                    threatened.Add(groundNode.Key, nodeEntry.Value);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Without the AP attribute or an AP cost the range stays empty.
                            result.threatRange = threatened;
                        } else {
                            int aoeRadius;
                            // A range-0 ability with a positive AoE radius uses its area of effect
                            // centred on the actor's own coordinate; every other ability uses
                            // GetRange from that coordinate.
                            if(range == 0 && result.ability.TryGetStat(Ability.Stat.AoERadius, out aoeRadius) && aoeRadius > 0) {
                                result.threatRange = result.ability.GetAreaOfEffect(actorSource.ActiveState.coord, actorSource.ActiveState.coord);
                            } else {
                                result.threatRange = result.ability.GetRange(actorSource.ActiveState.coord);
                            }
                        }
                        // Also pushes the target mode to the cursor; for cardinal abilities the
                        // list holds up to four adjacent coordinates that are inside the threat
                        // range.
                        result.limitedCoordTargets = SetTargetMode(result.ability.TargetMode, result.threatRange);
                        if(GM.Inst.CurrentStep.CanUseAbility(result.ability) && result.ability.IsUsable && result.threatRange.ContainsKey(selectedCoord)) {
                            result.action = ActionGenerator.GetAttackAction(actorSource, selectedCoord, ref result.ability);
                            // Costs are negated so that adding them to the available pool shows
                            // what would remain. Example: 2 AP and an APCost of 3 gives 2 + -3 =
                            // -1, so the action is discarded; an actor without an AP attribute
                            // counts as 0 AP.
                            int apCost = -result.ability.APCost;
                            int epCost = -(int)result.ability.EPCost;
                            AtAP apAtt;
                            int actorAP = actorSource.TryGetAttribute<AtAP>(out apAtt) ? apAtt.ap : 0;
                            int teamEP = 0;
                            AtTeam teamAtt;
                            if(actorSource.TryGetAttribute<AtTeam>(out teamAtt)) {
                                teamEP = teamAtt.GetTeamEP();
                            }
                            if((selectedAction.mode == SelectionMode.Attack && !actorSource.CanAttack) ||
                               (selectedAction.mode == SelectionMode.Ultimate && !actorSource.CanUltimate) ||
                               (actorAP + apCost < 0 || teamEP + epCost < 0)) {
                                // If you don't have the ActorCanAttack flag and you are trying to select an Attack, or
                                //  you don't have the ActorCan Ultimate and you are trying to select an Ultimate, or
                                //  you dont have enough AP or EP then the action is discarded

                                result.action.CleanUp();
                                result.action = null;
                            }
                        }
                    } else {
                        result.threatRange = threatened;
                    }
                } else {
                    Debug.LogError($"Failed to find {selectedAction.mode} Ability {selectedAction.abilityIndex} for Actor {actorSource.displayName.ToString(true)}");
                }
                break;
        }
        return result;
    }

    /// <summary>
    /// Steps to the neighbouring attack or ultimate, wrapping from the end of one list into the
    /// other. Example going forward with two attacks: Attack index 1 steps to 2, which is out of
    /// range, so the mode flips to Ultimate and the next pass checks index 0. If the ability data
    /// cannot be found, the selection comes back unchanged.
    /// </summary>
    public static SelectionModeIndex GetNextValidSelectedAction(Actor actor, SelectionModeIndex selectedAction, bool nextAction) {
        int changeAmt = nextAction ? 1 : -1;
        bool isFoundAbility = false;

        ActorAbilityData actorAbilityData;
        if(GM.Inst.TryGetActorAbilityData(actor, State.Active, out actorAbilityData)) {
            // Caps the loop for an actor with no attacks and no ultimates, where flipping between
            // the lists would otherwise never stop.
            int maxIterations = 100;
            do {
                maxIterations--;
                selectedAction.abilityIndex += changeAmt;
                switch(selectedAction.mode) {
                    case SelectionMode.Attack:
                        isFoundAbility = selectedAction.abilityIndex >= 0 && selectedAction.abilityIndex < actorAbilityData.attackAbilities[State.Active].Count;
                        break;
                    case SelectionMode.Ultimate:
                        isFoundAbility = selectedAction.abilityIndex >= 0 && selectedAction.abilityIndex < actorAbilityData.ultimateAbilities[State.Active].Count;
                        break;
                    default:
                        isFoundAbility = false;
                        break;
                }
                if(!isFoundAbility) {
                    SelectionMode prevMode = selectedAction.mode;
                    // Anything other than Attack, including Movement, flips to Attack. Going
                    // forward, or leaving Movement, starts the new list at 0; going backward
                    // starts at its last entry, which is -1 for an empty list and fails on the
                    // next pass.
                    selectedAction.mode = selectedAction.mode == SelectionMode.Attack ? SelectionMode.Ultimate : SelectionMode.Attack;
                    if(nextAction || prevMode == SelectionMode.Movement) {
                        selectedAction.abilityIndex = 0;
                    } else {
                        switch(selectedAction.mode) {
                            case SelectionMode.Attack:
                                selectedAction.abilityIndex = actorAbilityData.attackAbilities[State.Active].Count - 1;
                                break;
                            case SelectionMode.Ultimate:
                                selectedAction.abilityIndex = actorAbilityData.ultimateAbilities[State.Active].Count - 1;
                                break;
                            default:
                                selectedAction.abilityIndex = 0;
                                break;
                        }
                    }
                    selectedAction.abilityIndex -= changeAmt; // cancel out the upcoming Increment/Decrement so it has no effect
                }
            } while(!isFoundAbility && maxIterations > 0);
            if(maxIterations == 0) {
                Debug.LogError($"Failed to find a valid Action");
            } else {
                CommonSounds.Inst.switchingAbility.TryPlay();
            }
        }
        return selectedAction;
    }

    /// <summary>
    /// Maps a flat index over attacks followed by ultimates. Example with 2 attacks and 1 ultimate:
    /// 0 and 1 give Attack 0 and 1, 2 gives Ultimate 0, and 3 or more leaves the selection
    /// unchanged and plays no sound.
    /// </summary>
    public static SelectionModeIndex GetSelectedActionAtIndex(Actor actor, SelectionModeIndex selectedAction, int newIdx) {
        bool isFoundAbility = false;

        ActorAbilityData actorAbilityData;
        if(GM.Inst.TryGetActorAbilityData(actor, State.Active, out actorAbilityData)) {
            int attackCount = actorAbilityData.attackAbilities[State.Active].Count;
            int ultimateCount = actorAbilityData.ultimateAbilities[State.Active].Count;
            if(newIdx < attackCount) {
                isFoundAbility = true;
                selectedAction.mode = SelectionMode.Attack;
                selectedAction.abilityIndex = newIdx;
            } else if(newIdx < (attackCount + ultimateCount)) {
                isFoundAbility = true;
                selectedAction.mode = SelectionMode.Ultimate;
                selectedAction.abilityIndex = newIdx-attackCount;
            }
        }
        if(isFoundAbility) {
            CommonSounds.Inst.switchingAbility.TryPlay();
        }
        return selectedAction;
    }

    /// <summary>
    /// Scans every active actor on the coordinate against the source's default attack range, then
    /// writes the winning actor and context into result and notifies that actor that it was
    /// selected.
    /// </summary>
    static void CalculateSelectedCoordContext(Actor actorSource, Vector3Int targetCoord, ref SelectionResult result) {
        Ability defaultAttackAbil;
        Dictionary<Vector3Int, CoordTargetInfo> threatenedTiles = null;
        if(actorSource.TryGetDefaultAttackAbility(out defaultAttackAbil)) {
            threatenedTiles = defaultAttackAbil.GetRange(actorSource.ActiveState.coord);
        }

        Actor friendlyActorWithAP = null;
        Actor targetActorInThreat = null;
        Actor targetingActor = null;

        if(actorSource.Team == Team.None) {
            Debug.LogError($"Tried to find Coord context for an Actor without a Team");
        }
        List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(State.Active, targetCoord);
        foreach(Actor otherActor in actors) {
            // If there is a friendly actor then "friendlyActorWithAP" can never be null after this point
            AtHP hp;
            // A friendly here means another actor on the source's team whose HP is above 0; AP is
            // not read.
            if(otherActor != actorSource && Util.Is<Team>(otherActor.Team, actorSource.Team) && otherActor.ActiveState.TryGetAttribute<AtHP>(out hp) && hp.HP > 0) {
                friendlyActorWithAP = otherActor;
            }
            if(otherActor.IsTargetable(State.Active)) {
                if(Util.Is<Team>(otherActor.Team, Team.None) || otherActor.Team != actorSource.Team) {
                    int range;
                    // When the default attack has range 1, every targetable opposing or teamless
                    // actor on the coordinate counts as in threat, whatever the range dictionary
                    // holds; without a default attack such actors only become targetingActor.
                    if(threatenedTiles != null && (threatenedTiles.ContainsKey(otherActor.ActiveState.coord) || 
                        (defaultAttackAbil.TryGetStat(Ability.Stat.AbilityRange, out range) && range == 1))) {
                        // If there is an opposing actor in threat then "targetActorInThreat" can never be null after this point.
                        // Note: this also covers the case where there is no friendly or opposing actor found but there is an Actor at at the coordinate.
                        targetActorInThreat = otherActor;
                    } else {
                        targetingActor = otherActor;
                    }
                }
            }
            // Clicking the source's own coordinate records it as targetingActor, which yields
            // InspectOpponent and, in CalculateSelection, a move to the same tile.
            if(otherActor == actorSource) { // Can move to own coord
                targetingActor = otherActor;
            }
        }

        if(friendlyActorWithAP != null && targetActorInThreat != null) {
            Debug.LogError($"A friendly Actor has ended up on a targetable Actor");
        }

        // A friendly actor wins over a threatened target, which wins over any other recorded
        // actor; with none recorded the context is Default and selectedActor is null.
        if(friendlyActorWithAP != null) {
            result.selectedActor = friendlyActorWithAP;
            result.context = CoordContext.FriendlyActorWithAP;
        } else if(targetActorInThreat != null) {
            result.selectedActor = targetActorInThreat;
            result.context = CoordContext.TargetableByAttackActor;
            result.ability = defaultAttackAbil;
        } else {
            result.selectedActor = targetingActor;
            result.context = targetingActor == null ? CoordContext.Default : CoordContext.InspectOpponent;
        }

        if(result.selectedActor) {
            result.selectedActor.OnActorSelected();
        }
    }

    /// <summary>
    /// Scratch buffers shared by all calls. threatened is handed out as a result's threatRange, so
    /// a caller holding an earlier result sees it change on the next range-1 calculation.
    /// </summary>
    static Dictionary<Vector3Int, CoordTargetInfo> surroundingNodes = new Dictionary<Vector3Int, CoordTargetInfo>();
    static Dictionary<Vector3Int, CoordTargetInfo> threatened = new Dictionary<Vector3Int, CoordTargetInfo>();
    /// <summary>
    /// Only cardinal targeting with a range yields targets: the Dir values 0 to 3 applied to the
    /// game manager's current actor, not to any passed actor, and kept when inside the range. Every
    /// other case sends an empty list to the cursor.
    /// </summary>
    public static List<Vector3Int> SetTargetMode(TargetMode targetMode, Dictionary<Vector3Int, CoordTargetInfo> range = null) {
        List<Vector3Int> limitedCoordTargets = new List<Vector3Int>();
        TeamData currentTeam;
        GM.Inst.TryGetCurrentTeam(out currentTeam);
        if(range != null && targetMode == TargetMode.Cardinal) {
            Actor actor;
            if(GM.Inst.TryGetCurrentActor(out actor)) {
                for(int i = 0; i < 4; i++) {
                    Dir dir = (Dir)i;
                    Vector3Int target = actor.ActiveState.coord.Plus(dir);
                    if(range.ContainsKey(target)) {
                        limitedCoordTargets.Add(target);
                    }
                }
            } else {
                Debug.LogError($"Tried to get a cardinal targetting direction from a none-existant current Actor");
            }
        }
        UIM.Inst.Cursor.SetTargetMode(targetMode, limitedCoordTargets);
        return limitedCoordTargets;
    }

    /// <summary>
    /// Points the cursor at the actor's own coordinate in ActorsOnly mode and returns that
    /// coordinate.
    /// </summary>
    public static Vector3Int SetTargetModeToSelf(Actor actor) {
        List<Vector3Int> limitedCoordTargets = new List<Vector3Int>(){actor.ActiveState.coord};
        UIM.Inst.Cursor.SetTargetMode(TargetMode.ActorsOnly, limitedCoordTargets);
        return actor.ActiveState.coord;
    }

    #endregion
}
