// Stand-in for the Unity engine (UnityEngine): Sprite, a blank image holding its rect, pivot and texture.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        public Rect rect { get; set; }
        public Vector2 pivot { get; set; }
        public Texture2D texture { get; set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The engine's pivot argument is normalised; the property is in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }
    }
}
