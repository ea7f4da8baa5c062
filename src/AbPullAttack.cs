/*
 * Builds a pull attack: the owner moves into melee reach of an empty target coord, attacks, and
 * drags every targetable actor in the area of effect toward that coord. The area is built from the
 * melee coord and the target coord, then walked coord by coord. Each actor found gets a shove
 * toward the target, damage chained after the shove when the shove succeeds and after the attack
 * step otherwise, and the configured buffs. The owner can also receive the buffs once the attack
 * step is in.
 */
using System.Collections.Generic;
using UnityEngine;
using static ActionGenerator;

[CreateAssetMenu(fileName = "PullAttack", menuName = "RID/Abilities/Attacks/PullAttack", order = 1)]
public class AbPullAttack : AbAttack
{
    protected override Stat[] RequiredStats => new Stat[] { 
		Stat.ApCost, 
		Stat.EpCost, 
		Stat.ActionType, 
		Stat.TargettingMode, 
		Stat.Damage, 
		Stat.AoERadius, 
		Stat.AbilityRange, 
		Stat.AoERadiusMode, 
		Stat.AnimClip,
		Stat.TargettingAnim,
		Stat.ActionCamPercent,
        Stat.StatusChance,
        Stat.CameraShakeStrength,
        Stat.ProjectileSpeed,
		Stat.HitReaction
    };

	public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
	{
		ActionData action = new ActionData(sourceCoord, targetCoord, Owner);
		ActorState calcState = Owner.CalcState;
		action.LogString = LogString();

        Vector3Int meleeCoord;
        ActionStep move;
		// If no melee move can bring the owner into reach, the action comes back with no attack
		// steps. meleeCoord is the coord the attack is made from and serves as the origin of the
		// area of effect below.
		if (!TryCalculateMeleeMoveIntoRangeStep(sourceCoord, targetCoord, action, out meleeCoord,  out move))
		{
			return action;
		}

		// Can't attack if target is occupied
		if (GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoord).Count > 0)
		{
			return action;
		}

		int aoeRadius;
		if (TryGetStat(Stat.AoERadius, out aoeRadius))
		{
			// Get relevant attack pattern for generating AoE area
			action.areaOfEffect = GetAreaOfEffect(meleeCoord, targetCoord);
		}
		else
		{
			Debug.LogError("Failed to find area of effect for AbAttack");
		}

		ActionStep attackStep;
		if (AddInitialAttackStep(action, out attackStep, move) == StepAddResult.SuccessfulAdd)
		{
			// Turn to face the target
			Owner.Avatar.SetAimTarget(targetCoord);

            // The target coord itself is skipped, because it has to be empty for the attack to go
            // ahead at all.
            foreach (Vector3Int areaCoord in action.areaOfEffect.Keys)
            {
                if (areaCoord == targetCoord)
                {
                    continue;
                }

                // Get all the actors fromt the target list that are in range
                int distFromTarget = Mathf.FloorToInt(Vector3Int.Distance(areaCoord, targetCoord));
                List<Actor> targettableActors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, areaCoord);
                for (int i = 0; i < targettableActors.Count; ++i)
                {
                    Actor targetActor = targettableActors[i];
                    // The owner is skipped so an owner standing inside its own area is never
                    // pulled or damaged.
                    if (targetActor == Owner ||
                        !targetActor.IsTargetable(State.Calc))
                    {
                        continue;
                    }

                    // Add optional shove step
                    ActionStep currentStep = attackStep;
                    bool buffFromMove = false;
                    // The direction runs from the actor toward the target coord, so the shove
                    // pulls inward, and the floored distance is used as its strength. Example: an
                    // actor at (3,0,0) with target (0,0,0) gets direction (-3,0,0) and a distance
                    // of 3.
                    Vector3Int moveAwayDirection = targetCoord - areaCoord;
                    ActionStep shoveStep;
                    if (CalculateShoveStep(action, attackStep, out shoveStep, targetActor, moveAwayDirection, distFromTarget, true) == StepAddResult.SuccessfulAdd)
                    {
                        currentStep = shoveStep;
                        buffFromMove = true;
                    }

                    ActionStep damage = CalculateDamageStep(targetActor, buffFromMove);
                    // The damage step hangs off the shove when there was one, so it plays after
                    // the move rather than alongside the attack.
                    if (action.TryAddNextStep(currentStep, damage, false) == StepAddResult.SuccessfulAdd)
                    {
                        if (buffFromMove)
                        {
                            // When damage follows a shove, its HP change is also shown separately
                            // against the attack step.
                            action.TryDisplayHPModStepSeperately(damage, attackStep, null);
                        }

						ApplyBuffs(action, damage, targetActor, null);
                    }
                }
            }

			// If the attack has applied its effects properly, apply the effects to the Owner as well
			if (applyBuffToSelf)
			{
				ApplyBuffs(action, attackStep, Owner, null);
			}
        }

		return action;
	}
}
