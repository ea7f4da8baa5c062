// Stand-in for the Unity engine (UnityEngine): SpriteRenderer; inert holder of its sprite and colour.
namespace UnityEngine
{
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
