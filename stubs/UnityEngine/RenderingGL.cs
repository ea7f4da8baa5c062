// Stand-in for the Unity engine (UnityEngine): GL; nothing is drawn.
namespace UnityEngine
{
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }
    }
}
