/*
 * Asset storing one cutscene's node list and a camera-mode flag. For each of three roles it also
 * stores an actor type, with None as the default, and four DisplayString line sets labelled A to
 * D.
 */
using RoboRyanTron.SearchableEnum;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Cutscene : ScriptableObject
{
    /// <summary>
    /// Returns the list itself rather than a copy, so callers that change it change the asset's
    /// serialized nodes.
    /// </summary>
    public List<CutsceneNode> CutsceneNodes => cutsceneNodes;

    #region Dialogue Lines
    /// <summary>
    /// Public but hidden from the default inspector, so it is not edited through the standard
    /// fields.
    /// </summary>
    [SerializeField, HideInInspector]
    public bool suppressCamModeChange;
    [SerializeField, HideInInspector]
    private List<CutsceneNode> cutsceneNodes = new List<CutsceneNode>();

    [Header("Replace Actors with Roles"), SearchableEnum]
    public PoolableActorType replaceWithRole1 = PoolableActorType.None;
    [SearchableEnum]
    public PoolableActorType replaceWithRole2 = PoolableActorType.None;
    [SearchableEnum]
    public PoolableActorType replaceWithRole3 = PoolableActorType.None;

    [Space]
    public DisplayString role1_ALines;
    public DisplayString role1_BLines;
    public DisplayString role1_CLines;
    public DisplayString role1_DLines;
    [Space]
    public DisplayString role2_ALines;
    public DisplayString role2_BLines;
    public DisplayString role2_CLines;
    public DisplayString role2_DLines;
    [Space]
    public DisplayString role3_ALines;
    public DisplayString role3_BLines;
    public DisplayString role3_CLines;
    public DisplayString role3_DLines;
    #endregion
}
