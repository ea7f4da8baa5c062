/*
 * Builds a move-through attack in which the owner travels along a grid path to a target coordinate
 * and hits or heals actors on the coordinates beside that path. GetAction resets pathData,
 * refreshes the shared ultimateNavRange through GetRange, and asks the grid for a path past units
 * of priorityTeam and secondaryTeam. It then chains move, trigger, shove, damage, heal and buff
 * steps onto the ActionData. The AI methods call GetAction on candidate end coordinates and read
 * the resulting steps or Calc-state health to pick a target. pathData, pathNodes, alreadyHitActors
 * and ultimateNavRange are instance state reused by every call, so each GetAction or GetRange
 * overwrites the previous result.
 */
using System.Collections.Generic;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

[CreateAssetMenu(fileName = "PathAttack", menuName = "RID/Abilities/Ultimates/PathAttack", order = 2)]
public class AbPathAttack : AbAttack
{
	/// <summary>
	/// Filled by CalculatePathPastUnits: path holds the ordered coordinates the owner moves
	/// through, and each neighbours entry pairs a pathCoord with an adjacent neighbourCoord that
	/// may be hit.
	/// </summary>
	private Navigation.PassUnitData pathData;
	
	[SerializeField][SearchableEnum]
	private AAnim movementAAnim = AAnim.Move;

	/// <summary>
	/// Both teams are passed to CalculatePathPastUnits in GetAction; CanHealNamedGrunt also checks
	/// which of them is friendly to decide whether to search priorityUnits or secondaryUnits.
	/// </summary>
	[SerializeField]
	private Team priorityTeam = Team.Computer;
	[SerializeField]
	private Team secondaryTeam;

	/// <summary>
	/// Used for navigation range only when overrideOccupySpace is set, but the heal AI methods
	/// always pass it to the path search.
	/// </summary>
	[SerializeField]
	private OccupySpace occupySpaceToUse = OccupySpace.Ground;
	[SerializeField]
	private bool overrideOccupySpace;
	/// <summary>
	/// When false, the movement anim gets float.MaxValue as its move time instead of
	/// overriddenMoveTime.
	/// </summary>
	[SerializeField]
	private bool overrideMoveTime = false;
	[SerializeField]
	private float overriddenMoveTime = 0.25f;
	/// <summary>
	/// Stats this ability must define; AltHeal is not listed, although the heal AI methods query
	/// it.
	/// </summary>
	protected override Ability.Stat[] RequiredStats
	{
		get
		{
			var universalStat = new[]{
				Ability.Stat.ApCost,
				Ability.Stat.EpCost,
				Ability.Stat.ActionType,
				Ability.Stat.TargettingMode,
				Ability.Stat.Damage,
				Ability.Stat.AoERadius,
				Ability.Stat.ShoveStrength,
				Ability.Stat.AbilityRange,
				Ability.Stat.AoERadiusMode,
				Ability.Stat.AnimClip,
				Ability.Stat.TargettingAnim,
				Ability.Stat.ActionCamPercent,
				Ability.Stat.StatusChance,
				Ability.Stat.CameraShakeStrength,
				Ability.Stat.ProjectileSpeed,
				Ability.Stat.HitReaction,
				Ability.Stat.Heal,
				Ability.Stat.SelfHeal,
			};
			return universalStat;
		}
	}

	/// <summary>
	/// Neighbour coordinates of the current path, each marked with a value of 1; it is cleared and
	/// refilled on every successful path search.
	/// </summary>
	private Dictionary<Vector3Int, CoordTargetInfo> pathNodes =
		new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

	/// <summary>
	/// Returns the action with only its log string when source equals target, the partial action
	/// when the initial attack step cannot be added, and null when the interrupt-disable step is
	/// rejected. Otherwise it moves along the path and attaches per-actor hit chains to the first
	/// move step. The range and the path start use Owner.CalcState.coord, not sourceCoord.
	/// </summary>
	public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
	{
		ActionData actionData = new ActionData(sourceCoord, targetCoord, Owner);
		var ownerState = Owner.CalcState;
		actionData.LogString = LogString();

		if (sourceCoord == targetCoord)
		{
			return actionData;
		}

		ActionStep attackStep;
		if (AddInitialAttackStep(actionData, out attackStep) != 0)
		{
			return actionData;
		}
		TryAddOverrideBark(attackStep);
		// Cleared first so a failed path search cannot leave data from an earlier call behind.
		pathData.Reset();
		var range = GetRange(Owner.CalcState.coord);
		ActionStep moveStep = attackStep;

		// For owners whose team attribute has that display team, interrupts are disabled once,
		// right after the attack step; AddEnableInterruptStep at the end re-enables them after
		// moveStep.
		if(Owner.TryGetAttribute(out AtTeam attTeam) && attTeam.displayTeam == DisplayTeam.Decepticon && !actionData.HasActorStep(ActorStep.DisableInterrupt))
		{
			var disableInterruptStep = ActionStep.CreateActor(Owner, ActorStep.DisableInterrupt, null, AAnim.None, default, this, global::TargetType.Caster);
			var error = actionData.TryAddNextStep(moveStep, disableInterruptStep);
			if(error != StepAddResult.Success)
			{
				// A null return is handled by the AI callers: CanHitMultipleEnemyActors skips it
				// and CanHealMultipleAllyActors falls back to an empty action.
				return null;
			}
		}

		if (GM.Inst.Grid.CalculatePathPastUnits(Owner.CalcState.coord, targetCoord, out pathData, range, 
				Owner.GetMoveSpace(State.Calc), 
				State.Calc, Owner, 
				priorityTeam, 
				secondaryTeam)
		)
		{
			// Healing of friendly actors happens only when the Heal stat exists and is positive.
			bool healingEnabled = TryGetStat(Ability.Stat.Heal, out int healAmount) && healAmount > 0;
			pathNodes.Clear();
			// Dictionary.Add throws on a repeated key, so each neighbourCoord must appear only
			// once in neighbours.
			foreach (var nData in pathData.neighbours)
			{
				pathNodes.Add(nData.neighbourCoord, new CoordTargetInfo(1, false));
			}

			actionData.areaOfEffect = pathNodes;
			if(!Owner.TryGetAttribute(out AtTeam actorTeam))
			{
				Debug.LogError($"Failed to find team for {Owner}");
				return actionData;
			}
			ActionStep firstMoveStep = null;
			// firstMoveStep is set by the helper through ref and becomes the anchor of every hit
			// chain below.
			var movePathStepResult = ActionGenerator.TryAddMovePathToAction(Owner, pathData.path, actionData, attackStep,
				ref firstMoveStep,
				null,
				null,
				V3IStep.Vehicle, movementAAnim, this);
			var movementArgs = default(AAnims.AArgs);
			// boolArg0 flags the movement animation as part of an ultimate.
			if (TryGetStat(Ability.Stat.ActionType, out SelectionType heroTacticsSelectionType) && heroTacticsSelectionType == SelectionType.Ultimate)
			{
				movementArgs.boolArg0 = true;
			}
			
			movementArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out var vfxData) ? vfxData : default;
			movementArgs.pfxData1 = manualPFXData.TryGetValue(VFXType.Start2, out vfxData) ? vfxData : default;
			movementArgs.pfxData2 = manualPFXData.TryGetValue(VFXType.End, out vfxData) ? vfxData : default;
			movementArgs.floatArg0 = overrideMoveTime ? overriddenMoveTime : float.MaxValue;
			SetupSFXData(ref movementArgs);
			firstMoveStep.animArgs = movementArgs;

			ActionTrigger damageTrigger = null;

			// For FinalCoord a single trigger fires when the owner enters the last path
			// coordinate; this reads path[Count - 1], so the path must be non-empty.
			if (this.damageTrigger == AttackTrigger.FinalCoord)
			{
				var landCoord = pathData.path[pathData.path.Count - 1];
				damageTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, Owner, landCoord);
			}

			// Hits are generated only when the whole move path was added; otherwise the action
			// contains the movement without damage.
			if (movePathStepResult == 0)
			{
				moveStep = firstMoveStep;
				// Cleared before and after the loop so an actor next to several path coordinates
				// is processed once, at the earliest path coordinate in path order.
				alreadyHitActors.Clear();
				foreach (var pathCoord in pathData.path)
				{
					foreach (var nData in pathData.neighbours)
					{
						if (nData.pathCoord == pathCoord)
						{
							var actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Calc, nData.neighbourCoord);
							for (int i = actorsAtCoord.Count - 1; i >= 0; i--)
							{
								var actor = actorsAtCoord[i];
								if (alreadyHitActors.Contains(actor))
								{
									continue;
								}
								alreadyHitActors.Add(actor);
								
								// True when the hit actor is not on the Player team; combined with
								// isAlly below, Player-team actors are always damaged if
								// targetable. Non-player actors are damaged unless they are
								// friends of the owner's team, and those friends are healed
								// instead when healing is enabled.
								bool ownerIsEnemy = actor.Team != Team.Player;
								// Every actor's chain restarts from firstMoveStep, so hits branch
								// in parallel and are timed by their triggers rather than by each
								// other.
								var previousStep = firstMoveStep;
								if (this.damageTrigger == AttackTrigger.EnterCoord)
								{
									// EnterCoord fires when the owner reaches the path coordinate
									// next to this actor; AttackTrigger instead waits for the
									// actor's AttackFired event.
									damageTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, Owner, pathCoord);
								}
								else if (this.damageTrigger == AttackTrigger.AttackTrigger)
								{
									damageTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired, actor, pathCoord);
								}
								
								
								bool targetable = actor.IsTargetable(State.Calc);
								bool isAlly = ownerIsEnemy && actor.Team.IsFriend(actorTeam.team);
								if (((!ownerIsEnemy) || (!isAlly)) && targetable)
								{
									// If the trigger step cannot be added, the shove and damage
									// steps attach to the move step directly.
									var damageTriggerStep = new ActionStep(Owner, damageTrigger, AAnim.None);
									var error = actionData.TryAddNextStep(previousStep, damageTriggerStep);
									if (error == StepAddResult.Success)
									{
										previousStep = damageTriggerStep;
									}

									bool requireShoveNullification = false;
									if (TryGetStat(Ability.Stat.ShoveStrength, out int shoveStrength) && shoveStrength != 0)
									{
										// The shove pushes away from the path: an actor at (3,0,1)
										// beside path coordinate (2,0,1) gets direction (1,0,0).
										var testCoordDiff = actor.CalcState.coord - pathCoord;
										if (CalculateShoveStep(actionData, previousStep, out var shoveStep, actor, testCoordDiff, shoveStrength) == StepAddResult.Success)
										{
											previousStep = shoveStep;
											requireShoveNullification = true;
										}
									}

									// requireShoveNullification is true only when a shove step was
									// actually added before the damage.
									var damageStep = CalculateDamageStep(actor, requireShoveNullification, true);

									error = actionData.TryAddNextStep(previousStep, damageStep);
									if (error == StepAddResult.Success)
									{
										previousStep = damageStep;
									}
								}
								else if(healingEnabled && isAlly && targetable)
								{
									var healStep = CalculateHealStep(actor);
									// A heal starts from the trigger itself rather than from a
									// separate trigger step.
									healStep.startTrigger = damageTrigger;
									var error = actionData.TryAddNextStep(previousStep, healStep);
									if (error == StepAddResult.Success)
									{
										previousStep = healStep;
									}
								}
								// The buffs carry the trigger only when nothing was chained for
								// this actor; otherwise they follow the last added step, which
								// already waits on the trigger.
								ApplyBuffs(actionData, previousStep, actor, ReferenceEquals(previousStep, firstMoveStep) ? damageTrigger : null);
							}
						}
					}
				}
				alreadyHitActors.Clear();
			}
			ActionTrigger.Create(ActionTrigger.TriggerType.ActorEnterCoord, Owner, pathData.path[pathData.path.Count - 1]);
		}
		AddEnableInterruptStep(actionData, moveStep);
		return actionData;
	}

	/// <summary>
	/// Without a Heal stat this returns an empty step on the owner instead of null, so callers can
	/// always assign its startTrigger.
	/// </summary>
	protected ActionStep CalculateHealStep(Actor hitActor)
	{
		if (TryGetStat(Ability.Stat.Heal, out int healAmount))
		{
			var healStep = ActionStep.CreateInt(hitActor, IntStep.ModifyHP, healAmount, null, AAnim.None, default, DamageSource.None);
			healStep.animArgs = new AAnims.AArgs()
			{
				pfxData0 = CommonBase<CommonGraphics>.Inst.instantHealPFX
			};
			return healStep;
		}

		return new ActionStep(Owner, null, AAnim.None);
	}

	public override void CalculateNavigationRange(Vector3Int sourceCoord)
	{
		// Fills ultimateNavRange with coordinates reachable within the range distance in the
		// Active state, moving as a vehicle.
		if (TryGetStat(Ability.Stat.AbilityRange, out int rangeIndex) && rangeIndex >= 6)//Ultimates are range >= 6
		{
			Ability.RangeData rangeData = CommonBase<CommonAbility>.Inst.GetRangeData(rangeIndex);
			ultimateNavRange.Clear();
			Navigation.CalculateNavigationArea(sourceCoord, ultimateNavRange, rangeData.distance,
				overrideOccupySpace ? occupySpaceToUse : Owner.GetMoveSpace(State.Active), State.Active, 
				V3IStep.Vehicle, Owner, Owner);
		}
		else
		{
			Debug.LogError(name + " Tried to calculate navigation area for none ultimate range!", this);
		}
	}

	/// <summary>
	/// Returns the shared ultimateNavRange; when IsAttack is false it is not recalculated and keeps
	/// whatever the last calculation left.
	/// </summary>
	public override Dictionary<Vector3Int,CoordTargetInfo> GetRange(Vector3Int sourceCoord)
	{
		if (IsAttack())
		{
			CalculateNavigationRange(sourceCoord);
		}

		return ultimateNavRange;
	}

	#region AI
	public override bool CanCaptureFlag(AIBehaviour behaviour, out Vector3Int targetCoord)
	{
		targetCoord = Util.NULL_V3I;
		if (behaviour.GameState.playerFlag == null)
		{
			return false;
		}

		// The flag counts only when its Calc coordinate lies inside the navigation range.
		var range = GetRange(behaviour.Owner.CalcState.coord);
		if (range.ContainsKey(behaviour.GameState.playerFlag.CalcState.coord))
		{
			targetCoord = behaviour.GameState.playerFlag.CalcState.coord;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Tries each opposing actor in turn: it finds the furthest reachable coordinate toward the
	/// actor, builds the action to it, and takes the first coordinate after which the actor is dead
	/// in the Calc state.
	/// </summary>
	public override bool CanDefeatEnemyActor(AIBehaviour behaviour, out Vector3Int targetCoord)
	{
		targetCoord = Util.NULL_V3I;
		var curCoord = Owner.ActiveState.coord;
		var range = GetRange(curCoord);
		
		foreach (var actor in behaviour.GameState.opposingActors)
		{
			ActionData.Create();
			// The direction is normalized before the search: from (0,0,0) toward an actor at
			// (4,0,3) it is (0.8,0,0.6).
			var testDir = (Vector3)(actor.ActiveState.coord - curCoord);
			var testCoord = GM.Inst.Grid.GetFurthestValidCoordInDirection(curCoord, testDir.normalized, Owner, V3IStep.Vehicle, State.Calc, 0, range);
			if (testCoord != Util.NULL_V3I)
			{
				GetAction(curCoord, testCoord);
				if (!actor.IsAlive(State.Calc))
				{
					targetCoord = testCoord;
					break;
				}
			}
		}
		ActionData.Create();

		return targetCoord != Util.NULL_V3I;
	}

	/// <summary>
	/// Scores each candidate end coordinate by the number of distinct Player-friendly actors that
	/// appear in the action's steps. A candidate needs at least 2 and must strictly beat the best
	/// so far, so with counts 2 then 3 the second wins and a tie keeps the first. A step on an
	/// actor already dead in Calc disqualifies the candidate unless kill shots are allowed for this
	/// owner.
	/// </summary>
	public override bool CanHitMultipleEnemyActors(AIBehaviour behaviour, out Vector3Int targetCoord)
	{
		targetCoord = Util.NULL_V3I;
		var curCoord = Owner.ActiveState.coord;
		var range = GetRange(curCoord);
		bool allowKillShot = CommonBase<CommonAI>.Inst.CanTakeKillShot(Owner.name);
		int maxHitCount = 0;
		List<Actor> actorHits = new List<Actor>(behaviour.GameState.opposingActors.Count);
		foreach (var actor in behaviour.GameState.opposingActors)
		{
			if (!actor.IsAlive(State.Active))
			{
				continue;
			}

			// Skips actors with no valid node within 1.5 of them in the range, because the path
			// could not pass next to them.
			if (!GM.Inst.Grid.TryFindNearestValidSurroundingNode(actor.ActiveState.coord, out var validCoord, V3IStep.VoluntaryMovement, Owner.GetMoveSpace(State.Calc), range, 1.5f))
			{
				continue;
			}
			ActionData.Create();
			var testDir = (Vector3)(actor.ActiveState.coord - curCoord);
			var testCoord = GM.Inst.Grid.GetFurthestValidCoordInDirection(curCoord, testDir.normalized, Owner, V3IStep.Vehicle, State.Calc, 0, range);
			if (testCoord != Util.NULL_V3I)
			{
				var action = GetAction(curCoord, testCoord);
				if (action == null)
				{
					continue;
				}
				actorHits.Clear();
				bool hitKillShot = false;
				foreach (var step in action.steps)
				{
					if (step.actorValue && step.actorValue.Team.IsFriend(Team.Player))
					{
						if (!step.actorValue.IsAlive(State.Calc) && !allowKillShot)
						{
							hitKillShot = true;
							break;
						}

						if (!actorHits.Contains(step.actorValue))
						{
							actorHits.Add(step.actorValue);
						}
					}
				}

				if (!hitKillShot && actorHits.Count >= 2)
				{
					if (actorHits.Count > maxHitCount)
					{
						maxHitCount = actorHits.Count;
						targetCoord = testCoord;
					}
				}
			}
			
		}
		ActionData.Create();
		
		return targetCoord != Util.NULL_V3I;
	}
    #endregion
	/// <summary>
	/// Aims the path past the first damaged Commander on the owner's team. The path search here
	/// uses Team.Computer_1 as the priority team and succeeds only if that commander's coordinate
	/// appears in priorityUnits.
	/// </summary>
	public override bool CanHealCommander(AIBehaviour behaviour, out Vector3Int targetCoord)
	{
		targetCoord = Util.NULL_V3I;
		if(TryGetStat(Ability.Stat.Heal, out int healAmount))
		{
			// Bails out only when both Heal and AltHeal are 0; Heal 0 with AltHeal 5 continues,
			// and a missing Heal stat also continues.
			if (healAmount == 0 && TryGetStat(Ability.Stat.AltHeal, out healAmount) && healAmount == 0)
			{
				return false;
			}
		}
		
		var curCoord = Owner.ActiveState.coord;
		var range = GetRange(curCoord);
		if (GM.Inst.TryGetTeamData(Owner.Team, out var playerTeam))
		{
			foreach (var actor in playerTeam.Actors)
			{
				if (actor.actorClass == ActorClass.Commander && actor.TryGetAttribute(out AtHP atHp) &&
				    atHp.HP < atHp.maxHp)
				{
					var testDir = (Vector3) (actor.ActiveState.coord - curCoord);
					var testCoord = GM.Inst.Grid.GetFurthestValidCoordInDirection(curCoord, testDir.normalized, Owner,
						V3IStep.Vehicle, State.Calc, 0, range);
					if (testCoord != Util.NULL_V3I)
					{
						Navigation.PassUnitData pudResult;
						if (GM.Inst.Grid.CalculatePathPastUnits(curCoord, testCoord, out pudResult, range,
							occupySpaceToUse, State.Active, Owner, Team.Computer_1, Team.None))
						{
							if (pudResult.priorityUnits.Contains(actor.ActiveState.coord))
							{
								targetCoord = testCoord;
								break;
							}
						}
					}
				}
			}
		}

		return targetCoord != Util.NULL_V3I;
	}
	/// <summary>
	/// Like CanHealCommander, but targets damaged named Brawler, Scout or Seeker allies other than
	/// the owner.
	/// </summary>
	public override bool CanHealNamedGrunt(AIBehaviour behaviour, out Vector3Int targetCoord)
	{
		targetCoord = Util.NULL_V3I;
		if(TryGetStat(Ability.Stat.Heal, out int healAmount))
		{
			if (healAmount == 0 && TryGetStat(Ability.Stat.AltHeal, out healAmount) && healAmount == 0)
			{
				return false;
			}
		}
		
		var curCoord = Owner.ActiveState.coord;
		var range = GetRange(curCoord);
		if (GM.Inst.TryGetTeamData(Owner.Team, out var playerTeam))
		{
			foreach (var actor in playerTeam.Actors)
			{
				if (actor == Owner)
				{
					continue;
				}
				
				if (actor.actorClass != ActorClass.Named_Brawler &&
				    actor.actorClass != ActorClass.Named_Scout &&
				    actor.actorClass != ActorClass.Named_Seeker)
				{
					continue;
				}

				if (actor.TryGetAttribute(out AtHP atHp) &&
				    atHp.HP < atHp.maxHp)
				{
					var testDir = (Vector3) (actor.ActiveState.coord - curCoord);
					var testCoord = GM.Inst.Grid.GetFurthestValidCoordInDirection(curCoord, testDir.normalized, Owner,
						V3IStep.Vehicle, State.Calc, 0, range);
					if (testCoord != Util.NULL_V3I)
					{
						Navigation.PassUnitData pudResult;
						if (GM.Inst.Grid.CalculatePathPastUnits(curCoord, testCoord, out pudResult, range,
							occupySpaceToUse, State.Active, Owner, Team.Computer_1, Team.None))
						{
							// The ally is accepted if it appears in the unit list of whichever
							// configured team is friendly to the owner.
							if ((priorityTeam.IsFriend(Owner.Team) && pudResult.priorityUnits.Contains(actor.ActiveState.coord)) ||
							    (secondaryTeam.IsFriend(Owner.Team) && pudResult.secondaryUnits.Contains(actor.ActiveState.coord)))
							{
								targetCoord = testCoord;
								break;
							}
						}
					}
				}
			}
		}

		return targetCoord != Util.NULL_V3I;
	}
	/// <summary>
	/// Counts friendly actors whose Calc HP ends above their Active HP after the simulated action;
	/// at least 2 are needed and a strictly larger count replaces the current best.
	/// </summary>
	public override bool CanHealMultipleAllyActors(AIBehaviour behaviour, out Vector3Int targetCoord)
	{
		targetCoord = Util.NULL_V3I;
		if(TryGetStat(Ability.Stat.Heal, out int healAmount))
		{
			if (healAmount == 0 && TryGetStat(Ability.Stat.AltHeal, out healAmount) && healAmount == 0)
			{
				return false;
			}
		}
		
		var curCoord = Owner.ActiveState.coord;
		var range = GetRange(curCoord);
		if (GM.Inst.TryGetTeamData(Owner.Team, out var playerTeam))
		{
			int maxHeal = 0;
			var actors = playerTeam.Actors;
			List<Actor> actorsHealed = new List<Actor>(actors.Count);
			foreach (var actor in actors)
			{
				if (!GM.Inst.Grid.TryFindNearestValidSurroundingNode(actor.ActiveState.coord, out var validCoord, V3IStep.VoluntaryMovement, Owner.GetMoveSpace(State.Calc), range, 1.5f))
				{
					continue;
				}
				var action = ActionData.Create();
				var testDir = (Vector3) (actor.ActiveState.coord - curCoord);
				var testCoord = GM.Inst.Grid.GetFurthestValidCoordInDirection(curCoord, testDir.normalized, Owner,
					V3IStep.Vehicle, State.Calc, 0, range);
				if (testCoord != Util.NULL_V3I)
				{
					// A null action from GetAction falls back to the freshly created one, so
					// CleanUp always has a target.
					action = GetAction(curCoord, testCoord) ?? action;
					actorsHealed.Clear();
					foreach (var step in action.steps)
					{
						if (step.actorValue)
						{
							if (step.actorValue.Team.IsFriend(Owner.Team) && !actorsHealed.Contains(step.actorValue) &&
							    step.actorValue.TryGetAttribute(out AtHP activeHp, State.Active) && step.actorValue.TryGetAttribute(out AtHP calcHP, State.Calc) && calcHP.HP > activeHp.HP)
							{
								actorsHealed.Add(step.actorValue);
							}
						}
					}

					if (actorsHealed.Count >= 2)
					{
						if (actorsHealed.Count > maxHeal)
						{
							maxHeal = actorsHealed.Count;
							targetCoord = testCoord;
						}
					}
				}
				action.CleanUp();
			}
		}
		ActionData.Create();

		return targetCoord != Util.NULL_V3I;
	}

	/// <summary>
	/// Selects which trigger GetAction attaches to each hit: entering the adjacent path coordinate,
	/// entering the final coordinate, or the actor's attack event.
	/// </summary>
	[SerializeField]
	private AttackTrigger damageTrigger = AttackTrigger.EnterCoord;
	/// <summary>
	/// The GrenadeWake movement uses four ability SFX events, with missing events left at default;
	/// every other movement anim uses the base setup.
	/// </summary>
	protected override void SetupSFXData(ref AAnims.AArgs animArgs)
	{
		if(movementAAnim == AAnim.GrenadeWake)
		{
			animArgs.sfxEventArg0 = abilityAAnimSFX.TryGetValue(AnimationEventType.AttackFrame, out var value) ? value : default;
			animArgs.sfxEventArg1 = abilityAAnimSFX.TryGetValue(AnimationEventType.VFXTrigger, out value) ? value : default;
			animArgs.sfxEventArg2 = abilityAAnimSFX.TryGetValue(AnimationEventType.Hit1, out value) ? value : default;
			animArgs.sfxEventArg3 = abilityAAnimSFX.TryGetValue(AnimationEventType.Hit2, out value) ? value : default;
		}
		else
		{
			base.SetupSFXData(ref animArgs);
		}
	}

	public enum AttackTrigger
	{
		EnterCoord,
		FinalCoord,
		AttackTrigger,
		MAX
	}
}
