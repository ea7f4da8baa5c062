/*
 * Evaluates points on quadratic and cubic Bezier curves from their control points; BezierCurve and
 * BezierSpline use the cubic form.
 */
using UnityEngine;

/// <summary>
/// Points on quadratic and cubic Bezier curves.
/// </summary>
public static class Bezier
{
    public static Vector3 GetPoint(Vector3 p0, Vector3 p1, Vector3 p2, float t)
    {
        // Clamped, so any t outside 0..1 gives an end point of the curve.
        t = Mathf.Clamp01(t);
        float u = 1f - t;
        // At t = 0.5 the three weights are 0.25, 0.5 and 0.25.
        return u * u * p0 + 2f * u * t * p1 + t * t * p2;
    }

    public static Vector3 GetPoint(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        t = Mathf.Clamp01(t);
        float u = 1f - t;
        return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
    }
}
