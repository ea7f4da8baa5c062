// Stand-in for Unity's uGUI (UnityEngine.EventSystems): one hit of a UI raycast.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
