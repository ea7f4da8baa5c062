using UnityEngine;

/// <summary>
/// A cubic Bezier curve through four control points given in world space.
/// </summary>
public class BezierCurve
{
    /// <summary>
    /// Samples used to measure the curve's length.
    /// </summary>
    private const int DISTANCE_STEPS = 16;

    public Vector3[] points = new Vector3[4];

    public BezierCurve()
    {
    }

    /// <summary>
    /// The owner only says who uses the curve; the points stay in world space.
    /// </summary>
    public BezierCurve(Transform owner)
    {
    }

    public Vector3 GetPoint(float t)
    {
        return Bezier.GetPoint(points[0], points[1], points[2], points[3], t);
    }

    /// <summary>
    /// Length of the curve, measured along DISTANCE_STEPS straight pieces, so slightly short.
    /// </summary>
    public float CalculateApproximateDistance()
    {
        float distance = 0f;
        Vector3 previous = points[0];
        for (int i = 1; i <= DISTANCE_STEPS; i++)
        {
            Vector3 next = GetPoint((float)i / DISTANCE_STEPS);
            distance += Vector3.Distance(previous, next);
            previous = next;
        }

        return distance;
    }

    /// <summary>
    /// Clears the control points.
    /// </summary>
    public void Destroy()
    {
        System.Array.Clear(points, 0, points.Length);
    }
}
