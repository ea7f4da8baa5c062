/*
 * Sets which HUD panels are hidden, refreshes the UI for either the current actor's team or a
 * fixed override team, and completes immediately.
 */
using NaughtyAttributes;
using UnityEngine;

public class HideHudStep : MissionStep
{
    [SerializeField]
    [EnumFlags]
    private UIM.HideHUD hidePanels = 0;

    [SerializeField]
    private bool useCurrentTeam = true;

    [SerializeField, HideIf("useCurrentTeam")]
    private Team overrideTeam;

    public override bool IsGameplay() { return false; }

    public override bool IsBlocking() { return false; }

    protected override void StartInternal()
    {
        UpdateHUD();
        OnComplete();
    }

    protected override void SkipInternal() { }

    private void UpdateHUD() 
    {
        // Replaces the whole flag set instead of adding to it, so a value of 0 shows every panel.
        UIM.Inst.hideHudValues = hidePanels;

        Team team = Team.None;
        Actor currentActor;
        // With useCurrentTeam set and no current actor, the team stays None.
        if (useCurrentTeam && GM.Inst.TryGetCurrentActor(out currentActor))
        {
            team = currentActor.Team;
        }
        else if (!useCurrentTeam)
        {
            team = overrideTeam;
        }

        UIM.Inst.RefreshUIForTeam(team, true);
    }

    public override string ToString() 
    {
        if((int)hidePanels != 0)
        {
            return "Hide bits of the HUD";
        }
        else
        {
            return " Show the HUD";
        }
    }
}
