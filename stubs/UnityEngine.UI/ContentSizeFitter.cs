// Stand-in for Unity's uGUI (UnityEngine.UI): sizes its RectTransform to the content; no layout is computed here.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ContentSizeFitter : UIBehaviour
    {
        public virtual void SetLayoutVertical()
        {
        }
    }
}
