using System;
using UnityEngine;

/// <summary>
/// A 2-D angle kept as a unit complex number (cos, sin), so it interpolates without wrapping
/// problems.
/// </summary>
public struct ComplexAngle : IEquatable<ComplexAngle>
{
    public float cos;
    public float sin;

    /// <summary>
    /// Turns from a to b along the shorter arc; t is clamped to 0..1 and gives a or b exactly at
    /// its ends.
    /// </summary>
    public static ComplexAngle Slerp(ComplexAngle a, ComplexAngle b, float t)
    {
        if (t <= 0f)
        {
            return a;
        }
        if (t >= 1f)
        {
            return b;
        }

        // The angle from a to b is the argument of b times the conjugate of a.
        float deltaCos = b.cos * a.cos + b.sin * a.sin;
        float deltaSin = b.sin * a.cos - b.cos * a.sin;
        float angle = Mathf.Atan2(deltaSin, deltaCos) * t;
        float stepCos = Mathf.Cos(angle);
        float stepSin = Mathf.Sin(angle);

        return new ComplexAngle
        {
            cos = a.cos * stepCos - a.sin * stepSin,
            sin = a.cos * stepSin + a.sin * stepCos
        };
    }

    public bool Equals(ComplexAngle other)
    {
        return cos == other.cos && sin == other.sin;
    }

    public override bool Equals(object obj)
    {
        return obj is ComplexAngle other && Equals(other);
    }

    public override int GetHashCode()
    {
        return cos.GetHashCode() ^ (sin.GetHashCode() << 1);
    }
}
