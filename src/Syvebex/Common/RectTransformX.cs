using UnityEngine;

namespace Syvebex.Common
{
    public static class RectTransformX
    {
        /// <summary>
        /// Sets only the local y position; x and z are kept.
        /// </summary>
        public static void SetLocalPosY(this RectTransform rectTransform, float y)
        {
            Vector3 position = rectTransform.localPosition;
            position.y = y;
            rectTransform.localPosition = position;
        }
    }
}
