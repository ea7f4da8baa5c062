// Stand-in for Unity's uGUI (UnityEngine.EventSystems): the current selection, and select/deselect events sent to the handlers on it.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        public static EventSystem current
        {
            get => m_EventSystems.Count > 0 ? m_EventSystems[0] : null;
            set
            {
                m_EventSystems.Remove(value);
                m_EventSystems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public bool alreadySelecting => m_SelectionGuard;

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            if (selected != m_CurrentSelected)
            {
                GameObject previous = m_CurrentSelected;
                foreach (IDeselectHandler handler in Handlers<IDeselectHandler>(previous))
                {
                    handler.OnDeselect(pointer);
                }

                m_CurrentSelected = selected;
                foreach (ISelectHandler handler in Handlers<ISelectHandler>(selected))
                {
                    handler.OnSelect(pointer);
                }
            }

            m_SelectionGuard = false;
        }

        // No pointer over UI headless: nothing is hit.
        public bool IsPointerOverGameObject()
        {
            return false;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }

        protected override void OnEnable()
        {
            m_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
        }

        // The components on go that take the event (enabled ones, as the engine sends it).
        private static List<T> Handlers<T>(GameObject go) where T : class
        {
            var list = new List<T>();
            if (go == null)
            {
                return list;
            }

            foreach (Component component in go.GetComponents<Component>())
            {
                if (component is T handler && (!(component is Behaviour behaviour) || (behaviour.enabled && go.activeInHierarchy)))
                {
                    list.Add(handler);
                }
            }

            return list;
        }
    }
}
