/*
 * Tracks one team: its members are found by filtering the grid's active actors by team, and its
 * energon points are kept per state as a clamped value plus a separate offset. Changes to Active
 * EP report milestones through GM.Inst.SM, while Calc can be reset from Active. Every EP method
 * does nothing, or reads 0, while the level disallows energon gain.
 */
using System.Collections.Generic;
using UnityEngine;

public class TeamData {
    public Team team;
    /// <summary>
    /// Rebuilt from the grid on every access, so IsAlive, NumAliveActors, ToString and the tutorial
    /// helper each pay for a full scan.
    /// </summary>
    public List<Actor> Actors {
        get {
            List<Actor> actors = new List<Actor>();
            var actorsInGame = new List<Actor>(GM.Inst.Grid.GetActors(State.Active));
            for(int i = 0;i < actorsInGame.Count;i++) {
                if(actorsInGame[i].Team == team) {
                    actors.Add(actorsInGame[i]);
                }
            }
            return actors;
        }
    }
    public const int MAX_EP = 100;
    public const int HALF_MAX_EP = 50;

    StateWrapper<EPData> currentEp = new StateWrapper<EPData>();

    public TeamData(Team team) {
        this.team = team;
        for(int s=0;s<2;s++) {
            currentEp[(State)s] = new EPData();
        }
    }

    public override string ToString() {
        return "Team Data (" + team.ToString() + ", " + Actors.Count + " members)";
    }

    public bool IsAlive(State state = State.Active) {
        foreach(Actor a in Actors) {
            if(a.IsAlive(state)) {
                return true;
            }
        }
        return false;
    }

    public int NumAliveActors(State state = State.Active) {
        int total = 0;
        foreach(Actor a in Actors) {
            if(a.IsAlive(state)) {
                total++;
            }
        }
        return total;
    }

    /// <summary>
    /// Copies the fields rather than the EPData reference, so Calc stays a separate object and
    /// later Calc changes do not reach Active.
    /// </summary>
    public void ResetToActiveState() {
        this.currentEp[State.Calc].offset = this.currentEp[State.Active].offset;
        this.currentEp[State.Calc].value = this.currentEp[State.Active].value;
    } 

    /// <summary>
    /// Reports value plus offset and returns true in every case, with 0 while energon gain is
    /// disallowed.
    /// </summary>
    public bool TryGetEp(out int ep, State state = State.Active) {
        if(!LM.Inst.EnergonGainAllowed) {
            ep = 0;
            return true;
        }
        EPData epData = currentEp[state];
        ep = epData.value;
        ep += epData.offset;
        return true;
    }

    public void ModifyEp(int epMod, State state = State.Active) {
        if(!LM.Inst.EnergonGainAllowed) {
            return;
        }
        EPData epData = currentEp[state];
        int oldValue = epData.value;
        epData.value = Mathf.Clamp(epData.value + epMod, 0, MAX_EP);
        if(state == State.Active) {
            // A milestone is crossing strictly above 50 or first reaching 100. Example: 40 + 15 =
            // 55 hits; 40 + 10 = 50 does not; 90 + 20 clamps to 100 and hits.
            bool isMilestoneHit = ((oldValue < HALF_MAX_EP && epData.value > HALF_MAX_EP) ||
                (oldValue < MAX_EP && epData.value == MAX_EP));
            // Called on every Active change, so a change that hits no milestone reports false.
            GM.Inst.SM.SetEnergonMilestoneHit(team, isMilestoneHit);
            if(isMilestoneHit && UIM.Inst.UIActionBar.IsShown) {
                CommonSounds.Inst.ultimateCharged.TryPlay();
            }

            if(epMod < 0) {
                GM.Inst.AutoTutorial.OnTeamSpendEP(team);
            }
        }
    }

    public void ModifyEpOffset(int epMod, State state) {
        if(!LM.Inst.EnergonGainAllowed) {
            return;
        }
        EPData epData = currentEp[state];
        // The offset has a floor of 0 but, unlike value, no upper clamp.
        epData.offset = Mathf.Max(epData.offset + epMod, 0);
    }

    class EPData {
        public int value;
        public int offset;
        public EPData() {
            this.value = 0;
            this.offset = 0;
        }
        public EPData(int epValue, int epOffset) {
            this.value = epValue;
            this.offset = epOffset;
        }
    }
    
    #region Tutorial Helpers
    /// <summary>
    /// Keeps actors with AP above 0 that can attack or move; livingOnly also drops those without an
    /// HP attribute or with HP at 0.
    /// </summary>
    public List<Actor> GetActorsWithUnusedAp(bool livingOnly=false) {
        List<Actor> availActors = new List<Actor>();
        foreach(Actor actor in Actors) {
            AtAP apAttribute;
            if(actor.TryGetAttribute(out apAttribute) && apAttribute.ap > 0) {
                AtHP hpAttribute;
                if(!livingOnly || (actor.TryGetAttribute(out hpAttribute) && hpAttribute.HP > 0)) {
                    if(actor.CanAttack || actor.CanMove) {
                        availActors.Add(actor);
                    }
                }
            }
        }
        return availActors;
    }
    #endregion
}
