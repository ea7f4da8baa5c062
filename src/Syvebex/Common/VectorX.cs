using UnityEngine;

namespace Syvebex.Common
{
    /// <summary>
    /// Extension helpers for vectors. The Rep* methods return a copy with one component replaced,
    /// which lets a property such as transform.position be changed in one expression.
    /// </summary>
    public static class VectorX
    {
        /// <summary>
        /// Rounds each component to the nearest whole number, e.g. a world position (2.4, 0, -0.6)
        /// gives the grid coordinate (2, 0, -1).
        /// </summary>
        public static Vector3Int ToVector3Int(this Vector3 vector)
        {
            return new Vector3Int(Mathf.RoundToInt(vector.x), Mathf.RoundToInt(vector.y), Mathf.RoundToInt(vector.z));
        }

        public static Vector3 ToVector3(this Vector3Int vector)
        {
            return new Vector3(vector.x, vector.y, vector.z);
        }

        /// <summary>
        /// Builds two unit vectors that are perpendicular to normal and to each other. normal need
        /// not be unit length, but must not be zero.
        /// </summary>
        public static void OrthoNormal(Vector3 normal, out Vector3 tangent, out Vector3 binormal)
        {
            Vector3 n = normal.normalized;
            // Crossing with an axis far from n keeps the result well away from zero length.
            Vector3 helper = Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up;
            tangent = Vector3.Cross(n, helper).normalized;
            binormal = Vector3.Cross(n, tangent);
        }

        public static Vector3 RepX(this Vector3 vector, float x)
        {
            vector.x = x;
            return vector;
        }

        public static Vector3 RepY(this Vector3 vector, float y)
        {
            vector.y = y;
            return vector;
        }

        public static Vector3 RepZ(this Vector3 vector, float z)
        {
            vector.z = z;
            return vector;
        }

        public static Vector2 RepX(this Vector2 vector, float x)
        {
            vector.x = x;
            return vector;
        }

        public static Vector2 RepY(this Vector2 vector, float y)
        {
            vector.y = y;
            return vector;
        }

        /// <summary>
        /// The ground-plane part of a position: (x, y, z) gives (x, z).
        /// </summary>
        public static Vector2 xz(this Vector3 vector)
        {
            return new Vector2(vector.x, vector.z);
        }
    }
}
