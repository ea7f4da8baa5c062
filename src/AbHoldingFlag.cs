/*
 * Marks its owner as carrying a capture-the-flag flag. While the flag is held, the owner loses
 * attack and ultimate and gets the configured temporary abilities; these effects are reapplied at
 * the start of the owner's team turn and after any action that adds this ability to the owner.
 * When an action ends with the owner at zero HP or less, SpawnFlagStep builds an injected action.
 * That action drops a flag actor near the owner, restores attack and ultimate, and removes this
 * ability and its temporary abilities. Adding or removing the ability also drives the overhead
 * particle effect and the pick-up and drop sounds.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "HoldingFlag", menuName = "RID/Abilities/Passives/HoldingFlag", order = 1)]
public class AbHoldingFlag : Ability
{
    /// <summary>
    /// Decides both FlagTeam and the actor type spawned when the flag is dropped.
    /// </summary>
    [SerializeField] private PoolableActorType flagType = PoolableActorType.FlagAutobot;

    [Header("Debuffs while holding")]
    [SerializeField] protected TemporaryAbility[] buffsToApply = default;

    /// <summary>
    /// Any type other than FlagAutobot maps to Team.Computer.
    /// </summary>
    public Team FlagTeam => (flagType == PoolableActorType.FlagAutobot) ? Team.Player : Team.Computer;
    public TemporaryAbility[] _BuffsToApply => buffsToApply;

    public override void CopyAbility(Ability abil)
    {
        // Only flagType is copied; buffsToApply stays as set on this instance.
        AbHoldingFlag source = (AbHoldingFlag)abil;

        flagType = source.flagType;
    }

    public override void OnActionEnd(ActionData action)
    {
        // check death before anything else
        if (Owner.TryGetAttribute(out AtHP atHP, State.Active) && (atHP.HP <= 0))
        {
            // if we get knocked out create spawn flag action and return (no need for other checks)
            ActionData fall = ActionData.Create(Owner);
            // The drop is placed from the calc-state coord, and the return below skips the reapply
            // scan for this action.
            SpawnFlagStep(fall, null, Owner.CalcState.coord);
            GM.Inst.InjectAction(fall, true);
            return;
        }
        
        // if only death didn't happen, check if the passive was reapplied
        foreach(ActionStep step in action.steps)
        {
            // make sure it is this actor, that is was added as a buff, and is this ability
            if (Owner == step.actorValue && (AbilityIdentifier == step.abilityValue?.AbilityIdentifier) && (step.abilityStep == AbilityStep.AddAnInstanceToActor))
            {
                // Each matching add step injects its own reapply action, so two matching steps in
                // one action inject two.
                ActionData actionReapply = GetAction(Owner.CalcState.coord, Owner.CalcState.coord);
                ApplyHoldingEffects(actionReapply, null);
                GM.Inst.InjectAction(actionReapply, true);
            }
        }

    }

    public override void OnTurnStart(Team team)
    {
        if (Owner.TryGetAttribute(out AtTeam atTeam, State.Active))
        {
            if (team == atTeam.team)
            {
                // Runs only on the owner's own team turn, so the attack and ultimate removal is
                // renewed each of its turns.
                ActionData afterGettingTaggedAction = GetAction(Owner.CalcState.coord, Owner.CalcState.coord);
                ApplyHoldingEffects(afterGettingTaggedAction, null);
                GM.Inst.InjectAction(afterGettingTaggedAction, true);
            }
        }
    }
    
    public void ApplyHoldingEffects(ActionData actionData, ActionStep step)
    {
        ActionStep removeActionsStep = ActionStep.CreateActor(Owner, ActorStep.RemoveAttack);
        ActionStep removeUltStep = ActionStep.CreateActor(Owner, ActorStep.RemoveUltimate);

        // A null or empty array skips the buff steps and goes straight to removing attack and
        // ultimate.
        if ((buffsToApply?.Length ?? 0) > 0)
        {
            for (int i = buffsToApply.Length - 1; i >= 0; i--)
            {
                TemporaryAbility buffAb = buffsToApply[i];
                ActionStep addBuffStep = ActionStep.CreateAbility(Owner, AbilityStep.AddAnInstanceToActor, buffAb);
                actionData.TryAddNextStep(step, addBuffStep);
            }
        }
        // The ultimate removal is chained after the attack removal and is added only if that step
        // was accepted.
        if (actionData.TryAddNextStep(step, removeActionsStep) == StepAddResult.Success)
        {
            actionData.TryAddNextStep(removeActionsStep, removeUltStep);
        }
    }

    public void SpawnFlagStep(ActionData action, ActionStep step, Vector3Int coord)
    {
        Node spawnNode;
        // When the spawn search fails the flag falls back to the given coord.
        bool foundSpawnNode = GM.Inst.Grid.TryFindValidSpawnCoord(coord, out spawnNode, State.Calc, true, 3);
        // Falls back to the given coord when no valid spawn node is found within the searched
        // range.
        PooledActorData actorData = new PooledActorData()
        {
            coord = foundSpawnNode ? spawnNode.Coord : coord,
            actorType = flagType,
        };
        ActionStep spawnFlagStep = ActionStep.CreatePooledActor(Owner, PooledActorStep.Add, actorData, null, AAnim.None, default, false, this, TargetType.Caster);
        // Uses this ability's Start1 effect when one is set, else the default, and lifts the
        // effect slightly above the tile.
        spawnFlagStep.animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out PFXData data) ? data : default;
        spawnFlagStep.animArgs.vector3Arg0 = (Vector3.up * 0.1f);

        // The follow-up steps are added only if the spawn step was accepted; restoring attack and
        // ultimate and removing this ability both hang off the spawn step.
        if (action.TryAddNextStep(step, spawnFlagStep) == StepAddResult.Success)
        {
            ActionStep addAttackStep = ActionStep.CreateActor(Owner, ActorStep.GrantAttack);
            if (action.TryAddNextStep(spawnFlagStep, addAttackStep) == StepAddResult.Success)
            {
                ActionStep addUltStep = ActionStep.CreateActor(Owner, ActorStep.GrantUltimate);
                action.TryAddNextStep(addAttackStep, addUltStep);
            }

            ActionStep removeAbilityStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, this);
            if (action.TryAddNextStep(spawnFlagStep, removeAbilityStep) == StepAddResult.Success)
            {
                // Buff removals are chained after this ability's removal, in the same reverse
                // order used when they were applied.
                for (int j = buffsToApply.Length - 1; j >= 0; j--)
                {
                    TemporaryAbility buffAb = buffsToApply[j];
                    ActionStep removeBuffStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, buffAb);
                    action.TryAddNextStep(removeAbilityStep, removeBuffStep);
                }
            }
        }
    }

    public override void OnAbilityAdded()
    {
        base.OnAbilityAdded();

        if (Owner.TryGetOverheadUI(out UIActorOverheadPanel uiActorOverhead))
        {
            // FlagTeam picks the effect, so a flag of the player team shows the Autobot effect and
            // any other flag shows the Decepticon one.
            uiActorOverhead.PlayPFX((FlagTeam == Team.Player) ? ParticleType.VFXHandler_OverheadFlag_Autobot : ParticleType.VFXHandler_OverheadFlag_Decepticon);
        }

        // play pick up sfx
        CommonBase<CommonSounds>.Inst.pickUpItem.TryPlay(float.NegativeInfinity, null);

        // since from CTF, pick it up with bot being off team is snce this relates to this flag returning to its spot
        if (Util.Is(Owner.Team, Team.Player))
        {
            // Tutorials show only for player-team holders; the flag's team picks which
            // returning-flag tutorial appears.
            if (Util.Is(FlagTeam, Team.Player))
            {
                GM.Inst.AutoTutorial.TryShowTutorial(AutoTutorials.Tutorial.CTF_ReturningFlagAuto);
            }
            else
            {
                GM.Inst.AutoTutorial.TryShowTutorial(AutoTutorials.Tutorial.CTF_ReturningFlagDec);
            }
        }
    }

    public override void OnAbilityRemoved()
    {
        base.OnAbilityRemoved();

        if (Owner.TryGetOverheadUI(out UIActorOverheadPanel uiActorOverhead))
        {
            uiActorOverhead.StopPFX();
        }

        // play drop off item sfx
        CommonBase<CommonSounds>.Inst.dropItem.TryPlay(float.NegativeInfinity, null);
    }

    public override void OnOwnerRemovedFromGrid(State state)
    {
        base.OnOwnerRemovedFromGrid(state);

        // safety measure to stop pfx in case removing from grid doesn't work or is added/removed on the calc state
        if (state == State.Active && Owner.TryGetOverheadUI(out UIActorOverheadPanel uiActorOverhead))
        {
            uiActorOverhead.StopPFX();
        }
    }
}
