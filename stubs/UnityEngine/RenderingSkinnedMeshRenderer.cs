// Stand-in for the Unity engine (UnityEngine): SkinnedMeshRenderer; inert holder of its mesh.
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
    }
}
