/*
 * A placed passive that counts down the turns of the team that placed it and then detonates.
 * Placement registers it in the global ability list, records the current team, starts a looping
 * sound, resets the countdown and draws a number icon over the owner. Each turn start of that team
 * lowers the count and swaps the icon. At zero it builds a single action: the explosion animation,
 * a bomb icon, an ability step for itself and the owner's removal, followed by shove, damage and
 * buff steps for each targetable actor in the blast area. Between explosions, PostActionStep
 * previews the blast area whenever a move ends inside it.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "DelayedExplode", menuName = "RID/Abilities/Passives/DelayedExplode", order = 5)]
public class AbDelayedExplode : AbRemoveFromGridOnDeath
{
    [SerializeField]
    private float timeUntilRemoval = 0.1f;
    [SerializeField]
    private int turnCount = 2;
    /// <summary>
    /// Live countdown, lowered once per counted turn start; the explosion happens when it reaches
    /// exactly zero.
    /// </summary>
    private int instanceTurnCount = 0;

    [Header("Buffs/Debuffs")]
    [SerializeField]
    protected TemporaryAbility[] buffsToApply = null;

    /// <summary>
    /// Team whose turn was current when the owner was placed and registered; only that team's turn
    /// starts advance the countdown.
    /// </summary>
    private Team placedOnTeam;

    /// <summary>
    /// GetAreaOfEffect clears this dictionary first and then returns it, so a caller that keeps the
    /// result finds it emptied and refilled by the next call.
    /// </summary>
    private Dictionary<Vector3Int, CoordTargetInfo> nodesInRange = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    public bool HasExploded { get; private set; } = false;

    /// <summary>
    /// Countdown icon. OnTurnStart hides and drops it on every counted turn and redraws it while
    /// the count is still above zero.
    /// </summary>
    private UIGridIcons.IconRenderer iconRenderer = null;

    /// <summary>
    /// Started on placement from the None animation entry, then faded out and released when the
    /// bomb explodes.
    /// </summary>
    FMOD.Studio.EventInstance loopingSFX;

    /// <summary>
    /// These are the stats read through TryGetStat by this class.
    /// </summary>
    protected override Ability.Stat[] RequiredStats => new Ability.Stat[]
    {
        Ability.Stat.Damage,
        Ability.Stat.AoERadius,
        Ability.Stat.ShoveStrength,
        Ability.Stat.AoERadiusMode,
        Ability.Stat.StatusChance
    };

    public TemporaryAbility[] _BuffsToApply => buffsToApply;

    public override void CheckIDIsInitialized()
    {
        base.CheckIDIsInitialized();

        // Each buff asset is initialized as well, so the buffs can be added to actors by
        // identifier later.
        foreach(var b in buffsToApply)
        {
            b.CheckIDIsInitialized();
        }
    }

    /// <summary>
    /// Copies only the explosion flag and the placing team. The countdown, icon, sound handle and
    /// cached area on this instance are left unchanged, and the base class copy is not called.
    /// </summary>
    public override void CopyAbility(Ability abil)
    {
        HasExploded = (abil as AbDelayedExplode).HasExploded;
        placedOnTeam = (abil as AbDelayedExplode).placedOnTeam;
    }

    public override Dictionary<Vector3Int, CoordTargetInfo> GetAreaOfEffect(Vector3Int unitCoord, Vector3Int targetCoord)
    {
        nodesInRange.Clear();

        // Both stats are needed. The radius mode is cast to RangeMode for the range search.
        if(TryGetStat(Ability.Stat.AoERadiusMode, out int aoeRadiusMode) && TryGetStat(Ability.Stat.AoERadius, out int aoeRadius))
        {
            // The owner's coord is added before the dictionary is handed to the range search.
            nodesInRange.Add(unitCoord, default);
            nodesInRange = GM.Inst.Grid.GetNodesInRange(unitCoord, nodesInRange, aoeRadius, float.MaxValue, State.Active, OccupySpace.None, V3IStep.VoluntaryMovement, (RangeMode)aoeRadiusMode, 1);
        }
        else
        {
            Debug.LogError("Failed to find AOE range in AbDelayedExplode");
        }

        return nodesInRange;
    }

    /// <summary>
    /// placedOnTeam is only updated when registration in the global list succeeds and a current
    /// team exists. Otherwise it keeps its previous value.
    /// </summary>
    public override void OnOwnerAddedToGrid(State state)
    {
        if(GM.Inst.TryGetActorAbilityData(Owner, state, out var actorData))
        {
            if (actorData.TryAddAbilityToGlobalList(state, this))
            {
                if(GM.Inst.TryGetCurrentTeam(out var team))
                {
                    placedOnTeam = team.team;
                }
            }
        }

        if (abilityAAnimSFX.TryGetValue(AnimationEventType.None, out var anim))
        {
            anim.TryPlay(out loopingSFX, Owner.ActiveState.coord);
        }

        // Every placement restarts the countdown, and the icon drawn next shows this value.
        instanceTurnCount = turnCount;
        DrawOverheadIcon();
    }

    public override void OnActionCalculationStart()
    {
        HasExploded = false;
    }

    /// <summary>
    /// Worked example: turnCount 2, placed on the player's turn. The player's next turn start
    /// lowers the count to 1 and redraws the icon as CountOne. The player's turn start after that
    /// lowers it to 0 and explodes. Other teams' turns change nothing.
    /// </summary>
    public override void OnTurnStart(Team team)
    {
        base.OnTurnStart(team);

        if (HasExploded || team != placedOnTeam)
        {
            return;
        }

        instanceTurnCount--;

        // The icon is removed on every counted turn. The else branch at the end redraws it with
        // the new number unless the bomb explodes.
        if(iconRenderer != null)
        {
            iconRenderer.Hide(0.15f);
            iconRenderer.flaggedForRemoval = true;
            iconRenderer = null;
        }

        if (instanceTurnCount == 0)
        {
            ActionData action = ActionData.Create(Owner, Owner.CalcState.coord, Owner.CalcState.coord);

            // Set before any steps are built, so PostActionStep and later turn starts treat the
            // bomb as spent.
            HasExploded = true;

            if (loopingSFX.isValid())
            {
                loopingSFX.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                loopingSFX.release();
            }
            if (TryGetStat(Ability.Stat.AoERadius, out int aoeRadius))
            {
                AAnims.AArgs aArgs = default;
                aArgs.floatArg0 = aoeRadius;
                aArgs.floatArg1 = timeUntilRemoval;
                aArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Start1, out var pfx) ? pfx : default;
                aArgs.vector3Arg0 = Owner.ActiveState.coord;
                aArgs.sfxEventArg0 = onDeathSFX;
                aArgs.boolArg0 = true;

                // delayStep is the tail of the step chain. A null tail puts the first step at the
                // start. The tail only advances when an add succeeds, so a failed add leaves the
                // next step attached to the last successful one.
                ActionStep delayStep = null;
                ActionStep explodeStep = new ActionStep(Owner, ActionTrigger.Create(ActionTrigger.TriggerType.InLine, null, Vector3Int.zero, 1), AAnim.Explode, aArgs);
                if(action.TryAddNextStep(delayStep, explodeStep) == StepAddResult.Success)
                {
                    delayStep = explodeStep;
                }
                ActionStep explodeIconStep = ActionStep.CreateVisualStep(Owner, VisualStep.DrawActiveIcon, Owner.CalcState.coord, Icon.Bomb, CommonGraphic.Default, UIGridIcons.LifeSpan.EndOfTurn, 1f);
                if (action.TryAddNextStep(delayStep, explodeIconStep) == StepAddResult.Success)
                {
                    delayStep = explodeIconStep;
                }
                ActionStep stapleBlowStep = ActionStep.CreateAbility(Owner, AbilityStep.None, this, null);
                if (action.TryAddNextStep(delayStep, stapleBlowStep) == StepAddResult.Success)
                {
                    delayStep = stapleBlowStep;
                }
                ActionStep removeFromGridStep = ActionStep.CreateActor(Owner, ActorStep.RemoveFromGrid);
                if (action.TryAddNextStep(delayStep, removeFromGridStep) == StepAddResult.Success)
                {
                    delayStep = removeFromGridStep;
                }

                // The blast is centred on the owner's calc coord. The owner itself and any
                // untargetable actor are skipped.
                foreach (var node in GetAreaOfEffect(Owner.CalcState.coord, Owner.CalcState.coord))
                {
                    var actors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, node.Key);
                    for(int i = 0; i < actors.Count; ++i)
                    {
                        Actor actor = actors[i];
                        if (actor == Owner)
                        {
                            continue;
                        }
                        if (actor.IsTargetable(State.Calc) == false)
                        {
                            continue;
                        }
                        bool shoved = false;
                        // Records the chain tail before this actor's shove, so the damage display
                        // can be tied to the point before the shove.
                        ActionStep lastStep = delayStep;

                        //Shove first. This is important so that if the unconscious person is near some damage tiles, they aren't hit by that damage.
                        //We want this calculation to reflect the player's perception of what will happen.
                        if (TryGetStat(Ability.Stat.ShoveStrength, out int shoveStrength) && shoveStrength != 0)
                        {
                            // The direction points from the bomb to the actor's tile, so actors
                            // are pushed away from the blast centre.
                            Vector3Int shoveDir = node.Key - Owner.CalcState.coord;
                            if (ActionGenerator.TryAddShoveToAction(actor, shoveDir.ToNormalDirection(), shoveStrength, action, delayStep, out var shoveStep, occupyingSpace:actor.CalcState.occupyingSpace) == StepAddResult.Success)
                            {
                                // The shared tail moves onto the shove. Steps for every later
                                // actor in the loop are therefore chained after this shove.
                                delayStep = shoveStep;
                                shoved = true;

                                if(BM.Inst.TryGetBarkForActor(actor, BarkType.Defend, 8, out var barkKey))
                                {
                                    shoveStep.onAnimStartBarkKey = barkKey;
                                }
                            }
                        }

                        // Damage is only applied if the actor is still alive in the calc state
                        // after any shove, and buffs are only rolled in that same case.
                        if (TryGetStat(Ability.Stat.Damage, out int damage) && actor.IsAlive(State.Calc))
                        {
                            // A shoved actor already animates from the shove, so its damage step
                            // uses no Damaged animation.
                            AAnim anim = shoved ? AAnim.None : AAnim.Damaged;
                            ActionStep hpStep = ActionStep.CreateInt(actor, IntStep.ModifyHP, -damage, null, anim, default, DamageSource.Explosion);
                            hpStep.animArgs.pfxData0 = manualPFXData.TryGetValue(VFXType.Hit1, out var hitPfx) ? hitPfx : default;

                            // Only a shoved actor's damage step becomes the new tail. Damage steps
                            // for unshoved actors all hang off the same current tail.
                            if (action.TryAddNextStep(delayStep, hpStep) == StepAddResult.Success)
                            {
                                if (shoved)
                                {
                                    //Makes sure shove causes this step to animate at the end
                                    action.TryDisplayHPModStepSeperately(hpStep, lastStep);
                                    delayStep = hpStep;
                                }
                            }

                            //BUFFS
                            ApplyBuffs(action, delayStep, actor);
                        }
                    }
                }

                // The action is only injected if at least one step was added.
                if(action.steps.Count > 0)
                {
                    GM.Inst.InjectAction(action);
                }
            }
            else
            {
                Debug.LogError("Failed to find area of effect for AbDelayedExplode");
            }
        }
        else
        {
            DrawOverheadIcon();
        }
    }

    /// <summary>
    /// Does nothing once exploded. Otherwise it acts only on movement steps, and the area is
    /// computed around the owner's active coord.
    /// </summary>
    public override bool PostActionStep(ActionData action, ActionStep step)
    {
        if(HasExploded)
        {
            return true;
        }

        if((step.v3iStep & V3IStep.Movement) != 0)
        {
            if(TryGetStat(Ability.Stat.AoERadius, out int aoeRadius))
            {
                var nodes = GetAreaOfEffect(Owner.ActiveState.coord, Owner.CalcState.coord);

                Vector3Int lastTile = Util.NULL_V3I;

                lastTile = step.GetLastV3I();                

                // The preview is added only when the moved actor's final tile lies in the blast
                // area. It lasts for the selection phase.
                if (nodes.ContainsKey(lastTile))
                {
                    var aoeStep = ActionStep.CreateVisualStep(Owner, VisualStep.DrawCalcAoE,
                        new List<Vector3Int>(nodes.Keys),
                        Icon.Overwatch,
                        CommonGraphic.Default,
                        UIGridIcons.LifeSpan.SelectionPhase);
                    action.TryAddNextStep(step, aoeStep);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The roll is an integer from 0 to 100 inclusive and passes when it is at or below
    /// StatusChance. For example, a chance of 30 passes on 31 of the 101 possible rolls. On a pass,
    /// every buff is added after the same step.
    /// </summary>
    protected void ApplyBuffs(ActionData action, ActionStep step, Actor actor)
    {
        int randomValue = UnityEngine.Random.Range(0, 101);
        if (TryGetStat(Ability.Stat.StatusChance, out int statusChance) && randomValue <= statusChance)
        {
            if ((buffsToApply?.Length ?? 0) > 0)
            {
                //Reverse order since this ability will always be first in the list
                for (int i = buffsToApply.Length - 1; i >= 0; --i)
                {
                    var temporaryAbility = buffsToApply[i];

                    ActionStep buffStep = ActionStep.CreateAbility(actor, AbilityStep.AddAnInstanceToActor, temporaryAbility);

                    action.TryAddNextStep(step, buffStep);
                }
            }
        }
    }

    protected override void OnSetupCustomDescription(DisplayString displayString)
    {
        // The description shows the configured countdown, not the live one.
        CommonUI.Inst.ApplyFormattingManual(turnCount, displayString, CommonUI.FormatTag.Turns);
    }

    /// <summary>
    /// Counts of 2 and 3 get their own icons, and any other value shows CountOne. The icon loops a
    /// fade pulse, follows the owner's transform and lives until OnTurnStart removes it.
    /// </summary>
    private void DrawOverheadIcon()
    {
        Icon icon;
        switch (instanceTurnCount)
        {
            case 2: icon = Icon.CountTwo; break;
            case 3: icon = Icon.CountThree; break;
            default: icon = Icon.CountOne; break;
        }

        var animData = new UIGridIcons.IconAnimData
        {
            isLooping = true,

            floatArg0 = 3f,
            floatArg1 = 1f,
            floatArg2 = 0.2f,

            iconAnim = UIGridIcons.IconAnim.FadePulse,
            billboard = UIGridIcons.Billboard.ToCamera,
        };

        iconRenderer = UIM.Inst.UIGridIcons.DrawOverheadIcon(Owner.ActiveState.coord,
        icon,
        actorXform: Owner.transform, scaleOffset: 0.5f, heightOffset: 0.5f, angle: 90f,
        lifeSpan: UIGridIcons.LifeSpan.Infinite, animData: animData);
    }
}
