// Stand-in for the Unity engine (UnityEngine): TrailRenderer; inert.
namespace UnityEngine
{
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;

        public void Clear()
        {
        }
    }
}
