using UnityEngine;

namespace Syvebex.Common
{
    public static class ColorX
    {
        /// <summary>
        /// Returns a copy of color with its alpha replaced; the colour channels are kept.
        /// </summary>
        public static Color RepA(this Color color, float a)
        {
            color.a = a;
            return color;
        }
    }
}
