/*
 * Passive energon deposit ability that gives a flat EP offset (the EpGain stat) to actors friendly
 * to targetTeam who stand on its range tiles, and takes the offset back when they leave or the
 * deposit goes away. While an action is being calculated, PostPathAdded adds ModifyEPOffset steps
 * for other actors' moves and for the owner's own moves, tracking them in currentActorsInRange and
 * calcActorsToDebuff. OnActionEnd then folds those sets into previousActorsInRange, the set that
 * holds the offset between actions. Deposits on neighbouring nodes link when added to the grid:
 * their range tiles are split so no tile is shared, HP changes on one owner are copied to the
 * partner, PreActionStep returns false for movement steps on a linked owner, and IsLeftSide picks
 * which of the pair starts the shared markers. When the owner also has a capture point ability,
 * OnAbilityAdded and OnAbilityRemoved grant and withdraw the offset through injected actions
 * instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Energon Deposit", menuName = "RID/Abilities/Passives/EnergonDeposit")]
public class AbEnergonDeposit : Ability
{
    #region Variables
    //Target Team the other energon deposit is affecting. So for example Soundwave only affects Transformers that aren't Soundwave
    [SerializeField] private Team targetTeam = Team.Transformers;

    /// <summary>
    /// Actors given the offset during the current calculation; reset in OnActionCalculationStart
    /// and merged into previousActorsInRange at OnActionEnd.
    /// </summary>
    private HashSet<Actor> currentActorsInRange = new HashSet<Actor>();
    /// <summary>
    /// Actors that hold the offset between actions; every removal step subtracts EpGain from the
    /// actors listed here.
    /// </summary>
    private List<Actor> previousActorsInRange = new List<Actor>(10);
    /// <summary>
    /// Actors whose offset is being removed in the current calculation; OnActionEnd drops them from
    /// previousActorsInRange, and the ring effect turns off once this count reaches the size of
    /// that list.
    /// </summary>
    private List<Actor> calcActorsToDebuff = new List<Actor>(10);
    /// <summary>
    /// Tiles this deposit covers, computed once while empty; when linked, it leaves out tiles
    /// already held by the partner, so an actor on an overlap is counted by one deposit.
    /// </summary>
    private List<Vector3Int> currAOERangeList = new List<Vector3Int>();
    /// <summary>
    /// Marker particle on the owner's avatar; blue when unlinked, red when linked, and swapped for
    /// a damaged variant after an HP change.
    /// </summary>
    private ParticlePrefab idleParticle;
    private ParticlePrefab aoeParticle;
    /// <summary>
    /// Partner deposit on a neighbouring node; the link is set on both sides together and cleared
    /// on both when either owner leaves the grid.
    /// </summary>
    private AbEnergonDeposit linkedDeposit;
    //This is used to store the list of nodes in range
    private Dictionary<Vector3Int, CoordTargetInfo> nodesInRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    //This is used to store the list of actors in a new AoE set
    private List<Actor> newActors = new List<Actor>();

    #endregion

    #region Properties
    /// <summary>
    /// GetAreaOfEffect, PostPathAdded and OnActionEnd read these three stats through TryGetStat and
    /// skip their work when one is missing.
    /// </summary>
    protected override Stat[] RequiredStats => new Stat[] { Stat.EpGain, Stat.AoERadius, Stat.AoERadiusMode };

    public override bool IsGlobalAbility => true;

    /// <summary>
    /// Only valid while linkedDeposit is set; it picks one of the pair to own the shared visuals,
    /// by comparing the avatars' child counts, with the owners' instance ids deciding a tie.
    /// </summary>
    private bool IsLeftSide => Owner.Avatar.transform.childCount != linkedDeposit.Owner.Avatar.transform.childCount
        ? Owner.Avatar.transform.childCount > linkedDeposit.Owner.Avatar.transform.childCount
        : Owner.GetInstanceID() > linkedDeposit.Owner.GetInstanceID();

    /// <summary>
    /// Null while the deposit is unlinked.
    /// </summary>
    public Actor LinkedActor => linkedDeposit?.Owner;
    #endregion

    #region CopyFunctions
    /// <summary>
    /// Assigns the source's collection references rather than copying them, so both abilities then
    /// work on the same lists and set; the particles, nodesInRange and newActors are not carried
    /// over.
    /// </summary>
    public override void CopyAbility(Ability abil)
    {
        AbEnergonDeposit deposit = abil as AbEnergonDeposit;
        previousActorsInRange = deposit.previousActorsInRange;
        currentActorsInRange = deposit.currentActorsInRange;
        calcActorsToDebuff = deposit.calcActorsToDebuff;
        linkedDeposit = deposit.linkedDeposit;
        currAOERangeList = deposit.currAOERangeList;
    }
    #endregion

    #region Coord Targeting
    /// <summary>
    /// This will return the current area of effect range when it's called.
    /// </summary>
    /// <returns><see cref="Dictionary{Vector3Int, CoordTargetInfo}"/>Returns list of vectors in the aoe range</returns>
    protected virtual Dictionary<Vector3Int, CoordTargetInfo> GetAreaOfEffect(Vector3Int unitCoord, int aoeRange)
    {
        // The stat holds a RangeMode stored as an int; on failure, nodesInRange is returned
        // holding whatever the last successful call left in it.
        int rangeMode;
        if (TryGetStat(Stat.AoERadiusMode, out rangeMode))
        {
            nodesInRange.Clear();
            // The returned dictionary is the shared nodesInRange field and the next call
            // overwrites it, so callers copy the keys out straight away.
            nodesInRange = GM.Inst.Grid.GetNodesInRange(unitCoord, nodesInRange, aoeRange, float.MaxValue, State.Active, default, V3IStep.VoluntaryMovement, (RangeMode)rangeMode);
        }
        else
        {
            Debug.LogError($"Failed to find AOE range in AbEnergonDeposit");
        }

        return nodesInRange;
    }
    #endregion

    #region Ability Events

    public override void OnOwnerAddedToGrid(State state)
    {
        Node node;
        // Scans the actors on each neighbouring node for a deposit that is still unlinked and
        // links the two both ways; the break leaves only the actor loop of the current neighbour.
        if (GM.Inst.Grid.TryGetNodeAtCoord(Owner.GetState(state).coord, out node))
        {
            foreach(Node neighbourNode in node.Neighbours)
            {
                foreach(Actor actor in neighbourNode.GetActors(state))
                {
                    ActorAbilityData actAbilData;
                    if (GM.Inst.TryGetActorAbilityData(actor, state, out actAbilData))
                    {
                        AbEnergonDeposit energonDepAbil;
                        if (Util.HasAbilityInList(actAbilData.allAbilities[state], out energonDepAbil) && !energonDepAbil.linkedDeposit)
                        {
                            energonDepAbil.linkedDeposit = this;
                            linkedDeposit = energonDepAbil;
                            break;
                        }
                    }
                }
            }
        }

    }

    public override void OnTurnStart(Team team)
    {
        int aoeRange;
        // Only an unlinked deposit, or the IsLeftSide one of a pair, creates particles, so a
        // linked pair shows a single set of markers.
        if (!linkedDeposit || IsLeftSide)
        {
            if (!aoeParticle)
            {
                PlayAOEParticle();
            }

            if (!idleParticle)
            {
                ParticleType particleType = linkedDeposit == null ? ParticleType.Abil_EnergonDep_MarkerBlueIdle : ParticleType.Abil_EnergonDep_MarkerRedIdle;
                idleParticle = PSM.Inst.Play(particleType, Owner.Avatar.transform);
            }
        }

        // When the partner already holds its tiles, this deposit takes only the rest: with the
        // partner at {A, B} and this area at {B, C}, this list becomes {C}.
        if (currAOERangeList.Count == 0 && TryGetStat(Stat.AoERadius, out aoeRange))
        {
            var area = GetAreaOfEffect(Owner.ActiveState.coord, aoeRange);
            if (!linkedDeposit || linkedDeposit.currAOERangeList.Count == 0)
            {
                currAOERangeList.AddRange(area.Keys);
            }
            else
            {
                foreach(var key in area.Keys)
                {
                    if (!linkedDeposit.currAOERangeList.Contains(key))
                    {
                        currAOERangeList.Add(key);
                    }
                }
            }
        }

    }

    public override void OnActionCalculationStart()
    {
        // previousActorsInRange is left untouched here because it is the state committed by
        // earlier actions; only the per-calculation sets restart.
        currentActorsInRange.Clear();
        calcActorsToDebuff.Clear();
    }

    //Stops Energon Deposit from moving if it's connected to other uses
    public override bool PreActionStep(ActionData action, ActionStep step)
    {
        // Applies only while linked and only to steps acting on this deposit's own owner.
        if (linkedDeposit && step.actorValue == Owner)
        {
            if((step.v3iStep & V3IStep.Movement) != 0)
            {
                return false;
            }
            if(step.intStep == IntStep.ModifyHP)
            {
                // Returns false when the action's step list already holds a ModifyHP step on the
                // owner.
                foreach(var actionStep in action.steps)
                {
                    if(actionStep.intStep == IntStep.ModifyHP && actionStep.actorValue == Owner)
                    {
                        return false;
                    }
                }
            }
           
        }
        return true;
    }

    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        if (!linkedDeposit)
        {
            return true;
        }
        // Copies each HP change on the owner to the partner's owner with the same value, trigger,
        // animation and damage source, so the pair's HP changes together.
        if(step.actorValue == Owner && step.intStep == IntStep.ModifyHP)
        {
            ActionStep addedStep = ActionStep.CreateInt(linkedDeposit.Owner, IntStep.ModifyHP, step.intValue, step.startTrigger, step.AAnimId,
                step.animArgs, step.damageSource, null);
            
            // The copy is placed after the step that came before the original, not after the
            // original itself.
            action.TryAddNextStep(step.PreviousStep, addedStep);
        }
        return base.PostActionStep(action, step);
    }
    //Adds visual steps to change the colour. Tricky to do because island addition/deletion is inconsistent, so it's just gonna have to manually change colours on Ground Bridge summoned actors
    public override void PostPathAdded(ActionData action, ActionStep step)
    {
        int aoeRange;
        int epGain;
        // A non-zero v3iStep means the step carries a movement flag; steps with no movement are
        // ignored.
        if (step.v3iStep > 0 && TryGetStat(Stat.AoERadius, out aoeRange) && TryGetStat(Stat.EpGain, out epGain))
        {

            //ADD EP MOD
            void AddOffsetToActor(Actor actor)
            {
                // Adding an actor that was queued for removal takes it back off
                // calcActorsToDebuff, so leaving and re-entering in one calculation cancels out.
                currentActorsInRange.Add(actor);
                if (calcActorsToDebuff.Contains(actor))
                {
                    calcActorsToDebuff.Remove(actor);
                }
                ActionStep epModStep = ActionStep.CreateInt(actor, IntStep.ModifyEPOffset, epGain, null, AAnim.None, default,
                    DamageSource.None, this, TargetType.Benefiter);
                AddParticlesToStep(epModStep);
                // The gain ring starts only when nobody held the offset before this action,
                // meaning this is the first beneficiary.
                if (action.TryAddNextStep(step, epModStep) != StepAddResult.StoppedPreAdd && previousActorsInRange.Count == 0)
                {
                    ToggleActiveEffect(true, action, epModStep);
                }
            }

            //Remove EP Mod
            void RemoveOffsetFromActor()
            {
                // Works on the moving actor from the enclosing step; when every actor in
                // previousActorsInRange is now queued for removal, the ring effect is switched
                // off.
                currentActorsInRange.Remove(step.actorValue);
                calcActorsToDebuff.Add(step.actorValue);
                ActionStep epModStep = ActionStep.CreateInt(step.actorValue, IntStep.ModifyEPOffset, -epGain);
                if (action.TryAddNextStep(step, epModStep) != StepAddResult.StoppedPreAdd && calcActorsToDebuff.Count == previousActorsInRange.Count)
                {
                    ToggleActiveEffect(false, action, epModStep);
                }
            }

            //Update the list of actors currently affected by this energon deposits debuff
            if (step.actorValue == Owner)
            {
                // The owner itself moved, so the tiles in currAOERangeList are checked again in
                // the Calc state, as the list stands; the list is rebuilt only in OnActionEnd
                // after involuntary movement.
                newActors.Clear();
                ActionStep lastStep = step;

                //Check to see if new targets have entered the scene
                if (GM.Inst.Grid.GetActorsInRange(currAOERangeList, State.Calc, newActors))
                {
                    //Remove first
                    foreach (Actor actor in previousActorsInRange)
                    {
                        // Actors that held the offset but are no longer on the tiles lose it;
                        // lastStep follows the latest removal so the closing visual steps come
                        // after them.
                        if (!newActors.Contains(actor))
                        {
                            ActionStep epModStep = ActionStep.CreateInt(actor, IntStep.ModifyEPOffset, -epGain);
                            if (action.TryAddNextStep(step, epModStep) != StepAddResult.StoppedPreAdd)
                            {
                                lastStep = epModStep;
                            }
                            calcActorsToDebuff.Add(actor);
                        }
                    }

                    //Add next
                    foreach (var actor in newActors)
                    {
                        //New target found
                        if (!previousActorsInRange.Contains(actor) && actor != Owner && Util.IsFriend(actor.Team, targetTeam))
                        {
                            AddOffsetToActor(actor);
                        }
                    }
                }
                //Revert All
                else
                {
                    // When the range check returns false, every previous holder is queued for
                    // removal.
                    foreach (var actor in previousActorsInRange)
                    {
                        ActionStep epModStep = ActionStep.CreateInt(actor, IntStep.ModifyEPOffset, -epGain);
                        if (action.TryAddNextStep(step, epModStep) != StepAddResult.StoppedPreAdd)
                        {
                            lastStep = epModStep;
                        }
                        calcActorsToDebuff.Add(actor);
                    }
                }

                //Stop visual effect on last debuff step
                if (currentActorsInRange.Count == 0 && previousActorsInRange.Count > 0 
                    && calcActorsToDebuff.Count == previousActorsInRange.Count)
                {
                    ToggleActiveEffect(false, action, lastStep);
                }
                // Queued after the last removal step, or after the owner's step when nothing was
                // removed; lastStep moves on only when the add fully succeeds.
                ActionStep aoeDisplayStep = ActionStep.CreateVisualStep(Owner, VisualStep.StopAbilityPFX, Owner.ActiveState.coord, Icon.AccessibleArea, 
                    CommonGraphic.Default, UIGridIcons.LifeSpan.PreSelectionPhase, 1, null, AAnim.None, default, this);
                //Fail to add? Stop. Otherwise update the step
                if(action.TryAddNextStep(lastStep, aoeDisplayStep) == StepAddResult.Success)
                {
                    lastStep = aoeDisplayStep;
                }
            }
            else if (Util.IsFriend(step.actorValue.Team, targetTeam))
            {
                //Check to see if anything leaves/enters the affected range
                //Linked Deposit version
                if (linkedDeposit)
                {
                    //entering both sides
                    if(currAOERangeList.Contains(step.GetLastV3I()) && !previousActorsInRange.Contains(step.actorValue)
                        && !linkedDeposit.previousActorsInRange.Contains(step.actorValue) 
                        && !CheckForPreviousEPMod(action, step.actorValue, true))
                    {
                        AddOffsetToActor(step.actorValue);
                    }
                    //leaving both sides
                    else if (!currAOERangeList.Contains(step.GetLastV3I()) 
                        && !linkedDeposit.currAOERangeList.Contains(step.GetLastV3I()) &&
                        previousActorsInRange.Contains(step.actorValue) && !CheckForPreviousEPMod(action, step.actorValue, false))
                    {
                        RemoveOffsetFromActor();
                    }
                }
                //Normal version
                else
                {
                    if (currAOERangeList.Contains(step.GetLastV3I()))
                    {
                        // Also re-adds an actor that left earlier in this calculation and is now
                        // coming back.
                        if (!previousActorsInRange.Contains(step.actorValue) || calcActorsToDebuff.Contains(step.actorValue))
                        {
                            // CheckForPreviousEPMod stops a second gain step for the same actor in
                            // one action, for example when a path passes over several tiles in
                            // range.
                            if (!CheckForPreviousEPMod(action, step.actorValue, true))
                            {
                                AddOffsetToActor(step.actorValue);
                            }

                        }
                    }
                    else if (previousActorsInRange.Contains(step.actorValue) && !CheckForPreviousEPMod(action, step.actorValue, false))
                    {
                        RemoveOffsetFromActor();
                    }
                }


            }
        }
    }

    public override void OnActionEnd(ActionData action)
    {
        int aoeRange;
        int epMod;
        if (TryGetStat(Stat.AoERadius, out aoeRange) && TryGetStat(Stat.EpGain, out epMod))
        {
            foreach (var step in action.steps)
            {
                // Actors placed onto a range tile by a pooled AddToGrid step never pass through
                // PostPathAdded, so they get their offset here through a separate injected action.
                if (step.pooledActorStep == PooledActorStep.AddToGrid && currAOERangeList.Contains(step.pooledActorValue.coord))
                {
                    var actorsAtCoord = GM.Inst.Grid.GetActorsAtCoord(State.Active, step.pooledActorValue.coord);
                    ActionData newAction = ActionData.Create(null);

                    ActionStep lastStep = null;
                    foreach (var actor in actorsAtCoord)
                    {
                        // Skips actors already handled this calculation, so an actor is not given
                        // the offset twice.
                        if (actor != Owner && !currentActorsInRange.Contains(actor) 
                            && actor.TryGetAttribute(out AtTeam actorAT, State.Active) && Util.IsFriend(actorAT.team, targetTeam))
                        {
                            ActionStep newStep = ActionStep.CreateInt(actor, IntStep.ModifyEPOffset, epMod);
                            if (newAction.TryAddNextStep(lastStep, newStep) != StepAddResult.StoppedPreAdd)
                            {
                                lastStep = newStep;
                            }
                            currentActorsInRange.Add(actor);
                        }
                    }

                    //nullcheck
                    if (!idleParticle && currentActorsInRange.Count > 0)
                    {
                        ToggleActiveEffect(true, newAction, lastStep);
                    }
                    GM.Inst.InjectAction(newAction);
                }
                else if (step.actorValue == Owner)
                {
                    // A PlayPFX step on the owner has put a new particle under the avatar; the old
                    // marker is stopped and the found particle is adopted as the marker.
                    if (step.visualStep == VisualStep.PlayPFX)
                    {
                        if (idleParticle)
                        {
                            idleParticle.StopParticles(-1, true);
                        }
                        idleParticle = Owner.Avatar.GetComponentInChildren<ParticlePrefab>();
                    }
                    //Regenerates area of effect if we have moved
                    else if (Util.Is(step.v3iStep, V3IStep.InvoluntaryMovement))
                    {
                        // After being pushed, the range is rebuilt in full from the new
                        // coordinate; the partner's tiles are not subtracted here.
                        var area = GetAreaOfEffect(Owner.ActiveState.coord, aoeRange);

                        currAOERangeList.Clear();
                        currAOERangeList.AddRange(area.Keys);
                        PlayAOEParticle();
                    }
                    else if(step.intStep == IntStep.ModifyHP && Owner.IsAlive(State.Calc))
                    {
                        // An HP change while the owner is still alive swaps the marker for the
                        // damaged one, on the side that owns the visuals.
                        if(!linkedDeposit || IsLeftSide)
                        {
                            idleParticle?.StopParticles(-1, true);
                            ParticleType particleType = linkedDeposit == null ? ParticleType.Abil_EnergonDep_MarkerBlueDamaged : ParticleType.Abil_EnergonDep_MarkerRedDamaged;
                            idleParticle = PSM.Inst.Play(particleType, Owner.Avatar.transform);
                        }
                    }
                }
            }
        }

        //Remove duplicates from previous actors range
        if (calcActorsToDebuff.Count > 0)
        {
            // Walks backwards so that RemoveAt does not shift entries not yet checked; this
            // commits the removals queued during the calculation.
            for (int i = previousActorsInRange.Count - 1; i >= 0; i--)
            {
                if (calcActorsToDebuff.Contains(previousActorsInRange[i]))
                {
                    previousActorsInRange.RemoveAt(i);
                }
            }
        }

        //Achievement check
        
        if (LM.Inst.Mission.gameMode == GameMode.Campaign && !AM.Inst.IsAchievementUnlocked("EnergonContainerTeam"))
        {
            // Runs before this action's new beneficiaries are merged below, so it counts the lists
            // as they stand after removals.
            int totalCount = 0; // Minus the deposit actor itself. Amount is set per level
            foreach (Actor actor in previousActorsInRange)
            {
                if (actor.Team.Is(Team.Player))
                {
                    totalCount++;
                }
            }

            // Consider the linked other side Energon Deposit aura as well
            if (linkedDeposit)
            {
                foreach (Actor actor in linkedDeposit.previousActorsInRange)
                {
                    if (actor.Team.Is(Team.Player))
                    {
                        totalCount++;
                    }
                }
            }

            // Both deposits' holders are added together, so a player team spread over a linked
            // pair still counts; the achievement unlocks only on an exact match with TeamSize.
            if (totalCount == LM.Inst.Mission.TeamSize)
            {
                AM.Inst.ImmediateAchievementUnlock("EnergonContainerTeam");
            }
        }
        
        //If we've affected other units:
        if (currentActorsInRange.Count > 0) {
            // Merges without duplicates, then clears the per-calculation set; calcActorsToDebuff
            // stays until the next OnActionCalculationStart.
            foreach (Actor actor in currentActorsInRange)
            {
                if (!previousActorsInRange.Contains(actor))
                {
                    previousActorsInRange.Add(actor);
                }
            }
            currentActorsInRange.Clear();
        }
    }

    public override void OnOwnerRemovedFromGrid(State state)
    {
        // Only the Active state triggers cleanup; removal in a calculation state leaves the
        // tracking alone.
        if (state == State.Active)
        {
            //Add step to remove EP once it expires/goes off screen
            if (!GM.Inst.MissionStopRequested && GM.Inst.IsPlayingLevel)
            {
                ActionData newAction = ActionData.Create(null);
                ActionStep lastStep = null;
                int epMod;
                if (TryGetStat(Stat.EpGain, out epMod))
                {
                    // Builds one injected action subtracting EpGain from every actor still holding
                    // the offset.
                    for (int i = previousActorsInRange.Count - 1; i >= 0; i--)
                    {
                        ActionStep moveStep = ActionStep.CreateInt(previousActorsInRange[i], IntStep.ModifyEPOffset, -epMod);
                        StepAddResult result = newAction.TryAddNextStep(lastStep, moveStep);
                        // lastStep is set only once, so each later removal step is added after the
                        // first one rather than after the step before it.
                        if (lastStep == null && result != StepAddResult.StoppedPreAdd)
                        {
                            lastStep = moveStep;
                        }
                    }
                }
                
                // No action is injected when nobody held the offset.
                if (newAction.steps.Count > 0)
                {
                    GM.Inst.InjectAction(newAction);
                }
            }

            //Clear all references for the energon deposit
            if (linkedDeposit)
            {
                // The partner's tiles left out the ones this deposit held, so after unlinking its
                // range is rebuilt in full from its own position.
                AbEnergonDeposit partner = linkedDeposit;
                partner.linkedDeposit = null;
                linkedDeposit = null;
                int partnerRange;
                if (partner.TryGetStat(Stat.AoERadius, out partnerRange))
                {
                    partner.currAOERangeList.Clear();
                    partner.currAOERangeList.AddRange(partner.GetAreaOfEffect(partner.Owner.ActiveState.coord, partnerRange).Keys);
                }
            }
            // Resets every tracking collection and stops and drops both particles, so nothing is
            // carried over if the owner is added to the grid again.
            currAOERangeList.Clear();
            previousActorsInRange.Clear();
            currentActorsInRange.Clear();
            calcActorsToDebuff.Clear();
            aoeParticle?.StopParticles(-1, true);
            aoeParticle = null;
            idleParticle?.StopParticles(-1, true);
            idleParticle = null;
        }
    }

    //We add the particle prefab and set the pfx data
    private void AddParticlesToStep(ActionStep step)
    {
        //Add play PFX call to action
        AAnims.AArgs args = new AAnims.AArgs();
        
        // Replaces any animArgs the step already had with the EP buff effect, placed at the
        // trajectory anchor with a fixed upward offset.
        args.pfxData0 = new Ability.PFXData
        {
            particleType = ParticleType.VFXHandler_EnergonBuff3,
            anchorPoint = Avatar.AnchorPoint.TrajectoryAnchor
        };

        args.vector3Arg0 = Util.V3_UP_3_QUARTERS;
        //Add these nfo to the args   
        step.animArgs = args;
    }

    /// <summary>
    /// Skipped when the owner has a capture point ability or has under 2 HP in the Calc state.
    /// </summary>
    private void ToggleActiveEffect(bool active, ActionData action, ActionStep prevStep)
    {
        //Try to find capture point ability
        if(Owner.TryGetAbilityOfType(out AbCapturePoint captureAbil, State.Active) || 
            (Owner.TryGetAttribute(out AtHP atHP, State.Calc) && atHP.HP < 2))
        {
            return;
        }
        //Assign the target of the newly generated steps to the main energon deposit to prevent duplicates
        Actor tgt = Owner;

        // Steps for a linked pair always target the IsLeftSide owner, so both deposits drive one
        // shared effect instead of two.
        if(linkedDeposit && !IsLeftSide)
        {
            tgt = linkedDeposit.Owner;
        }

        // Turning on plays the gain ring; turning off plays the idle marker again, in red for a
        // linked pair.
        Ability.PFXData pfxData = new Ability.PFXData
        {
            particleType = active ? ParticleType.Abil_EnergonDep_GainRing : ParticleType.Abil_EnergonDep_MarkerBlueIdle,
            attachToAnchor = true
        };

        if (linkedDeposit) {
            pfxData.particleType = active ? ParticleType.Abil_EnergonDep_GainRingRed : ParticleType.Abil_EnergonDep_MarkerRedIdle;
        }

        AAnims.AArgs args = new AAnims.AArgs
        {
            pfxData0 = pfxData,
            boolArg0 = true, //play audio
            boolArg1 = true, //loop
        };
        // The new particle ends up under the target's avatar, where OnActionEnd picks it up as the
        // marker when it sees this PlayPFX step.
        ActionStep step = ActionStep.CreateVisualStep(tgt, VisualStep.PlayPFX, null, Icon.AccessibleArea,
                CommonGraphic.Default, UIGridIcons.LifeSpan.SelectionPhase, 1, null, AAnim.PlayPFX, args);
        action.TryAddNextStep(prevStep, step);
    }

    /// <summary>
    /// Scans the whole action, not just steps before the current one; gain true matches positive
    /// offsets, false matches negative ones, and a zero offset never matches.
    /// </summary>
    private bool CheckForPreviousEPMod(ActionData action, Actor actor, bool gain)
    {
        foreach (var step in action.steps)
        {
            if(step.intStep == IntStep.ModifyEPOffset && step.actorValue == actor)
            {
                if((gain && step.intValue > 0) || (!gain && step.intValue < 0))
                {
                    return true;
                }

            }
        }
        return false;
    }

    /// <summary>
    /// Stops both particles but keeps the references; OnOwnerRemovedFromGrid is what clears them.
    /// </summary>
    public override void StopPFX()
    {
        aoeParticle?.StopParticles(-1, true);
        idleParticle?.StopParticles(-1, true);
    }
    #endregion

    #region Visuals

    private void PlayAOEParticle()
    {
        ParticleType particleType = linkedDeposit == null ? ParticleType.Abil_EnergonDep_AOEBlue : ParticleType.Abil_EnergonDep_AOERed;
        // Attached to the owner's own transform, unlike the marker, which sits on the avatar.
        aoeParticle = PSM.Inst.Play(particleType, Owner.transform);
    }
    #endregion

    #region Statuses
    /// <summary>
    /// Capture point deposits grant the offset at once to Active-state actors on the freshly
    /// computed area, and record them in currentActorsInRange to be committed at the next
    /// OnActionEnd.
    /// </summary>
    public override void OnAbilityAdded()
    {
        int aoeRange;
        int epMod;
        AbCapturePoint captureAbil;
        //Check if this ability was added by a capture point, if so we run special code
        if (Owner.TryGetAbilityOfType(out captureAbil, State.Active) 
            && TryGetStat(Stat.AoERadius, out aoeRange) && TryGetStat(Stat.EpGain, out epMod))
        {
            var area = GetAreaOfEffect(Owner.ActiveState.coord, aoeRange);
            //Check to see if new targets have entered the scene
            List<Actor> actorsInRange = new List<Actor>();
            ActionData newAction = ActionData.Create(null);
            ActionStep lastStep = null;
            if (GM.Inst.Grid.GetActorsInRange(area, State.Active, actorsInRange))
            {

                foreach (var actor in actorsInRange)
                {
                    if (actor != Owner && actor.IsAlive(State.Active) && Util.IsFriend(actor.Team, targetTeam) && !currentActorsInRange.Contains(actor))
                    {
                        ActionStep step = ActionStep.CreateInt(actor, IntStep.ModifyEPOffset, epMod);
                        if (newAction.TryAddNextStep(lastStep, step) != StepAddResult.StoppedPreAdd)
                        {
                            lastStep = step;
                        }
                        currentActorsInRange.Add(actor);
                    }
                }
            }
            // Injected even when no step was added.
            GM.Inst.InjectAction(newAction);
        }
     
    }

    /// <summary>
    /// Particles stop for every deposit; only capture point deposits also withdraw the offset here.
    /// </summary>
    public override void OnAbilityRemoved()
    {
        StopPFX();
        int epMod;
        AbCapturePoint captureAbil;
        //Check if this ability was added by a capture point, if so we run special code
        if (Owner.TryGetAbilityOfType(out captureAbil, State.Active) && TryGetStat(Stat.EpGain, out epMod))
        {
            ActionData newAction = ActionData.Create(null);
            ActionStep lastStep = null;
            foreach (var actor in previousActorsInRange)
            {
                ActionStep step = ActionStep.CreateInt(actor, IntStep.ModifyEPOffset, -epMod);
                if (newAction.TryAddNextStep(lastStep, step) != StepAddResult.StoppedPreAdd) 
                {
                    lastStep = step;
                }
            }

            GM.Inst.InjectAction(newAction);
            // Cleared after the removal steps are built, since they were made from this list.
            previousActorsInRange.Clear();
            idleParticle = null;
        }
    }


    #endregion
}
