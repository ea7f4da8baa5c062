/// <summary>
/// Simple mission step triggering a team refresh.
/// Can optionally refresh only AP.
/// </summary>
public class RefreshTeamStep : MissionStep {

    [UnityEngine.SerializeField]
    private Team team;
    [UnityEngine.SerializeField]
    private bool apOnly;

    #region Base Attribute Settings

    /// <summary>
    /// Tweaks to UI elements for gameplay/menus.
    /// </summary>
    public override bool IsGameplay() { return false; }


    /// <summary>
    /// Doesn't actually block anything - just used to refresh the team
    /// </summary>
    public override bool IsBlocking() { return false; }

    #endregion

    protected override void SkipInternal() { }

    protected override void StartInternal() {
        // The third argument is passed as true by this step; apOnly limits the refresh to action
        // points.
        GM.Inst.RefreshTeam(team, apOnly, true);
        OnComplete();
    }

    /// <summary>
    /// Get the string description of the refreshed team.
    /// </summary>
    public override string ToString() {
        // The text says AP even when apOnly is false and the whole team is refreshed.
        return $"Refresh {team} AP";
    }

}
