using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
[RequireComponent(typeof(RectTransform))]
public class LayoutMaxSize : ContentSizeFitter {
    /// <summary>
    /// The height bound to clamp between.
    /// </summary>
    public float minHeight = 0;
    /// <summary>
    /// The height bound to clamp between.
    /// </summary>
    public float maxHeight;

    /// <summary>
    /// Runs the normal fitting first, then clamps the height to minHeight..maxHeight. maxHeight
    /// defaults to 0, so it must be set or the height clamps to 0.
    /// </summary>
    public override void SetLayoutVertical() {

        base.SetLayoutVertical();

        var selfRect = transform as RectTransform;
        if (selfRect != null) {
            var newSizeDelt = selfRect.sizeDelta;
            newSizeDelt.y = Mathf.Clamp(newSizeDelt.y, minHeight, maxHeight);
            selfRect.sizeDelta = newSizeDelt;
        }

    }

}
