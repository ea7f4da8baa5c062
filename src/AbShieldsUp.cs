/*
 * Sets up a shield that stays active across the opponents' turn and answers enemy movement with an
 * overwatch strike. GetAction plays the attack step, buffs allies within buffRange of the caster,
 * and tags the attack step. OnActionEnd finds that tag and sets isActive. While isActive holds,
 * PostActionStep checks every step taken during an opposing team's turn. A voluntary move by an
 * opponent that ends inside the overwatch range, after line-of-sight blockers are removed,
 * triggers one attack on that coord. The shield ends in one of two ways: when the owner's own team
 * starts its next turn, or when the owner's calculated HP reaches 0. Either way a
 * remove-from-global step is queued, and OnRemovedFromGlobal clears the flag.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using static ActionGenerator;

[CreateAssetMenu(fileName = "ShieldsUp", menuName = "RID/Abilities/Attacks/ShieldsUp", order = 2)]
public class AbShieldsUp : AbAttack
{
	protected override Stat[] RequiredStats => new Stat[] { 
		Stat.ApCost, 
		Stat.ActionType, 
		Stat.TargettingMode, 
		Stat.Damage, 
		Stat.AbilityRange, 
		Stat.OverwatchRange,
		Stat.AnimClip,
        Stat.StatusChance,
		Stat.HitReaction
    };

	[Header("Shields Up")]
	[SerializeField]
	private int buffRange;

	[SerializeField]
	private RangeMode buffRangeMode = RangeMode.Melee;

	/// <summary>
	/// Set only by OnActionEnd and cleared only by OnRemovedFromGlobal. Both OnTurnStart and
	/// PostActionStep do nothing while it is false.
	/// </summary>
	private bool isActive;

	/// <summary>
	/// These coord maps are reused as scratch buffers. Each one is cleared and refilled before use,
	/// so no result carries over between calls.
	/// </summary>
	private Dictionary<Vector3Int, CoordTargetInfo> range = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
	private Dictionary<Vector3Int, CoordTargetInfo> buffNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
	private Dictionary<Vector3Int, CoordTargetInfo> overwatchAttackArea = new Dictionary<Vector3Int, CoordTargetInfo>(1, Util.V3ICOMPARER);
	private Dictionary<Vector3Int, CoordTargetInfo> postActionRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	/// <summary>
	/// Reads as 0 when the ability has no OverwatchRange stat. That 0 is then looked up through
	/// GetRangeData like any other value.
	/// </summary>
	protected int OverwatchRange
	{
		get
		{
			int overwatchRange;
			if (TryGetStat(Stat.OverwatchRange, out overwatchRange))
			{
				return overwatchRange;
			}

			return 0;
		}
	}

	public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
	{
		ActionData action = new ActionData(sourceCoord, targetCoord, Owner);
		ActorState calcState = Owner.CalcState;
		action.LogString = LogString();

		// Rotating cube
		ActionStep attackStep;
		// The result of adding the attack step is not checked, so the buff and range steps below
		// run even if the add fails.
		AddInitialAttackStep(action, out attackStep, null, true);

		// Turn to face target
		Owner.Avatar.SetAimTarget(targetCoord);

		// Buff friends in range
		AtTeam team;
		// Buffs go out only when the ability has buffs configured and the owner has a team to
		// compare allies against.
		if (buffsToApply?.Length > 0 && Owner.CalcState.TryGetAttribute(out team))
		{
			// Clear dictionaries
			buffNodes.Clear();

			// Add caster coord
			buffNodes.Add(Owner.CalcState.coord, new CoordTargetInfo(0));

			Vector3Int center = Owner.CalcState.coord;
			// The search is seeded with the caster's coord at weight 0, so distances are measured
			// from the caster. The caster is buffed as well when it is found at that coord, since
			// its team matches its own.
			buffNodes = GM.Inst.Grid.GetNodesInRange(
				center,
				buffNodes,
				buffRange,
				float.MaxValue,
				State.Active,
				0,
				V3IStep.VoluntaryMovement,
				buffRangeMode);

			// Apply buffs to the ally
			foreach (Vector3Int blastNode in buffNodes.Keys)
			{
				foreach (Actor actor in GM.Inst.Grid.GetActorsAtCoord(State.Calc, blastNode))
				{
					AtTeam actorTeam;
					if (!actor.CalcState.TryGetAttribute(out actorTeam) ||
						(actorTeam.team != team.team))
					{
						continue; // Actor is not an ally of the owner
					}

					ApplyBuffs(action, attackStep, actor);
				}
			}
		}

		// The overwatch range is computed in two passes: all nodes within the stat's distance,
		// then only those left after RaycastBlockersInRange filters by the owner's team.
		Ability.RangeData rangeData = CommonBase<CommonAbility>.Inst.GetRangeData(OverwatchRange);
		range.Clear();
		range = GM.Inst.Grid.GetNodesInRange(
			calcState.coord,
			range,
			rangeData.distance,
			float.MaxValue,
			State.Active,
			0,
			V3IStep.VoluntaryMovement,
			RangeMode.Free,
			1,
			Owner);
		Owner.TryGetAttribute<AtTeam>(out AtTeam team2);
		range = GM.Inst.Grid.RaycastBlockersInRange(
			calcState.coord,
			range,
			Owner.ActiveState.occupyingSpace,
			team2.team,
			State.Calc
			);
		// This tag is what OnActionEnd looks for to turn the shield on. Without it, isActive never
		// becomes true.
		attackStep.abilityValue = this;
		attackStep.abilityStep = AbilityStep.AddToGlobalList;

		return action;
	}

	/// <summary>
	/// Callback for the overwatch attack that adds an in-line attack animation. It falls back to
	/// AnimClip.None when the AnimClip stat is missing.
	/// </summary>
	private ActionGenerator.StepAddData AnimStep(ActionData action, ActionStep currentStep, Vector3Int targetCoord)
	{
		AnimClip animClip = AnimClip.None;
		if (TryGetStat(Stat.AnimClip, out int animStat))
		{
			animClip = (AnimClip)animStat;
		}
		else
		{
			Debug.LogError("Failed to finded AnimClip for AbOverwatch");
		}

		// Attack animation step
		ActionGenerator.StepAddData result = new ActionGenerator.StepAddData();
		result.step = new ActionStep(Owner, ActionTrigger.Create(ActionTrigger.TriggerType.InLine), AAnim.Attack, new AAnims.AArgs
		{
			animClipArg0 = animClip
		});
		result.result = action.TryAddNextStep(currentStep, result.step);
		return result;
	}

	/// <summary>
	/// Callback for the overwatch attack that chains one damage step for the actor that was hit
	/// after the given step.
	/// </summary>
	private ActionGenerator.StepAddData DamageStep(ActionData action, ActionStep currentStep, Actor hitActor)
	{
		ActionGenerator.StepAddData result = new ActionGenerator.StepAddData();
		result.step = CalculateDamageStep(hitActor, false, true);

		result.result = action.TryAddNextStep(currentStep, result.step);

		return result;
	}

	public override void OnActionEnd(ActionData action)
	{
		// The step must belong to this owner and to an ability with the same identifier, and carry
		// the AddToGlobalList tag set in GetAction.
		foreach (ActionStep step in action.steps)
		{
			// See if there is an ability in the list that matches one from the Owner
			if (Owner == step.actorValue && AbilityIdentifier == step.abilityValue?.AbilityIdentifier && step.abilityStep == AbilityStep.AddToGlobalList)
			{
				// Cube has been rotated to open sides
				isActive = true;
			}
		}
	}

	public override void OnRemovedFromGlobal()
	{
		isActive = false;
	}

	/// <summary>
	/// Runs at each team's turn start but only acts on the owner's own team. The shield therefore
	/// lasts from the cast through the opponents' turn. Removal goes through an injected action
	/// instead of clearing isActive directly.
	/// </summary>
	public override void OnTurnStart(Team team)
	{
		AtTeam ownerTeam;
		if (!isActive || // Wants to consume buff
			!Owner.TryGetAttribute(out ownerTeam) || // No team
			team != ownerTeam.team) // Not ours
		{
			return;
		}

		ActionData action = ActionData.Create(Owner);
		ActionStep removeBuffStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveFromGlobal, this);
		action.TryAddNextStep(null, removeBuffStep);
		GM.Inst.InjectAction(action, true);
	}

	/// <summary>
	/// Always returns true, whether or not anything was added. It reacts only while the shield is
	/// active and only during a turn belonging to a team that is not friendly to the owner.
	/// </summary>
	public override bool PostActionStep(ActionData action, ActionStep step)
	{
		TeamData turnTeam;
		if (!isActive || // Wants to do something
			!GM.Inst.TryGetCurrentTeam(out turnTeam) || // There's a turn team
			!Owner.TryGetAttribute(out AtTeam ownerTeam, State.Active) || // We have a team attribute
			Util.IsFriend(ownerTeam.team, turnTeam.team)) // can only trigger on opponent team
		{
			return true;
		}

		AtHP ownerHP;
		// A dead owner queues its own removal right after the current step and reacts to nothing
		// else.
		if (Owner.TryGetAttribute(out ownerHP, State.Calc) && ownerHP.HP == 0)
		{
			// We're dead remove from action list if we are
			ActionStep removeBuffStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveFromGlobal, this);
			action.TryAddNextStep(step, removeBuffStep);
			return true;
		}

		// Gather overwatch range information
		Ability.RangeData rangeData = CommonBase<CommonAbility>.Inst.GetRangeData(OverwatchRange);
		int aoeRadius = 0;
		if (!TryGetStat(Stat.AoERadius, out aoeRadius))
		{
			Debug.LogError("Failed to find area of effect for AbOverwatch");
		}

		// Check if the turn team triggered a movement step
		if ((step.v3iStep & V3IStep.VoluntaryMovement) != 0 &&
			step.actorValue != null &&
			step.actorValue.CalcState.TryGetAttribute(out AtTeam movementTeam) && // moved actor has a team attribute
			Owner.CalcState.TryGetAttribute(out AtTeam teamAttribute) && // This ability has a team attribute
			!Util.IsFriend(ownerTeam.team, movementTeam.team)) // mover is an opponent
		{
			// The range is rebuilt from the owner's calculated coord on every qualifying step, the
			// same way GetAction builds it.
			postActionRange.Clear();
			postActionRange = GM.Inst.Grid.GetNodesInRange(
				Owner.CalcState.coord,
				postActionRange,
				rangeData.distance,
				float.MaxValue,
				State.Active,
				0,
				V3IStep.VoluntaryMovement,
				RangeMode.Free,
				1,
				Owner);
			postActionRange = GM.Inst.Grid.RaycastBlockersInRange(
				Owner.CalcState.coord,
				postActionRange,
				Owner.ActiveState.occupyingSpace,
				ownerTeam.team,
				State.Calc
				);
			// Only steps that carry at least one coord are handled, so GetLastV3I has a coord to
			// return: the mover's final position.
			if (step.GetV3ICount(V3IStep.None) > 0)
			{
				Vector3Int stepCoord = step.GetLastV3I();
				if (postActionRange.ContainsKey(stepCoord))
				{
					// Add the mover to the list for the radius
					overwatchAttackArea.Clear();
					// A single-entry area limits the overwatch attack to the mover's coord.
					overwatchAttackArea.Add(stepCoord, new CoordTargetInfo());

					StepAddResult result = ActionGenerator.TryAddOverwatchAttackStep(
						this,
						Owner,
						action,
						step,
						stepCoord,
						overwatchAttackArea,
						AnimStep,
						DamageStep);

					// The overwatch range is drawn only when the attack was actually added.
					if (result == StepAddResult.SuccessfulAdd)
					{
						// Show the overwatch range
						ActionStep visualStep = ActionStep.CreateVisualStep(
							Owner,
							VisualStep.DrawCalcAoE,
							new List<Vector3Int>(postActionRange.Keys),
							Icon.Overwatch,
							CommonGraphic.Default,
							UIGridIcons.LifeSpan.SelectionPhase);
						action.TryAddNextStep(step, visualStep);
					}
				}
			}
		}

		return true;
	}
}
