// Stand-in for the Unity engine (UnityEngine): Collider; inert.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
}
