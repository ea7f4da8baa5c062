using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Player_DifficultyModifier", menuName = "RID/Abilities/Passives/DifficultyModifier", order = 1)]
public class AbDifficultyModifier : Ability
{
    [Header("Custom")]
    [SerializeField] private int turnsUntilRevive = 1;
    [SerializeField, Range(0, 100)] private int reviveHPPercent = 100;

    private bool reviving = false;
    private int turnCounter = 0;
    private bool actorInsideStorm = false;

    /// <summary>
    /// An empty stat list means this ability needs no stats from its owner.
    /// </summary>
    protected override Stat[] RequiredStats => new Stat[] { };

    public override bool IsGlobalAbility => true;

    /// <summary>
    /// Only runtime state is copied here. turnsUntilRevive and reviveHPPercent come from the asset.
    /// </summary>
    public override void CopyAbility(Ability abil)
    {
        AbDifficultyModifier abilityD = (AbDifficultyModifier)abil;
        
        reviving = abilityD.reviving;
        turnCounter = abilityD.turnCounter;
        actorInsideStorm = abilityD.actorInsideStorm;
    }

    /// <summary>
    /// On Normal difficulty, player units are registered as unkillable when they enter the active
    /// grid. A calc-state add never registers them.
    /// </summary>
    public override void OnOwnerAddedToGrid(State state)
    {
        base.OnOwnerAddedToGrid(state);

        if (state == State.Active && GM.Inst.currentDifficulty == Difficulty.Medium && Util.Is(Owner.Team, Team.Player))
        {
            if (GM.Inst.AIM.TryAddUnkillableActor(Owner))
            {
                Util.ConditionalDebugLog(Owner.name + " is unkillable!");
            }
            else
            {
                Util.ConditionalDebugLog("Tried to add actor to unkillable set when already existed");
            }
        }
    }

    /// <summary>
    /// Revive runs at the start of the owner's team turn. The counter is decremented each of those
    /// turns until it is at or below zero.
    /// </summary>
    public override void OnTurnStart(Team team)
    {
        if (reviving && Util.Is(Owner.Team, team))
        {
            // A counter of 1 gives one turn of waiting. The revive happens on the following team
            // turn.
            if (Owner.TryGetAttribute(out AtHP atHP) && turnCounter <= 0)
            {
                ActionData action = null;
                ActionStep last = null;

                // check if the revived unit is in an active storm, if so the unit is teleported outside of the storm to avoid infinite revive loop
                // or bad unfair experience of an ability that can't kill (and shouldn't since it released them from revive) instantly kill them again
                if (actorInsideStorm && GM.Inst.Grid.TryFindPooledActor(PoolableActorType.EnergonStormDirector, State.Active, out Actor director, SpawnTag.Untagged))
                {
                    // If no living teammate has a free tile nearby, freeTile stays at the null
                    // coord. That null coord is then used as the jump target.
                    Vector3Int freeTile = Util.NULL_V3I;

                    // try to find the team data of the owners team then loop through their units try to find a valid tile position to teleport them to, if not found default to null
                    if (GM.Inst.TryGetTeamData(Owner.Team, out TeamData teamData))
                    {
                        foreach (Actor unit in teamData.Actors)
                        {
                            // ignore unit if unconscious/dead or no valid position can be found outside of the storm
                            if (!unit.IsAlive(State.Active) || !GM.Inst.Grid.TryFindValidSpawnCoord(unit.ActiveState.coord, out Node freeNode, State.Calc, false, 3, null, false))
                                continue;

                            freeTile = freeNode.Coord;
                            break;
                        }
                    }

                    List<Vector3Int> steps = new List<Vector3Int>(2)
                    {
                        Owner.ActiveState.coord,
                        freeTile
                    };
                    // This is a two-coord jump path, from the current tile to the free tile,
                    // played as a teleport.
                    ActionStep moveStep = ActionStep.CreateV3I(Owner, V3IStep.Jump, steps, animId: AAnim.Teleport);
                    moveStep.onAnimStartBarkKey = 0;

                    action = ActionData.Create(Owner);
                    if (action.TryAddNextStep(null, moveStep) == StepAddResult.Success)
                    {
                        last = moveStep;
                    }
                }
                else
                {
                    action = ActionData.Create(Owner);
                }

                // The value rounds up. For example, maxHp 7 at 50% gives ceil(3.5) = 4 HP.
                int healBackUpto = Mathf.CeilToInt(atHP.maxHp * (reviveHPPercent / 100f));
                ActionStep healStep = ActionStep.CreateInt(Owner, IntStep.ModifyHP, healBackUpto, animId: AAnim.Resurrect);
                healStep.animArgs.pfxData0 = CommonBase<CommonGraphics>.Inst.instantHealPFX;
                // reviving is cleared only when the heal step is accepted. If the add fails, the
                // revive is tried again next turn.
                if (action.TryAddNextStep(last, healStep) == StepAddResult.Success)
                {
                    last = healStep;
                    // Each grant step chains after the last accepted step. A failed add leaves the
                    // chain on the previous step.
                    reviving = false;
                }

                ActionStep gainAPStep = ActionStep.CreateInt(Owner, IntStep.ModifyAP, 3);
                if (action.TryAddNextStep(last, gainAPStep) == StepAddResult.Success)
                {
                    last = gainAPStep;
                }
                
                ActionStep attackStep = ActionStep.CreateActor(Owner, ActorStep.GrantAttack);
                if (action.TryAddNextStep(last, attackStep) == StepAddResult.Success)
                {
                    last = attackStep;
                }

                ActionStep ultimateStep = ActionStep.CreateActor(Owner, ActorStep.GrantUltimate);
                if (action.TryAddNextStep(last, ultimateStep) == StepAddResult.Success)
                {
                    last = ultimateStep;
                }

                ActionStep refreshStep = ActionStep.CreateActor(Owner, ActorStep.RefreshAbilitiesList);
                if (action.TryAddNextStep(last, refreshStep) == StepAddResult.Success)
                {
                    last = refreshStep;
                }

                GM.Inst.InjectAction(action, true);
            }
            else
            {
                turnCounter--;
            }
        }
    }

    public override void OnActionEnd(ActionData action)
    {
        if (GM.Inst.currentDifficulty == Difficulty.Medium)
        {
            // if unit is not un/dead this action wasn't meant to kill actors or bring them back
            if (!Owner.IsAlive(State.Active))
            {
                if (GM.Inst.CurrentMission.gameMode == GameMode.Campaign)
                {
                    // if current team we are watching is dead then ignore turn func (as we need to wait for turn to procc first) and roll over sequence
                    if (reviving && GM.Inst.TryGetTeamData(Owner.Team, out TeamData tData) && !tData.IsAlive(State.Active))
                    {
                        reviving = false;
                        turnCounter = turnsUntilRevive;
                    }
                    // if unit isn't reviving (i.e. they weren't already dead) try activate sequence then check if they are inside a storm
                    else if (!reviving)
                    {
                        reviving = true;
                        turnCounter = turnsUntilRevive;
                        actorInsideStorm = false;

                        if (GM.Inst.Grid.TryFindPooledActor(PoolableActorType.EnergonStormDirector, State.Active, out Actor stormDirector, SpawnTag.Untagged) && stormDirector.TryGetAbilityOfType(out AbEnergonStormDirector energyStorm, State.Active))
                        {
                            if (energyStorm.currentCoords.Contains(Owner.ActiveState.coord))
                            {
                                actorInsideStorm = true;
                            }
                        }
                    }
                }
            }
            // if we are alive and still in the reviving phase then this revived the actor in question
            else if (reviving && Owner.IsAlive(State.Active))
            {
                reviving = false;
            }

            // when revived if the unit is not already flagged as in an active storm then loop through pending actions list to see if a storm danger icon is going
            // to be placed on the units tile
            if (reviving && !actorInsideStorm && GM.Inst.Grid.TryFindPooledActor(PoolableActorType.EnergonStormDirector, State.Active, out Actor director))
            {
                foreach(ActionStep step in action.steps)
                {
                    if ((step.visualStep == VisualStep.DrawActiveIcon) && step.actorValue == director)
                    {
                        if (director.TryGetAbilityOfType(out AbEnergonStormDirector energyStorm, State.Active) && energyStorm.currentCoords.Contains(Owner.ActiveState.coord))
                        {
                            actorInsideStorm = true;
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Leaving the grid cancels a pending revive. The counter and the storm flag are kept.
    /// </summary>
    public override void OnOwnerRemovedFromGrid(State state)
    {
        reviving = false;
    }
}
