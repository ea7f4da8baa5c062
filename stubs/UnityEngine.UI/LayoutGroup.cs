// Stand-in for Unity's uGUI (UnityEngine.UI): base of the layout groups, with the layout methods
// as in the engine; no layout is computed here.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        private readonly List<RectTransform> m_RectChildren = new List<RectTransform>();

        // The active RectTransform children, in order.
        protected List<RectTransform> rectChildren
        {
            get
            {
                m_RectChildren.Clear();
                for (int i = 0; i < transform.childCount; i++)
                {
                    if (transform.GetChild(i) is RectTransform rect && rect.gameObject.activeInHierarchy)
                    {
                        m_RectChildren.Add(rect);
                    }
                }

                return m_RectChildren;
            }
        }

        public abstract void CalculateLayoutInputVertical();

        public abstract void SetLayoutHorizontal();

        public abstract void SetLayoutVertical();
    }
}
