using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manages bark driven team VO reactions to what happens in battle
/// </summary>
public class BM : MonoBehaviour
{
    private static BM _instance;
    public static BM Inst { get => _instance; }

    [SerializeField, ReadOnly] private BarkData[] rawBarkDatas;        // Serialized as a field so that it shows up in the root prefab if straight Json serialization is ever changed

    private Dictionary<BaseActorType, BarkData> barkDatas = new Dictionary<BaseActorType, BarkData>();
    /// <summary>
    /// This is keyed by the base type of gendered data plus biome and gender. TryGetBarkData uses
    /// it together with the current mission biome and the actor's stored gender.
    /// </summary>
    private Dictionary<(BaseActorType, Biome, Gender), BarkData> gruntBarkDatas = new Dictionary<(BaseActorType, Biome, Gender), BarkData>();  // Used to find bark data for actors who snap between types

    /// <summary>
    /// The stored gender picks the grunt voice variant. It is filled when actors enter the grid and
    /// cleared at level end.
    /// </summary>
    private Dictionary<Actor, Gender> actorGenders = new Dictionary<Actor, Gender>();
    private HashSet<Actor> killedActors = new HashSet<Actor>();
    /// <summary>
    /// Both flags start true, so no protected-unit health warning can play until
    /// ClearDefendBarkTriggers resets them. Index 0 is the warning at 50% health or more, index 1
    /// is the warning below 50%.
    /// </summary>
    private bool[] defendBarksTriggered = new bool[2] { true, true };

    /// <summary>
    /// BM Awake()
    /// </summary>
    public void OnLMAwake()
    {
        // The instance is set on this hook rather than on Unity Awake, so Inst is null until the
        // level calls it.
        _instance = this;

        // NOTE: this assumes that all actor types (minus variants) have unique bark data
        foreach (BarkData barkData in rawBarkDatas)
        {
            // Each entry is initialised before it is registered, so lookups always return
            // initialised data.
            barkData.OnLMAwake();

            // Bark data without a gender belongs to a single named actor type. Gendered data is
            // registered once per variant and once per biome.
            if (barkData.Gender == Gender.Default)
            {
                // Dictionary.Add throws on a duplicate key, so each actor type and each (type,
                // biome, gender) combination may appear only once across rawBarkDatas.
                barkDatas.Add(barkData.ActorType, barkData);
            }
            else
            {
                foreach (BaseActorType variant in barkData.ActorTypeVariants)
                {
                    barkDatas.Add(variant, barkData);
                }

                foreach (Biome biome in barkData.Biomes)
                {
                    gruntBarkDatas.Add((barkData.ActorType, biome, barkData.Gender), barkData);
                }
            }
        }
    }

    /// <summary>
    /// BM OnActorAddedToGrid()
    /// Event method: Stores and updates the current gender of each Seeker/Scout/Brawler or grunt actor
    /// </summary>
    /// <param name="actor"></param>
    public void OnActorAddedToGrid(Actor actor)
    {
        // Only for teams that differentiate actor type by gender
        if (!actor.Team.Is(Team.Transformers))
        {
            return;
        }

        if (CommonBase<CommonActor>.Inst.TryGetBaseType(actor.PoolableActorType, out BaseActorType baseType) &&
            (baseType == BaseActorType.Scout || baseType == BaseActorType.Seeker || baseType == BaseActorType.Brawler))
        {
            // Snap compatible actor, get changed gender from ability
            if (actor.TryGetAbilityOfType(out AbFixedGender ability))
            {
                if (actorGenders.ContainsKey(actor))
                {
                    actorGenders[actor] = ability.Gender;
                }
                else
                {
                    actorGenders.Add(actor, ability.Gender);
                }
            }
            else   // This should be a revive, simply generate a new snap type
            {
                // Without the ability, a new gender is chosen 50/50 and replaces any existing
                // entry.
                Gender gender = Random.value <= 0.5f ? Gender.Female : Gender.Male;

                if (actorGenders.TryGetValue(actor, out Gender checkGender))
                {
                    actorGenders[actor] = gender;
                }
                else
                {
                    actorGenders.Add(actor, gender);
                }
            }
        }
        else if (barkDatas.TryGetValue(baseType, out BarkData data) && data.Gender != Gender.Default && !actorGenders.ContainsKey(actor))
        {
            // Grunt character that has yet to have its gender differentiated in the new actor grid
            actorGenders.Add(actor, data.Gender);
        }
    }

    // Cleanup
    public void OnLevelEnd()
    {
        actorGenders.Clear();
        // The active bark is cleared so that no line carries over into the next level.
        CommonBase<CommonVO>.Inst.ClearActiveBark();
    }

    /// <summary>
    /// BM TryGetBarkData()
    /// Returns the relevant ActorType's barkData if it exists
    /// for grunt types also requires the biome (so that they can snap by clearing dictionary saved actorGenders)
    /// </summary>
    public bool TryGetBarkData(Actor actor, out BarkData barkData)
    {
        barkData = null;

        if (!CommonBase<CommonActor>.Inst.TryGetBaseType(actor.PoolableActorType, out BaseActorType baseType))
        {
            return false;
        }

        // A type with its own bark data always wins over the grunt lookup.
        if (barkDatas.TryGetValue(baseType, out barkData))   // Lockdown/Megatron
        {
            return true;
        }

        if (actorGenders.TryGetValue(actor, out Gender gender))   // Grunts
        {
            // A grunt resolves only when its base type, the current biome and its stored gender
            // were all registered together.
            if (gruntBarkDatas.TryGetValue((baseType, GM.Inst.CurrentMission.Biome, gender), out barkData))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// BM AddBarksToAction()
    /// Event hook for (unstage) action inits -- NOTE: Can ONLY request reactive barks to actions in the future, since their timestamps are unknown during planning
    /// </summary>
    /// <param name="action"></param>
    public void AddBarksToAction(ActionData action)
    {
        // A null action is returned from without doing anything.
        if (action == null)    // Debug actions
        {
            return;
        }

        // This is read once per action. failConditions is only meaningful when the lookup
        // succeeded.
        bool missionHasFailConditions = LM.Inst.TryGetCurrentFailConditions(out MissionFailConditions failConditions);

        foreach (ActionStep step in action.steps)
        {
            // For now, there's no way to differentiate bark triggers from different steps of the same action that would trigger barks of the same subtype
            // Encapsulate in an if statement where these are still unset
            if (step.onApplyBarkKey > -1 || step.onAnimStartBarkKey > -1 || step.onAttackFrameBarkKey > -1)
            {
                continue;
            }

            // Steps for Transformer actors with bark data are voiced for the actor itself. Other
            // actors only reach the cover branch below.
            if (step.actorValue && step.actorValue.Team.Is(Team.Transformers) && TryGetBarkData(step.actorValue, out BarkData barkData))
            {
                if (step.intStep == IntStep.ModifyHP)
                {
                    // Taking damage or other hp changes (after bark inits, all of which are actor field related)
                    if (step.intValue < 0)
                    {
                        if (!step.actorValue.IsAlive(State.Calc))
                        {
                            // Check if this is a defend target kill
                            if (missionHasFailConditions && failConditions.IsActorDefendTarget(step.actorValue.PoolableActorType) && GM.Inst.TryGetTeamData(Team.Player_1, out TeamData explicitPlayerData))
                            {
                                // A protected unit on Player_1 that is the team's only actor gets
                                // no ally reaction, because nobody else could speak. In that case
                                // it falls through to its own defend bark below.
                                if (!step.actorValue.Team.Is(Team.Player_1) || explicitPlayerData.Actors.Count > 1)
                                {
                                    foreach (Actor teamActor in explicitPlayerData.Actors)
                                    {
                                        if (teamActor != step.actorValue && teamActor.IsAlive(State.Calc) &&
                                            TryGetBarkForActor(teamActor, BarkType.Objective, (int)ObjectiveBarkType.AllyDefendTargetKilled, out step.onApplyBarkKey))
                                        {
                                            break;
                                        }
                                    }

                                    // Once an ally has been given the defend-target-killed line,
                                    // the dying unit's own death bark is skipped for this step.
                                    continue;
                                }
                            }

                            if (GM.Inst.TryGetTeamData(step.actorValue.Team, out TeamData teamData))
                            {
                                // teamData.IsAlive is read in the calculated state, after this
                                // damage. If the whole team is down, the last-friend line is used
                                // instead.
                                DefendBarkType defendBarkType = teamData.IsAlive(State.Calc) ? DefendBarkType.Killed : DefendBarkType.Killed_Last;
                                step.onApplyBarkKey = barkData.RequestBark(BarkType.Defend, (int)defendBarkType);
                            }
                        }
                        else if (step.damageSource == DamageSource.DamageOverTime)
                        {
                            // Damage over time always uses the lightest damage line, whatever the
                            // amount.
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Defend, (int)DefendBarkType.Hit_Minor);
                        }
                        else if (step.damageSource != DamageSource.Debug && step.damageSource != DamageSource.Explosion)
                        {
                            // Debug instant kills should play no barks. Chip damage should play scratches, explosion chip damage should play ouches.
                            // If an action has an abIncomingDamageMod, add barks based on the modifier, since its value is numerical
                            if (step.actorValue.TryGetAbilityOfType(out AbIncomingDamageMod abIncomingDamageMod))
                            {
                                DefendBarkType defendBarkType = abIncomingDamageMod.IsBuff ? DefendBarkType.Hit_Minor : DefendBarkType.Hit_Major;
                                step.onApplyBarkKey = barkData.RequestBark(BarkType.Defend, (int)defendBarkType);
                            }
                            else if (step.intValue == -1 || step.damageSource == DamageSource.Impact)
                            {
                                // Melee, chip damage, and impact damage barks don't have numerical settings modifiers on their action steps
                                step.onApplyBarkKey = barkData.RequestBark(BarkType.Defend, (int)DefendBarkType.Hit_Minor);
                            }
                            else if (step.intValue == -2)
                            {
                                step.onApplyBarkKey = barkData.RequestBark(BarkType.Defend, (int)DefendBarkType.Hit);
                            }
                            else
                            {
                                step.onApplyBarkKey = barkData.RequestBark(BarkType.Defend, (int)DefendBarkType.Hit_Major);
                            }
                        }
                    }
                    else if (step.intValue > 0)  // Healing gain or energon generation
                    {
                        // If the actor is alive in the active state, the heal completes them.
                        // Otherwise the heal brings them back up.
                        BuffBarkType buffBarkType = step.actorValue.IsAlive(State.Active) ? BuffBarkType.Healed : BuffBarkType.Revived;
                        step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)buffBarkType);
                    }
                }
                else if (step.v3iStep.Is(V3IStep.VoluntaryMovement) && !action.GetUsesUltimateAction(step.actorValue) && !action.GetUsesAttackAction(step.actorValue))
                {
                    // Catch action movement regardless of number of steps
                    step.onAnimStartBarkKey = barkData.RequestBark(BarkType.Move, (int)MoveBarkType.Move_Start, CommonBase<CommonSounds>.Inst.moveStartBarkChance);

                    if (step.actorValue.InAnyCover(State.Calc))
                    {
                        int barkKey = -1;

                        if (step.actorValue.Avatar is TransformerAvatar avatar)
                        {
                            // KNOWN ISSUE: This fails to determine the correct cover data in a very specific situation:
                            // Where the last action ended with a voluntary movement action; i.e. the dropship dropped the acting actor in cover.
                            // This is because CoverData is only ever linked with a states that are mutable by actions, so the final calc state is not updated
                            avatar.CheckCoverStatus(step.GetLastV3I(), true);

                            // Check the type of cover, and if it has health
                            Actor coverActor = GM.Inst.Grid.GetActorsAtCoord(State.Active, avatar.CoverData.coverCoord)[0];

                            // Cover that is a capture point plays no cover bark, so the key stays
                            // at -1.
                            if (!coverActor.TryGetAbilityOfType(out AbCapturePoint capturePoint))
                            {
                                if (coverActor.TryGetAttribute(out AtHP actorHp))
                                {
                                    if (coverActor.TryGetAbilityOfType(out AbExplodeOnDeath explodeOnDeath) || coverActor.TryGetAbilityOfType(out AbLinkedExplodeOnDeath linkedExplodeOnDeath))
                                    {
                                        // Like covercaches but also explosive
                                        MoveBarkType barkType = actorHp.HP > 1 ? MoveBarkType.Cover_Exp_2HP : MoveBarkType.Cover_Exp_1HP;
                                        // Explosive cover with 1 HP always barks (chance 100),
                                        // because the next hit sets it off. Sturdier explosive
                                        // cover uses the sturdy-cover chance.
                                        int barkChance = actorHp.HP > 1 ? CommonBase<CommonSounds>.Inst.sturdyCoverBarkChance : 100;
                                        barkKey = barkData.RequestBark(BarkType.Move, (int)barkType, barkChance);
                                    }
                                    else
                                    {
                                        MoveBarkType barkType = actorHp.HP > 1 ? MoveBarkType.Cover_Sturdy : MoveBarkType.Cover_Des_1HP;
                                        // The bark chances of taking sturdy cover and weak destructible cover are each altered individually to account for occasional RTL imbalance
                                        int barkChance = actorHp.HP > 1 ? CommonBase<CommonSounds>.Inst.sturdyCoverBarkChance : CommonBase<CommonSounds>.Inst.weakDestCoverBarkChance;
                                        barkKey = barkData.RequestBark(BarkType.Move, (int)barkType, barkChance);
                                    }
                                }
                                else
                                {
                                    barkKey = barkData.RequestBark(BarkType.Move, (int)MoveBarkType.Cover_Sturdy, CommonBase<CommonSounds>.Inst.sturdyCoverBarkChance);
                                }
                            }
                        }

                        // A key of -1 is written even when no cover bark was picked, which clears
                        // this step's apply key.
                        step.onApplyBarkKey = barkKey;
                    }
                }
                else if (step.abilityStep == AbilityStep.AddToGlobalList)
                {
                    // Only overwatch additions to the global list bark.
                    if (step.abilityValue is AbOverwatch)
                    {
                        step.onApplyBarkKey = barkData.RequestBark(BarkType.Attack, (int)AttackBarkType.Overwatch_Start);
                    }
                }
                else if (step.abilityStep == AbilityStep.AddAnInstanceToActor && !step.actorValue.TryGetAbilityOfType(out AbHoldingFlag _) && step.actorValue.IsAlive(State.Calc))
                {
                    // Don't play debuff reaction vo on the person capturing the flag, since having the flag is a (positive) effect that applies debuffs (as status effects)
                    BuffBarkType buffBarkType = BuffBarkType.None;

                    switch (step.abilityValue)
                    {
                        case AbIncomingDamageMod abIncomingDamageMod:
                            if (abIncomingDamageMod.IsDebuff)
                            {
                                // An incoming-damage debuff is voiced as a defense drop.
                                step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Defense_Drop_Start);
                            }
                            else
                            {
                                // A damage multiplier above 1 on a buff is treated as the stealth
                                // line, and anything else as armor.
                                buffBarkType = abIncomingDamageMod.DamageMod > 1 ? BuffBarkType.SelfTakeStealthAdd : BuffBarkType.Defense_Surge_Start;
                                step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)buffBarkType);
                            }
                            break;
                        case AbOutgoingDamageMod abOutgoingDamageMod:
                            // A non-buff outgoing modifier is voiced as an attack drop.
                            buffBarkType = abOutgoingDamageMod.IsBuff ? BuffBarkType.Attack_Surge_Start : BuffBarkType.Attack_Drop_Start;
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)buffBarkType);
                            break;
                        case AbDoT _:
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Ignited);
                            break;
                        case AbDisarmed _:
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Disarmed_Start);
                            break;
                        case AbImmobilized _:
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Anchored_Start);
                            break;
                        case AbHoldingCube _:
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Objective, (int)ObjectiveBarkType.EnemyTakeCube);
                            break;
                        case AbHoldingFlag _:
                            // Player carriers voice their own capture.
                            if (step.actorValue.Team.Is(Team.Player))
                            {
                                step.onApplyBarkKey = barkData.RequestBark(BarkType.Objective, (int)ObjectiveBarkType.AllyTakeFlag);
                            }
                            else
                            {
                                // Don't play reaction for the actor that took the flag
                                // Actor distance will likely be a status effect that plays after this gets added
                                // In the meantime, arbitrarily pick a team, ensuring that the flag carrier ISN'T on that team
                                // And announces the flag
                                Team announcementTeam = Random.value > 0.5f ? Team.Player_1 : Team.Computer_1;
                                // The other team is only used when the randomly picked team has no
                                // data. Either way, the first living actor with a ForeignTakeFlag
                                // bark speaks and the search stops.
                                Team holdingTeam = announcementTeam == Team.Player_1 ? Team.Computer_1 : Team.Player_1;

                                if ((GM.Inst.TryGetTeamData(announcementTeam, out TeamData teamData) || GM.Inst.TryGetTeamData(holdingTeam, out teamData)))
                                {
                                    foreach (Actor teamActor in teamData.Actors)
                                    {
                                        if (teamActor.IsAlive(State.Active) && TryGetBarkForActor(teamActor, BarkType.Objective, (int)ObjectiveBarkType.ForeignTakeFlag, out step.onApplyBarkKey))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
                else if (step.abilityStep == AbilityStep.RemoveAnInstanceFromActor && !step.actorValue.TryGetAbilityOfType(out AbHoldingFlag _, State.Calc) && step.actorValue.IsAlive(State.Calc))
                {
                    // Remove buff VO doesn't exist, only debuff removals play
                    switch (step.abilityValue)
                    {
                        case AbIncomingDamageMod abIncomingDamageMod when abIncomingDamageMod.IsDebuff:
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Defense_Drop_End);
                            break;
                        case AbOutgoingDamageMod abOutgoingDamageMod when abOutgoingDamageMod.IsDebuff:
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Attack_Drop_End);
                            break;
                        case AbDoT _:
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.IgnitedRem);
                            break;
                        case AbDisarmed _:
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Disarmed_End);
                            break;
                        case AbImmobilized _:
                            step.onApplyBarkKey = barkData.RequestBark(BarkType.Buff, (int)BuffBarkType.Anchored_End);
                            break;
                    }
                }
            }
            else if (step.actorValue && step.intStep == IntStep.ModifyHP && step.actorValue.TryGetAbilityOfType(out AbCover abCover) && step.actorValue.TryGetAttribute(out AtHP cachedHp, State.Calc) && GM.Inst.Grid.TryGetNodeAtCoord(step.actorValue.CalcState.coord, out Node node))
            {
                // Compatible types (damageable cover) that take damage will play barks from neighboring actors
                bool canExplode = step.actorValue.TryGetAbilityOfType(out AbExplodeOnDeath explode) || step.actorValue.TryGetAbilityOfType(out AbLinkedExplodeOnDeath linkedExplode);

                foreach (Node neighbour in node.Neighbours)
                {
                    foreach (Actor neighbourActor in neighbour.GetActors(State.Calc))
                    {
                        if (neighbourActor.Team.Is(Team.Transformers) && neighbourActor.IsAlive(State.Calc))
                        {
                            // Seems silly to have different sound banks for each destructible cover type, and the defend VO type played here is intentionally contextually broad
                            if (!canExplode)
                            {
                                // In the calculated state, HP 0 means this hit destroyed the
                                // cover. Anything above 0 means the cover was only damaged.
                                DefendBarkType defendBarkType = cachedHp.HP == 0 ? DefendBarkType.Cover_Destroyed : DefendBarkType.Cover_Hit1HP;
                                if (TryGetBarkForActor(neighbourActor, BarkType.Defend, (int)defendBarkType, out int key))
                                {
                                    step.onApplyBarkKey = key;
                                }
                            }
                            else if (cachedHp.HP == 1 && TryGetBarkForActor(neighbourActor, BarkType.Defend, (int)DefendBarkType.Cover_Hit1HP_Exp, out int explosiveBarkKey))
                            {
                                // Explosive cover, but only if one health more
                                step.onApplyBarkKey = explosiveBarkKey;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// BM OnActionEnd()
    /// Event method, called during the initial simulation: Generates and plays reaction actorBarks
    /// </summary>
    public void OnActionEnd(ActionData action)
    {
        if (!action.TryGetCaster(out Actor casterActor))
        {
            return;
        }

        // If this lookup fails, it is only logged. casterBaseType then matches no case and yields
        // None.
        if (!CommonBase<CommonActor>.Inst.TryGetBaseType(casterActor.PoolableActorType, out BaseActorType casterBaseType))
        {
            Util.ConditionalDebugLog("Failed to get base actor type of caster");
        }

        bool missionHasFailConditions = LM.Inst.TryGetCurrentFailConditions(out MissionFailConditions failConditions);

        // killedActors is rebuilt for each action. It stops the same victim from producing two
        // kill reactions when several steps damage it.
        killedActors.Clear();

        BaseActorType killedActorBaseType = BaseActorType.MAX;

        foreach (ActionStep step in action.steps)
        {
            // This is reset for every step, so a base type from an earlier victim never leaks into
            // the next switch.
            killedActorBaseType = BaseActorType.MAX;

            // Only the first lethal ModifyHP step per victim counts. Actions that killed nobody
            // skip the whole kill logic.
            if (action.ActorsKilledByAction > 0 && step.intStep == IntStep.ModifyHP && step.intValue < 0 && !step.actorValue.IsAlive(State.Calc) && !killedActors.Contains(step.actorValue))
            {
                // This branch handles a player ultimate that kills a computer actor. A teammate
                // praises the caster, or the opposing player team does so when the caster is
                // alone.
                if (casterActor.Team.Is(Team.Player) && step.actorValue.Team.Is(Team.Computer) && action.GetUsesUltimateAction(casterActor))
                {
                    // Not guaranteed to pass in production since cloaks don't have identifying base types
                    Team teamToCongratulate = casterActor.Team == Team.Player_1 ? Team.Computer_1 : Team.Player_1;

                    // teamData is overwritten by the second lookup when the caster's team has only
                    // the caster. That makes the speaker come from the other team.
                    if ((GM.Inst.TryGetTeamData(casterActor.Team, out TeamData teamData) && teamData.Actors.Count > 1) ||
                        (GM.Inst.TryGetTeamData(teamToCongratulate, out teamData) && teamData.Actors.Count > 0))
                    {
                        foreach (Actor playerActor in teamData.Actors)
                        {
                            if (playerActor != casterActor && playerActor.IsAlive(State.Active))
                            {
                                TeamBarkType teamBarkType = TeamBarkType.None;

                                switch (casterBaseType)
                                {
                                    case BaseActorType.BumbleBee:
                                        teamBarkType = TeamBarkType.Bumblebee_Cool;
                                        break;
                                    case BaseActorType.Windblade:
                                        teamBarkType = TeamBarkType.Windblade_Cool;
                                        break;
                                    case BaseActorType.OptimusPrime:
                                        teamBarkType = TeamBarkType.Optimus_Cool;
                                        break;
                                    case BaseActorType.Grimlock:
                                        teamBarkType = TeamBarkType.Grimlock_Cool;
                                        break;
                                    case BaseActorType.Arcee:
                                        teamBarkType = TeamBarkType.Arcee_Cool;
                                        break;
                                    case BaseActorType.Wheeljack:
                                        teamBarkType = TeamBarkType.Wheeljack_Cool;
                                        break;
                                    case BaseActorType.Ratchet:
                                        // Ratchet has no praise line and keeps None, which is
                                        // still requested.
                                        break;
                                }

                                if (!TryGetBarkData(playerActor, out BarkData barkData))
                                {
                                    // The first eligible speaker decides the outcome. If it has no
                                    // bark data, nobody else is tried for this kill.
                                    break;
                                }

                                int barkKey = barkData.RequestBark(BarkType.Team, (int)teamBarkType);
                                CommonBase<CommonVO>.Inst.TryPlayBark(barkKey, playerActor);
                                killedActors.Add(step.actorValue);
                                // At most one praise plays per kill.
                                break;
                            }
                        }
                    }
                }
                else if (step.actorValue.Team.Is(Team.Player) && missionHasFailConditions && !failConditions.IsActorDefendTarget(step.actorValue.PoolableActorType) && CommonBase<CommonActor>.Inst.TryGetBaseType(step.actorValue.PoolableActorType, out killedActorBaseType))
                {
                    // A player actor was killed; no bark for defend targets
                    Team teamToInsult = step.actorValue.Team == Team.Player_1 ? Team.Computer_1 : Team.Player_1;

                    if ((GM.Inst.TryGetTeamData(step.actorValue.Team, out TeamData teamData) && teamData.Actors.Count > 1) || 
                        (GM.Inst.TryGetTeamData(teamToInsult, out teamData) && teamData.Actors.Count > 0))
                    {
                        foreach (Actor playerActor in teamData.Actors)
                        {
                            if (playerActor != step.actorValue && playerActor.IsAlive(State.Active) && TryGetBarkData(playerActor, out BarkData barkData))
                            {
                                TeamBarkType teamBarkType = TeamBarkType.None;

                                switch (killedActorBaseType)
                                {
                                    case BaseActorType.BumbleBee:
                                        teamBarkType = TeamBarkType.Bumblebee_Killed;
                                        break;
                                    case BaseActorType.Windblade:
                                        teamBarkType = TeamBarkType.Windblade_Killed;
                                        break;
                                    case BaseActorType.OptimusPrime:
                                        teamBarkType = TeamBarkType.Optimus_Killed;
                                        break;
                                    case BaseActorType.Grimlock:
                                        teamBarkType = TeamBarkType.Grimlock_Killed;
                                        break;
                                    case BaseActorType.Arcee:
                                        teamBarkType = TeamBarkType.Arcee_Killed;
                                        break;
                                    case BaseActorType.Wheeljack:
                                        teamBarkType = TeamBarkType.Wheeljack_Killed;
                                        break;
                                    case BaseActorType.Megatron:
                                        teamBarkType = TeamBarkType.Megatron_Killed;
                                        break;
                                    case BaseActorType.Starscream:
                                        teamBarkType = TeamBarkType.Starscream_Killed;
                                        break;
                                    case BaseActorType.Soundwave:
                                        teamBarkType = TeamBarkType.Soundwave_Killed;
                                        break;
                                    case BaseActorType.Shockwave:
                                        teamBarkType = TeamBarkType.Shockwave_Killed;
                                        break;
                                    case BaseActorType.Shadowstriker:
                                        teamBarkType = TeamBarkType.ShadowStriker_Killed;
                                        break;
                                    case BaseActorType.Slipstream:
                                        teamBarkType = TeamBarkType.Slipstream_Killed;
                                        break;
                                }

                                int barkKey = barkData.RequestBark(BarkType.Team, (int)teamBarkType);
                                CommonBase<CommonVO>.Inst.TryPlayBark(barkKey, playerActor);
                                killedActors.Add(step.actorValue);
                                break;
                            }
                        }
                    }
                }
                else if (step.actorValue.Team.Is(Team.Computer))
                {
                    // This continues when the victim is still alive in the active state, was
                    // already reacted to, or Computer_1 or its base type is unavailable.
                    if (step.actorValue.IsAlive(State.Active) || killedActors.Contains(step.actorValue) || !GM.Inst.TryGetTeamData(Team.Computer_1, out TeamData teamData) || 
                        !CommonBase<CommonActor>.Inst.TryGetBaseType(step.actorValue.PoolableActorType, out killedActorBaseType))
                    {
                        // Also catches elimination missions which are really just hostile missions with no defend targets
                        continue;
                    }

                    // Try to find an available commander to insult killing the target
                    TeamBarkType teamBarkType = TeamBarkType.None;

                    Actor barkActor = null;

                    // A living Computer_1 commander has priority. Once one exists, the insult path
                    // below is never used for this victim, even if that commander had no matching
                    // bark.
                    foreach (Actor teamActor in teamData.Actors)
                    {
                        // Only a living commander taunts.
                        if (teamActor.actorClass == ActorClass.Commander && teamActor.IsAlive(State.Active))
                        {
                            barkActor = teamActor;
                            break;
                        }
                    }

                    if (barkActor)
                    {
                        switch (killedActorBaseType)
                        {
                            case BaseActorType.Megatron:
                                teamBarkType = TeamBarkType.Megatron_Killed;
                                break;
                            case BaseActorType.Starscream:
                                teamBarkType = TeamBarkType.Starscream_Killed;
                                break;
                            case BaseActorType.Soundwave:
                                teamBarkType = TeamBarkType.Soundwave_Killed;
                                break;
                            case BaseActorType.Shockwave:
                                teamBarkType = TeamBarkType.Shockwave_Killed;
                                break;
                            case BaseActorType.Shadowstriker:
                                teamBarkType = TeamBarkType.ShadowStriker_Killed;
                                break;
                            case BaseActorType.Slipstream:
                                teamBarkType = TeamBarkType.Slipstream_Killed;
                                break;
                            default:
                                // Must be a grunt, no barks for commanders without specific barks registered
                                if (actorGenders.TryGetValue(step.actorValue, out Gender gruntGender))
                                {
                                    teamBarkType = gruntGender == Gender.Male ? TeamBarkType.GruntKilledMasc : TeamBarkType.GruntKilledFen;
                                }
                                break;
                        }

                        if (TryGetBarkForActor(barkActor, BarkType.Team, (int)teamBarkType, out int key))
                        {
                            CommonBase<CommonVO>.Inst.TryPlayBark(key, barkActor);
                            killedActors.Add(step.actorValue);
                        }

                        continue;
                    }

                    // Try to insult instead
                    if (!GM.Inst.TryGetCurrentActor(out Actor activeActor) || Util.IsFriend(activeActor.Team, step.actorValue.Team))
                    {
                        // No battle, empty battle, or friends
                        continue;
                    }

                    AttackBarkType attackBarkType = AttackBarkType.None;

                    switch (step.actorValue.actorClass)
                    {
                        case ActorClass.Commander:
                            attackBarkType = AttackBarkType.Killed_Commander;
                            break;
                        default:
                            // Commanders use their class line. Grunts need a stored gender,
                            // otherwise the request uses None.
                            if (actorGenders.TryGetValue(step.actorValue, out Gender gruntGender) && gruntGender != Gender.Default)
                            {
                                attackBarkType = gruntGender == Gender.Male ? AttackBarkType.Killed_Male : AttackBarkType.Killed_Female;
                            }
                            break;
                    }

                    if (TryGetBarkForActor(activeActor, BarkType.Attack, (int)attackBarkType, out int killBarkKey))
                    {
                        CommonBase<CommonVO>.Inst.TryPlayBark(killBarkKey, activeActor);
                        killedActors.Add(step.actorValue);
                    }
                }
            }
            else if (step.intStep == IntStep.ModifyEP || step.intStep == IntStep.ModifyEPOffset)  // Setting EP against an existing value or offsetting. Same vo type, really.
            {
                // No need to check ep calc, the energon boost check will catch it if it won't be active in the future
                if (step.intValue > 0 && GM.Inst.TryGetTeamData(step.actorValue.Team, out TeamData teamData) && 
                    teamData.TryGetEp(out int epActive, State.Active) && GM.Inst.SM.CheckEnergonMilestoneHit(step.actorValue.Team))
                {
                    // 100 active EP is treated as full energon.
                    BuffBarkType buffBarkType = epActive == 100 ? BuffBarkType.Energon_Full : BuffBarkType.Energon_Gain;

                    if (TryGetBarkForActor(step.actorValue, BarkType.Buff, (int)buffBarkType, out int key))
                    {
                        CommonBase<CommonVO>.Inst.TryPlayBark(key, step.actorValue);
                    }
                }
            }
            else if (step.intStep == IntStep.ModifyHP && missionHasFailConditions && failConditions.IsActorDefendTarget(step.actorValue.PoolableActorType) && GM.Inst.TryGetTeamData(Team.Player_1, out TeamData explicitPlayerData) && 
                step.actorValue.TryGetAttribute(out AtHP actorHP))
            {
                // Defend target of a defend, survive, or protect mission received damage on this action
                // Play vo when healthy (greater than 50%) or injured (less than 50% health)
                if (actorHP.HP >= actorHP.maxHp * 0.5 && !defendBarksTriggered[0])
                {
                    if (TryGetBarkForActor(step.actorValue, BarkType.Objective, (int)ObjectiveBarkType.Protect_Damaged, out int key))
                    {
                        CommonBase<CommonVO>.Inst.TryPlayBark(key, step.actorValue);
                        defendBarksTriggered[0] = true;
                    }
                    else
                    {
                        // When the protected unit has no bark of its own, a random living Player_1
                        // actor announces it instead. The flag is only set if someone actually
                        // played it, so a later step in the same action can try again.
                        defendBarksTriggered[0] = TryPlayBarkFromRandomActor(explicitPlayerData.Actors, BarkType.Objective, (int)ObjectiveBarkType.Protect_Damaged);
                    }
                }
                else if (actorHP.HP < actorHP.maxHp * 0.5 && !defendBarksTriggered[1])
                {
                    if (TryGetBarkForActor(step.actorValue, BarkType.Objective, (int)ObjectiveBarkType.Protect_Damaged_Critical, out int key))
                    {
                        CommonBase<CommonVO>.Inst.TryPlayBark(key, step.actorValue);
                        defendBarksTriggered[1] = true;
                    }
                    else
                    {
                        defendBarksTriggered[1] = TryPlayBarkFromRandomActor(explicitPlayerData.Actors, BarkType.Objective, (int)ObjectiveBarkType.Protect_Damaged_Critical);
                    }
                }
            }
        }
    }

    public bool TryGetBarkForActor(Actor actor, BarkType barkType, int barkInt, out int key)
    {
        key = -1;
        if (TryGetBarkData(actor, out BarkData barkData))
        {
            key = barkData.RequestBark(barkType, barkInt);
        }
        // RequestBark returning -1 means no line was chosen. Any key of 0 or more counts as
        // success.
        return key > -1;
    }

    // Sloppy shorthand for playing vo from a random available actor in a list
    public bool TryPlayBarkFromRandomActor(List<Actor> actors, BarkType barkType, int subType)
    {
        bool missionTriggered = false;

        if (actors.Count == 0)
        {
            return false;
        }

        // Really inelegant mess of a do while loop that essentially doesn't require any explicit iteration through list contents
        do
        {
            // Random.Range with int arguments excludes the maximum, so the index always stays
            // within the current count.
            int index = Random.Range(0, actors.Count);

            if (actors[index].IsAlive(State.Active) && TryGetBarkForActor(actors[index], barkType, subType, out int key))
            {
                CommonBase<CommonVO>.Inst.TryPlayBark(key, actors[index]);
                missionTriggered = true;
            }
            else
            {
                // Entries that are dead or have no bark get removed from the list passed in, so
                // the caller's list shrinks. Each try draws from the remaining entries only, and
                // the loop ends once one bark plays or the list is empty.
                actors.RemoveAt(index);
            }
        }
        while (!missionTriggered && actors.Count > 0);

        return missionTriggered;
    }

    // Should be called at the start of each action when the mission has a defend conditions
    public void ClearDefendBarkTriggers()
    {
        defendBarksTriggered[0] = defendBarksTriggered[1] = false;
    }
}
