// Stand-in for the Unity engine (UnityEngine): MeshRenderer; inert.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
