/*
 * Draws grid-icon outlines around a set of grid coordinates. Each public entry point clears the
 * shared static area set, refills it (from dictionary keys, a list, or an actor's reachable
 * coordinates filtered by range and occupancy) and then calls InternalDrawPerimeter. That method
 * checks each coordinate's neighbours to find which sides face outside the set. It draws an edge
 * icon chosen and rotated by how many sides are open, and adds inner-corner icons where two
 * adjacent sides are inside but the diagonal between them is not. Because area and
 * inaccessableDirs are static, each draw replaces the previous contents.
 */
using System.Collections.Generic;
using UnityEngine;

public static class UIDrawPerimeter
{
    private const int DEFAULT_RENDER_ORDER = -9;
    
    /// <summary>
    /// Reused by every call. As a HashSet it drops repeated coordinates from list input, and
    /// Util.V3ICOMPARER decides which coordinates count as equal.
    /// </summary>
    private static HashSet<Vector3Int> area;
    /// <summary>
    /// Scratch set of the open directions of the coordinate being processed. It is cleared per
    /// coordinate, so its initial four values are never read.
    /// </summary>
    private static HashSet<Dir> inaccessableDirs;

    static UIDrawPerimeter()
    {
        area = new HashSet<Vector3Int>(Util.V3ICOMPARER);
        inaccessableDirs = new HashSet<Dir>() { Dir.Up, Dir.Down, Dir.Left, Dir.Right };
    }

    /// <summary>
    /// lifespan defaults to SelectionPhase, and the dictionary overload of DrawPerimeter never
    /// passes one, so its icons always get that default.
    /// </summary>
    private static void InternalDrawPerimeter(CommonGraphic color, float alpha, int renderOrder, bool fill = false, IconEffect iconEffect = IconEffect.None, UIGridIcons.LifeSpan lifespan = UIGridIcons.LifeSpan.SelectionPhase)
    {
        Icon icon = Icon.AccessibleArea;
        Vector3Int rot = new Vector3Int();
        var gridIcons = UIM.Inst.UIGridIcons;
        foreach (var coord in area)
        {
            inaccessableDirs.Clear();

            foreach (var dir in Util.ALL_DIRS)
            {
                var potentialPath = Util.Plus(coord, dir);

                // A side is open when the neighbour one step in that direction is not part of
                // area.
                if (!area.Contains(potentialPath))
                {
                    inaccessableDirs.Add(dir);
                }
            }

            Dir firstDir = Dir.MAX, secondDir = Dir.MAX;

            int loopCount = 0;

            // Takes the first two open directions in set enumeration order. Unfilled slots stay
            // Dir.MAX, but those slots are only read for counts where they were filled.
            foreach(var d in inaccessableDirs)
            {
                if (loopCount == 0)
                    firstDir = d;

                if(loopCount == 1)
                {
                    secondDir = d;
                    break;
                }

                loopCount++;
            }

            if (inaccessableDirs.Count > 0)
            {
                switch (inaccessableDirs.Count)
                {
                    case 1:
                        icon = fill ? Icon.PerimeterSingleFill : Icon.PerimeterSingle;
                        rot = firstDir.ToVector3Int();
                        break;
                    case 2:
                        // Opposite open sides, e.g. Left and Right, form a corridor piece rotated
                        // to the clockwise neighbour of firstDir.
                        if (firstDir.ToVector3Int() == Util.Negative(secondDir.ToVector3Int()))
                        {
                            icon = fill ? Icon.PerimeterTwoSideFill : Icon.PerimeterTwoSide;
                            rot = Util.GetClockwise(firstDir).ToVector3Int();
                        }
                        else
                        {
                            icon = fill ? Icon.PerimeterCornerFill : Icon.PerimeterCorner;
                            // Uses secondDir when it lies anticlockwise of firstDir, otherwise
                            // firstDir, so the corner gets the same rotation whichever of the two
                            // the set yields first.
                            var dirToStart = Util.GetAntiClockwise(firstDir);
                            if (secondDir == dirToStart)
                            {
                                // order is backwards make sure we get the right direction
                                rot = secondDir.ToVector3Int();
                            }
                            else
                            {
                                rot = firstDir.ToVector3Int();
                            }
                        }
                        break;
                    case 3:
                        icon = fill ? Icon.PerimeterThreeSideFill : Icon.PerimeterThreeSide;
                        // The single direction not in the open set is the side still connected to
                        // area, and it sets the rotation.
                        foreach (var v in Util.ALL_DIRS)
                        {
                            if (!inaccessableDirs.Contains(v))
                            {
                                rot = v.ToVector3Int();
                                break;
                            }
                        }
                        break;
                    case 4:
                        icon = fill ? Icon.PerimeterEnclosedFill : Icon.PerimeterEnclosed;
                        rot = Dir.Up.ToVector3Int();
                        break;
                }

                gridIcons.DrawIcon(coord, icon, renderOrder, false, rot, color, alpha, lifeSpan: lifespan, iconEffect: iconEffect);
            }
            else if (fill)
            {
                icon = Icon.PerimeterFill;
                rot = Dir.Up.ToVector3Int();

                gridIcons.DrawIcon(coord, icon, renderOrder, false, rot, color, alpha, lifeSpan: lifespan, iconEffect: iconEffect);
            }           

            // Skipped when three or more sides are open. Each check draws an inner corner when two
            // adjacent sides are inside but the diagonal between them is not. For example, Up and
            // Left inside with (-1,0,1) missing draws the icon with upDir Left, and the other
            // checks rotate through Up, Right and Down.
            if (inaccessableDirs.Count <= 2)
            {
                icon = Icon.PerimeterInnerCorner;

                if (!inaccessableDirs.Contains(Dir.Up) && !inaccessableDirs.Contains(Dir.Left) &&
                    !area.Contains(coord + new Vector3Int(-1, 0, 1)))
                {
                    gridIcons.DrawIcon(coord, icon, renderOrder, upDir: Dir.Left.ToVector3Int(), color: color, alpha: alpha, lifeSpan: lifespan, iconEffect: iconEffect);
                }

                if (!inaccessableDirs.Contains(Dir.Right) && !inaccessableDirs.Contains(Dir.Up) &&
                    !area.Contains(coord + new Vector3Int(1, 0, 1)))
                {
                    gridIcons.DrawIcon(coord, icon, renderOrder, upDir: Dir.Up.ToVector3Int(), color: color, alpha: alpha, lifeSpan: lifespan, iconEffect: iconEffect);
                }

                if (!inaccessableDirs.Contains(Dir.Down) && !inaccessableDirs.Contains(Dir.Right) &&
                    !area.Contains(coord + new Vector3Int(1, 0, -1)))
                {
                    gridIcons.DrawIcon(coord, icon, renderOrder, upDir: Dir.Right.ToVector3Int(), color: color, alpha: alpha, lifeSpan: lifespan, iconEffect: iconEffect);
                }

                if (!inaccessableDirs.Contains(Dir.Left) && !inaccessableDirs.Contains(Dir.Down) &&
                    !area.Contains(coord + new Vector3Int(-1, 0, -1)))
                {
                    gridIcons.DrawIcon(coord, icon, renderOrder, upDir: Dir.Down.ToVector3Int(), color: color, alpha: alpha, lifeSpan: lifespan, iconEffect: iconEffect);
                }
            }
        }
    }

    /// <summary>
    /// Only the dictionary keys are used; the CoordTargetInfo values are ignored.
    /// </summary>
    public static void DrawPerimeter(Dictionary<Vector3Int, CoordTargetInfo> drawArea, CommonGraphic color, float alpha = 1f, int renderOrder = DEFAULT_RENDER_ORDER, bool fill = false, IconEffect iconEffect = IconEffect.None)
    {
        area.Clear();
        area.UnionWith(drawArea.Keys);
        InternalDrawPerimeter(color, alpha, renderOrder, fill, iconEffect);
    }

    public static void DrawPerimeter(List<Vector3Int> drawArea, CommonGraphic color, float alpha, int renderOrder = DEFAULT_RENDER_ORDER, bool fill = false, IconEffect iconEffect = IconEffect.None, UIGridIcons.LifeSpan lifespan = UIGridIcons.LifeSpan.SelectionPhase)
    {
        area.Clear();
        area.UnionWith(drawArea);
        InternalDrawPerimeter(color, alpha, renderOrder, fill, iconEffect, lifespan);
    }

    public static void DrawPerimeterOfAccessibleArea(Vector3Int targetCoord, Actor actor, CommonGraphic color, bool forceMax = false, int renderOrder = DEFAULT_RENDER_ORDER, bool fill = false)
    {
        area.Clear();


        // Stays -1 unless the actor has AtMoveRange, forceMax is false and the target is in
        // accessibleArea, and this is the value passed to SetMovementActorAndRange.
        var moveCost = -1;
        // Without an AtMoveRange attribute this lets every accessibleArea coordinate pass the
        // weight test.
        var moveRange = float.MaxValue;
        var moveAlpha = 1f;
        
        if (actor.ActiveState.TryGetAttribute(out AtAP ap))
        {
            var maxAp = ap.maxAp;
        }

        if (actor.ActiveState.TryGetAttribute(out AtMoveRange mr))
        {
            if (forceMax)
            {
                // forceMax shows the range reachable with maximum AP.
                moveRange = mr.GetRangeForAp(ap.maxAp);
            }
            else if (actor.ActiveState.accessibleArea.ContainsKey(targetCoord))
            {
                // Converts the target's path weight to an AP cost, raised to at least 1, and shows
                // the whole range that cost buys. For example, a cost of 0 still shows the 1-AP
                // range.
                moveCost = mr.GetApCostOfRange(actor.ActiveState.accessibleArea[targetCoord].weight);
                moveRange = mr.GetRangeForAp(moveCost < 1 ? 1 : moveCost);
            }
            else
            {
                // Target outside the reachable area: show the current-AP range at half alpha.
                moveAlpha = 0.5f;
                moveRange = mr.GetRangeForAp(ap.ap);
            }
        }

        GM.Inst.SM.SetMovementActorAndRange(actor, moveCost);

        foreach (KeyValuePair<Vector3Int, CoordTargetInfo> v in actor.ActiveState.accessibleArea)
        {
            Node tempNode;

            // A coordinate is kept when its weight is within range, a grid node exists there, and
            // no active actor on it has occupyingSpace other than OccupySpace.None.
            if (v.Value.weight <= moveRange && GM.Inst.Grid.TryGetNodeAtCoord(v.Key, out tempNode))
            {
                var actors = tempNode.GetActors(State.Active);
                bool canDraw = true;
                for (var i = 0; i < actors.Count; ++i)
                {
                    if (actors[i].ActiveState.occupyingSpace != OccupySpace.None)
                    {
                        canDraw = false;
                        break;
                    }
                }

                if (canDraw != false )
                    area.Add(v.Key);
            }
        }

        InternalDrawPerimeter(color, moveAlpha, renderOrder, fill);
    }
}
