/*
 * Static helpers for Unity quaternions: arithmetic that treats a quaternion as a plain four-float
 * vector, normalization, axis mirroring, local/world rotation conversion, basis-axis extraction
 * and formatted printing. Quaternion is a struct, so each method edits its own copy and returns
 * it, leaving the caller's variable untouched. Sums, differences and scaled values stay
 * unnormalized until passed through Normalize.
 */
using UnityEngine;

namespace Syvebex.Common {
    public static class QuaternionX {
        public static readonly Quaternion identity = Quaternion.identity;

        /// <summary>
        /// Scales all four components, so the result is a unit rotation only when f is 1 or -1.
        /// </summary>
        public static Quaternion Multiply(Quaternion q, float f) {
            q.x *= f;
            q.y *= f;
            q.z *= f;
            q.w *= f;
            return q;
        }

        public static Quaternion Add(Quaternion q0, Quaternion q1) {
            q0.x += q1.x;
            q0.y += q1.y;
            q0.z += q1.z;
            q0.w += q1.w;
            return q0;
        }

        public static Quaternion Subtract(Quaternion q0, Quaternion q1) {
            q0.x -= q1.x;
            q0.y -= q1.y;
            q0.z -= q1.z;
            q0.w -= q1.w;
            return q0;
        }

        public static Quaternion Normalize(Quaternion q0) {
            float sqrMagnitude = q0.x * q0.x + q0.y * q0.y + q0.z * q0.z + q0.w * q0.w;
            // An all-zero input gives 1/0, which is infinity, and every component then becomes
            // NaN.
            float inverseLength = 1f / Mathf.Sqrt(sqrMagnitude);
            q0.x *= inverseLength;
            q0.y *= inverseLength;
            q0.z *= inverseLength;
            q0.w *= inverseLength;
            return q0;
        }

        /// <summary>
        /// Flips that share a component cancel it: flipX plus flipY negates z twice, so only x and
        /// y end up negated.
        /// </summary>
        public static Quaternion Reflect(Quaternion quaternion, bool flipX, bool flipY, bool flipZ) {
            if (flipX) {
                quaternion.y = -quaternion.y;
                quaternion.z = -quaternion.z;
            }

            if (flipY) {
                quaternion.x = -quaternion.x;
                quaternion.z = -quaternion.z;
            }

            if (flipZ) {
                quaternion.x = -quaternion.x;
                quaternion.y = -quaternion.y;
            }

            return quaternion;
        }

        public static Quaternion InverseTransformRotation(this Quaternion rotation, Quaternion worldRotation) {
            // Undone by TransformRotation:
            // rotation.TransformRotation(rotation.InverseTransformRotation(w)) equals w.
            return Quaternion.Inverse(rotation) * worldRotation;
        }

        public static Quaternion TransformRotation(this Quaternion rotation, Quaternion localRotation) {
            return rotation * localRotation;
        }

        /// <summary>
        /// Assumes a unit quaternion. Example: 90° about Y, (0, 0.7071, 0, 0.7071), gives yy =
        /// wy = 1, so right = (0, 0, -1).
        /// </summary>
        public static void GetAxes(this Quaternion rot, out Vector3 right, out Vector3 up, out Vector3 fowrard) {
            // The doubled components put the factor of two from the rotation-matrix formula into
            // each product, and the three vectors are that matrix's columns.
            float x2 = rot.x * 2f;
            float y2 = rot.y * 2f;
            float z2 = rot.z * 2f;
            float xx = rot.x * x2;
            float yy = rot.y * y2;
            float zz = rot.z * z2;
            float xy = rot.x * y2;
            float xz = rot.x * z2;
            float yz = rot.y * z2;
            float wx = rot.w * x2;
            float wy = rot.w * y2;
            float wz = rot.w * z2;
            right.x = 1f - (yy + zz);
            right.y = xy + wz;
            right.z = xz - wy;
            up.x = xy - wz;
            up.y = 1f - (xx + zz);
            up.z = yz + wx;
            fowrard.x = xz + wy;
            fowrard.y = yz - wx;
            fowrard.z = 1f - (xx + yy);
        }

        public static string ToStringWithElementFormat(this Quaternion quat, int alignment, string format) {
            // The inner call builds the pattern, for example alignment 8 and "F3" give "{0,8:F3}"
            // for x, followed by the y, z and w slots.
            return string.Format(string.Format("{{0,{0}:{1}}}, {{1,{0}:{1}}}, {{2,{0}:{1}}}, {{3,{0}:{1}}})", alignment, format), quat.x, quat.y, quat.z, quat.w);
        }
    }
}
