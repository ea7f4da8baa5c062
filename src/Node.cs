/*
 * Represents one grid cell, located by its world position, that keeps per-State lists of the
 * actors standing on it plus links to neighbouring cells. OnLevelStart must run before any other
 * runtime call: it fixes the coordinate, creates the neighbour list and allocates one actor list
 * for every State below MAX, and Cleanup releases them. The blocking and cover queries scan the
 * actors for a given State and ask each actor's abilities, fetched through GM.Inst.
 * ResetNodeActorsState copies the Active list into Calc and clears the alteration flag that adding
 * and removing set. Equality and hashing use only the x and z coordinates.
 */
using Syvebex.Common;
using System.Collections.Generic;
using UnityEngine;
using NaughtyAttributes;
using System;
using System.Diagnostics;

/// <summary>
/// A single cell of our grid
/// </summary>
[SelectionBase]
[RequireComponent(typeof(Snap))]
[ExecuteInEditMode]
public class Node : MonoBehaviour, System.IEquatable<Node>, IEqualityComparer<Node>
{
    public enum DebugRenderFlag
    {
        Node = 1 << 0,
        Actors = 1 << 1,
        Grid = 1 << 2,
        Surface = 1 << 3
    }

    public enum HighlightRegion
    {
        Inner,
        Outer,
        MAX,
    }

    public static readonly Color CLEAR_NODE = new Color(0.6f, 0.6f, 0.6f);
    public static readonly Color NODE_EDGE = new Color(0, 1, 1, 0.4f);
    public static readonly Color ATTACK_NODE = new Color(0.8f, 0.4f, 0.4f);

    /// <summary>
    /// Cached from coord in OnLevelStart; equality and hashing read only these, so the y component
    /// never distinguishes nodes.
    /// </summary>
    private int x, z;
    public Vector3Int Coord { get { return coord; } }
    private Vector3Int coord;

    [EnumFlags] public DebugRenderFlag nodeRenderMode = DebugRenderFlag.Node | DebugRenderFlag.Actors;

    public ID ID { get; private set; }

    private TextMesh debugText = null;
    public MeshRenderer debugRenderer = null;

    [SerializeField, NaughtyAttributes.ReadOnly] private Color _debugSurfaceColor;
    private DebugRenderFlag lastRenderMode;

    public List<Node> Neighbours { get; private set; }

    private StateWrapper<List<Actor>> actors;

    [SerializeField, OnValueChanged("UpdateDebugSurfaceColor")] private SurfaceParameter surfaceParam;

    public SurfaceParameter SurfaceParam { get { return surfaceParam; } }

    public bool haveNodeActorsBeenAltered;

    public void OnLevelStart()
    {
        ID = ID.Initialize();
        debugText = GetComponentInChildren<TextMesh>(true);

        // The position is converted once here; moving the node afterwards does not update coord.
        coord = base.transform.position.ToVector3Int();

        x = coord.x;
        z = coord.z;

        Neighbours = new List<Node>();
        actors = new StateWrapper<List<Actor>> ();

        // Allocates one list per State from 0 up to, but not including, MAX; the 64 is only an
        // initial capacity.
        for (State i = 0; i < State.MAX; ++i)
        {
            actors[i] = new List<Actor>(64);
        }
    }

    public void Cleanup()
    {
        Neighbours.Clear();
        Neighbours = null;

        // After this loop, actor and neighbour queries have no lists to read until OnLevelStart
        // runs again.
        for (State i = 0; i < State.MAX; ++i)
        {
            actors[i].Clear();
            actors[i] = null;
        }
        actors = null;

        debugText = null;
        debugRenderer = null;
    }

    public void OnLevelEnd()
    {
        List<Actor> activeActors = actors[State.Active];
        
        if (activeActors != null)
        {
            foreach (Actor actor in activeActors)
            {
                if (actor != null)
                {
                    actor.OnLevelEnd();
                }
            }
        }
    }

    // <summary>
    // The only option for adding connections. It's the result of the builder all setting up and cleaning up.
    // </summary>
    public void AddNeighbour(Node neighbour)
    {
        // List.Contains compares with Equals(Node), so a different node at the same x and z also
        // counts as a duplicate and is not added.
        if (Neighbours.Contains(neighbour))
            return;

        Neighbours.Add(neighbour);
    }

    private void OnDrawGizmos()
    {
        if(Util.Is(nodeRenderMode, DebugRenderFlag.Surface))
        {
            Gizmos.color = _debugSurfaceColor;
            Gizmos.DrawCube(transform.position + (new Vector3(0, -0.2f, 0)), Vector3.one * 0.5f);
        }
    }

    /// <summary>
    /// Runs when surfaceParam changes in the inspector: it keeps the debug colour if that colour
    /// already maps to the current parameter, and otherwise replaces it with the first colour for
    /// SurfaceParam passed through RepA(1).
    /// </summary>
    private void UpdateDebugSurfaceColor()
    {
        CommonBase<CommonSurface>.LoadCommonAssetInstance();

        SurfaceParameter param;
        if (!CommonBase<CommonSurface>.Inst.TryGetSurfaceForColor(_debugSurfaceColor, out param))
        {
            _debugSurfaceColor = CommonBase<CommonSurface>.Inst.GetColorsForParam(SurfaceParam)[0].RepA(1);
        }
        else if (param != SurfaceParam)
        {
            _debugSurfaceColor = CommonBase<CommonSurface>.Inst.GetColorsForParam(SurfaceParam)[0].RepA(1);
        }
    }

    /// <summary>
    /// Calls are compiled away unless CS_DEBUG is defined; null or empty text hides the label
    /// rather than showing it blank.
    /// </summary>
    [Conditional("CS_DEBUG")]
    public void SetDebugText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            debugText.gameObject.SetActive(false);
        }
        else
        {
            debugText.gameObject.SetActive(true);
            debugText.text = text;
        }
    }

    public void UpdateRenderMode()
    {
        if (debugRenderer != null)
        {
            debugRenderer.enabled = (nodeRenderMode & DebugRenderFlag.Node) != 0;
        }
    }

    /// <summary>
    /// Returns true at the first ability of any actor in this state that reports blocking fire for
    /// the team; actors without ability data in that state are skipped.
    /// </summary>
    public bool CanBlockFire(State state, Team team)
    {
        List<Actor> actorsAtCoord = actors[state];

        foreach (Actor actor in actorsAtCoord)
        {
            ActorAbilityData actorAbilityData;
            if (GM.Inst.TryGetActorAbilityData(actor, state, out actorAbilityData))
            {
                foreach (Ability ability in actorAbilityData.allAbilities[state])
                {
                    if (ability.OnGetBlocksFire(team))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Same scan as CanBlockFire, but asks each ability whether it blocks overlap for the team.
    /// </summary>
    public bool CanBlockOverlap(State state, Team team)
    {
        List<Actor> actorsAtCoord = actors[state];

        foreach (Actor actor in actorsAtCoord)
        {
            ActorAbilityData actorAbilityData;
            if (GM.Inst.TryGetActorAbilityData(actor, state, out actorAbilityData))
            {
                foreach (Ability ability in actorAbilityData.allAbilities[state])
                {
                    if (ability.OnGetBlocksOverlap(team))
                        return true;
                }
            }
        }

        return false;
    }

    public bool CanProvideCover(State state, Team team, Actor ignoreActor = null)
    {
        List<Actor> actorsAtCoord = actors[state];

        foreach (Actor actor in actorsAtCoord)
        {
            // ignoreActor is tested through Unity's object-to-bool conversion, so a null or
            // destroyed reference ignores nothing.
            if (ignoreActor && actor == ignoreActor)
                continue;

            ActorAbilityData actorAbilityData;
            if (GM.Inst.TryGetActorAbilityData(actor, state, out actorAbilityData))
            {
                foreach (Ability ability in actorAbilityData.allAbilities[state])
                {
                    if (ability.OnGetProvideCover(team))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the live list, so callers that change it alter the node directly without setting
    /// haveNodeActorsBeenAltered.
    /// </summary>
    public List<Actor> GetActors(State state)
    {
        return actors[state];
    }

    /// <summary>
    /// Returns false and leaves the flag unchanged when the actor is already listed for that state.
    /// </summary>
    public bool AddActorToNode(State state, Actor actor)
    {
        if (!actors[state].Contains(actor))
        {
            actors[state].Add(actor);
            haveNodeActorsBeenAltered = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sets the flag even when the actor was not in the list.
    /// </summary>
    public void RemoveActorFromNode(State state, Actor actor)
    {
        actors[state].Remove(actor);
        haveNodeActorsBeenAltered = true;
    }

    /// <summary>
    /// Makes Calc a copy of Active, discarding any changes made only to Calc, then clears the
    /// alteration flag.
    /// </summary>
    public void ResetNodeActorsState()
    {
        actors[State.Calc].Clear();
        actors[State.Calc].AddRange(actors[State.Active]);

        haveNodeActorsBeenAltered = false;
    }

    public void SetSurfaceParam(SurfaceParameter param, Color debugColor = default(Color))
    {
        surfaceParam = param;
        _debugSurfaceColor = debugColor;
    }

    /// <summary>
    /// Nodes stacked at different heights with the same x and z compare equal.
    /// </summary>
    public bool Equals(Node other)
    {
        return x == other.x && z == other.z;
    }

    public bool Equals(Node x, Node y)
    {
        return x.x == y.x && x.z == y.z;
    }

    public int GetHashCode(Node obj)
    {
        // Hashes only x and z, so it follows the x/z equality in hashed collections.
        return unchecked((obj.x * 397) ^ obj.z);
    }
}
