// Stand-in for Unity's uGUI (UnityEngine.UI): base of the drawn UI elements; holds colour and material.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        /// <summary>
        /// Gives null when no material is set, while uGUI's Graphic falls back to its default
        /// material.
        /// </summary>
        public virtual Material material
        {
            get => m_Material;
            set => m_Material = value;
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public RectTransform rectTransform => transform as RectTransform;
    }
}
