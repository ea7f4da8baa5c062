// Stand-in for Unity's uGUI (UnityEngine.EventSystems): the current selection, and select/deselect events sent to the handlers on it;
// with its input module's gamepad part (Rewired's): the UI stick moves the selection and submit clicks the selected button.
using System.Collections.Generic;
using Rewired;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        // The input module's actions, as the scene sets them.
        [SerializeField] private int m_HorizontalAxis = -1;
        [SerializeField] private int m_VerticalAxis = -1;
        [SerializeField] private int m_SubmitButton = -1;

        /// <summary>The host's answer whether the game leaves the open menu's buttons to the input module now (it answers most menus itself).</summary>
        public static System.Func<bool> LeftToInputModule = () => false;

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

        // On the gamepad: a push of the UI stick moves the selection to its neighbour that way, the
        // submit button clicks the selected button.
        private void Update()
        {
            Selectable selected = m_CurrentSelected != null ? m_CurrentSelected.GetComponent<Selectable>() : null;
            if (selected == null || !selected.IsActive() || !selected.IsInteractable() || !LeftToInputModule())
            {
                return;
            }

            foreach (Player player in ReInput.players.GetPlayers())
            {
                if (player.GetButtonDown(m_SubmitButton) && player.IsCurrentInputSource(m_SubmitButton, ControllerType.Joystick))
                {
                    (selected as Button)?.onClick.Invoke();
                    return;
                }

                if (player.IsCurrentInputSource(m_HorizontalAxis, ControllerType.Joystick) || player.IsCurrentInputSource(m_VerticalAxis, ControllerType.Joystick))
                {
                    Vector2 move = player.GetAxis2D(m_HorizontalAxis, m_VerticalAxis);
                    selected.OnMove(new AxisEventData(this) { moveDir = Mathf.Abs(move.x) > Mathf.Abs(move.y) ? (move.x > 0 ? MoveDirection.Right : MoveDirection.Left) : (move.y > 0 ? MoveDirection.Up : MoveDirection.Down) });
                    return;
                }
            }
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
