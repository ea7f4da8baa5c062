using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Simple mission step that removes the selected grid blockers.
/// Currently only supports a list as we are unlikely to ever need to remove one thing from the list.
/// </summary>
public class RemoveBlockerStep : MissionStep
{
    [SerializeField, HideInInspector]
    private int[] blockerIdxs;
    /// <summary>
    /// Exposed for the grid, which reads this step's indices when removing blockers.
    /// </summary>
    public int[] BlockerIdxs => blockerIdxs;
    [SerializeField, HideInInspector]
    private List<string> blockerNames;
    public List<string> BlockerNames => blockerNames;

    #region Base Attribute Settings

    /// <summary>
    /// Tweaks to UI elements for gameplay/menus.
    /// </summary>
    public override bool IsGameplay() { return false; }

    #endregion

    protected override void SkipInternal() { }

    /// <summary>
    /// Doesn't actually block anything - just used to change behaviour.
    /// </summary>
    public override bool IsBlocking(){ return false; }

    protected override void StartInternal() {
        // The grid reads the blockers from this step itself; the return value is ignored and the
        // step completes either way.
        GM.Inst.Grid.TryRemoveGridBlockers(this);
        OnComplete();
    }

    /// <summary>
    /// Get the string description of the blockers being removed.
    /// </summary>
    public override string ToString() {
        if(blockerIdxs == null)
            return base.ToString();
        string s = "";
        for (int i = 0; i < blockerIdxs.Length; i++)
        {
            // Indices beyond the names list are shown as INVALIDIDX rather than throwing.
            if(blockerNames.Count > blockerIdxs[i])
                s += blockerNames[blockerIdxs[i]] + ", ";
            else
                s += "INVALIDIDX, ";
        }
        return "Remove Blocker(s) " + s;
    }
}
