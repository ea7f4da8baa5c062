/*
 * Base for abilities that last a set number of turns. turnCounter drops at each start of the
 * owner's team's turn. Once it is 0, the ability expires either at the turn start of the team
 * recorded when it was applied, or, with no recorded team, after the round-end team completes its
 * turn. Expiry injects an action that removes one instance of the ability. Adding or removing the
 * ability toggles aura and shader effects on the owner's avatar.
 */
using UnityEngine;

public class TemporaryAbility : Ability {
    protected Team appliedTeam;

    public int TurnCounter {
        get {
            return turnCounter;
        }
    }

    protected ParticlePrefab selectedPFX;

    [SerializeField]
    protected int turnCounter = 2;

    protected override Stat[] RequiredStats {
        get {
            return new Stat[] {
                Stat.ActionType,
                Stat.TargettingMode,
                Stat.ShaderEffect,
            };
        }
    }

    public override bool ShowOnTextStack {
        get {
            return true;
        }
    }

    /// <summary>
    /// Copies only the turn count and applied team, without calling the base; the cast throws if
    /// abil is not a TemporaryAbility.
    /// </summary>
    public override void CopyAbility(Ability abil) {
        turnCounter = ((TemporaryAbility)abil).turnCounter;
        appliedTeam = ((TemporaryAbility)abil).appliedTeam;
    }

    public override void OnAbilityAdded() {
        base.OnAbilityAdded();

        if(IsBuff || IsDebuff) {
            PFXData auraPfx = IsBuff ? CommonGraphics.Inst.buffAura : CommonGraphics.Inst.debuffAura;
            Owner.Avatar.PlayAuraEffect(auraPfx);
            TeamData currentTeam;
            // appliedTeam is recorded only for buffs and debuffs, and whether it is Team.None
            // decides which expiry path applies.
            if(GM.Inst.TryGetCurrentTeam(out currentTeam)) {
                appliedTeam = currentTeam.team;
            }
        }
        int shaderIdx;
        if(TryGetStat(Ability.Stat.ShaderEffect, out shaderIdx)) {
            Owner.Avatar.TrySetShaderEffectActive((ActorShaderEffect)shaderIdx, true);
        }
    }

    public override void OnOwnerSelected() {
        base.OnOwnerSelected();

        if(!selectedPFX || (selectedPFX && !selectedPFX.isPlaying)) {
            PFXData pfxData;
            if(this.manualPFXData.TryGetValue(VFXType.Start1, out pfxData)){
                Owner.Avatar.TryAddVFXQueue(pfxData.particleType);
            }
        }
    }

    public override void OnActionCalculationStart() {
        base.OnActionCalculationStart();
    }

    public override void OnTurnStart(Team team) {
        if(this.Owner.Team == team) {
            // Example with turnCounter 2: the owner's next two turn starts lower it to 1 and then
            // 0, each calling TurnCounterDecremented; the built action is injected only if it
            // gained steps.
            ActionData action = GetAction(Owner.ActiveState.coord, Owner.ActiveState.coord);
            if(turnCounter > 0) {
                turnCounter--;
                TurnCounterDecremented(action);
            }
            if(action.steps.Count > 0) {
                AddBarkToAction(action);
                GM.Inst.InjectAction(action);
            }
        }
        // Checked on every team's turn start, not just the owner's.
        if(appliedTeam != Team.None && appliedTeam.Is(team) && turnCounter == 0) {
            TurnCounterExpired(null);
        }
    }

    public override void OnTurnComplete(Team team) {
        if(appliedTeam == Team.None && CommonMission.Inst.RoundEndTeam == team && turnCounter == 0) {
            ActionData action = GetAction(Owner.ActiveState.coord, Owner.ActiveState.coord);
            TurnCounterExpired(action);
        }
    }

    protected virtual void TurnCounterDecremented(ActionData startAction) { }

    /// <summary>
    /// Ignores startAction and builds its own single-step removal action.
    /// </summary>
    protected virtual void TurnCounterExpired(ActionData startAction) {
        ActionData action = ActionData.Create(Owner, default(Vector3Int));
        ActionStep step = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, this);
        action.TryAddNextStep(null, step);
        GM.Inst.InjectAction(action);
    }

    public override void OnAbilityRemoved() {
        base.OnAbilityRemoved();

        Owner.Avatar.OnAuraRemoved();
        int shaderIdx;
        if(TryGetStat(Ability.Stat.ShaderEffect, out shaderIdx)) {
            Owner.Avatar.TrySetShaderEffectActive((ActorShaderEffect)shaderIdx, false);
        }
    }

    protected override void OnSetupCustomDescription(DisplayString displayString) {
        CommonUI.Inst.ApplyFormattingManual(turnCounter, displayString, CommonUI.FormatTag.Turns);
    }

    protected virtual void AddBarkToAction(ActionData action) { }

    /// <summary>
    /// Calls to this overload are removed unless CS_DEBUG is defined.
    /// </summary>
    [System.Diagnostics.Conditional("CS_DEBUG")]
    protected void ShowInfo(string text) {
        UIActorOverheadPanel overhead;
        Owner.TryGetOverheadUI(out overhead);
    }
    protected void ShowInfo(DisplayString displayString) {
        UIActorOverheadPanel overhead;
        if(Owner.TryGetOverheadUI(out overhead)) {
            overhead.TextStack.ShowOverheadText(displayString);
        }
    }
}
