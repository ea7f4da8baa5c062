namespace Syvebex.Common
{
    using System;
    using UnityEngine;



    /// <summary>
    /// Fields are readonly and Vector3 is a struct, so callers get copies and can never alter these
    /// shared values.
    /// </summary>
    public static class Vector3X
    {
        public static readonly Vector3 one = new Vector3 (1f, 1f, 1f);
        public static readonly Vector3 zero = new Vector3 (0f, 0f, 0f);
        public static readonly Vector3 n_one = new Vector3 (-1, -1, -1);

        public static readonly Vector3 positiveInfinity = new Vector3 (Single.PositiveInfinity, Single.PositiveInfinity, Single.PositiveInfinity);
        public static readonly Vector3 negativeInfinity = new Vector3 (Single.NegativeInfinity, Single.NegativeInfinity, Single.NegativeInfinity);

        public static readonly Vector3 right = new Vector3 (1f, 0f, 0f);
        public static readonly Vector3 left = new Vector3 (-1f, 0f, 0f);
        public static readonly Vector3 up = new Vector3 (0f, 1f, 0f);
        public static readonly Vector3 down = new Vector3 (0f, -1f, 0f);
        public static readonly Vector3 forward = new Vector3 (0f, 0f, 1f);
        public static readonly Vector3 backward = new Vector3 (0f, 0f, -1f);

		/// <summary>
		/// Corner directions: the first letter is the sign of x (R/L), then y (U/D), then z (F/B).
		/// They are not unit length; the magnitude is sqrt(3), about 1.732.
		/// </summary>
		public static readonly Vector3 RUF = new Vector3 ( 1f, 1f, 1f);
		public static readonly Vector3 RDF = new Vector3 ( 1f,-1f, 1f);
		public static readonly Vector3 LUF = new Vector3 (-1f, 1f, 1f);
		public static readonly Vector3 LDF = new Vector3 (-1f,-1f, 1f);
		public static readonly Vector3 RUB = new Vector3 ( 1f, 1f,-1f);
		public static readonly Vector3 RDB = new Vector3 ( 1f,-1f,-1f);
		public static readonly Vector3 LUB = new Vector3 (-1f, 1f, -1f);
		public static readonly Vector3 LDB = new Vector3 (-1f,-1f,-1f);

		/// <summary>
		/// Two-axis diagonals with magnitude sqrt(2), about 1.414. This group lies in the XZ plane
		/// with y = 0.
		/// </summary>
		public static readonly Vector3 RF = new Vector3 (1f, 0f, 1f);
		public static readonly Vector3 RB = new Vector3 (1f, 0,-1f);
		public static readonly Vector3 LF = new Vector3 (-1f, 0, 1f);
		public static readonly Vector3 LB = new Vector3 (-1f, 0f, -1f);

		public static readonly Vector3 RU = new Vector3 ( 1f, 1f, 0f);
		public static readonly Vector3 RD = new Vector3 ( 1f,-1f,0f);
		public static readonly Vector3 LU = new Vector3 (-1f, 1f, 0f);
		public static readonly Vector3 LD = new Vector3 (-1f,-1f, 0f);

		public static readonly Vector3 UF = new Vector3 (0f, 1f, 1f);
		public static readonly Vector3 UB = new Vector3 (0f, 1f,-1f);
		public static readonly Vector3 DF = new Vector3 (0f, -1f, 1f);
		public static readonly Vector3 DB = new Vector3 (0f, -1f, -1f);

        /// <summary>
        /// Magnitudes at or below 1e-05 return zero instead of dividing. NaN input also returns
        /// zero, because the comparison is false. Example: (3,4,0) has magnitude 5 and gives
        /// (0.6,0.8,0).
        /// </summary>
        public static void Normalize(Vector3 vector, out Vector3 normalizedVector)
        {
            normalizedVector = vector;
            float mag = vector.magnitude;

            //We can normalize the vector
            if (mag > 1e-05f)
            {
                normalizedVector.x /= mag;
                normalizedVector.y /= mag;
                normalizedVector.z /= mag;
            }
            //The supplied vector was 0, normalizing will fail, so just return 0
            else
            {
                normalizedVector = zero;
            }
        }

        /// <summary>
        /// Rotates a vector AroundPivot, over the axis defined, by the supplied angle
        /// </summary>
        /// <param name="point">point to rotate</param>
        /// <param name="pivot">pivot to rotate around</param>
        /// <param name="angle">angle to rotate in degrees</param>
        /// <param name="axis">axis to rotate over</param>
        /// <returns></returns>
        public static Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, float angle, Vector3 axis)
        {
			return RotatePointAroundPivot ( point, pivot, Quaternion.AngleAxis ( angle, axis ) );
        }

		/// <summary>
		/// Rotates a vector AroundPivot by the supplied rotation
		/// </summary>
		/// <param name="point">point to rotate</param>
		/// <param name="pivot">pivot to rotate around</param>
		/// <param name="rotation">rotation to apply</param>
		/// <returns></returns>
		public static Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Quaternion rotation)
		{
			// The order is required: move to pivot space, rotate, then move back. Example: point
			// (2,0,0), pivot (1,0,0), 90 degrees about up gives diff (1,0,0), then (0,0,-1), then
			// (1,0,-1).
			Vector3 diff = point - pivot;
			diff = rotation * diff;
			return diff + pivot;
		}

        public static string ToStringWithElementFormat(this Vector3 vect, int alignment, string format)
        {
            // The inner Format builds the pattern, and doubled braces become literal braces.
            // Alignment 8 with "F2" gives "{0,8:F2}, {1,8:F2}, {2,8:F2}". A negative alignment
            // left-aligns.
            return string.Format(string.Format("{{0,{0}:{1}}}, {{1,{0}:{1}}}, {{2,{0}:{1}}}", alignment, format), vect.x, vect.y, vect.z);
        }

        // This function is similar to Mathf.InverseLerp, and Vector3.Project. 
        // This function returns the position of a point projected onto the line between line start A and line end B, as a ratio of
        // where the provided value point lies along the vector AB starting from A.
        // This is really useful if you need to find where a point lies along a line
        // If the point lies along the line, the value returned will have a value between 0-1, and a value can be found by
        // using Vector3.Lerp(a, b, value).
        /// <summary>
        /// Returns the ratio based on the the location of the point between line start and line end
        /// </summary>
        /// <param name="a">The vector defining line start</param>
        /// <param name="b">The vector defining line end</param>
        /// <param name="value">The point along the vector to return</param>
        /// <returns>Returns the ratio based on the the location of the point between line start and line end</returns>
        public static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
        {
            //Vector from line start A to line end B
            Vector3 ab = b - a;
            // The result is not clamped, so points before A give less than 0 and points past B
            // give more than 1. If a equals b, this is 0/0 and returns NaN. Example: a=(0,0,0),
            // b=(2,0,0), value=(1,5,0) gives 2/4 = 0.5.
            return Vector3.Dot(value - a, ab) / Vector3.Dot(ab, ab);
        }
    }
}
