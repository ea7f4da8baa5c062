/*
 * Models one unit of an action as a bundle of independent changes, each chosen by its own enum
 * field: HP, AP and EP changes, grid movement, pooled-actor spawning, actor flags, ability-list
 * edits, grid visuals and level flags. Each step also carries an animation instance. Static
 * factories build steps of each kind, defaulting the trigger to `ActionTrigger.Create()`, and
 * `CreateFromSerializedData` rebuilds a step from an `ActionStepLog`. `Apply` runs every kind that
 * is set, in a fixed order, against a `State`. Only `State.Active` marks the step applied, touches
 * UI and raises score or tutorial hooks, while other states only change the simulated state.
 * `PlayAnim` starts the animation at most once. `Update`, called each frame, either counts down a
 * timeout that force-applies a stuck step, or starts the queued `nextSteps` once this step is
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// One instance can set several step kinds at once, for example a movement path plus an HP change.
/// `Apply` handles each kind in its own block, so they combine rather than exclude each other.
/// </summary>
public class ActionStep
{
	#region SERIALIZED FIELDS & PROPERTIES - Do not add, remove or reorder lightly!!
	public ActorStep actorStep;
	public Actor actorValue;
	public IntStep intStep;
	public int intValue;
	public VisualStep visualStep;
	public Icon iconValue;
	public CommonGraphic colorValue;
	public UIGridIcons.LifeSpan iconLifespanValue;
	public IconEffect iconEffectValue;
	public float floatValue; // Alpha
	public V3IStep v3iStep;
	/// <summary>
	/// For movement, the list is a path whose first entry is the actor's current coord and whose
	/// last entry is the destination. Visual steps use it as the set of cells to draw on.
	/// </summary>
	public List<Vector3Int> v3iValue;
	public AbilityStep abilityStep;
	public Ability abilityValue;
	public PooledActorStep pooledActorStep;
	public PooledActorData pooledActorValue;
	public LevelStep levelStep;
	public StepAddResult nextStepResult;
	public DamageSource damageSource;
	/// <summary>
	/// Lets `PooledActorStep.AddToGrid` also spawn into a non-Active state. Without it, only Active
	/// application adds the actor.
	/// </summary>
	public bool spawnActorInCalcState;
	#endregion
	
	#region UNSERIALIZED FIELDS & PROPERTIES
	/// <summary>
	/// Set through `PreviousStep`, which logs an error when a value is already present but still
	/// overwrites it.
	/// </summary>
	private ActionStep previousStep;
	
	public ID ID { get; private set; }
	public ActionTrigger startTrigger;
	public bool IsApplied { get; private set; }
	/// <summary>
	/// An applied step counts as started even if its animation never ran, so `Update` and
	/// `UpdateTimeout` will not try to play it again.
	/// </summary>
	public bool HasAnimStarted => IsApplied || AnimInstance.animRoutine.IsRunning;
	/// <summary>
	/// Requires `PlayAnim` to have been entered. A step whose routine simply never started is
	/// therefore not treated as ended.
	/// </summary>
	public bool HasAnimEnded => startedPlayingAnim && !AnimInstance.animRoutine.IsRunning;
	public ActionData Action { get; private set; }
	/// <summary>
	/// Starts true so the first `Update` after application walks `nextSteps`. It stays true while
	/// any next step is still waiting on its trigger.
	/// </summary>
	private bool nextStepsDirty = true;

	public bool canBeModified = true;
	
	public ActionStep PreviousStep
	{
		get => previousStep;
		set
		{
			if (previousStep != null)
			{
				Debug.LogError("An Action Step is trying to Apply multiple times in the same Action");
			}
			previousStep = value; 
		}
	}
	#endregion
	
	public AAnim AAnimId { get; private set; }
	/// <summary>
	/// Requested from `AAnims.Inst` in the constructor, `SetAAnim` and `SkipAnimInstance`.
	/// `PlayAnim`, `Update` and the `HasAnim` properties read it directly.
	/// </summary>
	public ActionAnim AnimInstance { get; private set; }
	public AAnims.AArgs animArgs;
	/// <summary>
	/// Filled only when both an ability source and an actor are given. Otherwise it stays default
	/// and `PlayAnim` skips ability PFX and SFX.
	/// </summary>
	public AAnims.StepContextArgs stepContext;

	
	/// <summary>
	/// Appended to `ToString` output when not empty.
	/// </summary>
	public string debugStr = "";

	/// <summary>
	/// The animation instance is requested here, before any factory's object initializer sets the
	/// step-kind fields.
	/// </summary>
	public ActionStep(Actor actor, ActionTrigger trigger, AAnim animId, AAnims.AArgs animArgs = default, Ability source = null, TargetType actorType = TargetType.All)
	{
		actorValue = actor;
		AAnimId = animId;
		this.animArgs = animArgs;
		startTrigger = trigger;
		AnimInstance = AAnims.Inst.RequestAnim(animId);

		if (source != null && actor != null)
		{
			stepContext = new AAnims.StepContextArgs { abilitySource = source, stepActor = actor, stepActorType = actorType };
		}
	}

	/// <summary>
	/// Resets the current instance before switching the id and requesting a new instance for it.
	/// </summary>
	public void SetAAnim(AAnim newAAnim)
	{
		AnimInstance?.Reset();
		AAnimId = newAAnim;
		AnimInstance = AAnims.Inst.RequestAnim(newAAnim);
	}

	/// <summary>
	/// Only swaps to `AAnim.None` when the current routine is not running. A playing animation is
	/// left as is.
	/// </summary>
	public void SkipAnimInstance()
	{
		if (!AnimInstance.animRoutine.IsRunning)
		{
			AAnimId = AAnim.None;
			AnimInstance = AAnims.Inst.RequestAnim(AAnimId);
		}
	}

	/// <summary>
	/// Marks the step applied without running `Apply`, so no state changes happen. Later `Apply`
	/// and `PlayAnim` calls return early.
	/// </summary>
	public void ForceApply()
	{
		IsApplied = true;
	}
	
	#region STATIC CONSTRUCTORS
	/// <summary>
	/// The damage source is kept so that `Apply`'s `ModifyHP` branch can pass it to
	/// `OnActorDamaged`.
	/// </summary>
	public static ActionStep CreateInt(Actor actor, IntStep step, int value, ActionTrigger trigger = null, AAnim animId = AAnim.None, AAnims.AArgs animArgs = default, DamageSource damageSource = DamageSource.None, Ability source = null, TargetType actorType = TargetType.All)
	{
		return new ActionStep(actor, trigger ?? ActionTrigger.Create(), animId, animArgs, source, actorType) { intStep = step, intValue = value, damageSource = damageSource };
	}

	public static ActionStep CreateV3I(Actor actor, V3IStep step, List<Vector3Int> value, ActionTrigger trigger = null, AAnim animId = AAnim.None, AAnims.AArgs animArgs = default, Ability source = null, TargetType actorType = TargetType.All)
	{
		return new ActionStep(actor, trigger ?? ActionTrigger.Create(), animId, animArgs, source, actorType) { v3iStep = step, v3iValue = value };
	}
	
	public static ActionStep CreateActor(Actor actor, ActorStep step, ActionTrigger trigger = null, AAnim animId = AAnim.None, AAnims.AArgs animArgs = default, Ability source = null, TargetType actorType = TargetType.All)
	{
		return new ActionStep(actor, trigger ?? ActionTrigger.Create(), animId, animArgs, source, actorType) { actorStep = step, actorValue = actor };
	}

	public static ActionStep CreateAbility(Actor actor, AbilityStep step, Ability value, ActionTrigger trigger = null, AAnim animId = AAnim.None, AAnims.AArgs animArgs = default, Ability source = null, TargetType actorType = TargetType.All)
	{
		return new ActionStep(actor, trigger ?? ActionTrigger.Create(), animId, animArgs, source, actorType) { abilityStep = step, abilityValue = value };
	}
	
	public static ActionStep CreatePooledActor(Actor actor, PooledActorStep step, PooledActorData data, ActionTrigger trigger = null, AAnim animId = AAnim.None, AAnims.AArgs animArgs = default, bool animateIn = false, Ability source = null, TargetType actorType = TargetType.All)
	{
		return new ActionStep(actor, trigger ?? ActionTrigger.Create(), animId, animArgs, source, actorType) { pooledActorStep = step, pooledActorValue = data };
	}

	// This should only ever be used within Ability code via Ability.TryAddSpawnStep
	public static StepAddResult TryAddSpawnStep(SpawnInfo spawnInfo, Vector3Int coord, ActionData spawnAction, ActionStep previousStep, out ActionStep lastAddedStep,
		ActionTrigger trigger = null, float preSpawnDelayTime = 0f, float postSpawnDelayTime = 0f, bool forceClearCoord = false, bool actorsAnimateIn = true)
	{
		// Delegates the spawn to `GM.Inst.Grid`. When that adds a step and returns it, a spawn
		// animation step is chained after it.
		StepAddResult result = GM.Inst.Grid.TryAddSpawnStep(
			spawnInfo.actorType, spawnInfo.spawnTeam, coord, spawnAction, out lastAddedStep, trigger,
			previousStep, true, forceClearCoord, true, true, spawnInfo.spawnTag);

		if (result == StepAddResult.Added && lastAddedStep != null)
		{
			previousStep = lastAddedStep; // Use the Add Actor step as the previous, so that the Spawn Anim happens after the Actor is added to the Grid

			if (actorsAnimateIn)
			{
				// The animation coord comes from the added step's `pooledActorValue`, not the
				// `coord` argument. `lastAddedStep` then refers to the animation step, so callers
				// chain further steps after the animation.
				lastAddedStep = CreateSpawnAnimStep(spawnInfo.actorType, previousStep.pooledActorValue.coord, preSpawnDelayTime, postSpawnDelayTime, trigger);
				spawnAction.TryAddNextStep(previousStep, lastAddedStep);
			}
		}
		
		// The grid's result is returned unchanged, whether or not an animation step was added.
		return result;
	}
	
	/// <summary>
	/// Builds an animation-only step: no actor and `ActorStep.None`, so `Apply` changes nothing for
	/// an actor. The camera target and the pre-spawn delay are only written in grouped spawn mode;
	/// otherwise `floatArg0` keeps its default.
	/// </summary>
	public static ActionStep CreateSpawnAnimStep(PoolableActorType actorType, Vector3Int coord, float preSpawnDelay = 0f, float postSpawnDelay = 0f, ActionTrigger trigger = null, SpawnData spawnData = null)
	{
		ActionStep step = CreateActor(null, ActorStep.None, trigger ?? ActionTrigger.Create(), AAnim.Spawn);
		step.animArgs.vector3IntArg0 = coord;
		step.animArgs.actorTypeArg0 = actorType;
		step.animArgs.floatArg1 = postSpawnDelay;
		if (spawnData != null && spawnData.groupedSpawnMode)
		{
			step.animArgs.vector3Arg0 = spawnData.cameraTargetWS;
			step.animArgs.boolArg1 = true;
			step.animArgs.floatArg0 = preSpawnDelay;
		}
		// `pooledActorStep` stays `None`, so `Apply` never adds an actor to the grid from this
		// data.
		step.pooledActorValue = new PooledActorData { actorType = actorType, coord = coord };
		return step;
	}

	/// <summary>
	/// Stores the given list reference as `v3iValue`. The default lifespan here is
	/// `SelectionPhase`, unlike the single-coord overload.
	/// </summary>
	public static ActionStep CreateVisualStep(Actor actor, VisualStep step, List<Vector3Int> value, Icon icon = Icon.AccessibleArea, CommonGraphic color = CommonGraphic.Default, UIGridIcons.LifeSpan lifespan = UIGridIcons.LifeSpan.SelectionPhase, float alpha = 1f, ActionTrigger trigger = null, AAnim animId = AAnim.None, AAnims.AArgs animArgs = default, Ability source = null, TargetType actorType = TargetType.All, IconEffect iconEffect = IconEffect.None)
	{
		return new ActionStep(actor, trigger ?? ActionTrigger.Create(), animId, animArgs, source, actorType)
		{
			visualStep = step,
			v3iValue = value,
			iconValue = icon,
			colorValue = color,
			iconLifespanValue = lifespan,
			floatValue = alpha,
			iconEffectValue = iconEffect
		};
	}

	/// <summary>
	/// Unlike the list overload, this one also stores the source ability in `abilityValue`, where
	/// ability-based visual cases can read it.
	/// </summary>
	public static ActionStep CreateVisualStep(Actor actor, VisualStep step, Vector3Int coord, Icon icon = Icon.AccessibleArea, CommonGraphic color = CommonGraphic.Default, UIGridIcons.LifeSpan lifespan = UIGridIcons.LifeSpan.PreSelectionPhase, float alpha = 1f, ActionTrigger trigger = null, AAnim animId = AAnim.None, AAnims.AArgs animArgs = default, Ability source = null, TargetType actorType = TargetType.All, IconEffect iconEffect = IconEffect.None)
	{
		ActionStep actionStep = new ActionStep(actor, trigger ?? ActionTrigger.Create(), animId, animArgs, source, actorType);
		actionStep.visualStep = step;
		// The constructor never sets `v3iValue`, so this creates a new one-element list holding
		// `coord`.
		actionStep.v3iValue ??= new List<Vector3Int>();
		actionStep.v3iValue.Add(coord);
		actionStep.iconValue = icon;
		actionStep.colorValue = color;
		actionStep.iconLifespanValue = lifespan;
		actionStep.floatValue = alpha;
		actionStep.abilityValue = source;
		actionStep.iconEffectValue = iconEffect;
		return actionStep;
	}

	/// <param name="actor">The actor the tutorial step belongs to</param>
	/// <param name="tutorial">Which AutoTutorial to show</param>
	public static ActionStep CreateVisualShowAutoTutorialStep(Actor actor, AutoTutorials.Tutorial tutorial)
	{
		// The tutorial is stored as an int in `intValue`. `intStep` stays `None`, so only the
		// visual switch in `Apply` reads it.
		return new ActionStep(actor, ActionTrigger.Create(), AAnim.None) { visualStep = VisualStep.ShowAutoTutorial, intValue = (int)tutorial };
	}

	public static ActionStep CreateVisualHPModStep(ActionStep damageStep, ActionTrigger trigger = null)
	{
		// Draws at the damage step's first coord if it has one; otherwise at the actor's
		// `CalcState` coord, which requires `actorValue` to be set. `intValue` is copied so
		// `DrawModifyHP` shifts the displayed HP by the same amount.
		ActionStep step = CreateVisualStep(
			damageStep.actorValue, VisualStep.DrawModifyHP, damageStep.v3iValue?.Count > 0 ? damageStep.v3iValue[0] : damageStep.actorValue.CalcState.coord,
			Icon.AccessibleArea, CommonGraphic.Default, UIGridIcons.LifeSpan.PreSelectionPhase, 1, trigger);
		step.damageSource = damageStep.damageSource;
		step.intValue = damageStep.intValue;
		return step;
	}

	public static ActionStep CreateFromSerializedData(ActionStepLog asl, ActionData action)
	{
		// An actor id that cannot be resolved leaves the constructor's actor null. The trigger is
		// rebuilt from its logged type, actor and coord.
		var actionStep = new ActionStep(InputLogger.Inst.TryGetActorFromID(asl.actorIDValue, out Actor knownActor) ? knownActor : null, ActionTrigger.Create(asl.startTrigger.triggerType, asl.startTrigger.actor, asl.startTrigger.coord), asl.aanimId);
		actionStep.actorStep = asl.actorStep;
		// `ulong.MaxValue` marks "no actor", so only a real id that fails to resolve is logged.
		if (asl.actorIDValue != ulong.MaxValue && (!InputLogger.Inst.TryGetActorFromID(asl.actorIDValue, out actionStep.actorValue)))
		{
			Debug.LogError($"Failed to find actor with ID {asl.actorIDValue} for Action [{asl.stringData}]");
		}

		actionStep.intStep = asl.intStep;
		actionStep.intValue = asl.intValue;
		actionStep.v3iStep = asl.v3iStep;
		// Always a fresh list, even for an empty log. Each logged value is converted with
		// `ToVector3Int`, which requires `asl.v3iValue` to be non-null.
		actionStep.v3iValue = new List<Vector3Int>();
		foreach (var serializedV3I in asl.v3iValue)
		{
			actionStep.v3iValue.Add(serializedV3I.ToVector3Int());
		}
		actionStep.abilityStep = asl.abilityStep;
		// `ulong.MaxValue` likewise marks "no ability". A missing id leaves `abilityValue` null
		// and logs.
		if (asl.abilityIDValue != ulong.MaxValue)
		{
			if (InputLogger.Inst._AbilityIdDict.TryGetValue(asl.abilityIDValue, out var read))
			{
				actionStep.abilityValue = read;
			}
			else
			{
				Debug.LogError($"Failed to generate Ability Action {asl.stringData} when Auto Playing (could not find Ability with ID {asl.abilityIDValue})");
			}
		}
		actionStep.pooledActorStep = asl.pooledActorStep;
		actionStep.pooledActorValue = asl.pooledActorValue;
		actionStep.nextStepResult = asl.nextStepResult;
		actionStep.canBeModified = asl.canBeModified;
		actionStep.damageSource = asl.damageSource;
		actionStep.debugStr = asl.debugStr;
		actionStep.SetAction(action);
		actionStep.AAnimId = asl.aanimId;
		// Restored so that `PlayAnim` returns the same kind of wait as in the logged run.
		actionStep.pausesPreviousStep = asl.pausesPreviousStep;
		return actionStep;
	}

	public static ActionStep CreateLevelStep(Actor actor, LevelStep levelStep, ActionTrigger trigger = null, AAnim animID = AAnim.None, AAnims.AArgs animArgs = default, Ability source = null, TargetType actorType = TargetType.All)
	{
		return new ActionStep(actor, trigger ?? ActionTrigger.Create(), animID, animArgs, source, actorType) { levelStep = levelStep };
	}

	#endregion
	
	#region APPLY METHODS
	public void InitID()
	{
		ID = ID.Initialize();
	}

	/// <summary>
	/// Steps started by `Update` after this step is applied, subject to their triggers, or started
	/// unconditionally by `UpdateTimeout`.
	/// </summary>
	public List<ActionStep> nextSteps = new List<ActionStep>();

	public void SetAction(ActionData action)
	{
		Action = action;
	}

	/// <summary>
	/// The kinds are applied in this order: int, movement, pooled actor, actor flags, ability,
	/// visual and level. `GM.Inst.OnActionStepApplied` runs last.
	/// </summary>
	public void Apply(State state = State.Active)
	{
		// Once Active application has set `IsApplied`, every later call is a no-op. Non-Active
		// calls never set it, so they can run repeatedly.
		if (IsApplied) return;
		
		if (state == State.Active)
		{
			IsApplied = true;
			DM.Inst.DisplayAction(Action);
		}

		switch (intStep)
		{
			case IntStep.ModifyHP:
				// `HpAboveZero` is read before `Modify`, so a kill means crossing from above zero
				// to zero or less. For example, HP 3 with `intValue` -5 counts as a kill if HP
				// ends at or below zero; HP 0 with -2 does not, so an already-downed actor is not
				// counted twice.
				if (actorValue != null && actorValue.TryGetAttribute<AtHP>(out var hpAtt, state))
				{
					bool HpAboveZero = hpAtt.HP > 0;
					hpAtt.Modify(intValue);
					
					bool DamageKill = false;
					if (state == State.Active)
					{
						GM.Inst.SM.OnUnitHPModified(actorValue.Team, intValue);
					}

					// Only negative values count as damage. Heals skip the damage and kill hooks.
					if (intValue < 0 && state == State.Active)
					{
						DamageKill = HpAboveZero && hpAtt.HP <= 0;
						GM.Inst.CurrentStep.OnActorDamaged(actorValue, DamageKill, damageSource);

						// The kill hook fires only for actors whose team matches the team checked
						// here. It receives whether the actor is on the player team and whether it
						// is a commander.
						if (DamageKill && actorValue.Team.Is(Team.Transformers))
						{
							GM.Inst.SM.OnUnitKilled(actorValue.Team.Is(Team.Player), actorValue.actorClass == ActorClass.Commander);
						}
					}
					
					// We only need to update HP in Active Mode
					if (state == State.Active && !visualStep.Equals(VisualStep.IgnoreVisualStep))
					{
						// Displays `DisplayedHP + intValue` instead of the attribute value, so the
						// overhead moves by the same delta as the change.
						if (actorValue.TryGetOverheadUI(out UIOverheadPanel overhead))
						{
							overhead.UpdateUI(true, overhead.DisplayedHP + intValue, Util.NULL_V3I);
							
							// In the case of damage killing the actor, play the Deactivate Overhead Text and clean up the Overhead UI
							if (DamageKill && overhead is UIActorOverheadPanel actorOverhead)
							{
								actorOverhead.TextStack.ShowOverheadText(CommonUI.Inst.deactivated);
							}
						}
					}
				}
				break;

			case IntStep.ModifyAP:
				// After changing AP, a positive `intValue` also resets the move AP used. Zero or
				// negative changes stop there.
				if (actorValue != null && actorValue.TryGetAttribute<AtAP>(out var apAtt, state))
				{
					apAtt.ModifyAp(intValue);
					if (intValue <= 0) break;
					
					if (actorValue.TryGetAttribute<AtMoveRange>(out var moveAttr, state))
					{
						moveAttr.ResetMoveAPUsed();
					}
				}
				break;

			case IntStep.ModifyEP:
				// EP belongs to the team data looked up from the actor's `AtTeam`. The state is
				// passed through, so Calc changes stay separate.
				if (actorValue != null && actorValue.TryGetAttribute<AtTeam>(out AtTeam teamAtt, state) && GM.Inst.TryGetTeamData(teamAtt.team, out var teamData))
				{
					teamData.ModifyEp(intValue, state);
				}
				break;

			case IntStep.ModifyEPOffset:
				if (actorValue != null && actorValue.TryGetAttribute<AtTeam>(out AtTeam teamData2, state) && GM.Inst.TryGetTeamData(teamData2.team, out var epSource2))
				{
					epSource2.ModifyEpOffset(intValue, state);
				}
				break;

			case IntStep.None:
				break;

			default:
				Debug.LogError($"Trying to use unspecified step {intStep}");
				break;
		}

		// Any non-`None` value without the `Movement` bit is logged as unspecified.
		if (v3iStep != V3IStep.None)
		{
			if ((v3iStep & V3IStep.Movement) != 0)
			{
				if ((actorValue != null) && (v3iValue != null) && (v3iValue.Count != 0))
				{
					// The node is set in every state to the path's last entry. The transform and
					// hooks below run only outside `State.Calc`.
					actorValue.SetNode(state, v3iValue[v3iValue.Count-1]);

					if (state != State.Calc)
					{
						actorValue.transform.position = v3iValue[v3iValue.Count - 1];

						if (v3iStep.HasFlag(V3IStep.InvoluntaryMovement))
						{
							// The shove hook needs the caster from `Action`, so `SetAction` must
							// have been called on moved steps.
							if(Action.TryGetCaster(out var actor))
							{
								GM.Inst.CurrentStep.OnActorShoved(actor, actorValue);
							}
						}

						if (v3iStep.HasFlag(V3IStep.VoluntaryMovement)
							&& actorValue.TryGetAttribute<AtMoveRange>(out var moveAtt, State.Active))         // Movement step can be Involuntary Movement or Both as well (Phalanx abilities etc.), which don't use the Move AP
						{
							// For example, a path `[start, a, b]` gives `lastIndex` 2, the number
							// of tiles moved, and its AP cost is spent.
							var lastIndex = v3iValue.Count - 1; // -1 because the first coord in the v3iValue is the actor's current coord
							var apToLastIndex = moveAtt.GetApCostOfRange(lastIndex);
							moveAtt.SpendMoveAP(apToLastIndex);
						}
						
						GM.Inst.CurrentStep.OnActorMoved(actorValue);
					}
				}
			}
			else
			{
				Debug.LogError($"Trying to use unspecified step {v3iStep}");
			}
		}
		
		switch (pooledActorStep)
		{
			case PooledActorStep.None: 
				break;

			case PooledActorStep.AddToGrid:
				// Adds the pooled actor in Active state, or in any state when
				// `spawnActorInCalcState` is set.
				if (spawnActorInCalcState || state == State.Active)
				{
					GM.Inst.Grid.TryAddPooledActorToGrid(pooledActorValue, state, out _, pooledActorValue.team);
					GM.Inst.SM.UpdateWarningLayer();
				}
				break;
			
			case PooledActorStep.MAX: 
				break;
		}
		
		if (actorValue != null)
		{
			// These actor flags and grid changes only run in Active state. The interrupt toggles
			// below apply to whichever state is given.
			if (state == State.Active)
			{
				switch (actorStep)
				{
					case ActorStep.SetAsCurrentActor:
						// Should only be calling this method in "Active" turn anyway
						if (!GM.Inst.TryGetCurrentActor(out Actor currentActor) || currentActor != actorValue || animArgs.boolArg0)
						{
							GM.Inst.SetCurrentActorImmediate(actorValue);
						}
						break;
					
					// Both cases clear `CanAttack`. Only `SpendAttack` also records that the actor
					// attacked this turn.
					case ActorStep.SpendAttack:
					case ActorStep.RemoveAttack:
						if(actorStep == ActorStep.SpendAttack && state == State.Active)
						{
							actorValue.OnAttackedThisTurn();
						}
						actorValue.CanAttack = false;
						break;
					
					case ActorStep.SpendUltimate:
					case ActorStep.RemoveUltimate:
						actorValue.CanUltimate = false;
						break;
					
					case ActorStep.BlockMovement:
						actorValue.CanMove = false;
						break;
					
					case ActorStep.GrantAttack:
						actorValue.CanAttack = true;
						break;
					
					case ActorStep.GrantUltimate:
						actorValue.CanUltimate = true;
						break;
					
					case ActorStep.UnblockMovement:
						actorValue.CanMove = true;
						break;
					
					case ActorStep.RemoveFromGrid:
						GM.Inst.RemoveActor(state, actorValue);
						break;
					
					case ActorStep.RefreshAbilitiesList:
					// `ClearDebuffs` reuses the refresh, passing true as its second argument.
					case ActorStep.ClearDebuffs:
						if (GM.Inst.TryGetActorAbilityData(actorValue, state, out var abilityData))
						{
							abilityData.RefreshAbilityData(state, actorStep == ActorStep.ClearDebuffs);
						}
						break;
				}
			}

			switch (actorStep)
			{
				case ActorStep.EnableInterrupt:
					// Written on the state copy returned for the given state.
					actorValue.GetState(state).canBeInterrupted = true;
					break;

				case ActorStep.DisableInterrupt:
					actorValue.GetState(state).canBeInterrupted = false;
					break;
			}
		}

		if (abilityValue != null && actorValue != null)
		{
			if (GM.Inst.TryGetActorAbilityData(actorValue, state, out var aData) ||
				actorValue.TryAddActorAbilityDataToGM(state, out aData)) // If we don't already have ActorAbilityDatas for this concrete actor AND we failed to add one, stop here
			{
				switch (abilityStep)
				{
					case AbilityStep.None: break;
			
					case AbilityStep.AddAnInstanceToActor:
						aData.TryAddAbility(state, abilityValue);
						break;

					// Instance removal and enable/disable go by `AbilityIdentifier`. The
					// global-list calls pass the ability object itself.
					case AbilityStep.RemoveAnInstanceFromActor:
						aData.TryRemoveAbility(state, abilityValue.AbilityIdentifier);
						break;
			
					case AbilityStep.AddToGlobalList:
						aData.TryAddAbilityToGlobalList(state, abilityValue);
						break;
			
					case AbilityStep.RemoveFromGlobal:
						aData.TryRemoveAbilityFromGlobalList(state, abilityValue);
						break;
					
					case AbilityStep.EnableAbility:
						aData.ChangeAbilityEnabledState(state, abilityValue.AbilityIdentifier, true);
						break;

					case AbilityStep.DisableAbility:
						aData.ChangeAbilityEnabledState(state, abilityValue.AbilityIdentifier, false);
						break;
			
					default:
						Debug.LogError($"Trying to use unspecified step {abilityStep}");
						break;
				}
			}
		}

		// Visual and level steps only affect Active state.
		if (state == State.Active)
		{
			switch (visualStep)
			{
			
				case VisualStep.DrawActiveIcon:
					if (v3iValue?.Count > 0)
					{
						foreach (Vector3Int v3 in v3iValue)
						{
							UIM.Inst.UIGridIcons.DrawIcon(v3, iconValue, 0, false, null, colorValue, floatValue, 0.15f, iconLifespanValue, iconEffect: iconEffectValue);
						}
					}
					break;

				case VisualStep.ClearActiveIcon:
					if (v3iValue?.Count > 0)
					{
						UIM.Inst.UIGridIcons.ClearIconsInRange(v3iValue, iconLifespanValue, iconValue);
					}
					break;

				case VisualStep.StopAbilityPFX:
					if (abilityValue != null)
					{
						abilityValue.StopPFX();
					}
					break;

				// Pairs with `CreateVisualHPModStep`: the overhead shows `DisplayedHP + intValue`.
				case VisualStep.DrawModifyHP:
					if (state == State.Active && actorValue != null)
					{
						if (actorValue.TryGetOverheadUI(out UIOverheadPanel overhead))
						{
							if (actorValue.TryGetAttribute(out AtHP hp))
							{
								overhead.UpdateUI(true, overhead.DisplayedHP + intValue, Util.NULL_V3I);
							}
						}
					}
					break;

				case VisualStep.CapturePointChangeTeam:
					if (state == State.Active && abilityValue != null && ((AbCapturePoint)abilityValue).GetType() == typeof(AbCapturePoint))
					{
						((AbCapturePoint)abilityValue).RefreshCaptureIcon(true, true);
					}
					break;

				case VisualStep.ShowAutoTutorial:
					// The int is range-checked before being cast back to the tutorial enum.
					// Out-of-range values are logged and nothing is shown.
					if (intValue >= 0 && intValue < 37)
					{
						GM.Inst.AutoTutorial.TryShowTutorial((AutoTutorials.Tutorial)intValue);
					}
					else
					{
						Debug.LogError($"Tried to display invalid Autotutorial {intValue} as a Visual Step");
					}
					break;
				case VisualStep.DrawActiveAoE:
					if (v3iValue?.Count > 0)
					{
						UIDrawPerimeter.DrawPerimeter(v3iValue, colorValue, floatValue, -9, false, iconEffect: iconEffectValue, lifespan: iconLifespanValue);
					}
					break;
			}

			switch (levelStep)
			{
				case LevelStep.None:
					break;
				// Sets the flag only when current fail conditions can be fetched.
				case LevelStep.DecepticonDetonated:
					if (LM.Inst.TryGetCurrentFailConditions(out MissionFailConditions mission))
					{
						mission.HasDetonated = true;
					}
					break;
			}
		}
		
		if(state == State.Active && actorValue != null)
		{
			// Refreshes the actor's overhead UI after all of the changes above.
			UIM.Inst.UpdateOverheadActorUI(Util.NULL_V3I, actorValue);
		}

		// A bark key of -1 means no bark.
		if (state == State.Active && onApplyBarkKey > -1)
		{
			CommonVO.Inst.TryPlayBark(onApplyBarkKey, actorValue);
		}
		
		// Runs in every state, but not when the early return above fires.
		GM.Inst.OnActionStepApplied(this);
	}

	/// <summary>
	/// Returns the value only for a matching kind. For example, a `ModifyHP` -4 step gives -4 for
	/// `ModifyHP` and 0 for `ModifyAP`.
	/// </summary>
	public int GetMod(IntStep step)
	{
		return intStep == step ? intValue : 0;
	}

	/// <summary>
	/// `None` matches any kind. Otherwise any shared flag bit counts, so
	/// `GetV3ICount(V3IStep.Movement)` on a three-coord movement step returns 3.
	/// </summary>
	public int GetV3ICount(V3IStep step = V3IStep.None)
	{
		if ((step == V3IStep.None || (v3iStep & step) != 0) && v3iValue != null)
		{
			return v3iValue.Count;
		}
		return 0;
	}

	/// <summary>
	/// Returns `Util.NULL_V3I` when there are no coords.
	/// </summary>
	public Vector3Int GetLastV3I()
	{
		return v3iValue != null && v3iValue.Count > 0 ? v3iValue[v3iValue.Count - 1] : Util.NULL_V3I;
	}
	#endregion
	
	#region PLAY ANIM & TIMEOUT METHODS

	/// <summary>
	/// Bark keys of -1 disable the matching bark.
	/// </summary>
	public int onApplyBarkKey = -1;
	public int onAnimStartBarkKey = -1;
	public int onAttackFrameBarkKey = -1; // Optional
	/// <summary>
	/// Makes `PlayAnim` return the animation's wait, so a caller awaiting it is held until the
	/// animation ends.
	/// </summary>
	public bool pausesPreviousStep = false;
	private bool startedPlayingAnim = false;
	
	/// <summary>
	/// Plays at most once: an applied step, or one already started, gets `Routine.WaitNone`.
	/// Otherwise barks and ability effects are fired before the animation starts.
	/// </summary>
	public UnityEngine.WaitWhile PlayAnim(bool forceWait = false)
	{
		if (IsApplied)
		{
			Util.ConditionalDebugLog($"Not playing {ToString()} as this Step is already applied");
			return Routine.WaitNone;
		}

		if (startedPlayingAnim)
		{
			Util.ConditionalDebugLog($"Not playing {ToString()} as this Step has already started playing");
			return Routine.WaitNone;
		}

		startedPlayingAnim = true;

		if (onAnimStartBarkKey > -1)
		{
			CommonVO.Inst.TryPlayBark(onAnimStartBarkKey, actorValue);
		}

		if (onAttackFrameBarkKey > -1)
		{
			// An attack-frame bark requires `actorValue` to be set.
			actorValue.Avatar.PlayBarkOnCurrentController(BarkType.Attack, onAttackFrameBarkKey, AnimationEventType.AttackFrame);
		}
		
		if (stepContext.IsValid)
		{
			foreach (Ability.PFXData pfxData in stepContext.abilitySource.AbilityPFX)
			{
				if (pfxData.triggerType == VFXType.AutoFrameEvent && pfxData.targetActor.Is(stepContext.stepActorType))
				{
					stepContext.stepActor.Avatar.PlayPFXOnCurrentController(pfxData);
				}
			}

			foreach (Ability.SoundEffect sfxData in stepContext.abilitySource.AbilitySFX)
			{
				if (sfxData.useAutoFrameSystem)
				{
					FMODSoundAsset asset = sfxData.sound;
					if (asset.IsValid && sfxData.targetActor.Is(stepContext.stepActorType))
					{
						// Sounds bound to an animation event play on every step. Sounds with no
						// event play once per action, tracked in the shared static
						// `sfxPlayedThisAction` set.
						if (sfxData.eventType != AnimationEventType.None ||
							!ActionData.sfxPlayedThisAction.Contains(sfxData))
						{
							ActionData.sfxPlayedThisAction.Add(sfxData);
							stepContext.stepActor.Avatar.PlaySFXOnCurrentController(sfxData);
						}
					}
				}
			}
		}
		
		// The animation starts here whether or not its wait is returned.
		var waitWhile = AnimInstance.PlayAnim(this);

		// Unless forced or marked as pausing, the caller proceeds immediately while the animation
		// keeps running.
		if (!forceWait && !pausesPreviousStep)
		{ 
			return Routine.WaitNone;
		}
		return waitWhile;
	}
	
	/// <summary>
	/// Resets the animation and marks next steps for re-checking. `IsApplied` and
	/// `startedPlayingAnim` are left unchanged.
	/// </summary>
	public void CleanUp()
	{
		nextStepsDirty = true;
		AnimInstance?.Reset();
	}
	
	public void Update()
	{
		// If not applied, but anim has started, check timeout
		// NOTE: This timeout is only relevant if we want to force a step to return us to GameState.Active mode, if the step fails
		//       If the step blocks other steps in animation, then withouth a timeout GameFlow can get stuck down the line
		//       This can sometimes mean users have AutoPlay off, but end up in an AutoPlay sequence anyway...
		if (startedPlayingAnim && !IsApplied)
		{
			UpdateTimeout();
		}
		else if (IsApplied && nextStepsDirty)
		{
			nextStepsDirty = false;
			foreach (var step in nextSteps)
			{
				// A next step plays at once unless its trigger is `AnimComplete`. In that case it
				// waits until this step's animation has ended.
				bool shouldPlay = step.startTrigger.triggerType != ActionTrigger.TriggerType.AnimComplete ||
				                  (step.startTrigger.triggerType == ActionTrigger.TriggerType.AnimComplete && HasAnimEnded);
				if (shouldPlay && !step.HasAnimStarted)
				{
					step.PlayAnim();
				}
				else if (!shouldPlay && !step.HasAnimStarted) // If this step doesn't meet this turn's requirements to play, make sure we check again in a later frame
				{
					nextStepsDirty = true;
				}
			}
		}
	}

	/// <summary>
	/// Counts `AnimInstance.timeout` down by frame time. When it reaches zero, the routine is
	/// stopped, the camera is returned to game mode, the step is applied in Active state and every
	/// unstarted next step is played regardless of its trigger.
	/// </summary>
	public void UpdateTimeout()
	{
		if (AnimInstance.timeout <= 0)
		{
			Debug.LogError($"{AAnimId} failed to finish playing during {ToString()}, skipping...");
			AnimInstance.animRoutine.Stop();
			CamM.Inst.SetCamMode(CamM.CamMode.Game);
			if (!IsApplied)
			{
				Apply(); // Failsafe application
			}
			foreach (var step in nextSteps)
			{
				if (!step.HasAnimStarted)
				{
					step.PlayAnim();
				}
			}
		}
		else
		{
			AnimInstance.timeout -= Time.deltaTime;
		}
	}
	#endregion

	#region DEBUG
	
	/// <summary>
	/// Builds a one-line summary such as "Name SetAsCurrentActor | ModifyHP -3 | APPLIED". Parts
	/// whose kind is 0 or `MAX` are skipped.
	/// </summary>
	public override string ToString()
	{
		string str = "";
		if (actorValue == null)
		{
			str += "[NO ACTOR]";
		}
		else
		{
			// A negative localisation key falls back to the object's name.
			str += actorValue.displayName.LocalisationKey < 0 ? actorValue.name : actorValue.displayName.ToString();
		}

		str += (actorStep != 0 && actorStep != ActorStep.MAX) ? $" {actorStep}" : "";
		if ((intStep != 0) && (intStep != IntStep.MAX))
		{
			str += $" | {intStep} {intValue}";
		}

		if ((v3iStep) != V3IStep.None)
		{
			if (v3iValue == null || v3iValue.Count == 0)
			{
				str += $" | {v3iStep} [NO VALUE]";
			}
			else
			{
				// Movement shows only the first and last coords of the path.
				str +=  $" | {v3iStep} {v3iValue[0]} -> {v3iValue[v3iValue.Count-1]}";
			}
		}

		if ((abilityStep != 0) && (abilityStep != AbilityStep.MAX) && (abilityValue != null))
		{
			str += $" | {abilityStep} {abilityValue.FullDisplayName}";
		}

		if ((pooledActorStep != 0) && (pooledActorStep != PooledActorStep.MAX))
		{
			str += $" | {pooledActorStep} {pooledActorValue.actorType}";
		}

		if (visualStep != 0 && visualStep != VisualStep.MAX)
		{
			str += $" | {visualStep}";
		}
		
		if (!string.IsNullOrEmpty(debugStr))
		{
			str += $" | {debugStr}";
		}

		if (IsApplied)
		{
			str += $" | APPLIED";
		}

		return str;
	}
	#endregion
}
