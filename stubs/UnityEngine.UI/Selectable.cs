// Stand-in for Unity's uGUI (UnityEngine.UI): a UI element that can be selected and navigated;
// moves follow explicit links, else the hierarchy order (no layout here to search by position).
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

        // Automatic navigation without layout geometry: the selectables stand in a row or column in
        // their hierarchy order, so the neighbour is the nearest one before or after this one that
        // can be selected (active, interactable, navigable), as the engine finds it among all of them.
        private Selectable Neighbour(Navigation.Mode axis, int step)
        {
            if ((m_Navigation.mode & axis) == 0)
            {
                return null;
            }
            Selectable[] all = transform.root.GetComponentsInChildren<Selectable>();
            for (int i = System.Array.IndexOf(all, this) + step; i >= 0 && i < all.Length; i += step)
            {
                if (all[i].IsActive() && all[i].IsInteractable() && all[i].m_Navigation.mode != Navigation.Mode.None)
                {
                    return all[i];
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
