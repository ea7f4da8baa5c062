// Stand-in for the Unity engine (UnityEngine): Physics; there is no physics world, so queries find nothing.
namespace UnityEngine
{
    public static class Physics
    {
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results)
        {
            return 0;
        }
    }
}
