using UnityEngine;

namespace Syvebex.Common {
    public static class QuaternionX {
        public static readonly Quaternion identity = Quaternion.identity;

        /// <summary>
        /// Works per component, so the result is generally not unit length. Normalize it before
        /// using it as a rotation.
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

        /// <summary>
        /// A zero quaternion makes the reciprocal infinite, so every component becomes NaN.
        /// </summary>
        public static Quaternion Normalize(Quaternion q0) {
            float num = q0.x * q0.x + q0.y * q0.y + q0.z * q0.z + q0.w * q0.w;
            float num2 = 1f / Mathf.Sqrt(num);
            q0.x *= num2;
            q0.y *= num2;
            q0.z *= num2;
            q0.w *= num2;
            return q0;
        }

        /// <summary>
        /// Each flag negates the two components off its own axis, and set flags stack.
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

        /// <summary>
        /// The inverse goes on the left so this undoes TransformRotation for the same rotation.
        /// </summary>
        public static Quaternion InverseTransformRotation(this Quaternion rotation, Quaternion worldRotation) {
            return Quaternion.Inverse(rotation) * worldRotation;
        }

        public static Quaternion TransformRotation(this Quaternion rotation, Quaternion localRotation) {
            return rotation * localRotation;
        }

        /// <summary>
        /// Assumes a unit quaternion. Example: 90° about Y, (0, 0.7071, 0, 0.7071), gives num5 =
        /// num11 = 1, so right = (0, 0, -1).
        /// </summary>
        public static void GetAxes(this Quaternion rot, out Vector3 right, out Vector3 up, out Vector3 fowrard) {
            float num = rot.x * 2f;
            float num2 = rot.y * 2f;
            float num3 = rot.z * 2f;
            float num4 = rot.x * num;
            float num5 = rot.y * num2;
            float num6 = rot.z * num3;
            float num7 = rot.x * num2;
            float num8 = rot.x * num3;
            float num9 = rot.y * num3;
            float num10 = rot.w * num;
            float num11 = rot.w * num2;
            float num12 = rot.w * num3;
            right.x = 1f - (num5 + num6);
            right.y = num7 + num12;
            right.z = num8 - num11;
            up.x = num7 - num12;
            up.y = 1f - (num4 + num6);
            up.z = num9 + num10;
            fowrard.x = num8 + num11;
            fowrard.y = num9 - num10;
            fowrard.z = 1f - (num4 + num5);
        }

        /// <summary>
        /// Doubled braces come out of the inner Format as single ones, so alignment 8 with "F2"
        /// builds "{0,8:F2}".
        /// </summary>
        public static string ToStringWithElementFormat(this Quaternion quat, int alignment, string format) {
            return string.Format(string.Format("{{0,{0}:{1}}}, {{1,{0}:{1}}}, {{2,{0}:{1}}}, {{3,{0}:{1}}})", alignment, format), quat.x, quat.y, quat.z, quat.w);
        }
    }
}
