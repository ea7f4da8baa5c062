/*
 * Records achievements and statistics for the primary user through CS.Platform.Progression, and
 * checks each finished action's steps for in-game achievement conditions. An unlock either happens
 * at once or is put in a set and applied later by UnlockQueuedAchievements. An immediate unlock
 * that changes platform state sets a flag, and LateUpdate then saves the game file once, so
 * several unlocks in one frame share one save. OnLMAwake publishes the static instance, and
 * OnActionEnd and PreGameLoop read game state through the GM, LM, CommonActor and
 * CommonProgressionData singletons.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CS;
using UnityEngine;

public class AM : MonoBehaviour
{
	public void OnLMAwake()
	{
		// Each call replaces the instance that other code reaches through AM.Inst.
		AM.Inst = this;

		this.queuedUnlocks.Clear();
	}

	public void QueueAchievementUnlock(string code)
	{
		// A code already in the queue is not added again, so each queued code is unlocked at most
		// once per flush.
		if (!this.queuedUnlocks.Contains(code))
		{
			this.queuedUnlocks.Add(code);
		}
	}

	/// <summary>
	/// Each code goes through ImmediateAchievementUnlock, so a code already unlocked on the
	/// platform only logs a duplicate message. The set is cleared after the loop because it cannot
	/// be changed while it is being enumerated.
	/// </summary>
	public void UnlockQueuedAchievements()
	{
		foreach (string queuedCode in this.queuedUnlocks)
		{
			this.ImmediateAchievementUnlock(queuedCode);
		}

		this.queuedUnlocks.Clear();
	}

	private void LateUpdate()
	{
		// Saving here, not in ImmediateAchievementUnlock, turns any number of unlocks in one frame
		// into a single save of the Game file.
		if (this.requireSave)
		{
			SLM.Inst.Save(SLM.SaveFiles.Game);
			this.requireSave = false;
		}
	}

	public void ImmediateAchievementUnlock(string code)
	{
		// The platform is checked first so that only a real change marks the game for saving. A
		// repeated unlock is logged and has no other effect.
		if (!CS.Platform.Progression.IsAchievementUnlocked(CS.Platform.Users.PrimaryUser, code))
		{
			CS.Platform.Progression.SetAchievement(CS.Platform.Users.PrimaryUser, code, true);
			this.requireSave = true;
		}
		else
		{
			Util.ConditionalDebugLog("DUPLICATE ACH UNLOCK ATTEMPT: " + code, null);
		}
	}

	public void DEBUG_LockUnlockAllAchievements(bool lockAch)
	{
		// Each public static field of AchievementInformation is treated as an achievement code,
		// and its raw constant value is read as a string.
		FieldInfo[] fields = typeof(AchievementInformation).GetFields(BindingFlags.Static|BindingFlags.Public);
		for (int i = 0; i < fields.Length; i++)
		{
			string code = fields[i].GetRawConstantValue() as string;

			if (lockAch)
			{
				this.DEBUG_LockAchievement(code);
			}
			else
			{
				this.ImmediateAchievementUnlock(code);
			}
		}

		// The save runs at once instead of waiting for LateUpdate, and it also writes settings.
		SLM.Inst.Save(SLM.SaveFiles.GameAndSettings);
	}

	public void PreGameLoop()
	{
		// CHECK FOR "BLACK HOLE" Equipped

		TeamData teamData;
		// The check runs only while ArceeBlackHole is still locked and team data for Player_1
		// exists.
		if (!this.IsAchievementUnlocked("ArceeBlackHole") && GM.Inst.TryGetTeamData(Team.Player_1, out teamData))
		{
			foreach (Actor actor in teamData.Actors)
			{
				BaseActorType actorType;
				ActorAbilityData actorAbilityData;

				if (CommonActor.Inst.TryGetBaseType(actor.PoolableActorType, out actorType) &&
					actorType == BaseActorType.Arcee &&
					GM.Inst.TryGetActorAbilityData(actor, State.Active, out actorAbilityData) &&
					Util.HasAbilityInList(actorAbilityData.allAbilities[State.Active], typeof(AbPullAttack)))
				{
					this.IncreaseStatistic("BlackHoleEquipped", 1);
					// The first Arcee-based actor with AbPullAttack in its active abilities adds 1
					// to BlackHoleEquipped. The break limits each call to one increment, however
					// many actors qualify.
					break;
				}
			}
		}
	}

	public void OnActionEnd(ActionData action)
	{
		// The mission index gates the mission-specific checks below: 0 to 3 for hot dog stands, 4
		// for the Arcee and Wheeljack heal pair, and 7 for Megatron damage. A value of -1 or less
		// fails all of them.
		int missionIndex = CommonProgressionData.Inst.GetMissionIndex(LM.Inst.Mission);
		Actor caster;
		bool hasCaster = action.TryGetCaster(out caster);

		// Achievements that apply to actions

		bool doEnemyIntoEnemy = hasCaster && Util.Is(caster.Team, Team.PlayerControlled) && !this.IsAchievementUnlocked("EnemyIntoEnemy");
		// This uses the local clock, so it holds only when the machine's date is a Thursday.
		bool doThrowbackThursday = hasCaster && Util.Is(caster.Team, Team.PlayerControlled) && DateTime.Now.DayOfWeek == DayOfWeek.Thursday &&!this.IsAchievementUnlocked("ThrowbackThursday") && action.abilitySource != null && action.abilitySource is AbThrowBack;
		bool doUltimates50 = !this.IsAchievementUnlocked("Ultimates50");
		bool doHotDogStands = missionIndex > -1 &&  missionIndex < 4 && !this.IsAchievementUnlocked("HotDogStands");
		bool doHealWheelArcee = missionIndex == 4 && (!this.IsAchievementUnlocked("ArceeHealWheeljack") || !this.IsAchievementUnlocked("WheeljackHealArcee"));
		bool doDamageMeds = missionIndex == 7 && !this.IsAchievementUnlocked("MegatronDamageM8");
		bool doShoveIntoStorm = LM.Inst.Mission.StormPattern != EnergonStormPattern.None && !this.IsAchievementUnlocked("ShovedIntoStorm");
		bool doExplodeAutoDeceptUnit = !this.IsAchievementUnlocked("ExplodeAutobotAndDecepticon");
		bool doHeal1HPAlly = !this.IsAchievementUnlocked("Heal1HPAlly");

		// Once every check is already unlocked or ruled out, the step loop is skipped entirely.
		if (!doEnemyIntoEnemy && !doThrowbackThursday && !doUltimates50 && !doHotDogStands && !doHealWheelArcee && !doDamageMeds && !doShoveIntoStorm && !doExplodeAutoDeceptUnit && !doHeal1HPAlly)
		{
			return;
		}

		// ----------------------------------------------------------------------------------------------------------------------

		Actor staleExplosionActor = null;
		// These flags carry explosion results across steps, and they are evaluated after the loop
		// ends.
		bool takenExplosionDamageFromPlayer = false;
		bool takenExplosionDamageFromCPU = false;
		// Check for Achievements

		for (int si = 0; si < action.steps.Count; si++)
		{
			ActionStep step = action.steps[si];

			// acheivement
			// check if a Decepticon actor is sent on an impact-based leap (Shove or Throw)
			// store the Actor's team
			AtTeam actorTeamAtt;
			// The leap step must not be the last step, because the inner loop looks for the impact
			// damage in later steps.
			if (doEnemyIntoEnemy &&
				(step.v3iStep == V3IStep.ShoveWithImpact || step.v3iStep == V3IStep.ThrowWithImpact || step.AAnimId == AAnim.Impact) &&
				step.actorValue.TryGetAttribute(out actorTeamAtt) &&
				actorTeamAtt.displayTeam == DisplayTeam.Decepticon &&
				si < action.steps.Count - 1)
			{
				// then see the who this leads to...
				for (int _si = si + 1; _si < action.steps.Count; _si++)
				{
					ActionStep _step = action.steps[_si];

					// Look for any "HP Modification", which is an Impact-damage cause by that leap
					// check the "Impact Victim" actor's team
					// if the victim is another Decepticon, we have got ourselves an Achievement!
					// the victim must not be the leaping actor itself
					AtTeam hitActorTeamAtt;
					// The damage must be linked to this exact leap through PreviousStep, and the
					// victim must not be the actor that leapt.
					if (_step != null && _step.PreviousStep == step && _step.damageSource == DamageSource.Impact && _step.intStep == IntStep.ModifyHP && _step.intValue < 0 && _step.actorValue.TryGetAttribute(out hitActorTeamAtt) && hitActorTeamAtt.displayTeam == DisplayTeam.Decepticon && _step.actorValue != step.actorValue)
					{
						this.ImmediateAchievementUnlock("EnemyIntoEnemy");
						break; // no need to look for any more impact damages from *this* leap
					}
				}
			}

			// when action.Caster is an Autobot(actorTeamAtt.Team == PlayerControlled)
			// and the Ability Source is AbThrowBack
			// and damageSource = Attack or Impact
			// and the actorValue is not an autobot
			// and the actorValue is dead
			// unlock "Throwback Thursdays"
			AtHP actorHpAtt;
            // The victim's HP is read after the damage step, so HP of 0 or less means this hit or
            // impact left a Computer-team actor dead.
            if (doThrowbackThursday && step.intStep == IntStep.ModifyHP && (step.damageSource == DamageSource.Attack || step.damageSource == DamageSource.Impact) && Util.Is(step.actorValue.Team, Team.Computer) && step.actorValue.TryGetAttribute(out actorHpAtt) && actorHpAtt.HP <= 0)
            {
                this.ImmediateAchievementUnlock("ThrowbackThursday");
            }

			// ultimates
			if (doUltimates50 &&
				step.actorStep == ActorStep.SpendUltimate &&
				Util.Is(step.actorValue.Team, Team.PlayerControlled) &&
				action.abilitySource != null &&
				action.abilitySource.IsUltimate())
			{
				// The statistic grows once per SpendUltimate step, so an action with two such
				// steps counts twice.
				this.IncreaseStatistic("Ultimates", 1);
			}

			// acheivement
			// hot dog stands requires tracking the stats - so we store a mask of the missions
			AtHP hotDogStandHpAtt;
			if (doHotDogStands &&
				step.intStep == IntStep.ModifyHP &&
				step.actorValue.PoolableActorType == PoolableActorType.CoverSmall_HotDogStand && 
				step.actorValue.TryGetAttribute(out hotDogStandHpAtt) && hotDogStandHpAtt.HP <= 0)
			{
				// Each mission from 0 to 3 adds its own bit, for example mission 2 adds 1 << 2 =
				// 4. The statistic can therefore tell which of the four missions had a hot dog
				// stand destroyed.
				this.IncreaseStatisticMask("HotDogStands", 1 << missionIndex);
			}

			// achievement
			if (doHealWheelArcee && 
				step.intStep == IntStep.ModifyHP && 
				step.intValue > 0 && 
				hasCaster)
			{
				// The heal counts only for this exact caster and target pairing. Each direction
				// unlocks its own achievement.
				if (step.actorValue.PoolableActorType == PoolableActorType.Wheeljack && caster.PoolableActorType == PoolableActorType.Arcee)
				{
					this.ImmediateAchievementUnlock("ArceeHealWheeljack");
				}
				else if (step.actorValue.PoolableActorType == PoolableActorType.Arcee && caster.PoolableActorType == PoolableActorType.Wheeljack)
				{
					this.ImmediateAchievementUnlock("WheeljackHealArcee");
				}
			}

			// acheivement
			AtHP medHpAtt;
			// Both values are cast to float because integer division would give 0 for any HP below
			// max. For example, HP 40 of maxHp 80 gives 0.5 and qualifies.
			if (doDamageMeds &&
				step.intStep == IntStep.ModifyHP &&
				step.intValue < 0 && 
				step.actorValue?.PoolableActorType == PoolableActorType.Megatron1 &&
				step.actorValue.TryGetAttribute(out medHpAtt) && (((float)medHpAtt.HP / (float)medHpAtt.maxHp) <= 0.5f))
			{
				this.ImmediateAchievementUnlock("MegatronDamageM8");
			}

			// acheivement
			AtTeam _actorTeamAtt;
			// The storm damage must directly follow an involuntary movement step, which ties it to
			// a shove into the storm.
			if (doShoveIntoStorm &&
				hasCaster && // This eliminates the noise from Environmental Meteors
				Util.Is(caster.Team, Team.PlayerControlled) &&
				step.damageSource == DamageSource.Storm &&
				Util.Is(step.actorValue.Team, Team.Computer) &&
				step.actorValue.TryGetAttribute(out _actorTeamAtt) && _actorTeamAtt.displayTeam == DisplayTeam.Decepticon &&
				step.PreviousStep != null &&
				Util.Is(step.PreviousStep.v3iStep, V3IStep.InvoluntaryMovement))
			{
				this.ImmediateAchievementUnlock("ShovedIntoStorm");
			}

			// when action.Caster is an Autobot(actorTeamAtt.Team == PlayerControlled)
			// and an ActionStep is an HP Mod < 0 (aka damage)
			// and the ActionStep damageSource = Explosion
			// and the actorValue has AbExplodeOnDeath or AbLinkedExplodeOnDeath
			// and the actorValue is dead
			// store the data
			if (doExplodeAutoDeceptUnit && hasCaster && Util.Is(caster.Team, Team.PlayerControlled))
			{
				// A dead actor with an explode-on-death ability becomes the tracked source. When a
				// different actor dies, both flags are reset, so only explosion damage after the
				// latest such death counts.
				if (step.intStep == IntStep.ModifyHP && step.intValue < 0 && !step.actorValue.IsAlive(State.Active))
				{
					if (Util.HasAbilityInList(step.actorValue._DefaultAbilities, typeof(AbExplodeOnDeath)) || Util.HasAbilityInList(step.actorValue._DefaultAbilities, typeof(AbLinkedExplodeOnDeath)))
					{
						if (step.actorValue != staleExplosionActor)
						{
							staleExplosionActor = step.actorValue;
							takenExplosionDamageFromPlayer = false;
							takenExplosionDamageFromCPU = false;
						}
					}
				}

				// then see the who this leads to...
				if (staleExplosionActor != null && step.damageSource == DamageSource.Explosion && step.intStep == IntStep.ModifyHP && step.intValue < 0)
				{
					if (Util.Is(step.actorValue.Team, Team.Player))
					{
						takenExplosionDamageFromPlayer = true;
					}
					else if (Util.Is(step.actorValue.Team, Team.Computer))
					{
						takenExplosionDamageFromCPU = true;
					}
				}
			}

			// HP after the heal minus the amount healed equals HP before the heal. For example, a
			// heal of 3 that leaves HP at 4 means the ally had 1 HP.
			if (doHeal1HPAlly && hasCaster && Util.Is(caster.Team, Team.PlayerControlled) && step.intStep == IntStep.ModifyHP && step.intValue > 0 && step.actorValue.TryGetAttribute(out actorHpAtt) && actorHpAtt.HP - step.intValue == 1)
			{
                this.ImmediateAchievementUnlock("Heal1HPAlly");
			}
		}

		// This is checked once after all steps, so the two kinds of explosion damage may come from
		// different steps of one action.
		if (doExplodeAutoDeceptUnit && staleExplosionActor != null && takenExplosionDamageFromPlayer && takenExplosionDamageFromCPU)
		{
			this.ImmediateAchievementUnlock("ExplodeAutobotAndDecepticon");
		}
		staleExplosionActor = null; // release the stale Actor, just for some memory cleanup...
	}
	
	/// <summary>
	/// This method and the statistic methods below forward to the platform for the primary user and
	/// add nothing of their own.
	/// </summary>
	public void IncreaseStatisticMask(string statCode, int value)
	{
		CS.Platform.Progression.IncreaseStatisticMask(CS.Platform.Users.PrimaryUser, statCode, value);
	}
	
	public void SetStatistic(string statCode, float value)
	{
		CS.Platform.Progression.SetStatistic(CS.Platform.Users.PrimaryUser, statCode, value);
	}
	
	public void SetStatistic(string statCode, int value)
	{
		CS.Platform.Progression.SetStatistic(CS.Platform.Users.PrimaryUser, statCode, value);
	}

	public void IncreaseStatistic(string statCode, float increase)
	{
		CS.Platform.Progression.IncreaseStatistic(CS.Platform.Users.PrimaryUser, statCode, increase);
	}

	public void IncreaseStatistic(string statCode, int increase)
	{
		CS.Platform.Progression.IncreaseStatistic(CS.Platform.Users.PrimaryUser, statCode, increase);
	}
	
	public bool IsAchievementUnlocked(string code)
	{
		return CS.Platform.Progression.IsAchievementUnlocked(CS.Platform.Users.PrimaryUser, code);
	}

	public void DEBUG_LockAchievement(string code)
	{
		CS.Platform.Progression.SetAchievement(CS.Platform.Users.PrimaryUser, code, false);
	}
	
	/// <summary>
	/// Codes waiting for UnlockQueuedAchievements. A set keeps each code only once.
	/// </summary>
	private HashSet<string> queuedUnlocks = new HashSet<string>();
	
	/// <summary>
	/// Set by an unlock that changed platform state, and cleared by LateUpdate after it saves.
	/// </summary>
	private bool requireSave;
	
	/// <summary>
	/// Assigned in OnLMAwake and is null until that runs.
	/// </summary>
	public static AM Inst { get; private set; }
}
