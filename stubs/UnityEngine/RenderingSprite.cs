// Stand-in for the Unity engine (UnityEngine): Sprite, a blank image holding its rect, pivot and texture.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        public Rect rect { get; set; }
        public Vector2 pivot { get; set; }
    }
}
