using System;
using UnityEngine;

[Serializable]
public struct RectTransformData
{
    public RectTransform rectTransform;
    public Vector2 anchoredPos;
    public Vector2 sizeDelta;
    /// <summary>True if the SizeDelta can be scaled by a UIScaling Script</summary>
    public bool scalable;

    public void Apply()
    {
        if (rectTransform != null)
        {
            // Values are applied only when a RectTransform is assigned; otherwise nothing changes
            // and an error is logged.
            rectTransform.anchoredPosition = anchoredPos;
            rectTransform.sizeDelta = sizeDelta;
        }
        else
            Debug.LogError("RectTransformData not setup");
    }
}
