/*
 * Defines a drop-down ultimate attack: the owner travels to a chosen ground coord, and non-allied
 * targetable actors in the area around where it lands take damage, optionally after being shoved
 * outward. GetAction builds this as a chain of steps hanging off the initial attack step. The
 * chain holds an optional disable-interrupt step for Decepticon owners, a move step, per-victim
 * shove and damage steps, and a closing enable-interrupt step. GetRange supplies the landing
 * coords. The three AI queries reuse GetRange and GetAction to pick a kill target, a coord that
 * catches two or more opposing actors, or the player flag's coord. The path, opposingActors and
 * maxRange collections live on the asset and are cleared or refilled on each use.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "DropDown", menuName = "RID/Abilities/Ultimates/DropDown", order = 1)]
public class AbDropDown : AbAttack
{
	/// <summary>
	/// Stats the ability declares it needs; the code below reads Damage, AbilityRange, AoERadius,
	/// ActionType and ShoveStrength through TryGetStat and handles each one being absent.
	/// </summary>
	protected override Stat[] RequiredStats => new Stat[]
	{
		Stat.EpCost,
		Stat.ActionType,
		Stat.TargettingMode,
		Stat.Damage,
		Stat.AbilityRange,
		Stat.AoERadiusMode,
		Stat.AoERadius,
		Stat.AnimClip,
		Stat.TargettingAnim,
		Stat.ActionCamPercent,
		Stat.StatusChance,
		Stat.HitReaction,
		Stat.ApCost,
		Stat.ShoveStrength,
		Stat.CameraShakeStrength
	};
    
	[Header("Custom")]
    [SerializeField] private AAnim animToUse = AAnim.DropDown;

	/// <summary>
	/// Recomputes ultimateNavRange only when IsAttack() is true, otherwise returns it as last
	/// computed. The source coord is removed every time, so the owner's own cell is never offered
	/// as a landing coord. The result is the shared ultimateNavRange instance, so a caller holding
	/// it sees it change on the next call.
	/// </summary>
	public override Dictionary<Vector3Int,CoordTargetInfo> GetRange(Vector3Int sourceCoord)
	{
        if(IsAttack())
			CalculateNavigationRange(sourceCoord);
        ultimateNavRange.Remove(sourceCoord);
		return ultimateNavRange;
	}
    
    /// <summary>
    /// Returns an action with no steps when the target coord blocks ground movement, and the action
    /// as built so far when the initial attack step cannot be added. Returns null only when a
    /// Decepticon owner's disable-interrupt step fails to add.
    /// </summary>
    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData triggerData = new ActionData(sourceCoord, targetCoord,Owner);
        ActorState state = Owner.CalcState;
        triggerData.LogString = LogString();

        // If the destination coord is occupied, return the action without any steps
        bool occupied = GM.Inst.Grid.IsCoordBlocking(targetCoord, OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement, Owner) ;
        if (occupied)
            return triggerData;

        ActionStep initialAttackStep;
		StepAddResult stepResult = AddInitialAttackStep(triggerData, out initialAttackStep);

        if (stepResult == StepAddResult.Success)
        {
			TryAddOverrideBark(initialAttackStep);
            // path is an asset-level buffer, so it is emptied before CalculatePath fills it for
            // this call.
            path.Clear();
            ActionStep actionStep = initialAttackStep;
            // Add a disable interrupt for Decepticons
            AtTeam team;
            // Skipped when the action already has a DisableInterrupt step, so it is not added
            // twice; it chains off the initial attack step, the same parent the move step uses
            // below.
            if (Owner.TryGetAttribute(out team) && team.displayTeam == DisplayTeam.Decepticon && !triggerData.HasActorStep(ActorStep.DisableInterrupt))
            {
                ActionStep disableInterruptStep = ActionStep.CreateActor(Owner, ActorStep.DisableInterrupt, null, AAnim.None, default(AAnims.AArgs), this, TargetType.Caster);
                if (triggerData.TryAddNextStep(actionStep, disableInterruptStep) != StepAddResult.Success)
                {
                    // We should never reach here because we already checked for other Disable Interrupts
                    return null;
                }
            }

            GM.Inst.Grid.CalculatePath(sourceCoord, targetCoord, path, int.MaxValue, float.MaxValue, Owner.GetMoveSpace(State.Calc), State.Calc, V3IStep.VoluntaryMovement, null, null);
            
            ActionStep moveActionStep = null;
            StepAddResult moveAddResult = StepAddResult.StoppedPreAdd;
			
            // With no path found, the move becomes one InLine-triggered step whose v3iValue holds
            // only the target coord, so the landing point used for the AoE below is the target
            // itself.
            if (path.Count == 0)
            {
                if (path.Count == 0)
                    path.Add(targetCoord);
                moveActionStep = new ActionStep(Owner, ActionTrigger.Create(ActionTrigger.TriggerType.InLine), animToUse,default(AAnims.AArgs),this,TargetType.Caster);
				SetupSFXData(ref moveActionStep.animArgs);
                moveActionStep.v3iValue = new List<Vector3Int>(path);
                moveAddResult = triggerData.TryAddNextStep(initialAttackStep, moveActionStep);
            }
            else
            {
                // Otherwise the found path becomes move steps using the Vehicle step rule and
                // animToUse, with moveActionStep set by reference to the step that was added.
                moveAddResult = ActionGenerator.TryAddMovePathToAction(Owner, path, triggerData, initialAttackStep, ref moveActionStep, null, null, V3IStep.Vehicle, animToUse, this, TargetType.Caster);
				SetupSFXData(ref moveActionStep.animArgs);

			}

            if (moveAddResult == StepAddResult.Success)
            {
				//VFX
				SelectionType actionType;
				// boolArg0 is true only when the ActionType stat exists and equals Ultimate; a
				// missing stat gives false.
				moveActionStep.animArgs.boolArg0 = TryGetStat(Ability.Stat.ActionType, out actionType) && actionType == SelectionType.Ultimate;
				
				// Each particle slot takes the manually assigned effect for its VFX type, or the
				// default value when none is assigned.
				moveActionStep.animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out PFXData data1) ? data1 : default;
				moveActionStep.animArgs.pfxData1 = manualPFXData.TryGetValue(VFXType.Start2, out PFXData data2) ? data2 : default;
				moveActionStep.animArgs.pfxData2 = manualPFXData.TryGetValue(VFXType.Mid, out PFXData data3) ? data3 : default;

				actionStep = moveActionStep;

				// The AoE is centred on the last path coord, which is the target coord in the
				// no-path case above.
				Vector3Int lastMoveStepCoord = path[path.Count - 1];

                // Victims are chosen by comparing against the owner's team, so without a team no
                // damage steps are built.
                if (Owner.TryGetAttribute(out team))
                {
                    
                    if (TryGetStat(Ability.Stat.AoERadius, out int radius))
                    {
                        triggerData.areaOfEffect = GetAreaOfEffect(lastMoveStepCoord, lastMoveStepCoord);
                    }
                    else
                    {
                        // When AoERadius is missing, the error is logged and whatever areaOfEffect
                        // already holds is iterated.
                        Debug.LogError("Failed to find area of effect for AbAttack");
                    }

                    foreach (KeyValuePair<Vector3Int, CoordTargetInfo> kp in triggerData.areaOfEffect)
                    {
						// Chaining restarts from the move step for each AoE coord.
						actionStep = moveActionStep;
						Vector3Int coord = kp.Key;
                        List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, coord);

                        for (int i = 0; i < actors.Count; i++)
                        {
                            Actor target = actors[i];
                            // A victim is any actor other than the owner, on a different team, and
                            // targetable in the calculated state.
                            if (target != Owner && target.Team  != team.team && target.IsTargetable(State.Calc))
                            {
                                bool isShove = false;
                                // Add the Shove step if we should
                                if (TryGetStat(Ability.Stat.ShoveStrength, out int shove) && shove != 0)
                                {
                                    // Shove direction is the victim's cell minus the requested
                                    // target coord, pushing away from the drop point; e.g. target
                                    // (4,0,4) and victim at (5,0,4) give (1,0,0), while a victim
                                    // standing on the target coord gets a zero vector.
                                    Vector3Int shoveDir = coord - targetCoord;
                                    ActionStep shoveStep;
                                    // On success the shove waits for the AttackFired trigger, the
                                    // damage step chains after it instead of after the move step,
                                    // and isShove is passed on to CalculateDamageStep.
                                    if (CalculateShoveStep(triggerData, moveActionStep, out shoveStep, target, shoveDir, shove) == StepAddResult.Success)
                                    {
                                        actionStep = shoveStep;
                                        ActionTrigger trigger = ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired);
                                        shoveStep.startTrigger = trigger;
                                        isShove = true;
                                    }
                                }
        
                                ActionStep damageStep = CalculateDamageStep(target, isShove); // The ActionType.HPDamage type step will be applied to the right spot. The target will display "Hit", "Critical", "Barrier, etc.
                                triggerData.TryAddNextStep(actionStep, damageStep);
                                triggerData.TryDisplayHPModStepSeperately(damageStep, moveActionStep, ActionTrigger.Create(ActionTrigger.TriggerType.AttackFired));
                                ApplyBuffs(triggerData, damageStep, target,null,false);
                            }
                        }
                    }
                }
            }

            // Added after the move step whether or not any victims were found.
            AddEnableInterruptStep(triggerData, moveActionStep);
		}
        return triggerData;
    }

    /// <summary>
    /// Path buffer reused by each GetAction call on this asset.
    /// </summary>
    List<Vector3Int> path = new List<Vector3Int>();
    /// <summary>
    /// Buffers for CanHitMultipleEnemyActors: the opposing actors within reach, and the nodes
    /// within jump range plus AoE radius of the owner.
    /// </summary>
    List<Actor> opposingActors = new List<Actor>();
    Dictionary<Vector3Int, CoordTargetInfo> maxRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    
	protected override void SetupSFXData(ref AAnims.AArgs animArgs)
	{
		if (animToUse == AAnim.StarseekerMissile)
		{
			// Missing entries in abilityAAnimSFX become default values.
			animArgs.sfxEventArg0 = abilityAAnimSFX.TryGetValue(AnimationEventType.StartAttack, out FMODSoundAsset startAttackSfx) ? startAttackSfx : default;
			animArgs.sfxEventArg1 = abilityAAnimSFX.TryGetValue(AnimationEventType.AttackFrame, out FMODSoundAsset attackFrameSfx) ? attackFrameSfx : default;
		}
		else
			base.SetupSFXData(ref animArgs);
	}

	/// <summary>
	/// Looks for an enemy in range whose calculated HP would reach zero or below from the Damage
	/// stat, then confirms by building the real action and checking its HP change. Example: HP 30
	/// against Damage 40 gives 30 - 40 = -10, so the actor is a candidate, and it is accepted only
	/// if GetHPMod on the built action is negative. Damage of zero or less returns false at once; a
	/// missing stat leaves dmg at 0.
	/// </summary>
	public override bool CanDefeatEnemyActor(AIBehaviour behaviour, out Vector3Int targetCoord)
	{
		targetCoord = Util.NULL_V3I;

		if (TryGetStat(Ability.Stat.Damage, out int dmg) && dmg <= 0)
			return false;

		List<Actor> targets = new List<Actor>();
		Dictionary<Vector3Int, CoordTargetInfo> nodesInAttackRange = GetRange(behaviour.Owner.CalcState.coord);

		// Counts an actor as an enemy when it has a team that is friendly with the AI's opposing
		// team.
		bool isEnemy(Actor actor)
		{
			if (actor.TryGetAttribute(out AtTeam team) && Util.IsFriend(team.team, behaviour.GameState.opposingTeam))
				return true;
			return false;
		}

		if (GM.Inst.Grid.GetActorsInRange(nodesInAttackRange, State.Calc, targets, isEnemy))
		{
			foreach (Actor target in targets)
			{
				ActionData.Create(behaviour.Owner);
				if (target.TryGetAttribute(out AtHP hp, State.Calc) && hp.HP - dmg <= 0)
				{
					// Check to see if the actor is capable of hitting the target
					if (!GM.Inst.Grid.TryFindNearestValidSurroundingNode(target.CalcState.coord, out targetCoord, V3IStep.VoluntaryMovement, OccupySpace.Ground, nodesInAttackRange, 1.5f))
					{
						targetCoord = Util.NULL_V3I;
						continue;
					}

					// The HP modifier of the actual action decides, because the built action can
					// differ from the plain stat estimate.
					ActionData data = GetAction(behaviour.Owner.CalcState.coord, targetCoord);
					int damage = data.GetHPMod(target, false);

					if (damage < 0)
						return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Searches pairs of opposing actors for a landing coord between them whose AoE catches at
	/// least two opposing actors, keeping the coord with the most. Returns false at once when
	/// AbilityRange or AoERadius is missing, and otherwise true exactly when a coord was recorded.
	/// </summary>
	public override bool CanHitMultipleEnemyActors(AIBehaviour behaviour, out Vector3Int targetCoord)
	{
		ActionData temp = ActionData.Create(behaviour.Owner);
		targetCoord = Util.NULL_V3I;

		Grid grid = GM.Inst.Grid;

		opposingActors.Clear();
		maxRange.Clear();
		Dictionary<Vector3Int, CoordTargetInfo> nodesInAttackRange = GetRange(behaviour.Owner.CalcState.coord);

		// Actors are gathered from nodes within jump range plus AoE radius, in Free range mode,
		// because a victim can stand a radius beyond the furthest landing cell; e.g. range 3 and
		// radius 1 search 4 out.
		if (TryGetStat(Stat.AbilityRange, out int jumpRange) && TryGetStat(Stat.AoERadius, out int attackRange))
			maxRange = grid.GetNodesInRange(behaviour.Owner.CalcState.coord, maxRange, jumpRange + attackRange, float.MaxValue, State.Calc, default(OccupySpace), V3IStep.VoluntaryMovement, RangeMode.Free);
		else
		{
			return false;
		}
        bool canKill = CommonAI.Inst.CanTakeKillShot(Owner.name);

		bool isOpposingActor(Actor actor)
		{
			// An opposing actor counts only if it would survive the hit (HP above Damage) or this
			// unit may take kill shots; e.g. HP 20 against Damage 25 is excluded unless canKill is
			// true.
			if (Util.IsFriend(actor.Team, behaviour.GameState.opposingTeam) && actor.TryGetAttribute(out AtHP hp) && TryGetStat(Stat.Damage, out int dmg) && ((hp.HP - dmg > 0) || canKill) )
				return true;
			return false;
		}

		List<Actor> aoeActors = new List<Actor>();
		int highestMultiCount = 0;
		if (grid.GetActorsInRange(maxRange, State.Calc, opposingActors, isOpposingActor))
		{
			// Visits each unordered pair once: i walks down from the end and o runs below i.
			for (int i = opposingActors.Count - 1; i >= 0; i--)
			{
				Actor actor1 = opposingActors[i];
				for (int o = 0; o < i; o++)
				{
					Vector3Int direction = opposingActors[o].CalcState.coord - actor1.CalcState.coord;
					// Pairs further apart than twice the AoE radius, by the Euclidean length of
					// the coord difference, are skipped; e.g. radius 1 admits pairs at most 2
					// apart.
					if (direction.magnitude <= attackRange * 2)
					{
						int aoe = attackRange * 2;
						Vector3Int posTarget = actor1.CalcState.coord;
                        // Walks from actor1 toward the other actor one Util.ToNormalDirection step
                        // at a time, for up to twice the radius, testing each cell as a landing
                        // coord that must be in GetRange and unblocked.
                        for (; aoe > 0; aoe--)
						{
                            posTarget += Util.ToNormalDirection(direction);
							if (nodesInAttackRange.ContainsKey(posTarget) && !grid.IsCoordBlocking(posTarget, OccupySpace.Ground, State.Calc, V3IStep.VoluntaryMovement, null, behaviour.Owner))
							{
								Dictionary < Vector3Int, CoordTargetInfo > aoeCoords = GetAreaOfEffect(behaviour.Owner.CalcState.coord, posTarget);
								// The walk for this pair stops at the first cell holding two or
								// more opposing actors that beats the best count so far; cells
								// that tie or fall short are passed over.
								if (grid.GetActorsInRange(aoeCoords, State.Calc, aoeActors, isOpposingActor) && aoeActors.Count >= 2 && aoeActors.Count > highestMultiCount)
								{
									targetCoord = posTarget;
									highestMultiCount = aoeActors.Count;
                                    break;
								}
							}

						}
					}
				}
			}
		}

		return targetCoord != Util.NULL_V3I;
	}
	/// <summary>
	/// Targets the player flag's coord directly when it lies in the landing range; returns false
	/// when there is no flag or it is out of range.
	/// </summary>
	public override bool CanCaptureFlag(AIBehaviour behaviour, out Vector3Int targetCoord)
	{
		targetCoord = Util.NULL_V3I;

		if (behaviour.GameState.playerFlag == null)
			return false;

		Dictionary<Vector3Int, CoordTargetInfo> nodesInRange = GetRange(behaviour.Owner.CalcState.coord);
		
		if (nodesInRange.ContainsKey(behaviour.GameState.playerFlag.CalcState.coord))
		{
			targetCoord = behaviour.GameState.playerFlag.CalcState.coord;
			return true;
		}

		return false;
	}

}
