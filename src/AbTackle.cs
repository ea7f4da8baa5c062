/*
 * Builds a melee tackle against the actors at the target coord. The owner first moves into reach,
 * then attacks. For each targetable actor there, a cube-team actor only takes damage. An enemy is
 * shoved away from the melee coord and receives buffs. If the enemy holds a cube and lacks
 * AbBlockTackle, it loses the cube and a pooled cube actor is placed near where it ended up.
 * Friendly actors that are not cubes get no steps. FindCubeSpawnCoord looks for an empty,
 * reachable node close to that spot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ActionGenerator;

[CreateAssetMenu(fileName = "Tackle", menuName = "RID/Abilities/Attacks/Tackle", order = 1)]
public class AbTackle : AbAttack
{
	protected override Stat[] RequiredStats => new Stat[] { 
		Stat.ApCost, 
		Stat.ActionType, 
		Stat.TargettingMode, 
		Stat.Damage, 
		Stat.ShoveStrength, 
		Stat.AbilityRange, 
		Stat.AnimClip,
        Stat.TargettingAnim,
        Stat.StatusChance,
		Stat.HitReaction,
        Stat.ProjectileSpeed
	};

    /// <summary>
    /// Scratch maps for FindCubeSpawnCoord. surroundingCoords is cleared before every ring and
    /// accessibleArea is filled by the navigation call.
    /// </summary>
    Dictionary<Vector3Int, CoordTargetInfo> surroundingCoords = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    Dictionary<Vector3Int, CoordTargetInfo> accessibleArea = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
	{
		ActionData action = new ActionData(sourceCoord, targetCoord, Owner);
		ActorState calcState = Owner.CalcState;
		action.abilitySource = this;
		action.LogString = LogString();

        Vector3Int meleeCoord;
        ActionStep move;
		if (!TryCalculateMeleeMoveIntoRangeStep(sourceCoord, targetCoord, action, out meleeCoord, out move))
		{
			return action;
		}

		ActionStep attackStep;
		// The attack chains after the melee move, so both play in order.
		if (AddInitialAttackStep(action, out attackStep, currentStep: move) == StepAddResult.SuccessfulAdd)
		{
            // Add the damage step to each actor being hit (can be enemies and allays)
            List<Actor> targets = GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoord);
            for (int i = 0; i < targets.Count; ++i)
            {
                ActionStep currentStep = attackStep;
                Actor targetActor = targets[i];
                // An actor is skipped if it is the owner, is untargetable, or if either side lacks
                // a team attribute needed for the friend-or-foe test.
                if (targetActor == Owner ||
                    !targetActor.IsTargetable(State.Calc) ||
                    !targetActor.TryGetAttribute(out AtTeam targetTeam, State.Active) ||
                    !Owner.TryGetAttribute(out AtTeam team))
                {
                    continue;
                }

                // Add the damage first
                if ((targetTeam.team & Team.Cube) == Team.Cube)
                {
                    // Add cube specific damage functions
                    ActionStep cubeDamage = CalculateDamageStep(targetActor);
                    // Cube damage hangs directly off the attack step. No shove or buffs follow it.
                    action.TryAddNextStep(attackStep, cubeDamage);
                }
                else if (!Util.IsFriend(targetTeam.team, team.team)) // enemy targets
                {
                    // Add a shove, if we have it
                    int shoveStrength;
                    // A shove is tried only when the ShoveStrength stat exists and is nonzero.
                    if (TryGetStat(Stat.ShoveStrength, out shoveStrength) && shoveStrength != 0)
                    {
                        // The direction runs from the melee coord through the target, so the enemy
                        // is pushed away from the attacker.
                        Vector3Int moveAwayDirection = targetCoord - meleeCoord;
                        ActionStep shoveStep;
                        // A successful shove becomes the step that later buffs and the cube
                        // position follow.
                        if (CalculateShoveStep(action, attackStep, out shoveStep, targetActor, moveAwayDirection, shoveStrength, true) == StepAddResult.SuccessfulAdd)
                        {
                            currentStep = shoveStep;
                        }
                    }

                    // If we hit a cube holder, then break the cube into a pooled actor
                    if (targetActor.TryGetAbilityOfType(out AbHoldingCube cubeHolder, State.Active) &&
                        !targetActor.TryGetAbilityOfType<AbBlockTackle>(out AbBlockTackle blockTackle, State.Active))
                    {
                        // Generate a trigger
                        ActionTrigger trigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired);

                        // Remove the cube from the cube holder
                        ActionStep removeCubeFromHolder = ActionStep.CreateAbility(
                            actor: targetActor,
                            AbilityStep.RemoveAnInstanceFromActor,
                            value: cubeHolder,
                            trigger: trigger);
                        // Removing the cube chains off the attack step, not the shove, and fires
                        // on an AttackFired trigger. The spawn is added unless the removal was
                        // stopped before being added.
                        if (action.TryAddNextStep(attackStep, removeCubeFromHolder) != StepAddResult.StoppedPreAdd)
                        {
                            // Create a cube at current location
                            Vector3Int cubeSpawnCoord = currentStep.v3iValue?.Count > 0 ? currentStep.v3iValue[0] : targetCoord;

                            // Find a location closest to the current location that is valid
                            Node spawnNode;
                            // Spawning starts from the first coord of the shove step when it has
                            // one, otherwise from the target coord. The search result is not
                            // checked. A null node falls back to that starting coord.
                            FindCubeSpawnCoord(cubeSpawnCoord, out spawnNode , targetActor, State.Calc);

                            PooledActorData pooledActorData = new PooledActorData
                            {
                                actorType = CommonBase<CommonMission>.Inst.GetCubeType(),
                                coord = spawnNode ? spawnNode.Coord : cubeSpawnCoord
                            };
                            ActionStep poolCube = ActionStep.CreatePooledActor(
                                actor: targetActor,
                                PooledActorStep.AddToGrid,
                                data: pooledActorData);
                            action.TryAddNextStep(removeCubeFromHolder, poolCube);
                        }
                    }

                    // Add other buffs last
                    ApplyBuffs(action, currentStep, targetActor);
                }
            }
        }

		return action;
	}

    /// <summary>
    /// Returns true with spawnNode set to an empty node, preferring the starting node. Returns
    /// false when the start has no node or when nothing suitable is found within maxSearch rings.
    /// </summary>
    bool FindCubeSpawnCoord(Vector3Int spawnCoord, out Node spawnNode, Actor ignoreActor, State state)
    {
        Grid grid = GM.Inst.Grid;
        // This one limit caps both the Manhattan radius of the reachable area and the number of
        // ring searches.
        int maxSearch = 5;
        if(!grid.TryGetNodeAtCoord(spawnCoord, out spawnNode))
        {
            return false;
        }

        // Get accessible area around spawn coord
        Navigation.CalculateNavigationArea(
            spawnCoord, 
            accessibleArea, 
            manhattanDistance: maxSearch, 
            OccupySpace.Air,
            State.Active, 
            ignoreActor: ignoreActor);

        // An empty starting node is used immediately, even if it is not in the reachable area.
        if (spawnNode.GetActors(state).Count == 0)
        {
            return true;
        }

        bool found = false;
        int searchAttempt = 0;
        int distanceCheck = 0;
        // Each pass widens the search distance by 1.45 tiles. Passes 1 to 5 reach 1.45, 2.9, 4.35,
        // 5.8 and 7.25, and every pass checks the nearer nodes again.
        while (!found && searchAttempt < maxSearch)
        {
            ++distanceCheck;

            // Determine a range from the spawn coord to check // Weird that Dictionaries are used without a need for KVP...
            surroundingCoords.Clear();
            surroundingCoords = grid.GetNodesInRange(
                spawnCoord, 
                surroundingCoords, 
                int.MaxValue,
                distanceCheck * 1.45f, // Add 45% to avoid corner cutting
                state);

            // The first empty node in the reachable area is taken, in dictionary enumeration
            // order, so ties at similar distance have no fixed preference.
            foreach(Vector3Int destCoord in surroundingCoords.Keys)
            {
                if (!grid.TryGetNodeAtCoord(destCoord, out spawnNode))
                {
                    continue;
                }

                // Look for empty nodes that we can navigate to

                if (spawnNode.GetActors(state).Count == 0 &&
                    accessibleArea.ContainsKey(spawnNode.Coord))
                {
                    found = true;
                    return true;
                }
            }
            ++searchAttempt;
        }

        return false;
    }
}
