// Stand-in for Unity's uGUI (UnityEngine.UI): holds the scroll position, velocity and movement type; no scrolling.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        private Vector2 m_NormalizedPosition;
        private Vector2 m_Velocity;

        public MovementType movementType
        {
            get => m_MovementType;
            set => m_MovementType = value;
        }

        /// <summary>
        /// Only stored here, while uGUI's ScrollRect derives this value from where the content sits
        /// and moves the content when it is set.
        /// </summary>
        public Vector2 normalizedPosition
        {
            get => m_NormalizedPosition;
            set => m_NormalizedPosition = value;
        }

        public Vector2 velocity
        {
            get => m_Velocity;
            set => m_Velocity = value;
        }
    }
}
