using UnityEngine;

namespace Syvebex.Common
{
    /// <summary>
    /// Easing curves map a 0..1 progress to a 0..1 value; input outside 0..1 is clamped, so a
    /// timer that overshoots its duration still ends exactly on the end value.
    /// </summary>
    public static class MathfX
    {
        /// <summary>
        /// Quadratic ease in: starts slow, ends fast. 0.5 gives 0.25.
        /// </summary>
        public static float EaseInCurve(this float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        /// <summary>
        /// Quadratic ease out: starts fast, ends slow. 0.5 gives 0.75.
        /// </summary>
        public static float EaseOutCurve(this float t)
        {
            t = Mathf.Clamp01(t);
            return t * (2f - t);
        }

        /// <summary>
        /// Smoothstep: slow at both ends, 0.5 at the middle, with zero slope at 0 and 1.
        /// </summary>
        public static float EaseInOutCurve(this float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Ease out that overshoots to about 1.1 near t = 0.6 and settles back on 1 at t = 1.
        /// </summary>
        public static float BounceCurve(this float t)
        {
            const float overshoot = 1.70158f;
            t = Mathf.Clamp01(t) - 1f;
            return 1f + (overshoot + 1f) * t * t * t + overshoot * t * t;
        }

        /// <summary>
        /// Goes out and back: 0 at both ends and 1 at t = 0.5, along a half sine.
        /// </summary>
        public static float BounceLoopCurve(this float t)
        {
            return Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
        }

        /// <summary>
        /// Inverse lerp: where value lies between a and b, clamped to 0..1. (2, 6, 5) gives 0.75.
        /// Equal a and b give 0.
        /// </summary>
        public static float Percent(this float a, float b, float value)
        {
            if (a == b)
            {
                return 0f;
            }
            return Mathf.Clamp01((value - a) / (b - a));
        }
    }
}
