namespace Syvebex.Common
{
    using UnityEngine;



    public static class Vector4X
    {
        public static readonly Vector4 one = new Vector4(1f, 1f, 1f, 1f);
        public static readonly Vector4 zero = new Vector4(0f, 0f, 0f, 0f);
        public static readonly Vector4 n_one = new Vector4(-1, -1, -1, -1);

        public static readonly Vector4 right = new Vector4(1f, 0f, 0f, 0f);
        public static readonly Vector4 left = new Vector4(-1f, 0f, 0f, 0f);
        public static readonly Vector4 up = new Vector4(0f, 1f, 0f, 0f);
        public static readonly Vector4 down = new Vector4(0f, -1f, 0f, 0f);
        public static readonly Vector4 forward = new Vector4(0f, 0f, 1f, 0f);
        public static readonly Vector4 backward = new Vector4(0f, 0f, -1f, 0f);

        /// <summary>
        /// Clamps a vector with the constraints of a minimum vector and a maximum Vector
        /// </summary>
        /// <param name="v">value to clamp</param>
        /// <param name="min">min bounding vector</param>
        /// <param name="max">max bounding vector</param>
        /// <returns></returns>
        public static Vector4 Clamp(Vector4 v, Vector4 min, Vector4 max)
        {
            // Each component is tested against min first. If min exceeds max, values below min get
            // min and all others get max.
            v.x = (v.x < min.x) ? min.x : (v.x > max.x) ? max.x : v.x;
            v.y = (v.y < min.y) ? min.y : (v.y > max.y) ? max.y : v.y;
            v.z = (v.z < min.z) ? min.z : (v.z > max.z) ? max.z : v.z;
            v.w = (v.w < min.w) ? min.w : (v.w > max.w) ? max.w : v.w;

            return v;
        }

        /// <summary>
        /// Returns a Vector4 that has been mulitplied by the inverse of w. Useful when trying to transform a vector for use by
        /// the GPU
        /// </summary>
        /// <param name="v">Vector to transform</param>
        /// <returns>Vector4 / Vector4.w</returns>
        public static Vector4 PerspectiveDivide(this Vector4 v)
        {
            // One reciprocal replaces three divisions. w = 0 makes inv infinite, and components
            // become infinity or NaN. Example: (2,4,6,2) gives (1,2,3,1).
            float inv = 1 / v.w;
            v.x *= inv;
            v.y *= inv;
            v.z *= inv;
            // Set directly rather than multiplied, so w is exactly 1.
            v.w = 1;

            return v;
        }

        public static float InverseLerp(Vector4 a, Vector4 b, Vector4 value)
        {
            Vector4 ab = b - a;
            // Same projection as the Vector3 version, with w included. If a equals b, the result
            // is NaN.
            return Vector4.Dot(value - a, ab) / Vector4.Dot(ab, ab);
        }
    }
}
