// Stand-in for Unity's uGUI (UnityEngine.EventSystems): the direction of a navigation move.
namespace UnityEngine.EventSystems
{
    public enum MoveDirection
    {
        Left,
        Up,
        Right,
        Down,
        None
    }
}
