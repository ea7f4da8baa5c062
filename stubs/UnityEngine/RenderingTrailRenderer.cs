// Stand-in for the Unity engine (UnityEngine): TrailRenderer; inert.
namespace UnityEngine
{
    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;

        public void Clear()
        {
        }
    }
}
