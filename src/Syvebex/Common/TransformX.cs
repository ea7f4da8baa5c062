/*
 * Extension methods on Transform for finding a descendant by name and for converting points,
 * rotations and rays between local and world space. The unscaled pair builds a
 * position-and-rotation matrix with unit scale, so scale is ignored and the two invert each other.
 * Each ray overload taking a position and a direction wraps them in a Ray and delegates to the Ray
 * overload.
 */
using UnityEngine;

namespace Syvebex.Common
{
    public static class TransformX
    {
        /// <summary>
        /// Depth-first search of every descendant for the first one with this name; null if none.
        /// </summary>
        public static Transform FindDeepChild(this Transform parent, string name)
        {
            // Siblings are checked in order and each subtree is searched before the next sibling,
            // so a match deep under the first child wins over a direct match on the second.
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child;
                }
                var found = child.FindDeepChild(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static Vector3 TransformPointUnscaled(this Transform transform, Vector3 localPosition)
        {
            // On a transform scaled by 2, local (1, 0, 0) lands 1 unit from the position rather
            // than 2.
            return Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).MultiplyPoint3x4(localPosition);
        }

        public static Vector3 InverseTransformPointUnscaled(this Transform transform, Vector3 worldPosition)
        {
            var matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            return matrix.MultiplyPoint3x4(worldPosition);
        }

        public static Quaternion TransformRotation(this Transform transform, Quaternion localRotation)
        {
            return transform.rotation * localRotation;
        }

        public static Quaternion InverseTransformRotation(this Transform transform, Quaternion worldRotation)
        {
            return Quaternion.Inverse(transform.rotation) * worldRotation;
        }

        public static Ray TransformRay(this Transform transform, Ray localRay)
        {
            // The origin goes through TransformPoint, which applies scale, while the direction
            // goes through TransformDirection, which applies rotation only.
            return new Ray(transform.TransformPoint(localRay.origin), transform.TransformDirection(localRay.direction));
        }

        public static Ray TransformRay(this Transform transform, Vector3 localPosition, Vector3 localDirection)
        {
            var localRay = new Ray(localPosition, localDirection);
            return transform.TransformRay(localRay);
        }

        public static Ray InverseTransformRay(this Transform transform, Ray worldRay)
        {
            return new Ray(transform.InverseTransformPoint(worldRay.origin), transform.InverseTransformDirection(worldRay.direction));
        }

        public static Ray InverseTransformRay(this Transform transform, Vector3 worldPosition, Vector3 worldDirection)
        {
            var worldRay = new Ray(worldPosition, worldDirection);
            return transform.InverseTransformRay(worldRay);
        }
    }
}
