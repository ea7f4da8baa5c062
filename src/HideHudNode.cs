/*
 * Applies a set of HUD panel flags to hide, then refreshes the UI for a team. It does the same
 * whether the node is run or skipped.
 */
using UnityEngine;

public class HideHudNode : CutsceneNode
{
    [Header("This will only work if missionStep shows HUD")]

    [SerializeField]
    [EnumFlags]
    private UIM.HideHUD hidePanels;

    [SerializeField]
    private bool useCurrentTeam = true;
    [SerializeField]
    [NaughtyAttributes.HideIf("useCurrentTeam")]
    private Team overrideTeam;

    public override void Skip()
    {
        SetUI();
    }

    protected override System.Collections.IEnumerator RunNode()
    {
        SetUI();
        yield break;
    }

    private void SetUI()
    {
        // The flags are written before the refresh so the refresh uses them.
        UIM.Inst.hideHudValues = hidePanels;
        // Stays Team.None when useCurrentTeam is set but there is no current actor.
        Team teamToRefresh = Team.None;
        if (useCurrentTeam)
        {
            Actor actor;
            if(GM.Inst.TryGetCurrentActor(out actor))
            {
                teamToRefresh = actor.Team;
            }
        }
        else
        {
            teamToRefresh = overrideTeam;
        }

        UIM.Inst.RefreshUIForTeam(teamToRefresh);
    }

    public override string LocalToString()
    {
        return "Hiding Hud Panels " + hidePanels.ToString();
    }
}
