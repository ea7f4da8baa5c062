/*
 * A global ability that drives an energon storm across the map in phases defined by the mission.
 * currentCoords holds the live storm tiles and nextCoords the tiles it will move to, each with a
 * list copy used for visual steps. Placement calculates the first tiles, turns them into the live
 * storm and calculates the following ones. On the team set as StormShowBeforeTeam, each turn start
 * draws the warning, while Computer_1 turn starts move the storm, killing occupants, and calculate
 * the next phase. During AI turns, voluntary movement is blocked on storm tiles. Any unit moving
 * through the storm, and any pooled actor added onto it, takes damage equal to its max HP.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "EnergonStormDirector", menuName = "RID/Abilities/Environmental/EnergonStormDirector", order = 1)]
public class AbEnergonStormDirector : Ability
{
    /// <summary>
    /// Tiles for the coming phase, rebuilt by CalculateNextTile.
    /// </summary>
    public HashSet<Vector3Int> nextCoords { get; private set; } = new HashSet<Vector3Int>(Util.V3ICOMPARER);
    /// <summary>
    /// List copy of nextCoords, used for the warning and clear icons.
    /// </summary>
    private List<Vector3Int> nextCoordsList = new List<Vector3Int>(128);
    public HashSet<Vector3Int> currentCoords { get; private set; } = new HashSet<Vector3Int>(Util.V3ICOMPARER);

    private List<Vector3Int> currCoordsList = new List<Vector3Int>(128);

    private Icon drawableIcon = Icon.AccessibleArea;

    /// <summary>
    /// Computer-team actors standing on next-phase tiles when those tiles were calculated. The
    /// next-phase tiles do not block them, and OnActionEnd releases them once they have moved off
    /// those tiles.
    /// </summary>
    private HashSet<Actor> trappedActors = new HashSet<Actor>();

    /// <summary>
    /// The phase whose tiles nextCoords holds; passed to the FX transition when the storm moves.
    /// </summary>
    private int previousPhase = 0;
    private int maxPhases = 0;

    private MissionData mission = null;
    public int currentPhase { get; private set; }

    private MissionData.StormMovementType movementType;
    /// <summary>
    /// Either +1 or -1. PingPong flips it at each end.
    /// </summary>
    private int movementDirection;

    private EnergonStormFX stormFX = null;

    (int Frame, Actor Actor) cachedFrameActor = (-1, null);
    (int, bool) cachedFrameIsAITurn = (-1, false);

    public override bool IsGlobalAbility => true;
    public override bool OverridesIsBlockingCoord => true;

    /// <summary>
    /// Copies the three sets and the phase. The list copies, direction and previous phase are left
    /// as they are on this instance.
    /// </summary>
    public override void CopyAbility(Ability abil)
    {
        AbEnergonStormDirector sd = abil as AbEnergonStormDirector;

        nextCoords.Clear();
        currentCoords.Clear();
        trappedActors.Clear();

        nextCoords.UnionWith(sd.nextCoords);
        currentCoords.UnionWith(sd.currentCoords);
        trappedActors.UnionWith(sd.trappedActors);

        currentPhase = sd.currentPhase;
    }    

    public override void OnOwnerAddedToGrid(State state)
    {
        mission = LM.Inst.Mission;
        stormFX = GM.Inst.EM.energonStormFX;

        stormFX.SetActive(true);
        stormFX.OnAddedToGrid();
        stormFX.ForcePhase(mission.StormStartPhase);

        this.maxPhases = mission.CalculatedNumberOfPhases;
        this.currentPhase = mission.StormStartPhase;

        nextCoords.Clear();
        currentCoords.Clear();

        movementType = mission.StormMovement;
        movementDirection = 1;

        trappedActors.Clear();

        cachedFrameActor = (-1, null);
        cachedFrameIsAITurn = (-1, false);

        // Worked example with StormStartPhase 0: the first calculation gathers phase 0 tiles and
        // advances to 1, CreateNextStorm makes them live, and the second calculation gathers phase
        // 1 tiles and advances to 2.
        this.CalculateNextTile();
        this.CreateNextStorm();
        this.CalculateNextTile();
    }
    public override void OnTurnStart(Team team)
    {
        if (Util.Is(CommonBase<CommonMission>.Inst.StormShowBeforeTeam, team))
        {
            DrawNextStorm();
        }
        else if (team == Team.Computer_1)
        {
            // After a Linear storm runs out, nextCoords is empty, so the storm stays where it is.
            if(nextCoords.Count > 0)
            {
                CreateNextStorm();
            }
            CalculateNextTile();
        }
    }

    /// <summary>
    /// Blocks only voluntary movement during the AI turn. Any other movement, and every movement
    /// outside the AI turn, is never blocked here.
    /// </summary>
    public override bool IsBlockingCoord(Vector3Int coord, Actor actor, V3IStep moveContext)
    {
        if ((moveContext & V3IStep.VoluntaryMovement) != 0)
        {
            //Prevent GetAITurn from being called hundreds of times per frame

            int curFrame = Time.frameCount;

            if (cachedFrameIsAITurn.Item1 != curFrame)
            {
                cachedFrameIsAITurn = (curFrame, GM.Inst.IsAITurn);
            }

            if (cachedFrameIsAITurn.Item2)
            {
                bool canMove = true;

                if (cachedFrameActor.Frame != curFrame)
                {
                    GM.Inst.TryGetCurrentActor(out var currentActor);
                    cachedFrameActor = (curFrame, currentActor);
                }

                if (trappedActors.Contains(cachedFrameActor.Actor))
                {
                    canMove = false;
                }

                // Current storm tiles block every AI mover. Next-phase tiles block every mover
                // except a trapped actor.
                return currentCoords.Contains(coord) || (canMove && nextCoords.Contains(coord));
            }            
        }

        return false;
    }

    public void DrawNextStorm()
    {
        ActionData action = ActionData.Create(Owner, Vector3Int.zero, Vector3Int.zero);
        ActionStep drawStormStep = ActionStep.CreateVisualStep(Owner, VisualStep.DrawActiveIcon, nextCoordsList,
            drawableIcon, CommonGraphic.Danger, UIGridIcons.LifeSpan.EndOfTurn,
            iconEffect: IconEffect.ScrollStripes);

        if (action.TryAddNextStep(null, drawStormStep) == StepAddResult.Success)
        {
            GM.Inst.InjectAction(action);
        }
    }

    /// <summary>
    /// Gathers the tiles whose index equals currentPhase, traps Computer-team actors standing on
    /// them, then advances the phase. Once the phase is at or past maxPhases, the result is empty.
    /// </summary>
    private void CalculateNextTile()
    {
        nextCoords.Clear();
        nextCoordsList.Clear();
        trappedActors.Clear();

        if (currentPhase < maxPhases)
        {
            Grid grid = GM.Inst.Grid;
            foreach (var startLocation in mission.StormLocations)
            {
                if (startLocation.index == currentPhase && nextCoords.Contains(startLocation.tile) == false)
                {
                    nextCoords.Add(startLocation.tile);

                    if (grid.TryGetNodeAtCoord(startLocation.tile, out var node))
                    {
                        if (node.GetActors(State.Active).Count > 0)
                        {
                            foreach (var actor in node.GetActors(State.Active))
                            {
                                if (Util.Is(actor.Team, Team.Computer))
                                {
                                    trappedActors.Add(actor);
                                }
                            }
                        }
                    }

                }
            }

            previousPhase = currentPhase;

            currentPhase += movementDirection;
            // Linear leaves currentPhase at maxPhases, so later calls skip the whole block.
            // PingPong example with maxPhases 4: phases run 0,1,2,3, then 4 becomes 4 - 2 = 2,
            // continuing 2,1,0; then -1 becomes -1 + 2 = 1, so the end phases are not repeated.
            if (currentPhase == maxPhases || currentPhase < 0)
            {
                switch (movementType)
                {
                    case MissionData.StormMovementType.Linear: //Linear is implemented to move once and run it's course
                        break;
                    case MissionData.StormMovementType.Loop: //Reset the storm to the start and repeat
                        this.currentPhase = 0;
                        break;
                    case MissionData.StormMovementType.PingPong: //Mirror directions after the storm hits the end (12->0 becomes 12->0->12 etc)
                        movementDirection *= -1;
                        currentPhase += (movementDirection * 2);
                        break;
                }
            }
        }


        // The list copy is rebuilt even when the set is empty, so the icons match the set.
        nextCoordsList.AddRange(nextCoords);
    }

    /// <summary>
    /// Every occupant of the incoming tiles with HP above zero gets a max-HP damage step, chained
    /// in order. The incoming tiles then become the live storm, and spawners on them are disabled.
    /// </summary>
    private void CreateNextStorm()
    {
        stormFX.StartTransition(previousPhase);

        ActionData action = ActionData.Create(null, Vector3Int.zero, Vector3Int.zero);

        ActionStep delayStep = null;
        foreach (var nextCoord in nextCoords)
        {
            var cachedActors = GM.Inst.Grid.GetActorsAtCoord(State.Active, nextCoord);

            if (cachedActors.Count > 0)
            {
                foreach (var cachedActor in cachedActors)
                {
                    if (cachedActor.TryGetAttribute<AtHP>(out var atHP, State.Active) && atHP.HP > 0)
                    {
                        ActionStep step = ActionStep.CreateInt(cachedActor, IntStep.ModifyHP, -atHP.maxHp, null, AAnim.Damaged, default, DamageSource.Storm);

                        if (action.TryAddNextStep(delayStep, step) == StepAddResult.Success)
                        {
                            delayStep = step;
                        }

                    }
                }
            }
        }

        //update currentCoords to the new storm
        currentCoords.Clear();
        currentCoords.UnionWith(nextCoords);
        currCoordsList.Clear();
        currCoordsList.AddRange(currentCoords);
        GM.Inst.Grid.DisableSpawners(currentCoords);
        if (action.steps.Count > 0)
        {
            GM.Inst.InjectAction(action);
        }
    }

    public bool IsActorTrappedInStormPath(Actor actor)
    {
        return trappedActors.Contains(actor);
    }

    public override void OnOwnerRemovedFromGrid(State state)
    {
        // Teardown only happens in the active state. It chains clearing both icon sets with
        // removal from the global list, hides the FX and re-enables every spawner.
        if (state == State.Active)
        {
            ActionData action = ActionData.Create(Owner, default, default);

            UIGridIcons.LifeSpan lifeSpan = mission.StormPattern == EnergonStormPattern.Moving
                ? UIGridIcons.LifeSpan.EndOfTurn
                : UIGridIcons.LifeSpan.EndOfTurn;

            ActionStep clearCurrStormStep = ActionStep.CreateVisualStep(Owner, VisualStep.ClearActiveIcon, currCoordsList,
                drawableIcon, CommonGraphic.Default, lifeSpan, 1f);
            action.TryAddNextStep(null, clearCurrStormStep);

            ActionStep clearNextStormStep = ActionStep.CreateVisualStep(Owner, VisualStep.ClearActiveIcon, nextCoordsList,
                drawableIcon, CommonGraphic.Default, UIGridIcons.LifeSpan.EndOfTurn, 1f);
            action.TryAddNextStep(clearCurrStormStep, clearNextStormStep);

            ActionStep removeFromGlobalStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveFromGlobal, this);
            action.TryAddNextStep(clearNextStormStep, removeFromGlobalStep);

            stormFX?.SetActive(false);
            GM.Inst.Grid.EnableAllSpawners();

            if (action.steps.Count > 0)
            {
                GM.Inst.InjectAction(action);
            }
        }
    }

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        // Finds the first tile of the path that lies in the live storm. A null path leaves the
        // loop unentered.
        if ((step.v3iStep & V3IStep.Movement) != 0)
        {
            bool inStorm = false;
            var coord = default(Vector3Int);

            int index = 0;
            for(; index < step.v3iValue?.Count; ++index)
            {
                var v3i = step.v3iValue[index];
                if(currentCoords.Contains(v3i))
                {
                    coord = v3i;
                    inStorm = true;
                    break;
                }
            }

            // Only a mover that is alive in the calc state is hurt. Example: on a three-tile path
            // whose second tile is stormy and shared with another actor, the index is 1, not 2, so
            // the mover still takes damage. If the shared stormy tile were the third, the mover
            // would take none.
            if (inStorm && step.actorValue != null 
                && step.actorValue.TryGetAttribute<AtHP>(out var atHP, State.Calc)
                && atHP.HP > 0)
            {
                foreach (var actor in GM.Inst.Grid.GetActorsAtCoord(State.Active, coord))
                {
                    //If there are any other actors, the active unit gets a reprieve on the storming
                    if (actor != step.actorValue)
                    {
                        //Don't get reprieve if they only crossed one sliver of the storm
                        if(index == step.v3iValue?.Count - 1)
                        {
                            return true;
                        }

                        break;
                    }
                }

                ActionStep lastStep = ActionStep.CreateInt(step.actorValue, IntStep.ModifyHP, -atHP.maxHp, null, AAnim.Damaged, default, DamageSource.Storm);
                action.TryAddNextStep(step, lastStep);
            }
        }

        return true;
    }

    public override void OnActionEnd(ActionData action)
    {
        ActionData delayedAction = null;
        ActionStep delayStep = null;
        foreach(var step in action.steps)
        {
            // A trapped actor whose movement started on a next-phase tile and ended off those
            // tiles is released.
            if(step.actorValue != null &&
                Util.Is(step.v3iStep, V3IStep.Movement) &&
                trappedActors.Contains(step.actorValue) &&
                step.v3iValue != null &&
                nextCoords.Contains(step.v3iValue[0]) && 
                            nextCoords.Contains(step.GetLastV3I()) == false)
            {
                trappedActors.Remove(step.actorValue);
            }

            // Pooled actors added onto live storm tiles with HP above zero are killed in a
            // separate action. That action is created on first need and injected after the loop.
            if (step.pooledActorStep == PooledActorStep.AddToGrid &&
                currentCoords.Contains(step.pooledActorValue.coord))
            {
                if(GM.Inst.Grid.TryGetPooledActorFromGrid(step.pooledActorValue.coord, step.pooledActorValue.actorType, State.Active, out var poolable) && 
                    poolable.actor.TryGetAttribute<AtHP>(out var atHP, State.Active) && atHP.HP > 0)
                {
                    delayedAction ??= ActionData.Create(null, default, default);

                    ActionStep damageStep = ActionStep.CreateInt(poolable.actor, IntStep.ModifyHP, -atHP.maxHp, null, AAnim.Damaged, default, DamageSource.Storm);
                    if (delayedAction.TryAddNextStep(delayStep, damageStep) == StepAddResult.Success)
                    {
                        delayStep = damageStep;
                    }
                }
            }
        }

        if(delayedAction != null && delayedAction.steps.Count > 0)
        {
            GM.Inst.InjectAction(delayedAction);
        }
    }
}
