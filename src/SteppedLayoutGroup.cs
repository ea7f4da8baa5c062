/*
 * Offsets each child to the right by its index times m_xOffset, so with an offset of 10 the third
 * child moves 20.
 */
using UnityEngine;
using UnityEngine.UI;

public class SteppedLayoutGroup : VerticalLayoutGroup {
    [SerializeField] public float m_xOffset = 0;

    public override void CalculateLayoutInputVertical() {
        for (int i = 0; i < rectChildren.Count; i++) {
            var rect = rectChildren[i];

            Vector3 pos = rect.anchoredPosition;
            pos.x += i * m_xOffset;
            rect.anchoredPosition = pos;
        }
    }
}
