// Stand-in for the Unity engine (UnityEngine): Rigidbody; nothing simulates, so a body is always asleep.
namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        public void AddForce(Vector3 force, ForceMode mode)
        {
        }

        public bool IsSleeping() => true;
    }
}
