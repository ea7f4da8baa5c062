using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cubic Bezier curves joined end to end. Control points are shared between neighbours: curve i
/// uses points 3i to 3i+3.
/// </summary>
public class BezierSpline
{
    private readonly List<Vector3> points = new List<Vector3>();

    public int ControlPointCount => points.Count;

    private int CurveCount => (points.Count - 1) / 3;

    /// <summary>
    /// The owner only says who uses the spline; the points stay in world space.
    /// </summary>
    public BezierSpline(Transform owner)
    {
    }

    /// <summary>
    /// Copies the curve's points onto the end of the spline, so the curve can be reused. When
    /// continuous, the curve starts where the spline ends and its first point is shared; otherwise
    /// a straight piece joins the spline's end to the curve's start.
    /// </summary>
    public void AddCurve(BezierCurve curve, bool continuous = false)
    {
        if (points.Count == 0)
        {
            points.Add(curve.points[0]);
        }
        else if (!continuous)
        {
            Vector3 end = points[points.Count - 1];
            points.Add(Vector3.Lerp(end, curve.points[0], 1f / 3f));
            points.Add(Vector3.Lerp(end, curve.points[0], 2f / 3f));
            points.Add(curve.points[0]);
        }

        points.Add(curve.points[1]);
        points.Add(curve.points[2]);
        points.Add(curve.points[3]);
    }

    /// <summary>
    /// Point at t along the spline, each curve taking an equal share of 0..1.
    /// </summary>
    public Vector3 GetPoint(float t)
    {
        if (points.Count < 4)
        {
            return points.Count > 0 ? points[0] : Vector3.zero;
        }

        int i;
        if (t >= 1f)
        {
            t = 1f;
            i = points.Count - 4;
        }
        else
        {
            t = Mathf.Clamp01(t) * CurveCount;
            i = (int)t;
            t -= i;
            i *= 3;
        }

        return Bezier.GetPoint(points[i], points[i + 1], points[i + 2], points[i + 3], t);
    }

    public void Reset()
    {
        points.Clear();
    }
}
