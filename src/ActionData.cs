/*
 * Builds one action as a tree of ActionStep objects and answers questions about it. The
 * constructor first resets the shared calculation ("Calc") state of the grid, the actors, the
 * ability data, the team data and any altered nodes, so each step is applied to a fresh copy of
 * the Active state. TryAddNextStep links each new step under a parent (or makes it the new root at
 * index 0), runs veto checks before and after adding it, and applies it to the Calc state. The
 * query methods either sum over the flat steps list or walk the nextSteps links depth-first from
 * steps[0]. RunAction then assigns IDs and starts the root step's animation, and Update and
 * UpdateTimeout drive the steps on each call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ActionData
{
    /// <summary>
    /// Set only by RunAction, so it keeps its default value until the action is run.
    /// </summary>
    public ID ID { get; private set; }
    public int ActorsKilledByAction { get; private set; }
    public void IncrementActorsKilled() { ActorsKilledByAction++; }
    /// <summary>
    /// Cache filled lazily by LogString from the root step's text.
    /// </summary>
    private string logString = "";

    /// <summary>
    /// TryAddNextStep refuses any step once the list already holds 256, and returns StoppedPreAdd.
    /// </summary>
    public const int MAX_ACTION_STEPS = 256;
    
    /// <summary>
    /// Flat list of every added step. A step added without a parent goes in at index 0, so steps[0]
    /// is the root that the tree walks start from. The tree links themselves live in each step's
    /// nextSteps and PreviousStep.
    /// </summary>
    public List<ActionStep> steps;

    public Vector3Int sourceCoord;
    public Vector3Int targetCoord;

    public Ability abilitySource;
    Actor caster;

    /// <summary>
    /// Uses Util.V3ICOMPARER for key equality, and the constructor seeds it with the target coord.
    /// </summary>
    public Dictionary<Vector3Int, CoordTargetInfo> areaOfEffect;

    private ActionData() { }

    public ActionData(Vector3Int sourceCoord, Vector3Int targetCoord, Actor caster)
    {
        GM.Inst.SetRandomSeed();

        steps = new List<ActionStep>();

        this.targetCoord = targetCoord;
        this.sourceCoord = sourceCoord;
        this.caster = caster;

        areaOfEffect = new Dictionary<Vector3Int, CoordTargetInfo>( Util.V3ICOMPARER );
        areaOfEffect.Add(targetCoord, new CoordTargetInfo(1));


        GM.Inst.Grid.ResetGridState();
        GM.Inst.ResetActorAbilityDataCalcState();

        foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active))
        {
            // Each active actor's Calc state starts as a copy of its Active state, so steps
            // applied in Calc build on current values.
            actor.CalcState.ResetToState(actor.ActiveState);

            if (GM.Inst.TryGetActorAbilityData(actor, State.Active, out ActorAbilityData abData))
            {
                abData.ResetCalcState();
            }
        }

        GM.Inst.ResetTeamDataState();

        // Only nodes flagged as altered have their actor state reset.
        foreach (Node node in GM.Inst.Grid.Nodes)
        {
            if (node.haveNodeActorsBeenAltered)
            {
                node.ResetNodeActorsState();
            }
        }
    }

    /// <summary>
    /// Both coords default to (0,0,0) and the caster to null when they are left out.
    /// </summary>
    public static ActionData Create(Actor caster = null, Vector3Int sourceCoord = default, Vector3Int targetCoord = default)
    {
        return new ActionData(sourceCoord, targetCoord, caster);
    }

    public bool TryGetCaster(out Actor caster)
    {
        caster = this.caster;
        return caster != null;
    }

    /// <summary>
    /// Also true for an empty steps list, because no step can fail the check.
    /// </summary>
    public bool IsApplied
    {
        get
        {
            foreach(ActionStep step in steps)
            {
                if(!step.IsApplied)
                {
                    return false;
                }
            }

            return true;
        }
    }
    /// <summary>
    /// True as soon as any step's animRoutine is running, and false for an empty list.
    /// </summary>
    public bool IsAnimating
    {
        get
        {
            foreach(ActionStep step in steps)
            {
                if(step.AnimInstance.animRoutine.IsRunning)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Index 0 is skipped because the root has no parent. Any later step whose PreviousStep is null
    /// counts as unchained.
    /// </summary>
    public bool HasUnchainedSteps()
    {
        for (int i = 1; i < steps.Count; ++i)
        {
            if (steps[i].PreviousStep == null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Force-applies the same steps that HasUnchainedSteps detects.
    /// </summary>
    public void SkipUnchainedSteps()
    {
        for(int i = 1; i < steps.Count; ++i)
        {
            if(steps[i].PreviousStep == null)
            {
                steps[i].ForceApply();
            }
        }
    }

    public void CleanUp()
    {
        foreach(ActionStep step in steps)
        {
            step.CleanUp();
        }
    }

    /// <summary>
    /// Sums intValue over the steps whose intStep matches. A null actor means every actor, and
    /// includeCostsOnly keeps only negative values. Example: ModifyHP values of -3, +5 and -2 for
    /// one actor give 0, or -5 with includeCostsOnly.
    /// </summary>
    public int GetModInt(IntStep intStep , Actor actor = null , bool includeCostsOnly = false)
    {
        int modValue = 0;

        foreach (ActionStep step in steps)
        {
            if(actor != null && step.actorValue != actor)
            {
                continue;
            }

            if (step.intStep == intStep)
            {
                if(includeCostsOnly && step.intValue >= 0)
                {
                    continue;
                }
                modValue += step.intValue;
            }
        }

        return modValue;
    }

    public int GetHPMod(Actor actor, bool includeCostsOnly = false)
    {
        return GetModInt(IntStep.ModifyHP, actor, includeCostsOnly);
    }

    public int GetAPMod(Actor actor, bool includeCostsOnly = false)
    {
        return GetModInt(IntStep.ModifyAP, actor, includeCostsOnly);
    }

    /// <summary>
    /// Static, so all ActionData instances share it. RunAction clears it.
    /// </summary>
    public static List<Ability.SoundEffect> sfxPlayedThisAction = new List<Ability.SoundEffect>();

    /// <summary>
    /// With no team given, it falls back to the caster's team from the Calc state, and returns 0 if
    /// there is no caster or no AtTeam attribute. It then adds ModifyEP and ModifyEPOffset values
    /// from steps whose actor's Calc team matches.
    /// </summary>
    public int GetEPMod(TeamData team = null)
    {
        int epMod = 0;

        if(team == null)
        {
            if(caster == null || !caster.TryGetAttribute(out AtTeam attark, State.Calc))
            {
                return 0;
            }
            GM.Inst.TryGetTeamData(attark.team, out team);
        }

        foreach (ActionStep step in steps)
        {
            switch (step.intStep)
            {
                case IntStep.ModifyEP:
                case IntStep.ModifyEPOffset:
                    if (step.actorValue != null && step.actorValue.TryGetAttribute(out AtTeam stepValueAttark, State.Calc))
                    {
                        if (stepValueAttark.team == team.team)
                        {
                            epMod += step.intValue;
                        }
                    }
                    break;
            }
        }

        return epMod;
    }

    /// <summary>
    /// Shared with the recursion so that, once the stop step is found, every pending call returns
    /// its coord unchanged.
    /// </summary>
    bool hitStopAtStep;
    public Vector3Int GetActorCoordAtStep(Actor actor, ActionStep step)
    {
        hitStopAtStep = false;
        // Starts from the actor's Active coord at the root, so the action needs at least one step.
        return GetActorCoordAtStepRecursive(actor, actor.ActiveState.coord, steps[0], step);
    }

    Vector3Int GetActorCoordAtStepRecursive(Actor actor, Vector3Int currCoord, ActionStep step, ActionStep stopBeforeStep)
    {
        if(hitStopAtStep)
        {
            return currCoord;
        }

        if ((step.v3iStep & V3IStep.Movement) != 0 && step.actorValue == actor)
        {
            currCoord = step.GetLastV3I();
        }

        // Children are checked before any is visited. If the stop step is a child, earlier
        // siblings are skipped. Example: the root moves the actor to A and has children [moves to
        // B, stop]; the result is A.
        foreach(ActionStep nextStep in step.nextSteps)
        {
            if(nextStep == stopBeforeStep)
            {
                hitStopAtStep = true;
                return currCoord;
            }
        }

        // Depth-first, in nextSteps order. Each branch's resulting coord is passed on to the next
        // sibling.
        foreach(ActionStep nextStep in step.nextSteps)
        {
            currCoord = GetActorCoordAtStepRecursive(actor, currCoord, nextStep, stopBeforeStep);
        }

        return currCoord;
    }

    /// <summary>
    /// Get final coord for actor.
    /// </summary>
    public void GetActorCoordAfterAction(Actor actor, ref Vector3Int endCoord, ActionStep currStep = null)
    {
        // With no starting step it begins at the root. An empty action yields the actor's Active
        // coord. Otherwise endCoord keeps the caller's value until a movement step for this actor
        // overwrites it, so the last such step in depth-first order wins.
        if(currStep == null)
        {
            if (steps.Count == 0)
            {
                endCoord = actor.GetState(State.Active).coord;
                return;
            }
            currStep = steps[0];
        }

        if ( currStep.v3iStep.Is( V3IStep.Movement ) && currStep.actorValue == actor)
        {
            if (currStep.v3iValue?.Count > 0)
            {
                endCoord = currStep.v3iValue.Last();
            }
        }

        foreach(ActionStep nextStep in currStep.nextSteps)
        {
            GetActorCoordAfterAction(actor, ref endCoord, nextStep);
        }
    }

    /// <summary>
    /// A null actor matches a step of that kind for any actor.
    /// </summary>
    public bool HasActorStep( ActorStep actorStep , Actor actor = null )
    {
        foreach( ActionStep step in steps )
        {
            if( step.actorStep == actorStep )
            {
                if( actor == null ||  step.actorValue == actor )
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Matches if any flag bit overlaps. The actor must match exactly, so a null actor only matches
    /// steps with a null actorValue.
    /// </summary>
    public bool HasV3IStep( V3IStep v3iStep , Actor actor)
    {
        foreach (ActionStep step in steps)
        {
            if ((step.v3iStep & v3iStep) != 0 &&  step.actorValue == actor )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the given actor, or else the caster. Returns false when both are null.
    /// </summary>
    public bool GetUsesAttackAction(Actor actor = null)
    {
        if(actor == null && caster == null)
        {
            return false;
        }

        return HasActorStep(ActorStep.SpendAttack, actor ?? caster);
    }

    public bool GetUsesUltimateAction(Actor actor = null)
    {
        return HasActorStep(ActorStep.SpendUltimate, actor ?? caster);
    }

    /// <summary>
    /// True if any step lowers a friendly actor's HP. The one exception is the caster hurting
    /// itself through an ability marked IsSelfDamaging. Without a caster it always returns false.
    /// </summary>
    public bool DamagesFriend()
    {
        if (caster)
        {
            foreach (ActionStep step in steps)
            {
                Actor targetActor = step.actorValue;
                if (targetActor)
                {
                    // if we hurt friendlies with a non self-damaging ability
                    if (Util.IsFriend(targetActor.Team, caster.Team) && step.GetMod(IntStep.ModifyHP) < 0)
                    {
                        if (!(targetActor == caster && abilitySource != null && abilitySource.IsSelfDamaging))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Return true if we successfully added new step.
    /// </summary>
    public StepAddResult TryAddNextStep(ActionStep currentStep, ActionStep nextStep, bool forceAdd = false, bool insert = false)
    {
        // Checked before SetAction, so a refused step is never bound to this action.
        if ( steps.Count >= MAX_ACTION_STEPS)
        {
            Debug.LogError($"{this} has {MAX_ACTION_STEPS} steps, will not add any more! (Are we stuck in a loop?)", caster?.gameObject);
            return StepAddResult.StoppedPreAdd;
        }

        nextStep.SetAction(this);
        StepAddResult result = StepAddResult.Success;

        // Forced or unmodifiable steps skip every veto check. They are linked, applied and
        // reported as Success right away.
        if ( forceAdd || ( ! nextStep.canBeModified ) )
        {
            if (currentStep == null)
            {
                // No parent: the new step becomes the root, and the old root becomes its child.
                // The old root's PreviousStep is only set if it was null.
                if(steps.Count > 0)
                {
                    if (steps[0].PreviousStep == null)
                    {
                        steps[0].PreviousStep = nextStep;
                    }

                    nextStep.nextSteps.Add(steps[0]);
                }
                
                steps.Insert(0, nextStep);
            }
            else
            {
                steps.Add(nextStep);
                if(insert)
                {
                    currentStep.nextSteps.Insert(0, nextStep);
                }
                else
                {
                    currentStep.nextSteps.Add(nextStep);
                }
                
            }

            if(nextStep.v3iValue != null && nextStep.actorValue != null)
            {
                // A movement step places its actor on the last listed coord in the Calc state
                // before Apply runs.
                if(nextStep.v3iValue.Count > 0 && ( nextStep.v3iStep & V3IStep.Movement ) != 0)
                {
                    nextStep.actorValue.SetNode(State.Calc, nextStep.v3iValue.Last(), true);
                }
            }

            // A new root gets a null PreviousStep.
            nextStep.PreviousStep = currentStep;

            nextStep.Apply(State.Calc);
            return result;
        }

        //do prevetoes on anyone doing action
        bool cancel = !GM.Inst.GlobalPreActionStep(State.Calc, this, nextStep);

        // The caster's non-global abilities can veto the step through Util.PreActionStep.
        bool raidersIndifferent = true;
        ActorAbilityData casterAbilityData = null;
        if( caster != null && GM.Inst.TryGetActorAbilityData(caster, State.Calc, out casterAbilityData))
        {
            raidersIndifferent = Util.PreActionStep( casterAbilityData.nonGlobalAbilities[State.Calc], this , nextStep );
        }

        bool stepActorIndifferent = true;
        ActorAbilityData stepActorAbilityData = null;
        // The step's own actor is consulted only when it differs from the caster, so the caster's
        // abilities are not asked twice.
        if ( nextStep.actorValue != null && nextStep.actorValue != caster && GM.Inst.TryGetActorAbilityData(nextStep.actorValue, State.Calc, out stepActorAbilityData))
        {
            stepActorIndifferent = Util.PreActionStep(stepActorAbilityData.nonGlobalAbilities[State.Calc], this, nextStep);
        }

        // A vetoed step is cleaned up and never added. The parent's nextStepResult keeps whichever
        // enum value is larger.
        if (cancel || !raidersIndifferent || !stepActorIndifferent)
        {
            nextStep.CleanUp();
            result = StepAddResult.StoppedPreAdd;

            if (currentStep != null)
            {
                currentStep.nextStepResult = (StepAddResult)Mathf.Max((int)result, (int)currentStep.nextStepResult);
            }

            return result;
        }
        else
        {
            if (currentStep == null)
            {
                if (steps.Count > 0)
                {
                    if (steps[0].PreviousStep == null)
                    {
                        steps[0].PreviousStep = nextStep;
                    }

                    // Guards against linking the old root to this step twice.
                    if (!nextStep.nextSteps.Contains(steps[0]))
                    {
                        nextStep.nextSteps.Add(steps[0]);
                    }
                        
                }

                steps.Insert(0, nextStep);
            }
            else
            {
                steps.Add(nextStep);
            }

            nextStep.PreviousStep = currentStep;
            //apply this action step
            nextStep.Apply(State.Calc);

            //put it into the link last- because we don't want to use it in case it was cancelled afterwards.
            if (currentStep != null)
            {
                if(insert)
                {
                    currentStep.nextSteps.Insert(0, nextStep);
                }
                else
                {
                    currentStep.nextSteps.Add(nextStep);
                }
            }
        }

        // The post checks run after the step has been applied and linked. They cannot remove it
        // and only change the result to StoppedPostAdd.
        bool compromise = !GM.Inst.GlobalPostActionStep(State.Calc, this, nextStep);

        bool wrantOrWront = true;
        if (casterAbilityData != null)
        {
            wrantOrWront = Util.PostActionStep(casterAbilityData.nonGlobalAbilities[State.Calc], this, nextStep);
        }

        bool nahOrYeah = true;
        if (stepActorAbilityData != null)
        {
            nahOrYeah = Util.PostActionStep(stepActorAbilityData.nonGlobalAbilities[State.Calc], this, nextStep);
        }

        // Any single post-check objection marks the result StoppedPostAdd, even though the step
        // stays in place.
        result = (compromise || !wrantOrWront || !nahOrYeah) ? StepAddResult.StoppedPostAdd : StepAddResult.Success;

        if (currentStep != null)
        {
            currentStep.nextStepResult = (StepAddResult)Mathf.Max((int)result, (int)currentStep.nextStepResult);
        }

        return result;
    }

    /// <summary>
    /// Adds a visual copy of hpModStep as the first child of displayOnStep. Unless that copy was
    /// refused before being added, the original step is set to IgnoreVisualStep, so the HP change
    /// is shown through the copy. StoppedPostAdd still counts as added.
    /// </summary>
    public StepAddResult TryDisplayHPModStepSeperately( ActionStep hpModStep, ActionStep displayOnStep, ActionTrigger trigger = null)
    {
        ActionStep visualHPModStep = ActionStep.CreateVisualHPModStep(hpModStep, trigger);

        StepAddResult result = TryAddNextStep(displayOnStep, visualHPModStep, false, insert:true);
        if(result != StepAddResult.StoppedPreAdd)
        {
            hpModStep.visualStep = VisualStep.IgnoreVisualStep;
        }    
        
        return result;
    }

    /// <summary>
    /// Assigning an empty string makes the next read rebuild the text from the root step.
    /// </summary>
    public string LogString
    {
        get
        {
            if(string.IsNullOrEmpty(logString) && steps.Count > 0)
            {
                logString = steps[0].ToString();
            }
            return logString;
        }
        set
        {
            logString = value;
        }
    }

    /// <summary>
    /// Gives the action a new ID, clears the shared sound list and initialises every step's ID.
    /// Only the root step's animation is started here.
    /// </summary>
    public void RunAction()
    {
        ID = ID.Initialize();

        sfxPlayedThisAction.Clear();

        if (steps.Count > 0)
        {
            foreach(ActionStep step in steps )
            {
                step.InitID();
            }

            steps[0].PlayAnim(false);
        }
    }

    /// <summary>
    /// Updates every step on each call, whether or not it is applied.
    /// </summary>
    public void Update()
    {
        foreach (ActionStep step in steps)
        {
            step.Update();
        }
    }

    /// <summary>
    /// Only steps whose animation has started get their timeout updated.
    /// </summary>
    public void UpdateTimeout()
    {
        foreach (ActionStep step in steps)
        {
            if (step.HasAnimStarted)
            {
                step.UpdateTimeout();
            }
        }
    }
}
