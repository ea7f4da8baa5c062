/*
 * Shared constant vectors and Vector2 arithmetic helpers that write their result into an out
 * parameter rather than returning it, plus a projection-based InverseLerp.
 */
using UnityEngine;

namespace Syvebex.Common
{
    public static class Vector2X
    {
        public static readonly Vector2 one = new Vector2(1f, 1f);
        public static readonly Vector2 zero = new Vector2(0f, 0f);
        public static readonly Vector2 n_one = new Vector2(-1f, -1f);
        public static readonly Vector2 maxValue = new Vector2(float.MaxValue, float.MaxValue);
        public static readonly Vector2 positiveInfinity = new Vector2(float.PositiveInfinity, float.PositiveInfinity);

        public static readonly Vector2 right = new Vector2(1f, 0f);
        public static readonly Vector2 left = new Vector2(-1f, 0f);

        public static readonly Vector2 up = new Vector2(0f, 1f);
        public static readonly Vector2 down = new Vector2(0f, -1f);

        /// <summary>
        /// The diagonal constants have a length of about 1.414, not 1.
        /// </summary>
        public static readonly Vector2 RU = new Vector2(1f, 1f);
        public static readonly Vector2 RD = new Vector2(1f, -1f);
        public static readonly Vector2 LU = new Vector2(-1f, 1f);
        public static readonly Vector2 LD = new Vector2(-1f, -1f);

        public static void Normalize(Vector2 vector, out Vector2 normalizedVector)
        {
            normalizedVector = vector;
            float mag = vector.magnitude;
            // Magnitudes at or below 1E-05 give zero instead of dividing by a near-zero value; (3,
            // 4) gives (0.6, 0.8).
            if (mag > 1E-05f)
            {
                normalizedVector.x /= mag;
                normalizedVector.y /= mag;
            }
            else
            {
                normalizedVector = zero;
            }
        }
        /// <summary>
        /// Multiplies component by component, so (2, 3) times (4, 5) gives (8, 15).
        /// </summary>
        public static void Multiply(Vector2 vectorA, Vector2 vectorB, out Vector2 resultVector)
        {
            resultVector.x = vectorA.x * vectorB.x;
            resultVector.y = vectorA.y * vectorB.y;
        }
        public static void Multiply(Vector2 vectorA, float value, out Vector2 resultVector)
        {
            resultVector.x = vectorA.x * value;
            resultVector.y = vectorA.y * value;
        }

        public static void Subtract(Vector2 vectorA, Vector2 vectorB, out Vector2 resultVector)
        {
            resultVector.x = vectorA.x - vectorB.x;
            resultVector.y = vectorA.y - vectorB.y;
        }
        public static void Add(Vector2 vectorA, Vector2 vectorB, out Vector2 resultVector)
        {
            resultVector.x = vectorA.x + vectorB.x;
            resultVector.y = vectorA.y + vectorB.y;
        }

        public static float InverseLerp(Vector2 a, Vector2 b, Vector2 value)
        {
            // Projects value onto the line through a and b and returns its position as a fraction
            // of AB, unclamped: with a (0, 0) and b (2, 0), value (1, 5) gives 0.5 and (4, 0)
            // gives 2. When a equals b both dot products are 0 and the result is NaN.
            Vector2 AB = b - a;
            return Vector2.Dot(value - a, AB) / Vector2.Dot(AB, AB);
        }
    }
}
