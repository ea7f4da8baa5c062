using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns a list of grid coordinates into a smoothed line on a child LineRenderer. Point lists are
/// reused between draws, so ClearPath must run before each rebuild.
/// </summary>
public class UIDrawPath : MonoBehaviour
{
    private LineRenderer line;
    private Vector3 yAdjVector;
        
    private BezierSpline spline;
    private BezierCurve curve;

    private List<Vector3> calculatedPoints = new List<Vector3>(64);
    private List<Vector3> smoothedPoints = new List<Vector3>(64);
    private List<Vector3> initialPoints = new List<Vector3>(64);

    private const float MULTI_PATH_SPLIT_DISTANCE = 0.2f;
    private const float SPLINE_READS_MULTIPLIER = 2f;

    /// <summary>
    /// Must run before any draw or clear, since line and spline are only assigned here.
    /// </summary>
    public void OnLMAwake()
    {
        line = GetComponentInChildren<LineRenderer>();
        
        yAdjVector = new Vector3(0, CommonGraphics.Inst.IconYOffset, 0);

        spline = new BezierSpline(transform);
        curve = new BezierCurve(transform);
    }

    // draw the path in the object 
    public void DrawPath(List<Vector3Int> coords, Color color, int renderOrder = 0)
    {
        // An empty list leaves the previous path on screen because nothing is cleared.
        if (coords.Count == 0)
            return;

        ClearPath();

        foreach (var coord in coords)
            initialPoints.Add((Vector3)coord + yAdjVector);

        // Order matters: duplicates are offset first, so smoothing curves through the separated
        // points rather than through one shared point.
        CalculateDuplicateCoords();
        SmoothPath();
        DrawPath(color, renderOrder);
    }

    public void DrawPath(List<Vector3> coords, Color color, int renderOrder = 0)
    {
        if (coords.Count == 0)
            return;

        ClearPath();


        foreach (var coord in coords)
            initialPoints.Add(coord + yAdjVector);

        CalculateDuplicateCoords();
        SmoothPath();
        DrawPath(color, renderOrder);
    }

    /// <summary>
    /// Adds fake points to straight sections of the path to allow for smoothing bezier
    /// </summary>
    private void SmoothPath()
    {
        // With fewer than two points nothing is added, so the line ends up with zero positions.
        if (calculatedPoints.Count < 2) return;

        // first path point
        smoothedPoints.Add(calculatedPoints[0]);

        // Incoming direction is not normalized for the first corner, so the first curve's handles
        // scale with the length of the first segment.
        Vector3 fDir = calculatedPoints[1] - calculatedPoints[0];

        // build cubic bezier curves from the start to the end of the list (minus 1)
        for (var i = 1; i < calculatedPoints.Count - 1; i++)
        {
            var b = calculatedPoints[i];
            var dirC = (calculatedPoints[i+1] - b).normalized;
            
            
            // Each corner gets a four-point curve from half a step back along the incoming
            // direction to half a step forward along the outgoing one. For a corner at (1,0,0)
            // coming from (0,0,0) and going to (1,0,1), the points are (0.5,0,0), (0.75,0,0),
            // (1,0,0.25) and (1,0,0.5).
            curve.points[0] = b - fDir * 0.5f;
            curve.points[1] = b - fDir * 0.25f;
            curve.points[2] = b + dirC * 0.25f;
            curve.points[3] = b + dirC * 0.5f;

            spline.AddCurve(curve, true);

            fDir = dirC;
        }

        // Samples twice per control point. i / reads stays below 1, so the spline end is never
        // sampled; the final path point is appended separately after the loop.
        var reads = spline.ControlPointCount * SPLINE_READS_MULTIPLIER;

        // read from the Bezier splines
        for (var i = 0; i < reads; i++)
        {
            var pos = spline.GetPoint(i / reads);
            smoothedPoints.Add(pos);
        }

        // last path point
        smoothedPoints.Add(calculatedPoints[calculatedPoints.Count - 1]);
    }

    /// <summary>
    /// Adds offset markers to duplicate coords that may be generated from Entering and Exiting a zone
    /// </summary>
    private void CalculateDuplicateCoords()
    {
        // copy the initial points for modification
        calculatedPoints.AddRange(initialPoints);

        // loop through the initial points to check for duplicates
        for (var i = 0; i < initialPoints.Count; i++)
        {
            // When a coordinate appears again later, both visits are pushed sideways in opposite
            // senses so the two passes draw as separate lines.
            var curr = initialPoints[i];

            // Use index instead of a bool to know if duplicate
            var dupeCoordIdx = -1;

            // look for a duplicate
            for (var j = i + 1; j < initialPoints.Count; j++)
            {
                if (initialPoints[j] == curr)
                {
                    dupeCoordIdx = j;
                    break;
                }
            }

            // found a duplicate
            if (dupeCoordIdx > 0  && i > 0 && i+1 < initialPoints.Count)
            {
                if(dupeCoordIdx > 0 && dupeCoordIdx+1 < initialPoints.Count)
                {
                    var dupeCoord = initialPoints[dupeCoordIdx];
                    var prevDupeCoord = initialPoints[dupeCoordIdx - 1];
                    var nextDupeCoord = initialPoints[dupeCoordIdx + 1];
                    var prevCoord = initialPoints[i - 1];
                    var nextCoord = initialPoints[i + 1];
                    
                    // clockwise offset painting
                    var cwOffsetA = (dupeCoord - prevDupeCoord).normalized * MULTI_PATH_SPLIT_DISTANCE;
                    var cwOffsetB = (nextDupeCoord - dupeCoord).normalized * MULTI_PATH_SPLIT_DISTANCE;
                    var cwOffset = Vector3.Cross(cwOffsetA == cwOffsetB ? cwOffsetB : cwOffsetB + cwOffsetA, Vector3.up);

                    // anticlockwise offset painting
                    var aCWOffsetA = (curr - prevCoord).normalized * MULTI_PATH_SPLIT_DISTANCE;
                    var aCWOffsetB = (nextCoord - curr).normalized * MULTI_PATH_SPLIT_DISTANCE;
                    var aCWOffset = Vector3.Cross(aCWOffsetA == aCWOffsetB ? aCWOffsetB : aCWOffsetB + aCWOffsetA, Vector3.up);
                    

                    // apply offsets to the duplicates
                    calculatedPoints[i] += aCWOffset;
                    // Only the first later repeat is offset. A coordinate visited three times gets
                    // its middle visit shifted once from each pair.
                    calculatedPoints[dupeCoordIdx] += cwOffset;
                } 
            }
        }
    }

    /// <summary>
    /// Draws the Path from the Coordinates
    /// </summary>
    private void DrawPath(Color color, int renderOrder = 0)
    {
        line.sortingOrder = renderOrder;
        line.startColor = line.endColor = color;
        RenderPath();
    }

    /// <summary>
    /// Clears all the path points
    /// </summary>
    public void ClearPath()
    {
        smoothedPoints.Clear();
        initialPoints.Clear();
        calculatedPoints.Clear();
        spline.Reset();
        line.positionCount = 0;
    }


    /// <summary>
    /// Fully Releases the path for reuse
    /// </summary>
    public void ReleasePath()
    {
        ClearPath();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Sets the count before the positions, because SetPosition needs the index to be within
    /// positionCount.
    /// </summary>
    private void RenderPath()
    {
        line.positionCount = smoothedPoints.Count;

        for (var i = 0; i < smoothedPoints.Count; i++)
            line.SetPosition(i, smoothedPoints[i]);
    }
}
