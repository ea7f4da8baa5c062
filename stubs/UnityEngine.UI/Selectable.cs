// Stand-in for Unity's uGUI (UnityEngine.UI): a UI element that can be selected and navigated;
// moves follow explicit navigation links only (no layout here to search by position).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IMoveHandler, ISelectHandler, IDeselectHandler
    {
        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] private Graphic m_TargetGraphic;
        [SerializeField] private bool m_Interactable = true;

        public Navigation navigation
        {
            get => m_Navigation;
            set => m_Navigation = value;
        }

        // Falls back to the Graphic beside it, as the editor sets it when the component is added.
        public Graphic targetGraphic
        {
            get
            {
                if (m_TargetGraphic == null)
                {
                    m_TargetGraphic = GetComponent<Graphic>();
                }

                return m_TargetGraphic;
            }
            set => m_TargetGraphic = value;
        }

        public Image image
        {
            get => targetGraphic as Image;
            set => m_TargetGraphic = value;
        }

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        // False when this or a CanvasGroup above it is not interactable.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }

            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                {
                    return false;
                }
            }

            return true;
        }

        public virtual Selectable FindSelectableOnLeft()
        {
            return m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnLeft : Neighbour(Navigation.Mode.Horizontal, -1);
        }

        public virtual Selectable FindSelectableOnRight()
        {
            return m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnRight : Neighbour(Navigation.Mode.Horizontal, 1);
        }

        public virtual Selectable FindSelectableOnUp()
        {
            return m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnUp : Neighbour(Navigation.Mode.Vertical, -1);
        }

        public virtual Selectable FindSelectableOnDown()
        {
            return m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnDown : Neighbour(Navigation.Mode.Vertical, 1);
        }

        // Automatic navigation without layout geometry: the siblings stand in a row or column in
        // their order, so the neighbour is the nearest active sibling before or after this one.
        private Selectable Neighbour(Navigation.Mode axis, int step)
        {
            if ((m_Navigation.mode & axis) == 0 || transform.parent == null)
            {
                return null;
            }
            Transform parent = transform.parent;
            for (int i = transform.GetSiblingIndex() + step; i >= 0 && i < parent.childCount; i += step)
            {
                Selectable other = parent.GetChild(i).GetComponent<Selectable>();
                if (other != null && other.IsActive() && other.m_Navigation.mode != Navigation.Mode.None)
                {
                    return other;
                }
            }
            return null;
        }

        // Selects the neighbour in the move's direction, if there is an active one.
        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = null;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left: next = FindSelectableOnLeft(); break;
                case MoveDirection.Right: next = FindSelectableOnRight(); break;
                case MoveDirection.Up: next = FindSelectableOnUp(); break;
                case MoveDirection.Down: next = FindSelectableOnDown(); break;
            }

            if (next != null && next.IsActive())
            {
                eventData.selectedObject = next.gameObject;
            }
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting)
            {
                return;
            }

            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }
    }
}
